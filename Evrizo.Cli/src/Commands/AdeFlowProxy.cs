/*
 * Decides whether a `flow run` can be handed to a running project ADE host, and does so if it can.
 * A null result tells the caller to execute the flow locally. `TryExecuteAsync` screens the
 * options and environment, then checks, using symlink-resolved paths, that the flow file lies
 * inside the project root. It then finds the host and turns the inputs and variables into one
 * `flow-run` `AdeCommand`. It sends the command under a cancellation token that joins the caller's
 * token with an optional timeout, and renders the reply through `RenderRun` or `WriteError`.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Cli.Output;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;
using Serilog;
using Serilog.Events;

namespace Evrizo.Cli.Commands;

/// <summary>
/// Try a live project ADE host first for flow-run actions; return <c>null</c> to fall back
/// to local execution when no host is up. Async and sync requests both proxy through the
/// running host. Activation is keyed off
/// the environment the workbench ADE host injects (<c>EVRIZO_ADE_STATE_DIR</c> /
/// <c>EVRIZO_ADE_PROJECT</c>); a lying environment fails connection probe and we fall
/// through, so ordinary CLI runs never break.
/// </summary>
internal static class AdeFlowProxy
{
    /// <summary>
    /// Returns an exit code once the host has taken the request, or null when it was not proxied.
    /// The env delegate replaces process environment lookup when given.
    /// </summary>
    public static async Task<int?> TryExecuteAsync(
        RunOptions opts,
        CliIo io,
        Func<string, string?>? env,
        CancellationToken ct)
    {
        // None of these options is carried into the command built below, so runs that use them
        // stay local.
        if (opts.Local || opts.InputFile is not null || opts.MaxParallel.HasValue || opts.StepCap.HasValue)
        {
            return null;
        }

        Func<string, string?> getEnv = env ?? Environment.GetEnvironmentVariable;
        string? stateDir = getEnv("EVRIZO_ADE_STATE_DIR");
        string? project = getEnv("EVRIZO_ADE_PROJECT");
        if (string.IsNullOrWhiteSpace(stateDir) || string.IsNullOrWhiteSpace(project))
        {
            return null;
        }

        string flowFile = Path.GetFullPath(opts.FilePath);
        if (!File.Exists(flowFile))
        {
            return null;
        }

        // The trimmed but unresolved root is what gets sent to the host. The canonical forms below
        // are used only for the containment check.
        string projectRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(project));
        string canonicalRoot = CanonicalizePath(projectRoot);
        string canonicalFlow = CanonicalizePath(flowFile);
        // Example: root /p and flow /p/flows/a.yaml give "flows/a.yaml". A flow at /q/a.yaml gives
        // "../q/a.yaml", whose ".." segment sends the run back to local execution, as does a
        // rooted result.
        string relative = Path.GetRelativePath(canonicalRoot, canonicalFlow);
        if (Path.IsPathRooted(relative)
            || relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains(".."))
        {
            return null;
        }

        HostInstance? host = HostInstance.Find(stateDir);
        if (host is null)
        {
            return null;
        }

        // A non-null Inputs list wins over the single Input value.
        IReadOnlyList<string>? rawInputs = opts.Inputs;
        if (rawInputs is null)
        {
            rawInputs = opts.Input is not null ? [opts.Input] : [];
        }

        // Any entry without a usable key=value shape sets legacy, and then the whole run falls
        // back to local execution.
        Dictionary<string, string> inputs = ParseAssignments(rawInputs, out string? legacy);
        if (legacy is not null)
        {
            return null;
        }

        Dictionary<string, string> variables = ParseVariables(opts.Var, opts.VarsFile);
        // An unset or blank source is reported to the host as "agent".
        string? source = getEnv("EVRIZO_ADE_SOURCE");

        var command = new AdeCommand(projectRoot, "flow-run")
        {
            FlowPath = relative,
            Inputs = inputs.Count > 0 ? inputs : null,
            Variables = variables.Count > 0 ? variables : null,
            TriggerSource = string.IsNullOrWhiteSpace(source) ? "agent" : source,
            Wait = !opts.Async,
            NotifyCoordinator = opts.NotifyCoordinator,
        };

        using CancellationTokenSource? timeoutCts = opts.Timeout is { } timeout
            ? new CancellationTokenSource(timeout)
            : null;
        using CancellationTokenSource linked = timeoutCts is null
            ? CancellationTokenSource.CreateLinkedTokenSource(ct)
            : CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            using var client = new AdeHostClient(host);
            CommandReply reply = await client.CommandAsync(command, linked.Token).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(reply.Error))
            {
                WriteError(io, opts.Format, reply.Error);
                return ExitCodes.RuntimeError;
            }

            FlowRunView? run = reply.FlowRun;
            if (run is null)
            {
                WriteError(io, opts.Format, "Empty flow run reply from ADE host.");
                return ExitCodes.RuntimeError;
            }

            return RenderRun(io, opts.Format, run, opts.Async);
        }
        catch (OperationCanceledException)
        {
            // Checking the timeout source tells a timeout apart from cancellation by the caller's
            // token.
            string message = timeoutCts?.IsCancellationRequested ?? false
                ? "execution timed out"
                : "execution aborted";
            WriteError(io, opts.Format, message);
            return ExitCodes.RuntimeError;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// An async run reports only its id and always exits with success. A waited run succeeds only
    /// when State is exactly "succeeded".
    /// </summary>
    private static int RenderRun(CliIo io, OutputFormat format, FlowRunView run, bool isAsync)
    {
        if (isAsync)
        {
            if (format == OutputFormat.Json)
            {
                io.Out.WriteLine(JsonSerializer.Serialize(new { run.RunId, run.State, run.FlowName }));
            }
            else
            {
                io.Out.WriteLine($"started {run.RunId} ({run.FlowName})");
            }

            return ExitCodes.Success;
        }

        bool succeeded = run.State == "succeeded";

        if (format == OutputFormat.Json)
        {
            object? result = null;
            if (!string.IsNullOrWhiteSpace(run.ResultJson))
            {
                try
                {
                    // Parsing lets a JSON result be embedded as structured JSON. If parsing
                    // throws, the raw text is embedded as a string instead.
                    result = JsonSerializer.Deserialize<JsonElement>(run.ResultJson);
                }
                catch
                {
                    result = run.ResultJson;
                }
            }

            // A missing ElapsedMs is reported as 0, and the item list is left null.
            var dto = new RunResultDto(
                succeeded ? "success" : "failed",
                run.ElapsedMs ?? 0,
                run.FailedNodeId,
                run.Error,
                null,
                result);
            io.Out.Write(CliJson.Serialize(dto));
            return succeeded ? ExitCodes.Success : ExitCodes.RuntimeError;
        }

        if (succeeded)
        {
            if (!string.IsNullOrWhiteSpace(run.ResultJson))
            {
                io.Out.WriteLine(run.ResultJson);
            }

            io.Log.Information("✓ {FlowName} ({ElapsedMs}ms, via ADE host)", run.FlowName, run.ElapsedMs ?? 0);
            return ExitCodes.Success;
        }

        io.Error.WriteLine($"✗ {run.FailedNodeId}: {run.Error}");
        return ExitCodes.RuntimeError;
    }

    /// <summary>
    /// In JSON format the failure goes to standard output as a "failed" result document with an
    /// empty item list. Otherwise the plain message goes to the error stream.
    /// </summary>
    private static void WriteError(CliIo io, OutputFormat format, string message)
    {
        if (format == OutputFormat.Json)
        {
            io.Out.Write(CliJson.Serialize(new RunResultDto(
                "failed",
                0,
                null,
                message,
                Array.Empty<ResultItemDto>(),
                null)));
            return;
        }

        io.Error.WriteLine(message);
    }

    /// <summary>
    /// Splits each entry at its first '=' and trims only the key, so "a= b=c" yields key "a" and
    /// value " b=c". A later duplicate key overwrites an earlier one. An entry with no '=' or an
    /// empty key stops parsing and returns an empty map.
    /// </summary>
    private static Dictionary<string, string> ParseAssignments(IReadOnlyList<string> raw, out string? legacy)
    {
        legacy = null;
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string entry in raw)
        {
            int eq = entry.IndexOf('=');
            if (eq <= 0)
            {
                legacy = entry;
                return new Dictionary<string, string>();
            }

            string key = entry[..eq].Trim();
            string value = entry[(eq + 1)..];
            // A value of "@path" is replaced by that file's text only when the file exists.
            // Otherwise the literal "@path" is kept.
            if (value.StartsWith('@') && value.Length > 1 && File.Exists(value[1..]))
            {
                value = File.ReadAllText(value[1..]);
            }

            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// Reads the vars file first, skipping blank lines, lines starting with '#', and lines without
    /// a key before '='. Command-line entries are applied afterwards, so they override file values
    /// with the same key. A missing file is ignored.
    /// </summary>
    private static Dictionary<string, string> ParseVariables(IReadOnlyList<string> raw, string? varsFile)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(varsFile) && File.Exists(varsFile))
        {
            foreach (string line in File.ReadAllLines(varsFile))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                {
                    continue;
                }

                int eq = trimmed.IndexOf('=');
                if (eq > 0)
                {
                    result[trimmed[..eq].Trim()] = trimmed[(eq + 1)..];
                }
            }
        }

        foreach (string entry in raw)
        {
            int eq = entry.IndexOf('=');
            if (eq > 0)
            {
                result[entry[..eq].Trim()] = entry[(eq + 1)..];
            }
        }

        return result;
    }

    /// <summary>
    /// On Windows only the full path is taken. Elsewhere each prefix is resolved through symlinks
    /// in turn, so a link under the project root that points outside it yields its real location.
    /// Example: if /p/link points to /x, then /p/link/f becomes /x/f.
    /// </summary>
    internal static string CanonicalizePath(string path)
    {
        string full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            return full;
        }

        string root = Path.GetPathRoot(full) ?? "/";
        string relative = full[root.Length..];
        string[] segments = relative.Split(
            Path.DirectorySeparatorChar,
            StringSplitOptions.RemoveEmptyEntries);

        string current = root;
        foreach (string segment in segments)
        {
            current = Path.Combine(current, segment);
            try
            {
                var info = Directory.Exists(current)
                    ? Directory.ResolveLinkTarget(current, returnFinalTarget: true)
                    : File.Exists(current)
                        ? File.ResolveLinkTarget(current, returnFinalTarget: true)
                        : null;

                if (info is not null)
                {
                    current = Path.GetFullPath(info.FullName);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return current;
    }
}

/// <summary>
/// Action and Format are required. The remaining properties are optional and are set through
/// initializers.
/// </summary>
internal sealed record SessionActionOptions(
    string Action,
    OutputFormat Format
)
{
    public string? SessionId { get; init; }

    public string? Title { get; init; }

    public string? Prompt { get; init; }

    public bool Wait { get; init; }
}
