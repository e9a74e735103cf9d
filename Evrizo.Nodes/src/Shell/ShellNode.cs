/*
 * Validates parameters, then builds a ProcessRequest whose file name is the command text and whose
 * arguments come one per line from the args parameter, and runs it through the injected
 * IProcessRunner. An invalid command, timeout, boolean text, working directory or environment
 * returns a failure before anything starts. Captured streams go through ProcessCapture; a timeout
 * fails, and so does a non-zero exit while failOnNonZeroExit is true, while an allowed non-zero
 * exit succeeds with a warning. The working directory comes only from the parameter.
 */
using System.Globalization;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Shell;

/// <summary>
/// Runs a local command directly (no system shell) with line-based args, an optional
/// working directory, env + secret env overlay, stdin, and a timeout. Captures
/// stdout/stderr (each capped) and the exit code.
/// </summary>
public sealed class ShellNode : INode
{
    private readonly IProcessRunner _runner;
    private readonly ICredentialStore _credentials;

    public ShellNode(IProcessRunner processRunner, ICredentialStore credentials)
    {
        _runner = processRunner;
        _credentials = credentials;
        Descriptor = new NodeDescriptor(
            "shell.run",
            "Run Shell Command",
            "Runs a local command (direct exec, no shell) and captures stdout, stderr, and exit code.",
            "Shell",
            "shell");
        Inputs =
        [
            new PortDescriptor("stdin", PortKind.Data),
        ];
        Outputs =
        [
            new PortDescriptor("stdout", PortKind.Data, true, 1, false, 1),
            new PortDescriptor("stderr", PortKind.Data, true, 1, false, 0),
            new PortDescriptor("exitCode", PortKind.Data, true, 1, false, 0),
        ];
        Parameters =
        [
            new ParameterDescriptor("command", PortKind.Data, Required: true, DefaultValue: null, Label: "Command", Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("args", PortKind.Data, false, "", "Arguments", null, ParameterEditor.Text),
            new ParameterDescriptor("workingDirectory", PortKind.Data, false, null, "Working directory", null, ParameterEditor.Directory),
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
        // The command text is passed as FileName without trimming, so the whole parameter value
        // names the executable.
        string? command = input.Param("command");
        if (string.IsNullOrWhiteSpace(command))
        {
            return NodeResult.Failure("command is required");
        }

        string? timeoutText = input.Param("timeoutSeconds") ?? "0";
        // Whitespace around the number is accepted by NumberStyles.Integer; negative values and
        // non-integers fail here.
        if (!int.TryParse(timeoutText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeoutSeconds) || timeoutSeconds < 0)
        {
            return NodeResult.Failure($"timeoutSeconds must be a non-negative integer, got '{timeoutText}'");
        }

        const int MaxTimeoutSeconds = 2147483; // int.MaxValue / 1000
        // Keeps timeoutSeconds * 1000 within int: 2147483 gives 2147483000 ms, and one more second
        // would exceed int.MaxValue.
        if (timeoutSeconds > MaxTimeoutSeconds)
        {
            return NodeResult.Failure($"timeoutSeconds too large (max {MaxTimeoutSeconds})");
        }

        string? failText = (input.Param("failOnNonZeroExit") ?? "true").Trim();
        // Parsed case-insensitively; when the parameter is absent it defaults to true.
        if (!bool.TryParse(failText, out var failOnNonZeroExit))
        {
            return NodeResult.Failure($"failOnNonZeroExit must be 'true' or 'false', got '{failText}'");
        }

        string? workingDirectory = null;
        // Read with Param only, so no input port can override it.
        string? workingDirectoryRaw = input.Param("workingDirectory");
        if (!string.IsNullOrWhiteSpace(workingDirectoryRaw))
        {
            // Resolved against the project (in the ADE host) or this process's current directory.
            workingDirectory = ProjectPath.Full(_runner, workingDirectoryRaw);
            if (!Directory.Exists(workingDirectory))
            {
                return NodeResult.Failure($"working directory not found: {workingDirectory}");
            }
        }

        if (!EnvironmentOverlay.TryBuild(input.Param("env"), input.Param("secretEnv"), _credentials, out var environment, out var envError))
        {
            return NodeResult.Failure(envError!);
        }

        // A missing args parameter becomes an empty argument list.
        IReadOnlyList<string> args = SplitNonBlankLines(input.Param("args") ?? "");
        string? stdin = input.Payload("stdin")?.ToString();

        var request = new ProcessRequest(
            FileName: command,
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
            // Only a start failure produces this message; other exceptions from RunAsync
            // propagate.
            return NodeResult.Failure($"command not found: {ex.FileName}");
        }

        // Finished before the checks below because the non-zero-exit failure message includes
        // stderrText.
        string stdoutText = ProcessCapture.Finish(result.StdOut, result.StdOutTruncated, "stdout");
        string stderrText = ProcessCapture.Finish(result.StdErr, result.StdErrTruncated, "stderr");

        if (result.TimedOut)
        {
            return NodeResult.Failure($"command timed out after {timeoutSeconds}s");
        }

        if (failOnNonZeroExit && result.ExitCode != 0)
        {
            return NodeResult.Failure(ProcessCapture.FailureMessage("command", result.ExitCode, stderrText));
        }

        var outputs = new Dictionary<string, object?>
        {
            ["stdout"] = stdoutText,
            ["stderr"] = stderrText,
            ["exitCode"] = result.ExitCode.ToString(CultureInfo.InvariantCulture),
        };

        var success = NodeResult.Success(outputs);
        // A non-zero exit gets here only when failOnNonZeroExit is false; the node then succeeds
        // and attaches an ExitSummary warning.
        return result.ExitCode != 0
            ? success with { Warnings = [ProcessCapture.ExitSummary("command", result.ExitCode)] }
            : success;
    }

    /// <summary>
    /// Turns \r\n into \n, splits on \n, drops blank or whitespace-only lines and keeps the rest
    /// untrimmed. For example, "-l\r\n\r\n  /tmp " gives ["-l", "  /tmp "]. A lone \r is not
    /// treated as a separator.
    /// </summary>
    private static List<string> SplitNonBlankLines(string text) =>
        text.Replace("\r\n", "\n")
            .Split('\n')
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();
}
