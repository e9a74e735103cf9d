/*
 * Runs a flow file in a fresh docker or podman container by calling the runtime's run command,
 * which starts evrizo inside the image on the read-only mounted flow and asks for JSON output.
 * ExecuteAsync checks each parameter in turn and returns a failure on the first bad one. It then
 * enters one level of container depth, builds the inner environment, writes it to a temporary env
 * file and runs the runtime with the node's "in" payload on stdin. InnerRunResult.Parse turns the
 * process result into the node outputs. Cleanup deletes the env file, then removes any container
 * named in the cidfile, then deletes the cidfile.
 */
using System.Globalization;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Ids;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Container;

/// <summary>
/// container.run — runs an entire .knodrflow inside an ephemeral, isolated container as a
/// separate process, then parses the inner run's JSON run log. Nesting across the container
/// boundary is bounded by the container depth limit.
/// </summary>
public sealed class ContainerRunNode(
    IProcessRunner processRunner,
    ICredentialStore credentials,
    Func<string>? idFactory = null,
    Func<string, string?>? ambientEnv = null) : INode
{
    /// <summary>
    /// Allowed runtime executables, also used as the dropdown options; matching is exact, so
    /// "Docker" is rejected.
    /// </summary>
    private static readonly IReadOnlyList<string> Runtimes = new[] { "docker", "podman" };
    /// <summary>
    /// Exit codes that docker run uses for its own errors rather than the command's, passed to
    /// InnerRunResult.Parse together with the runtime-failure message.
    /// </summary>
    private static readonly HashSet<int> RuntimeExitCodes = new() { 125, 126, 127 };
    /// <summary>
    /// Fixed in-container path where the host flow is bind-mounted read-only; the inner evrizo run
    /// command receives this path.
    /// </summary>
    private const string InnerFlowMount = "/flow/inner.knodrflow";

    private readonly IProcessRunner runner = processRunner;

    private readonly ICredentialStore creds = credentials;
    /// <summary>
    /// Supplies the unique suffix of the container name; a caller may pass its own.
    /// </summary>
    private readonly Func<string> _idFactory = idFactory ?? Ulid.NewId;
    /// <summary>
    /// Reads ambient variables for the depth check and defaults to the process environment.
    /// </summary>
    private readonly Func<string, string?> _ambientEnv =
        ambientEnv ?? Environment.GetEnvironmentVariable;

    public NodeDescriptor Descriptor { get; } = new(
        Type: "container.run",
        DisplayName: "Run Container Flow",
        Description:
            "Runs an entire .knodrflow inside an ephemeral, isolated container " +
            "(docker/podman) as a separate evrizo process and parses the inner run's JSON result.",
        Category: "Subflows",
        Icon: "container");

    public IReadOnlyList<PortDescriptor> Inputs { get; } = new[]
    {
        new PortDescriptor("in", PortKind.Text),
    };

    public IReadOnlyList<PortDescriptor> Outputs { get; } = new[]
    {
        new PortDescriptor("result", PortKind.Json, true),
        new PortDescriptor("stdout", PortKind.Text, true),
        new PortDescriptor("stderr", PortKind.Text, true),
        new PortDescriptor("exitCode", PortKind.Text, true),
    };

    public IReadOnlyList<ParameterDescriptor> Parameters { get; } = new[]
    {
        new ParameterDescriptor("flow", PortKind.Text, true, null, "Inner flow", null, ParameterEditor.FilePath, null, null, null, null, null, true),
        new ParameterDescriptor("image", PortKind.Text, Required: true, Label: "Image"),
        new ParameterDescriptor("runtime", PortKind.Text, DefaultValue: "docker", Label: "Runtime", Editor: ParameterEditor.Dropdown, Options: Runtimes),
        new ParameterDescriptor("mounts", PortKind.Text, DefaultValue: "", Label: "Mounts (host:container[:ro] per line)", Editor: ParameterEditor.Multiline),
        new ParameterDescriptor("workingDirectory", PortKind.Text, DefaultValue: "", Label: "Working directory (in-container)", Editor: ParameterEditor.FilePath),
        new ParameterDescriptor("env", PortKind.Text, DefaultValue: "", Label: "Environment (NAME=value per line)", Editor: ParameterEditor.Multiline),
        new ParameterDescriptor("secretEnv", PortKind.Text, DefaultValue: "", Label: "Secret env (NAME=secretRef per line)", Editor: ParameterEditor.Multiline),
        new ParameterDescriptor("timeoutSeconds", PortKind.Text, DefaultValue: "0", Label: "Timeout (s, 0 = none)", Editor: ParameterEditor.Number),
        new ParameterDescriptor("failOnNonZeroExit", PortKind.Text, DefaultValue: "true", Label: "Fail on non-zero exit", Editor: ParameterEditor.Bool),
        new ParameterDescriptor("maxDepth", PortKind.Text, DefaultValue: "3", Label: "Max container depth", Editor: ParameterEditor.Number),
    };

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        string runtime = (input.Param("runtime") ?? "docker").Trim();
        if (!Runtimes.Contains(runtime))
        {
            return NodeResult.Failure("runtime must be 'docker' or 'podman', got '" + runtime + "'");
        }

        string image = (input.Param("image") ?? "").Trim();
        if (image.Length == 0)
        {
            return NodeResult.Failure("image is required");
        }

        string? flowArg = input.Param("flow");
        if (string.IsNullOrWhiteSpace(flowArg))
        {
            return NodeResult.Failure("flow is required");
        }

        // The resolved full path is the one checked for existence, tested for colons and mounted.
        string flowPath = ProjectPath.Full(runner, flowArg);
        if (!File.Exists(flowPath))
        {
            return NodeResult.Failure("flow not found: " + flowPath);
        }

        // A -v spec is colon-separated, so an extra colon in the host path would split it at the
        // wrong place.
        if (ContainerSupport.HostHasUnsupportedColon(flowPath))
        {
            return NodeResult.Failure(
                "flow path must not contain ':' (except a Windows drive letter), it is bind-mounted: " + flowPath);
        }

        if (!TryParseNonNegativeInt(input.Param("timeoutSeconds"), "timeoutSeconds", out int timeoutSeconds, out string timeoutError))
        {
            return NodeResult.Failure(timeoutError);
        }

        // 2,147,483 s × 1000 = 2,147,483,000 ms, the largest whole-second value whose milliseconds
        // still fit in an int (max 2,147,483,647).
        if (timeoutSeconds > 2_147_483)
        {
            return NodeResult.Failure($"timeoutSeconds too large (max {2_147_483})");
        }

        string failOnNonZeroExitText = (input.Param("failOnNonZeroExit") ?? "true").Trim();
        if (!bool.TryParse(failOnNonZeroExitText, out bool failOnNonZeroExit))
        {
            return NodeResult.Failure("failOnNonZeroExit must be 'true' or 'false', got '" + failOnNonZeroExitText + "'");
        }

        // A missing maxDepth defaults to 3; an empty string or zero fails.
        if (!TryParsePositiveInt(input.Param("maxDepth") ?? "3", "maxDepth", out int maxDepth, out string depthError))
        {
            return NodeResult.Failure(depthError);
        }

        // Runs after the cheaper parameter checks; the returned depth variables are merged into
        // the inner environment below so they reach the inner run.
        if (!SubflowDepth.TryEnter("container", maxDepth, _ambientEnv, out IReadOnlyDictionary<string, string> depthEnv, out string depthErr))
        {
            return NodeResult.Failure(depthErr);
        }

        if (!ContainerSupport.ParseVolumes(input.Param("mounts"), out List<(string Host, string Container, bool ReadOnly)> volumes, out string volumeError))
        {
            return NodeResult.Failure(volumeError);
        }

        // Build inner environment BEFORE the docker run (fail fast on bad env/secrets).
        if (!EnvironmentOverlay.TryBuild(
            input.Param("env"), input.Param("secretEnv"), creds,
            out IReadOnlyDictionary<string, string>? innerOverlay, out string envError))
        {
            return NodeResult.Failure(envError!);
        }

        // The copy uses ordinal, case-sensitive keys so depth entries can be written without
        // touching the overlay from TryBuild; a null overlay becomes an empty map.
        var rawOverlay = innerOverlay is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(innerOverlay, StringComparer.Ordinal);

        // Depth variables override any same-named variable the user may have placed in env or secretEnv.
        foreach (var entry in depthEnv)
        {
            (string depthName, string depthValue) = entry;
            rawOverlay[depthName] = depthValue;
        }

        foreach (var entry in rawOverlay)
        {
            (string inName, string inValue) = entry;
            // The env file holds one NAME=value per line, so a newline in a name or value would
            // split or add entries; the check covers the merged map, depth variables included.
            if (ContainerSupport.HasEnvFileControlChar(inName) || ContainerSupport.HasEnvFileControlChar(inValue))
            {
                return NodeResult.Failure(
                    "environment entry '" + inName + "' contains a newline or control character and cannot be passed to the container");
            }
        }

        string workingDirectory = (input.Param("workingDirectory") ?? "").Trim();
        // A missing payload becomes empty stdin.
        string stdinText = input.Payload("in")?.ToString() ?? "";

        // Each execution gets a new name, "evrizo-" plus a fresh id.
        string name = "evrizo-" + _idFactory();
        string? envFile = null;
        string? cidFile = null;
        try
        {
            // Both temp paths are assigned inside the try, so the finally block cleans up
            // whichever ones existed before a failure.
            cidFile = ContainerSupport.ReserveTempPath("cid");
            envFile = ContainerSupport.WriteEnvFile(rawOverlay);

            List<string> argv = BuildArgv(name, cidFile, envFile, flowPath, volumes, workingDirectory, image);

            // timeoutSeconds 0 gives TimeoutMilliseconds 0, the "no timeout" value the parameter
            // label describes.
            var request = new ProcessRequest(
                FileName: runtime,
                Arguments: argv,
                StandardInput: stdinText,
                TimeoutMilliseconds: timeoutSeconds * 1000);

            ProcessResult result;
            try
            {
                result = await runner.RunAsync(request, ct).ConfigureAwait(false);
            }
            catch (ProcessStartException)
            {
                // Only a start failure maps to this message; a runtime that starts and then fails
                // is handled by InnerRunResult.Parse.
                return NodeResult.Failure(runtime + " not found on PATH");
            }

            return InnerRunResult.Parse(result, failOnNonZeroExit, RuntimeExitCodes, "container", runtime + " failed to run the container", timeoutSeconds);
        }
        finally
        {
            if (envFile is not null)
            {
                ContainerSupport.TryDelete(envFile);
            }

            // Reap before deleting the cidfile so it can still be read.
            await ReapContainerAsync(runtime, cidFile).ConfigureAwait(false);

            if (cidFile is not null)
            {
                ContainerSupport.TryDelete(cidFile);
            }
        }
    }

    /// <summary>
    /// Order matters: run options and mounts must come before the image, because everything after
    /// it is the container's command. For example, the mount ("/data", "/in", true) becomes "-v
    /// /data:/in:ro".
    /// </summary>
    private static List<string> BuildArgv(
        string name,
        string cidFile,
        string envFile,
        string flowPath,
        List<(string Host, string Container, bool ReadOnly)> mounts,
        string workingDirectory,
        string image)
    {
        // --rm removes the container when it exits, and -i keeps stdin open so the payload reaches
        // the inner run.
        var argv = new List<string>
        {
            "run", "--rm", "-i",
            "--name", name,
            "--cidfile", cidFile,
            "--env-file", envFile,
            "-v", flowPath + ":" + InnerFlowMount + ":ro",
        };

        foreach ((string host, string container, bool readOnly) in mounts)
        {
            argv.Add("-v");
            argv.Add(readOnly ? host + ":" + container + ":ro" : host + ":" + container);
        }

        if (workingDirectory.Length > 0)
        {
            argv.Add("-w");
            argv.Add(workingDirectory);
        }

        argv.Add(image);
        argv.AddRange(new[]
        {
            "evrizo",
            "run",
            InnerFlowMount,
            "--output-format",
            "json",
        });

        return argv;
    }

    /// <summary>
    /// Uses CancellationToken.None, so a container left behind by a timeout or cancellation is
    /// still removed.
    /// </summary>
    private async Task ReapContainerAsync(string runtime, string? cidFile)
    {
        if (cidFile is null)
        {
            return;
        }

        string cid;
        try
        {
            // Any failure to read the file counts as no id.
            cid = File.Exists(cidFile) ? File.ReadAllText(cidFile).Trim() : "";
        }
        catch
        {
            cid = "";
        }

        if (!ContainerSupport.IsContainerId(cid))
        {
            return; // nothing reserved or created (e.g. pre-flight failure)
        }

        await ContainerSupport.ReapAsync(runtime, cid, null, runner, CancellationToken.None).ConfigureAwait(false);
    }

    /// Parses a non-negative integer; a missing value counts as 0.
    private static bool TryParseNonNegativeInt(string? text, string name, out int value, out string error)
    {
        // Null counts as 0, but an empty or blank string does not parse and is rejected.
        error = "";
        if (!int.TryParse(text ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0)
        {
            error = name + " must be a non-negative integer, got '" + text + "'";
            return false;
        }

        return true;
    }

    private static bool TryParsePositiveInt(string? text, string name, out int value, out string error)
    {
        error = "";
        // Unlike the non-negative parser, null fails here, so callers supply the default first.
        if (!int.TryParse(text ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 1)
        {
            error = name + " must be a positive integer, got '" + text + "'";
            return false;
        }

        return true;
    }
}
