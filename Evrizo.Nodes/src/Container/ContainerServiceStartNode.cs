/*
 * Starts a detached docker or podman container for a named scope and emits its id on "out".
 * ExecuteAsync validates every parameter before touching the runtime, writes an env file and
 * reserves a cid file, and runs "run -d" with the argv from BuildArgv. It reads the id from the
 * cid file or falls back to "inspect", then optionally waits on a readiness probe. On success it
 * returns a ScopeOp.Open carrying a ContainerHandle, so teardown passes to the executor and the
 * paired stop node. On any other exit the finally block reaps the container by id or name and
 * deletes both temp files.
 */
namespace Evrizo.Nodes.Container;

using System.Globalization;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Ids;
using Evrizo.Nodes.Internal;

/// <summary>
/// Starts a docker/podman ANCHOR container whose teardown is guaranteed by the paired
/// container.service.stop node: the live handle is bound to the scope and released on every
/// frame exit path (normal / error / halt) by the executor. Emits the container id on out.
/// </summary>
public sealed class ContainerServiceStartNode : INode, INonReplayable
{
    /// <summary>
    /// Upper bound for every seconds parameter, chosen so that seconds * 1000 still fits an int
    /// millisecond timeout: 2147483647 / 1000 = 2147483, and 2147483 * 1000 = 2147483000, which is
    /// still within int range.
    /// </summary>
    private const int MaxSeconds = int.MaxValue / 1000;

    /// <summary>
    /// These lists serve both as the dropdown options in the descriptor and as the allowed values
    /// in ExecuteAsync. Contains uses default string equality, so matching is case-sensitive and
    /// "Docker" is rejected.
    /// </summary>
    private static readonly IReadOnlyList<string> Runtimes = new[] { "docker", "podman" };
    private static readonly IReadOnlyList<string> ReadyProbes = new[] { "none", "healthcheck", "tcp", "http", "command" };
    private static readonly IReadOnlyList<string> KillStrategies = new[] { "graceful", "force" };

