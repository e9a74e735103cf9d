/*
 * Runs a configured coding-agent command-line tool as a child process for one task and turns its
 * captured output into node messages. The constructor only declares ports and parameters.
 * ExecuteAsync picks a built-in or custom template and validates every parameter before anything
 * is launched. It then builds arguments, stdin and environment, refuses Windows invocations that
 * AgentLaunch flags as unsafe, and runs the process through the injected runner. Launch failures,
 * timeouts and non-zero exits are sorted by the errorOutput, errorOutputMode, failOnError and
 * failOnNonZeroExit flags. Each ends as a hard failure, an inline marker on stdout, an error-port
 * message or a warning, and Routed builds the message map for every non-failure outcome.
 */
using System.Globalization;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Agent;

/// <summary>
/// Runs an agentic coding CLI (codex, claude, …) non-interactively with a task and captures
/// its output.
/// </summary>
public sealed class AgentCliNode : INode
{
    private readonly IProcessRunner _processRunner;
    private readonly ICredentialStore _credentials;

    public AgentCliNode(IProcessRunner processRunner, ICredentialStore credentials)
    {
        _processRunner = processRunner;
        _credentials = credentials;

        Inputs = new[]
        {
            new PortDescriptor("task", PortKind.Text),
            new PortDescriptor("workingDirectory", PortKind.Text),
        };
        Outputs = new[]
        {
            new PortDescriptor("stdout", PortKind.Text, true, 1, false, 1),
            new PortDescriptor("stderr", PortKind.Text, true),
            new PortDescriptor("exitCode", PortKind.Text, true),
            new PortDescriptor("error", PortKind.Text, true),
        };
        // Every Routed call in ExecuteAsync passes exactly one of stdout and error as non-null, so
        // each non-failure result carries exactly one of these two ports.
        RoutingOutputs = new[] { "stdout", "error" };

        // All parameters are declared as text with string defaults; ExecuteAsync parses and
        // range-checks each one itself. errorOutputMode is shown only when errorOutput is true,
        // and errorMarker only when the mode is inline.
        Parameters = new[]
        {
            new ParameterDescriptor("tool", PortKind.Text, false, "codex", "Tool", Editor: ParameterEditor.Dropdown,
                Options: AgentCliTemplates.Keys),
            new ParameterDescriptor("task", PortKind.Text, false, null, "Task (used when the input port is unwired)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("model", PortKind.Text, false, "", "Model"),
            new ParameterDescriptor("workingDirectory", PortKind.Text, false, null, "Working directory",
                "Overridden by the working directory input port when wired.", ParameterEditor.FilePath),
            new ParameterDescriptor("extraArgs", PortKind.Text, false, null, "Extra args (one token per line)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("executablePath", PortKind.Text, false, null,
                "Executable path (bypasses PATH + cmd wrap)", null, ParameterEditor.FilePath),
            new ParameterDescriptor("env", PortKind.Text, false, null, "Environment (NAME=value per line)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("secretEnv", PortKind.Text, false, null,
                "Secret env (NAME=secretRef per line)", Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("timeoutSeconds", PortKind.Text, false, "0", "Timeout (s, 0 = none)", Editor: ParameterEditor.Number),
            new ParameterDescriptor("failOnNonZeroExit", PortKind.Text, false, "true", "Fail on non-zero exit", Editor: ParameterEditor.Bool),
            new ParameterDescriptor("failOnError", PortKind.Text, false, "true",
                "Fail on execution error (timeout / launch / exit)", Editor: ParameterEditor.Bool),
            new ParameterDescriptor("errorOutput", PortKind.Text, false, "false",
                "Route tolerated failures to the error port", Editor: ParameterEditor.Bool),
            new ParameterDescriptor("errorTailChars", PortKind.Text, false, "2000", "Error stderr tail (chars)", Editor: ParameterEditor.Number),
            new ParameterDescriptor("errorOutputMode", PortKind.Text, false, "port", "Error output mode",
                Editor: ParameterEditor.Dropdown, Options: new[] { "port", "inline" },
                VisibleWhen: new VisibilityRule("errorOutput", "true")),
            new ParameterDescriptor("errorMarker", PortKind.Text, false, "__AGENT_ERROR__", "Inline error marker",
                VisibleWhen: new VisibilityRule("errorOutputMode", "inline")),
            new ParameterDescriptor("customCommand", PortKind.Text, false, "", "Custom command",
                VisibleWhen: new VisibilityRule("tool", "custom")),
            new ParameterDescriptor("customPromptMode", PortKind.Text, false, "arg", "Custom prompt mode",
                Editor: ParameterEditor.Dropdown, Options: new[] { "arg", "stdin", "none" },
                VisibleWhen: new VisibilityRule("tool", "custom")),
        };

        Descriptor = new NodeDescriptor(
            "agent.cli",
            "Agent CLI",
            "Runs an agentic coding CLI (codex, claude, aider, opencode, gemini, …) non-interactively with a task and " +
            "captures stdout, stderr, exit code, and — under the error-output policy — a bounded failure reason on error.",
            Category: "Agent",
            Icon: "agent-cli");
    }

    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Inputs { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<string> RoutingOutputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // Template (the tool) — or a user-supplied custom command — plus validation.
        var toolName = (input.Param("tool") ?? "codex").Trim();
        AgentCliTemplate template;
        // The custom tool needs both a non-blank command and a recognised prompt mode; either
        // problem fails before the task is even read.
        if (toolName == "custom")
        {
            var customCommand = input.Param("customCommand");
            if (string.IsNullOrWhiteSpace(customCommand))
                return NodeResult.Failure("agent.cli: customCommand is required when tool is 'custom'");
            if (!TryParsePromptMode(input.Param("customPromptMode"), out var customPromptMode))
                return NodeResult.Failure($"agent.cli: customPromptMode must be 'arg', 'stdin', or 'none', got '{input.Param("customPromptMode")}'");
            template = AgentCliTemplates.Custom(customCommand!.Trim(), customPromptMode);
        }
        else if (!AgentCliTemplates.TryGet(toolName, out var foundTemplate))
        {
            return NodeResult.Failure($"agent.cli: unknown tool '{toolName}'");
        }
        else
        {
            template = foundTemplate!;
        }
        // The task port takes precedence over the param.
        var task = input.HasInput("task") ? input.Payload("task")?.ToString() ?? "" : input.Param("task") ?? "";
        // An empty task is accepted only for templates whose prompt mode is None, since otherwise
        // nothing would carry the prompt.
        if (string.IsNullOrWhiteSpace(task) && template.PromptMode != PromptMode.None)
            return NodeResult.Failure("agent.cli: task is required (wire the task port or set the task param)");

        // Up-front validation so a config error fails fast, not after a failed run.
        var timeoutRaw = input.Param("timeoutSeconds") ?? "0";
        // The invariant culture means a value such as "1,000" is rejected, and negatives are
        // rejected too; 0 is passed on as a zero-millisecond timeout.
        if (!int.TryParse(timeoutRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeoutSeconds) || timeoutSeconds < 0)
            return NodeResult.Failure($"timeoutSeconds must be a non-negative integer, got '{timeoutRaw}'");
        // For example 2,147,483 s becomes 2,147,483,000 ms, just under int.MaxValue
        // (2,147,483,647), while 2,147,484 s would not fit.
        if (timeoutSeconds > MaxTimeoutSeconds)
            return NodeResult.Failure($"timeoutSeconds too large (max {MaxTimeoutSeconds})");

        var failOnRaw = (input.Param("failOnNonZeroExit") ?? "true").Trim();
        // bool.TryParse ignores case, so "True" and "FALSE" are accepted.
        if (!bool.TryParse(failOnRaw, out var failOnNonZeroExit))
            return NodeResult.Failure($"failOnNonZeroExit must be 'true' or 'false', got '{failOnRaw}'");
        var failOnErrorRaw = (input.Param("failOnError") ?? "true").Trim();
        if (!bool.TryParse(failOnErrorRaw, out var failOnError))
            return NodeResult.Failure($"failOnError must be 'true' or 'false', got '{failOnErrorRaw}'");

        var errorOutputRaw = (input.Param("errorOutput") ?? "false").Trim();
        if (!bool.TryParse(errorOutputRaw, out var errorOutput))
            return NodeResult.Failure($"errorOutput must be 'true' or 'false', got '{errorOutputRaw}'");
        var tailRaw = (input.Param("errorTailChars") ?? "2000").Trim();
        // The tail length is only handed to ProcessCapture.ErrorReason when a failure reason is
        // built.
        if (!int.TryParse(tailRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var errorTailChars) || errorTailChars < 0)
            return NodeResult.Failure($"errorTailChars must be a non-negative integer, got '{tailRaw}'");
        var modeRaw = (input.Param("errorOutputMode") ?? "port").Trim();
        // The mode is validated even when errorOutput is false, so a bad value fails the run
        // regardless.
        if (modeRaw is not ("port" or "inline"))
            return NodeResult.Failure($"errorOutputMode must be 'port' or 'inline', got '{modeRaw}'");
        // Inline therefore implies errorOutput, which is why every failure branch below tests
        // inline before errorOutput.
        var inline = errorOutput && modeRaw == "inline";
        // The marker is not trimmed, and an empty parameter is kept as an empty prefix; only null
        // falls back to the default.
        var errorMarker = input.Param("errorMarker") ?? "__AGENT_ERROR__";

        string? workingDirectory = null;
        // A blank value leaves workingDirectory null in the request.
        var wiredWorkingDirectory = input.WiredOrParam("workingDirectory");
        if (!string.IsNullOrWhiteSpace(wiredWorkingDirectory))
        {
            // The path is resolved to a full path first, so the existence check and the error
            // message both use the resolved form.
            workingDirectory = ProjectPath.Full(_processRunner, wiredWorkingDirectory);
            if (!Directory.Exists(workingDirectory))
                return NodeResult.Failure($"working directory not found: {workingDirectory}");
        }

        // Plain env lines and secretEnv references resolved through the credential store are
        // merged into one overlay; any parse or lookup error becomes the failure message.
        if (!EnvironmentOverlay.TryBuild(input.Param("env"), input.Param("secretEnv"), _credentials, out var environment, out var envError))
            return NodeResult.Failure(envError!);

        // Each non-blank line becomes one argument and is not trimmed, so "--a\r\n\r\n --b" yields
        // "--a" and " --b".
        var extraArgs = SplitNonBlankLines(input.Param("extraArgs") ?? "");
        // The template decides whether the task goes into the argument list or into stdin,
        // according to its prompt mode.
        var (args, stdin) = template.BuildArgs(task, input.Param("model"), extraArgs);
        var executablePath = input.Param("executablePath");
        var isWindows = OperatingSystem.IsWindows();

        // A non-null reason stops the run before any process starts.
        var unsafeReason = AgentLaunch.CmdUnsafeReason(template.Executable, args, isWindows, executablePath);
        if (unsafeReason is not null)
            return NodeResult.Failure(
                $"agent.cli: cannot safely launch '{toolName}' on Windows because the invocation contains {unsafeReason}; " +
                "set executablePath to a real executable, or use a stdin-mode tool (codex) or custom stdin mode.");

        // The plan supplies the actual file name, argv and raw argument line that go into the
        // request.
        var plan = AgentLaunch.Resolve(template.Executable, executablePath, args, isWindows);

        var request = new ProcessRequest(
            plan.FileName,
            plan.Argv,
            workingDirectory,
            environment,
            stdin,
            timeoutSeconds * 1000,
            MaxStdoutChars,
            Demuxed: true,
            RawArgumentLine: plan.RawArgumentLine);

        // Error path (launch failure / timeout): tolerated → inline strings / the dedicated
        // error port / a warning; intolerant → a hard failure.
        ProcessResult result;
        try
        {
            // Only ProcessStartException is caught here; any other exception, including
            // cancellation, propagates to the caller.
            result = await _processRunner.RunAsync(request, ct).ConfigureAwait(false);
        }
        catch (ProcessStartException ex)
        {
            // Launch failures use exit code 127 in every branch. The order is inline marker, then
            // error port, then hard failure if failOnError, else a warning with empty stdout.
            var startReason = $"agent CLI not found: {ex.FileName}";
            var reason = ProcessCapture.ErrorReason("agent CLI", "launch", null, startReason, errorTailChars);
            if (inline) return Routed(errorMarker + reason, startReason, 127, error: null, warning: startReason);
            if (errorOutput) return Routed(null, startReason, 127, error: reason, warning: startReason);
            if (failOnError) return NodeResult.Failure(startReason);
            return Routed(stdout: "", stderr: startReason, exitCode: 127, error: null, warning: startReason);
        }
        // Both streams are finished with their truncation flags before any branch uses them, so
        // the tolerated timeout path can still emit the partial stdout.
        var stdout = ProcessCapture.Finish(result.StdOut, result.StdOutTruncated, "stdout");
        var stderr = ProcessCapture.Finish(result.StdErr, result.StdErrTruncated, "stderr");

        // Timeouts use exit code 124 and the same branch order as launch failures. failOnError is
        // consulted only when errorOutput is false.
        if (result.TimedOut)
        {
            var timeoutReason = $"agent CLI timed out after {timeoutSeconds}s";
            var reason = ProcessCapture.ErrorReason("agent CLI", "timeout", null, timeoutReason, errorTailChars);
            if (inline) return Routed(errorMarker + reason, timeoutReason, 124, error: null, warning: timeoutReason);
            if (errorOutput) return Routed(null, timeoutReason, 124, error: reason, warning: timeoutReason);
            if (failOnError) return NodeResult.Failure(timeoutReason);
            return Routed(stdout, timeoutReason, 124, error: null, warning: timeoutReason);
        }

        // With failOnNonZeroExit false, a non-zero exit skips all error handling and ends in the
        // final Routed call with just a warning.
        var nonZeroFails = result.ExitCode != 0 && failOnNonZeroExit;
        if (inline && nonZeroFails)
            return Routed(errorMarker + ProcessCapture.ErrorReason("agent CLI", "nonzero-exit", result.ExitCode, stderr, errorTailChars),
                stderr, result.ExitCode, error: null, ProcessCapture.ExitSummary("agent CLI", result.ExitCode));
        if (errorOutput && nonZeroFails)
            return Routed(null, stderr, result.ExitCode,
                error: ProcessCapture.ErrorReason("agent CLI", "nonzero-exit", result.ExitCode, stderr, errorTailChars),
                warning: ProcessCapture.ExitSummary("agent CLI", result.ExitCode));

        // A hard failure needs both flags. With failOnError false, the exit is tolerated and
        // reported as a warning.
        if (failOnError && failOnNonZeroExit && result.ExitCode != 0)
            return NodeResult.Failure(ProcessCapture.FailureMessage("agent CLI", result.ExitCode, stderr));

        // This covers success and tolerated non-zero exits. For example exit code 3 with
        // failOnNonZeroExit false still emits stdout, stderr, "3" and an exit summary warning.
        return Routed(stdout, stderr, result.ExitCode, error: null,
            warning: result.ExitCode != 0 ? ProcessCapture.ExitSummary("agent CLI", result.ExitCode) : null);
    }

    /// <summary>
    /// stderr and exitCode are always emitted, while stdout and error are added only when non-null.
    /// The exit code is written in the invariant culture, and a warning, when present, is attached
    /// by copying the result with a one-element Warnings list.
    /// </summary>
    private static NodeResult Routed(string? stdout, string? stderr, int exitCode, string? error, string? warning)
    {
        var m = new Dictionary<string, IReadOnlyList<Message>>
        {
            ["stderr"] = new[] { new Message(stderr, MessageMetadata.Empty) },
            ["exitCode"] = new[] { new Message(exitCode.ToString(CultureInfo.InvariantCulture), MessageMetadata.Empty) },
        };
        if (stdout is not null) m["stdout"] = new[] { new Message(stdout, MessageMetadata.Empty) };
        if (error is not null) m["error"] = new[] { new Message(error, MessageMetadata.Empty) };
        var result = NodeResult.Of(m);
        return warning is null ? result : result with { Warnings = new[] { warning } };
    }

    /// <summary>Largest accepted agent.cli timeout: a larger number would overflow the
    /// <c>×1000</c> it becomes.</summary>
    private const int MaxTimeoutSeconds = 2_147_483;

    /// <summary>
    /// 10,485,760 is 10 × 1024 × 1024, passed to the runner as the stdout capture limit.
    /// </summary>
    private const int MaxStdoutChars = 10_485_760;

    /// <summary>
    /// Null means arg; the value is trimmed and lower-cased first, so " STDIN " is accepted. An
    /// unknown value returns false with mode set to Arg.
    /// </summary>
    private static bool TryParsePromptMode(string? value, out PromptMode mode)
    {
        switch ((value ?? "arg").Trim().ToLowerInvariant())
        {
            case "arg": mode = PromptMode.Arg; return true;
            case "stdin": mode = PromptMode.Stdin; return true;
            case "none": mode = PromptMode.None; return true;
            default: mode = PromptMode.Arg; return false;
        }
    }

    /// <summary>
    /// CRLF is normalised to LF before splitting, so Windows line endings leave no stray carriage
    /// returns on the tokens.
    /// </summary>
    private static List<string> SplitNonBlankLines(string text) =>
        text.Replace("\r\n", "\n").Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
}
