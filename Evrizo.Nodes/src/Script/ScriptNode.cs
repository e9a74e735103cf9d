/*
 * Checks the node's parameters in a fixed order, maps the chosen language to an interpreter and
 * its code flag, and hands one ProcessRequest to the injected IProcessRunner. Each validation
 * failure returns NodeResult.Failure before RunAsync is reached, so a bad language, code, timeout,
 * boolean text, directory or environment never starts a process. After the run, both captured
 * streams go through ProcessCapture. A timeout fails, and so does a non-zero exit when
 * failOnNonZeroExit is set. Otherwise the success carries stdout, stderr and exitCode, plus json
 * when stdout parses as one JSON value.
 */
using System.Globalization;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Script;

/// <summary>
/// Runs inline code in a chosen interpreter (python/node/pwsh/bash) with an optional
/// working directory, env + secret env overlay, stdin, and a timeout. Captures
/// stdout/stderr and the exit code; when stdout is valid JSON it is also exposed as
/// a typed <c>json</c> output. Direct exec only - no system shell.
/// </summary>
public sealed class ScriptNode : INode
{
    // language -> (interpreter executable, flag that takes the code as its next argv element)
    internal static readonly IReadOnlyDictionary<string, (string Exe, string CodeFlag)> Interpreters =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // Keys are matched with ordinal comparison after the language parameter is trimmed and
            // lowercased. The dropdown options and the unsupported-language message repeat these
            // four keys, so adding a language means updating all three places.
            ["python"] = ("python", "-c"),
            ["node"] = ("node", "-e"),
            ["pwsh"] = ("pwsh", "-Command"),
            ["bash"] = ("bash", "-c"),
        };

    /// <summary>
    /// Used both to run the process and as the argument to ProjectPath.Full when the working
    /// directory is resolved.
    /// </summary>
    private readonly IProcessRunner _runner;
    private readonly ICredentialStore _credentials;

    public ScriptNode(IProcessRunner processRunner, ICredentialStore credentials)
    {
        _runner = processRunner;
        _credentials = credentials;
        Descriptor = new NodeDescriptor(
            "script.run",
            "Run Script",
            "Runs inline code in a chosen interpreter (python, node, pwsh, bash) and captures stdout, stderr, exit code, and parsed JSON when stdout is valid JSON.",
            "Script",
            "script");
        Inputs =
        [
            new PortDescriptor("stdin", PortKind.Data),
            // Overrides the workingDirectory parameter when wired.
            new PortDescriptor("workingDirectory", PortKind.Data),
        ];
        Outputs =
        [
            new PortDescriptor("stdout", PortKind.Data, true, 1, false, 1),
            new PortDescriptor("stderr", PortKind.Data, true, 1, false, 0),
            new PortDescriptor("exitCode", PortKind.Data, true, 1, false, 0),
            new PortDescriptor("json", PortKind.Json, false, 1, false, 0),
        ];
        Parameters =
        [
            new ParameterDescriptor("language", PortKind.Data, Required: true, DefaultValue: null, Label: "Language", Editor: ParameterEditor.Dropdown, Options: ["python", "node", "pwsh", "bash"]),
            new ParameterDescriptor("code", PortKind.Data, Required: true, DefaultValue: null, Label: "Code", Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("workingDirectory", PortKind.Data, false, null, "Working directory", "Overridden by the working directory input port when wired.", ParameterEditor.Directory),
            new ParameterDescriptor("env", PortKind.Data, false, null, "Environment (NAME=value per line)", null, ParameterEditor.Multiline),
            new ParameterDescriptor("secretEnv", PortKind.Data, false, null, "Secret env (NAME=secretRef per line)", null, ParameterEditor.Multiline),
            new ParameterDescriptor("timeoutSeconds", PortKind.Data, false, "0", "Timeout (s)", null, ParameterEditor.Number),
            new ParameterDescriptor("failOnNonZeroExit", PortKind.Data, false, "true", "Fail on non-zero exit", null, ParameterEditor.Bool),
        ];
    }

    public NodeDescriptor Descriptor { get; }

    public IReadOnlyList<PortDescriptor> Inputs { get; }

    public IReadOnlyList<PortDescriptor> Outputs { get; }

    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        string? language = input.Param("language");
        if (string.IsNullOrWhiteSpace(language))
        {
            return NodeResult.Failure("language is required");
        }

        // The lookup uses trimmed, lowercased text, so " Python " selects python, while the error
        // message echoes the raw value as given.
        if (!Interpreters.TryGetValue(language.Trim().ToLowerInvariant(), out var interpreter))
        {
            return NodeResult.Failure($"unsupported language '{language}' (expected: python, node, pwsh, bash)");
        }

        string? code = input.Param("code");
        if (string.IsNullOrWhiteSpace(code))
        {
            return NodeResult.Failure("code is required");
        }

        // PowerShell treats a lone "-" for -Command as "read commands from stdin".
        if (interpreter.Exe == "pwsh" && code.Trim() == "-")
        {
            return NodeResult.Failure("code '-' is not supported for pwsh (PowerShell would read commands from stdin)");
        }

        string? timeoutText = input.Param("timeoutSeconds") ?? "0";
        // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " 30 " parses
        // to 30. "-5" parses but fails the sign check, and "1.5" does not parse at all.
        if (!int.TryParse(timeoutText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeoutSeconds) || timeoutSeconds < 0)
        {
            return NodeResult.Failure($"timeoutSeconds must be a non-negative integer, got '{timeoutText}'");
        }

        const int MaxTimeoutSeconds = 2147483; // int.MaxValue / 1000
        // The cap keeps timeoutSeconds * 1000 inside int: 2147483 * 1000 = 2147483000, below
        // int.MaxValue 2147483647, while 2147484 would overflow the millisecond value.
        if (timeoutSeconds > MaxTimeoutSeconds)
        {
            return NodeResult.Failure($"timeoutSeconds too large (max {MaxTimeoutSeconds})");
        }

        // bool.TryParse is case-insensitive, so "True" or "FALSE" are accepted. A missing
        // parameter defaults to true, so non-zero exits fail unless this is explicitly set to
        // false.
        string? failText = (input.Param("failOnNonZeroExit") ?? "true").Trim();
        if (!bool.TryParse(failText, out var failOnNonZeroExit))
        {
            return NodeResult.Failure($"failOnNonZeroExit must be 'true' or 'false', got '{failText}'");
        }

        // An input-port wire overrides the workingDirectory param (wired wins).
        string? workingDirectory = null;
        string? workingDirectoryRaw = input.WiredOrParam("workingDirectory");
        if (!string.IsNullOrWhiteSpace(workingDirectoryRaw))
        {
            // Only non-blank text is resolved through ProjectPath.Full. The existence check runs
            // on the resolved path, and the failure message shows that path rather than the raw
            // input.
            workingDirectory = ProjectPath.Full(_runner, workingDirectoryRaw);
            if (!Directory.Exists(workingDirectory))
            {
                return NodeResult.Failure($"working directory not found: {workingDirectory}");
            }
        }

        // On failure envError carries the message and the node stops before any process starts; on
        // success the built environment goes into the request as is.
        if (!EnvironmentOverlay.TryBuild(input.Param("env"), input.Param("secretEnv"), _credentials, out var environment, out var envError))
        {
            return NodeResult.Failure(envError!);
        }

        // The code travels as one argv element right after the flag, as in python -c <code>, so no
        // shell parsing or quoting is applied to it.
        IReadOnlyList<string> args = [interpreter.CodeFlag, code];
        // Any payload object on stdin is converted with ToString; a missing payload leaves stdin
        // null.
        string? stdin = input.Payload("stdin")?.ToString();

        var request = new ProcessRequest(
            FileName: interpreter.Exe,
            Arguments: args,
            WorkingDirectory: workingDirectory,
            Environment: environment,
            StandardInput: stdin,
            TimeoutMilliseconds: timeoutSeconds * 1000,
            MaxOutputBytes: ProcessCapture.MaxCaptureBytes,
            TreatCancellationAsSuccess: true);

        ProcessResult result;
        try
        {
            result = await _runner.RunAsync(request, ct).ConfigureAwait(false);
        }
        catch (ProcessStartException ex)
        {
            // Only ProcessStartException becomes a failure here; any other exception from RunAsync
            // propagates to the caller.
            return NodeResult.Failure($"interpreter not found: {ex.FileName}");
        }

        // Both streams are finished before the timeout and exit checks because the non-zero-exit
        // failure message is built from stderrText.
        string stdoutText = ProcessCapture.Finish(result.StdOut, result.StdOutTruncated, "stdout");
        string stderrText = ProcessCapture.Finish(result.StdErr, result.StdErrTruncated, "stderr");

        if (result.TimedOut)
        {
            return NodeResult.Failure($"script timed out after {timeoutSeconds}s");
        }

        if (failOnNonZeroExit && result.ExitCode != 0)
        {
            return NodeResult.Failure(ProcessCapture.FailureMessage("script", result.ExitCode, stderrText));
        }

        // exitCode is formatted with the invariant culture, so -1 becomes "-1" regardless of the
        // current locale.
        var outputs = new Dictionary<string, object?>
        {
            ["stdout"] = stdoutText,
            ["stderr"] = stderrText,
            ["exitCode"] = result.ExitCode.ToString(CultureInfo.InvariantCulture),
        };

        // Typed JSON output when stdout is exactly one JSON document. A
        // truncated stdout is not parsed - a half-read document would be a
        // misleading "successful" parse.
        if (!result.StdOutTruncated && TryExtractJson(result.StdOut, out var json))
        {
            // The value is the trimmed raw stdout text, not stdoutText. The json port is left out
            // entirely when parsing fails.
            outputs["json"] = json;
        }

        var success = NodeResult.Success(outputs);
        // A non-zero exit reaches this point only when failOnNonZeroExit is false. For example,
        // exit 3 yields a success with exitCode "3" and one warning from ExitSummary.
        return result.ExitCode != 0
            ? success with { Warnings = [ProcessCapture.ExitSummary("script", result.ExitCode)] }
            : success;
    }

    private static bool TryExtractJson(string rawStdout, out string json)
    {
        json = "";
        string candidate = (rawStdout.Length > 0 && rawStdout[0] == '\uFEFF' ? rawStdout[1..] : rawStdout).Trim();
        if (candidate.Length == 0)
        {
            return false;
        }

        try
        {
            // The parsed document only proves validity and is disposed at once; the string handed
            // back is the candidate text itself.
            using var doc = System.Text.Json.JsonDocument.Parse(candidate);
            json = candidate;
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