    // Evrizo-owned flags that cannot be smuggled through extraArgs.
    private static readonly IReadOnlySet<string> ReservedFlags =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "--cidfile", "--name", "-d", "--detach", "--rm", "-e", "--env", "--env-file"
        };

    /// <summary>
    /// The runner launches the container and the inspect fallback, and it is also handed to the
    /// readiness check, the handle and the reaper.
    /// </summary>
    private IProcessRunner _runner;
    private ICredentialStore _creds;
    private IHttpClient _http;
    /// <summary>
    /// The container name suffix comes from this factory and the evrizo.run label value from the
    /// next one; each defaults to Ulid.NewId when the constructor gets null.
    /// </summary>
    private readonly Func<string> _idFactory;
    private readonly Func<string> _runIdFactory;

    public ContainerServiceStartNode(
        IProcessRunner runner,
        ICredentialStore creds,
        IHttpClient http,
        Func<string>? idFactory = null,
        Func<string>? runIdFactory = null)
    {
        _runner = runner;
        _creds = creds;
        _http = http;
        _idFactory = idFactory ?? Ulid.NewId;
        _runIdFactory = runIdFactory ?? Ulid.NewId;
        Descriptor = new NodeDescriptor(
            "container.service.start",
            "Start Service Container (scope)",
            "Starts a docker/podman service container whose teardown is guaranteed by the paired container.service.stop node.",
            "Containers",
            "container-service-start");

        // The single optional data input caps its connections at 1; the required "out" port
        // carries the container id.
        Inputs = new[] { new PortDescriptor("in", PortKind.Data, Required: false, MaxConnections: 1) };
        Outputs = new[] { new PortDescriptor("out", PortKind.Data, Required: true, MaxConnections: 1, false, 1) };

        Parameters = new[]
        {
            new ParameterDescriptor("scopeId", PortKind.Data, Required: true, Label: "Scope id"),
            new ParameterDescriptor(
                "runtime", PortKind.Data, Required: false, DefaultValue: "docker", Label: "Runtime",
                Editor: ParameterEditor.Dropdown, Options: Runtimes),
            new ParameterDescriptor("image", PortKind.Data, Required: true, Label: "Image"),
            new ParameterDescriptor("command", PortKind.Data, Required: false, DefaultValue: "", Label: "Command"),
            new ParameterDescriptor(
                "args", PortKind.Data, Required: false, DefaultValue: "", Label: "Arguments (one per line)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor(
                "ports", PortKind.Data, Required: false, DefaultValue: "", Label: "Ports (hostPort:containerPort[/proto] per line)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor(
                "volumes", PortKind.Data, Required: false, DefaultValue: "", Label: "Volumes (host:container[:ro] per line)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor(
                "env", PortKind.Data, Required: false, DefaultValue: "", Label: "Environment (NAME=value per line)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor(
                "secretEnv", PortKind.Data, Required: false, DefaultValue: "", Label: "Secret env (NAME=secretRef per line)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("network", PortKind.Data, Required: false, DefaultValue: "", Label: "Network"),
            new ParameterDescriptor(
                "workingDirectory", PortKind.Data, Required: false, DefaultValue: "",
                Label: "Working directory (in-container)", Editor: ParameterEditor.Directory),
            new ParameterDescriptor(
                "extraArgs", PortKind.Data, Required: false, DefaultValue: "", Label: "Extra docker/podman run args",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor(
                "readyProbe", PortKind.Data, Required: false, DefaultValue: "none", Label: "Ready probe",
                Editor: ParameterEditor.Dropdown, Options: ReadyProbes),
            new ParameterDescriptor("readyTarget", PortKind.Data, Required: false, DefaultValue: "", Label: "Ready target"),
            new ParameterDescriptor(
                "readyTimeoutSeconds", PortKind.Data, Required: false, DefaultValue: "60", Label: "Ready timeout (s)",
                Editor: ParameterEditor.Number),
            new ParameterDescriptor(
                "readyIntervalSeconds", PortKind.Data, Required: false, DefaultValue: "1", Label: "Ready interval (s)",
                Editor: ParameterEditor.Number),
            new ParameterDescriptor(
                "killStrategy", PortKind.Data, Required: false, DefaultValue: "graceful", Label: "Kill strategy",
                Editor: ParameterEditor.Dropdown, Options: KillStrategies),
            new ParameterDescriptor(
                "graceSeconds", PortKind.Data, Required: false, DefaultValue: "5", Label: "Grace (s)",
                Editor: ParameterEditor.Number),
            new ParameterDescriptor(
                "startTimeoutSeconds", PortKind.Data, Required: false, DefaultValue: "30", Label: "Start timeout (s)",
                Editor: ParameterEditor.Number),
        };
    }

    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Inputs { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // A missing parameter becomes "" and fails here; there is no default scope.
        var scopeId = (input.Param("scopeId") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(scopeId))
            return NodeResult.Failure("scopeId is required");

        // Null falls back to "docker", but a value that trims to empty does not, so "" is
        // rejected. " podman " trims to "podman" and passes.
        var runtime = (input.Param("runtime") ?? "docker").Trim();
        if (!Runtimes.Contains(runtime))
            return NodeResult.Failure($"runtime must be 'docker' or 'podman', got '{runtime}'");

        var image = (input.Param("image") ?? "").Trim();
        if (image.Length == 0)
            return NodeResult.Failure("image is required");

        var killStrategy = (input.Param("killStrategy") ?? "graceful").Trim();
        if (!KillStrategies.Contains(killStrategy))
            return NodeResult.Failure($"killStrategy must be 'graceful' or 'force', got '{killStrategy}'");

        // A null parameter parses as 0 here, not as the descriptor default. Each of the four
        // seconds values is then checked against MaxSeconds before it is used.
        if (!TryParseNonNegativeInt(input.Param("graceSeconds"), "graceSeconds", out var graceSeconds, out var graceError))
            return NodeResult.Failure(graceError);
        if (graceSeconds > MaxSeconds)
            return NodeResult.Failure($"graceSeconds too large (max {MaxSeconds})");

        if (!TryParseNonNegativeInt(input.Param("readyTimeoutSeconds"), "readyTimeoutSeconds", out var readyTimeoutSeconds, out var readyTimeoutError))
            return NodeResult.Failure(readyTimeoutError);
        if (readyTimeoutSeconds > MaxSeconds)
            return NodeResult.Failure($"readyTimeoutSeconds too large (max {MaxSeconds})");

        if (!TryParseNonNegativeInt(input.Param("readyIntervalSeconds"), "readyIntervalSeconds", out var readyIntervalSeconds, out var readyIntervalError))
            return NodeResult.Failure(readyIntervalError);
        if (readyIntervalSeconds > MaxSeconds)
            return NodeResult.Failure($"readyIntervalSeconds too large (max {MaxSeconds})");

        if (!TryParseNonNegativeInt(input.Param("startTimeoutSeconds"), "startTimeoutSeconds", out var startTimeoutSeconds, out var startTimeoutError))
            return NodeResult.Failure(startTimeoutError);
        if (startTimeoutSeconds > MaxSeconds)
            return NodeResult.Failure($"startTimeoutSeconds too large (max {MaxSeconds})");

        var readyProbe = (input.Param("readyProbe") ?? "none").Trim();
        if (!ReadyProbes.Contains(readyProbe))
            return NodeResult.Failure($"readyProbe must be one of {string.Join(", ", ReadyProbes.Select(p => $"'{p}'"))}, got '{readyProbe}'");

        var readyTarget = (input.Param("readyTarget") ?? "").Trim();
        // With a probe active, interval and timeout must be positive. Every probe except
        // "healthcheck" also needs a target to check against.
        if (readyProbe != "none")
        {
            if (readyIntervalSeconds == 0)
                return NodeResult.Failure("readyIntervalSeconds must be > 0 when readyProbe is not 'none'");
            if (readyTimeoutSeconds == 0)
                return NodeResult.Failure("readyTimeoutSeconds must be > 0 when readyProbe is not 'none'");
            if (readyProbe != "healthcheck" && string.IsNullOrWhiteSpace(readyTarget))
                return NodeResult.Failure($"readyTarget is required when readyProbe is '{readyProbe}'");
        }

        // extraArgs validation (reserved flags) runs before env/secret resolution so a reserved
        // flag is rejected without consulting the credential store.
        var extraArgs = ContainerSupport.SplitNonBlankLines(input.Param("extraArgs") ?? "")
            .Select(t => t.Trim()).ToList();
        // A null result means every token passed; otherwise the returned message is the failure.
        var reserved = RejectReservedExtraArgs(extraArgs);
        if (reserved is not null)
            return NodeResult.Failure(reserved);

        var command = (input.Param("command") ?? "").Trim();
        var commandArgs = ContainerSupport.SplitNonBlankLines(input.Param("args") ?? "");
        // Command args are placed after the command in argv, so without a command they would
        // become the command.
        if (command.Length == 0 && commandArgs.Count > 0)
            return NodeResult.Failure("command args provided without a command");

        if (!EnvironmentOverlay.TryBuild(input.Param("env"), input.Param("secretEnv"), _creds, out var envMap, out var envError))
            return NodeResult.Failure(envError);
        // Copies into an ordinal dictionary. A null map gives an empty one, so an env file is
        // still written and passed with --env-file.
        var env = envMap is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(envMap, StringComparer.Ordinal);

        // Env entries flow into a line-based --env-file, so a newline/control character in a name
        // or resolved secret value would split into an unintended KEY=value. Reject it
        // naming the KEY only -- never the value (a secret must not surface through the error).
        foreach (var (envKey, envVal) in env)
        {
            // Runs after secrets are resolved, so resolved secret values are checked too.
            if (ContainerSupport.HasEnvFileControlChar(envKey) || ContainerSupport.HasEnvFileControlChar(envVal))
                return NodeResult.Failure($"environment entry '{envKey}' contains a newline or control character and cannot be passed to the container");
        }

        // The name is fixed before launch so the inspect fallback and the reaper can find the
        // container even when no id was recorded.
        var name = "evrizo-svc-" + _idFactory();
        var runId = _runIdFactory();

        // Any failure up to this point returns before the try block, so no temp file exists yet
        // and nothing needs cleanup.
        if (!TryParsePorts(input.Param("ports"), out var portMappings, out var portsError))
            return NodeResult.Failure(portsError);
        if (!ContainerSupport.ParseVolumes(input.Param("volumes"), out var volumes, out var volumeError))
            return NodeResult.Failure(volumeError);

        var network = (input.Param("network") ?? "").Trim();
        var workingDirectory = (input.Param("workingDirectory") ?? "").Trim();

        // These re-parse the parameters validated above; the literal fallbacks match the
        // descriptor defaults.
        if (!TryParseNonNegativeInt(input.Param("startTimeoutSeconds"), "startTimeoutSeconds", out var startTimeoutSecondsLocal, out _))
            startTimeoutSecondsLocal = 30;
        if (!TryParseNonNegativeInt(input.Param("graceSeconds"), "graceSeconds", out var graceSecondsLocal, out _))
            graceSecondsLocal = 5;
        if (!TryParseNonNegativeInt(input.Param("readyTimeoutSeconds"), "readyTimeoutSeconds", out var readyTimeoutSecondsLocal, out _))
            readyTimeoutSecondsLocal = 60;
        if (!TryParseNonNegativeInt(input.Param("readyIntervalSeconds"), "readyIntervalSeconds", out var readyIntervalSecondsLocal, out _))
            readyIntervalSecondsLocal = 1;

        // Stays false until the Open op is built. The finally block uses it to choose between
        // handing teardown to the scope and reaping the container here.
        var started = false;
        string? envFile = null;
        string? cidFile = null;
        string? containerId = null;
        try
        {
            // Both temp paths are created inside the try so the finally block deletes them on
            // every exit, including exceptions.
            cidFile = ContainerSupport.ReserveTempPath("svc-cid");
            envFile = ContainerSupport.WriteEnvFile(env);
            var argv = BuildArgv(name, cidFile, envFile, scopeId, runId, portMappings, volumes,
                network, workingDirectory, extraArgs, image, command, commandArgs);
            // Environment and working directory apply to the runtime CLI process itself; the
            // container's working directory is set with -w and its env through the env file.
            var request = new ProcessRequest(runtime, argv, Environment: null, WorkingDirectory: "",
                TimeoutMilliseconds: startTimeoutSecondsLocal * 1000,
                MaxOutputBytes: ProcessCapture.MaxCaptureBytes);

            ProcessResult result;
            try
            {
                // ProcessStartException is taken to mean the runtime binary could not be launched
                // and is reported as missing from PATH. Other exceptions propagate, but the
                // finally block still runs.
                result = await _runner.RunAsync(request, ct).ConfigureAwait(false);
            }
            catch (ProcessStartException)
            {
                return NodeResult.Failure($"{runtime} not found on PATH");
            }

            // A timeout or nonzero exit leaves containerId null, so the reap in the finally block
            // works from the name alone.
            if (result.TimedOut || result.ExitCode != 0)
                return NodeResult.Failure(ProcessCapture.FailureMessage("container", result.ExitCode, result.StdErr));

            string? id = null;
            try
            {
                // docker and podman write the new container's id to the --cidfile path. Any read
                // error is swallowed, and the inspect fallback below then recovers the id.
                if (cidFile is not null && File.Exists(cidFile))
                    id = File.ReadAllText(cidFile).Trim();
            }
            catch
            {
            }
            // Runs when the cid file is missing, unreadable or does not hold a valid id. The
            // container is then looked up by its generated name.
            if (!ContainerSupport.IsContainerId(id ?? ""))
            {
                try
                {
                    var inspect = new ProcessRequest(runtime,
                        new[] { "inspect", "-f", "{{.Id}}", name }, Environment: null, WorkingDirectory: "",
                        TimeoutMilliseconds: startTimeoutSecondsLocal * 1000,
                        MaxOutputBytes: ProcessCapture.MaxCaptureBytes);
                    var inspectResult = await _runner.RunAsync(inspect, ct).ConfigureAwait(false);
                    // A nonzero inspect exit yields "", which fails the id check and ends in
                    // "container id not recorded".
                    var stdout = inspectResult.ExitCode == 0 ? inspectResult.StdOut.Trim() : "";
                    if (!ContainerSupport.IsContainerId(stdout))
                        return NodeResult.Failure("container id not recorded");
                    id = stdout;
                }
                catch (ProcessStartException)
                {
                    return NodeResult.Failure($"{runtime} not found on PATH");
                }
            }
            // Only reached when id passed IsContainerId, either from the cid file or from inspect,
            // so it is non-null here.
            containerId = id!;

            if (readyProbe != "none")
            {
                var readyRequest = new ContainerReadinessRequest(runtime, containerId, readyProbe, readyTarget,
                    readyTimeoutSecondsLocal, readyIntervalSecondsLocal);
                // ContainerReadiness gets both the process runner and the HTTP client and returns
                // a flag plus an optional failure text. A not-ready result returns a failure, and
                // the finally block then reaps the container.
                var (ready, failure) = await new ContainerReadiness(_runner, _http).WaitAsync(readyRequest, ct).ConfigureAwait(false);
                if (!ready)
                    return NodeResult.Failure(failure ?? "container did not become ready");
            }

            // Success: hand back the now-running container id and open the scope op that makes the
            // executor bind the live handle for the stop node's release.
            var handle = new ContainerHandle(runtime, containerId, name, _runner, killStrategy, graceSecondsLocal);
            // Shortens the id for the scope marker. A 64-character id becomes its first 12
            // characters; an id shorter than 12 is used as is.
            var shortId = containerId.Length >= 12 ? containerId[..12] : containerId;
            var op = new ScopeOp.Open(new ScopeMarker(scopeId, 0, shortId), handle, killStrategy, graceSecondsLocal);
            // Set only after the handle and Open op exist, right before the return. The finally
            // block therefore leaves the running container to the executor on success.
            started = true;

            // The emitted value and the ScopeOp travel together in one result, built with a `with`
            // expression on the emit result.
            return NodeResult.Emit("out", containerId) with { ScopeOp = op };
        }
        finally
        {
            // The env file holds the resolved environment, including secret values, so it is
            // deleted on every path.
            if (envFile is not null)
                ContainerSupport.TryDelete(envFile);

            // The scope may or may not commit: the executor binds the live handle ONLY when the
            // frame Open op is accepted. On the success path an accepted Open hands teardown over
            // to the paired container.service.stop node (the last downstream to consume the scope),
            // so we must NOT `rm -f` here or stop's inspect-based release becomes a silent-success
            // no-op. On any failure path, do a best-effort graceful stop + rm -f ourselves so an id
            // we captured from a successful `run -d` (or the inspect recovery) never leaks a live
            // container. Idempotent: a repeat of whichever teardown won (e.g. stop already released
            // it) is just a 'no such container' that ReapAsync swallows.
            if (!started)
                await ContainerSupport.ReapAsync(runtime, containerId, name, _runner, CancellationToken.None).ConfigureAwait(false);

            // The cid file is removed last, after any reap has finished.
            if (cidFile is not null)
                ContainerSupport.TryDelete(cidFile);
        }
    }

    /// <summary>
    /// The argument order matters to the runtime: run options must come before the image, and
    /// everything after the image is passed to the container.
    /// </summary>
    internal static List<string> BuildArgv(string name, string cidFile, string envFile, string scopeId,
        string runId, List<string> portMappings, List<(string Host, string Container, bool ReadOnly)> volumes,
        string network, string workingDirectory, List<string> extraArgs, string image, string command, List<string> commandArgs)
    {
        // The Evrizo-owned flags come first, then the user's run options. Everything after the
        // image is handed to the container rather than the runtime.
        var argv = new List<string>
        {
            "run", "-d", "--name", name, "--cidfile", cidFile, "--env-file", envFile,
            "--label", "evrizo.managed=1", "--label", "evrizo.scope=" + scopeId, "--label", "evrizo.run=" + runId,
        };
        // Each port mapping and each volume becomes its own flag pair. A read-only volume gets a
        // ":ro" suffix, for example "/data:/srv:ro".
        foreach (var mapping in portMappings) { argv.Add("-p"); argv.Add(mapping); }
        foreach (var (host, containerPath, readOnly) in volumes)
        {
            argv.Add("-v");
            argv.Add(readOnly ? $"{host}:{containerPath}:ro" : $"{host}:{containerPath}");
        }
        if (network.Length > 0) { argv.Add("--network"); argv.Add(network); }
        if (workingDirectory.Length > 0) { argv.Add("-w"); argv.Add(workingDirectory); }
        // User extra args follow the generated options but still come before the image, so they
        // are read as run options; RejectReservedExtraArgs has already screened them.
        argv.AddRange(extraArgs);
        argv.Add(image);
        // Command and its args are appended only when a command was given; ExecuteAsync has
        // already rejected args without a command.
        if (command.Length > 0) { argv.Add(command); argv.AddRange(commandArgs); }
        return argv;
    }

    /// <summary>Returns null when reserved-flag validation passes; otherwise a failure message.</summary>
    private static string? RejectReservedExtraArgs(IReadOnlyList<string> tokens)
    {
        // Checks every token against three rule sets: exact or "flag=" matches of reserved flags,
        // the -e short-flag family, and evrizo.* label values.
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            foreach (var flag in ReservedFlags)
            {
                // "-e" is skipped here because its check below also catches attached forms such as
                // "-eKEY=value", which the "flag=" test would miss.
                if (flag == "-e") // handled below as a short-flag family
                    continue;
                // Catches both "--name x" and "--name=x". A separate value token that follows is
                // not inspected, because the flag itself is already rejected.
                if (token == flag || token.StartsWith(flag + "=", StringComparison.Ordinal))
                    return $"extraArgs may not contain '{flag}' (reserved by Evrizo)";
            }

            // Matches "-e" alone or any token that starts with "-e" and has more characters, such
            // as "-eFOO=1".
            if (token == "-e" || (token.StartsWith("-e", StringComparison.Ordinal) && token.Length > 2))
                return "extraArgs may not contain '-e/--env/--env-file' (reserved by Evrizo)";

            // --label evrizo.* is reserved; a bare --label (--label <next>) is checked against the
            // following token (or its = value form) so it cannot smuggle a evrizo.* label either.
            if (token.StartsWith("--label", StringComparison.Ordinal) || token.StartsWith("-l", StringComparison.Ordinal))
            {
                string? labelArg = null;
                // The label value can be attached with "=", come as the next token, or be glued to
                // "-l". For example, "--label" followed by "evrizo.scope=x" is rejected, as is
                // "-levrizo.run=1". A trailing "--label" with no next token checks "" and passes.
                if (token.StartsWith("--label=", StringComparison.Ordinal)) labelArg = token["--label=".Length..];
                else if (token == "--label") labelArg = i + 1 < tokens.Count ? tokens[i + 1] : "";
                else if (token.StartsWith("-l=", StringComparison.Ordinal)) labelArg = token["-l=".Length..];
                else if (token == "-l") labelArg = i + 1 < tokens.Count ? tokens[i + 1] : "";
                else if (token.StartsWith("-l", StringComparison.Ordinal) && token.Length > 2) labelArg = token["-l".Length..];

                // Only a value starting with "evrizo." is rejected, so user labels in other
                // namespaces pass through.
                if (labelArg is not null && labelArg.StartsWith("evrizo.", StringComparison.Ordinal))
                    return "extraArgs may not contain '--label evrizo.*' (reserved by Evrizo)";
            }
        }
        // No token matched any reserved rule.
        return null;
    }

    private static bool TryParseNonNegativeInt(string? text, string name, out int value, out string error)
    {
        error = "";
        // Null is parsed as "0", so a missing value succeeds with 0. Negative numbers and
        // non-numeric text both produce the error naming the parameter and echoing the raw text.
        if (!int.TryParse(text ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0)
        {
            error = $"{name} must be a non-negative integer, got '{text}'";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Parses one mapping per non-blank line and normalizes each through int formatting, so
    /// "08080:80/udp" becomes "8080:80/udp". On any bad line it returns false with an empty list,
    /// so no partial list is returned.
    /// </summary>
    internal static bool TryParsePorts(string? raw, out List<string> portMappings, out string error)
    {
        portMappings = new List<string>();
        error = "";
        foreach (var line in ContainerSupport.SplitNonBlankLines(raw ?? ""))
        {
            var spec = line.Trim();
            var proto = "";
            // The last slash splits off the protocol, which must be exactly "tcp" or "udp".
            // "8080:80/udp" gives proto "udp" and spec "8080:80".
            var slashIndex = spec.LastIndexOf('/');
            if (slashIndex >= 0)
            {
                proto = spec[(slashIndex + 1)..];
                if (proto != "tcp" && proto != "udp")
                {
                    error = $"invalid port mapping '{line}': proto must be 'tcp' or 'udp'";
                    portMappings = new List<string>();
                    return false;
                }
                spec = spec[..slashIndex];
            }

            var parts = spec.Split(':');
            if (parts.Length != 2)
            {
                error = $"invalid port mapping '{line}': expected hostPort:containerPort[/proto]";
                portMappings = new List<string>();
                return false;
            }
            var hostText = parts[0];
            var containerText = parts[1];
            if (hostText.Length == 0 || containerText.Length == 0)
            {
                error = $"invalid port mapping '{line}': expected hostPort:containerPort[/proto]";
                portMappings = new List<string>();
                return false;
            }
            // NumberStyles.Integer accepts a leading sign and surrounding whitespace, so "+80"
            // parses to 80. Zero and values above 65535 fail the range check.
            if (!int.TryParse(hostText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hostPort) || hostPort < 1 || hostPort > 65535)
            {
                error = $"invalid port mapping '{line}': hostPort must be an integer 1..65535";
                portMappings = new List<string>();
                return false;
            }
            if (!int.TryParse(containerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var containerPort) || containerPort < 1 || containerPort > 65535)
            {
                error = $"invalid port mapping '{line}': containerPort must be an integer 1..65535";
                portMappings = new List<string>();
                return false;
            }

            // The protocol suffix is kept only when one was given; "8080:80" stays without a
            // suffix.
            portMappings.Add(proto.Length > 0 ? $"{hostPort}:{containerPort}/{proto}" : $"{hostPort}:{containerPort}");
        }
        return true;
    }
}
