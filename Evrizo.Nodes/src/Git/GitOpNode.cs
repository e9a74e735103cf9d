using System.Globalization;
using System.Linq;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Git;

/// <summary>
/// <c>git.op</c> — runs one local git operation and captures stdout, stderr, and
/// the exit code. Supported operations: status, diff, log, show, branch,
/// rev-parse, add, commit. It shells out to the real <c>git</c> on <c>PATH</c>.
/// </summary>
public sealed class GitOpNode : INode
{
    /// <summary>The operations this node supports. Anything else fails the run
    /// before any process is spawned.</summary>
    private static readonly IReadOnlyList<string> Ops =
        ["status", "diff", "log", "show", "branch", "rev-parse", "add", "commit"];

    /// <summary>Operations that take a ref / range / commit as their target.</summary>
    private static readonly HashSet<string> RefOps = ["diff", "log", "show", "rev-parse"];

    /// <summary>Operations that take a pathspec list after a <c>--</c> separator.</summary>
    private static readonly HashSet<string> PathOps = ["add", "diff", "log", "show"];

    /// <summary>
    /// Non-interactive framing prefixed to every argv. A node run must never
    /// freeze on a pager, on the user's editor, or on a signing agent — so
    /// <c>--no-pager</c>, a no-op <c>core.editor</c>, and <c>commit.gpgsign=false</c>
    /// are always in front, with an empty stdin as the answer to any residual prompt.
    /// </summary>
    private static readonly string[] NonInteractivePrefix =
        ["--no-pager", "-c", "core.editor=true", "-c", "commit.gpgsign=false"];

    private IProcessRunner processRunner;

    public GitOpNode(IProcessRunner processRunner)
    {
        this.processRunner = processRunner;

        Descriptor = new NodeDescriptor(
            Type: "git.op",
            DisplayName: "Git Op",
            Description: "Runs a local git operation (status, diff, log, show, branch, rev-parse, add, commit) and captures stdout, stderr, and exit code.",
            Category: "Git",
            Icon: "git");

        // The single signal input only triggers the run. No input value is read in ExecuteAsync;
        // all behaviour comes from the parameters.
        Inputs = [new PortDescriptor("in", PortKind.Execution, false, 1, false, 0)];

        Outputs =
        [
            new PortDescriptor("stdout", PortKind.Text, true, 1, false, 1),
            new PortDescriptor("stderr", PortKind.Text, true, 1, false, 0),
            new PortDescriptor("exitCode", PortKind.Text, true, 1, false, 0),
        ];

        Parameters =
        [
            new ParameterDescriptor(
                Name: "operation",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "status",
                Label: "Operation",
                Editor: ParameterEditor.Dropdown,
                // `status` is read-only and therefore the safest default to drop a
                // human into the dialog on.
                Options: Ops),
            new ParameterDescriptor(
                Name: "repository",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "",
                Label: "Repository",
                Editor: ParameterEditor.FilePath),
            new ParameterDescriptor(
                Name: "ref",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "",
                Label: "Ref (commit/branch/range)",
                Editor: ParameterEditor.Text,
                VisibleWhen: new VisibilityRule("operation", ["diff", "log", "show", "rev-parse"])),
            new ParameterDescriptor(
                Name: "message",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "",
                Label: "Commit message",
                Editor: ParameterEditor.Multiline,
                VisibleWhen: new VisibilityRule("operation", ["commit"])),
            new ParameterDescriptor(
                Name: "paths",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "",
                Label: "Paths (one per line)",
                Editor: ParameterEditor.Multiline,
                VisibleWhen: new VisibilityRule("operation", ["add", "diff", "log", "show"])),
            new ParameterDescriptor(
                Name: "args",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "",
                Label: "Extra args (one token per line)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor(
                Name: "timeoutSeconds",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "0",
                Label: "Timeout (s, 0 = none)",
                Editor: ParameterEditor.Number),
            new ParameterDescriptor(
                Name: "failOnNonZeroExit",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "true",
                Label: "Fail on non-zero exit",
                Editor: ParameterEditor.Bool),
        ];
    }

    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Inputs { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // An absent operation falls back to status. The match is case-sensitive after trimming, so
        // "Status" fails.
        var op = (input.Param("operation") ?? "status").Trim();
        if (!Ops.Contains(op))
        {
            return NodeResult.Failure($"git.op: unknown operation '{op}'");
        }

        var timeoutRaw = input.Param("timeoutSeconds") ?? "0";
        if (!int.TryParse(timeoutRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeoutSeconds)
            || timeoutSeconds < 0)
        {
            return NodeResult.Failure($"timeoutSeconds must be a non-negative integer, got '{timeoutRaw}'");
        }
        // The cap is int.MaxValue / 1000, so the later timeoutSeconds * 1000 always fits in an
        // int. For example, 2147483 * 1000 = 2,147,483,000, which is at most 2,147,483,647, while
        // 2147484 would overflow.
        if (timeoutSeconds > 2147483)
        {
            return NodeResult.Failure($"timeoutSeconds too large (max {int.MaxValue / 1000})");
        }

        var failRaw = (input.Param("failOnNonZeroExit") ?? "true").Trim();
        // The value is trimmed first. bool.TryParse accepts any casing of true or false, but not
        // values such as "1" or "yes".
        if (!bool.TryParse(failRaw, out var failOnNonZero))
        {
            return NodeResult.Failure($"failOnNonZeroExit must be 'true' or 'false', got '{failRaw}'");
        }

        var gitRef = (input.Param("ref") ?? "").Trim();
        // A ref beginning with '-' would parse as an option; flags belong in args.
        if (RefOps.Contains(op) && gitRef.StartsWith('-'))
        {
            return NodeResult.Failure("git.op: ref must not start with '-' (use args for flags)");
        }

        var message = input.Param("message") ?? "";
        // The message is not trimmed. A whitespace-only message is rejected, but leading and
        // trailing spaces in a valid one are passed through as given.
        if (op == "commit" && string.IsNullOrWhiteSpace(message))
        {
            // Without -m, git would fall back to an interactive editor.
            return NodeResult.Failure(
                "git.op commit: message is required — git would open an interactive editor");
        }

        var extraArgs = SplitNonBlankLines(input.Param("args") ?? "");
        var paths = SplitNonBlankLines(input.Param("paths") ?? "");

        // `git add` with neither a pathspec nor an extra arg stages nothing.
        if (op == "add" && paths.Count == 0 && extraArgs.Count == 0)
        {
            return NodeResult.Failure("git.op add: a pathspec is required (e.g. '.' — a bare 'git add' is a no-op)");
        }

        string? repository = null;
        var repositoryRaw = input.Param("repository");
        if (!string.IsNullOrWhiteSpace(repositoryRaw))
        {
            // A relative path resolves against the project (in the ADE host) or this process's
            // current directory. When the repository is blank, WorkingDirectory stays null and the
            // runner's default directory applies.
            repository = ProjectPath.Full(processRunner, repositoryRaw);
            if (!Directory.Exists(repository))
            {
                return NodeResult.Failure($"repository not found: {repository}");
            }
        }

        var argv = BuildArgv(op, gitRef, message, extraArgs, paths);
        var request = new ProcessRequest(
            FileName: "git",
            Arguments: argv,
            WorkingDirectory: repository,
            Environment: new Dictionary<string, string>
            {
                // A dialog that pops up is a frozen process: no prompting for
                // credentials, and no pager — both re-declared defensively.
                ["GIT_TERMINAL_PROMPT"] = "0",
                ["GIT_PAGER"] = "cat",
            },
            StandardInput: "",
            TimeoutMilliseconds: timeoutSeconds * 1000);

        ProcessResult result;
        try
        {
            result = await processRunner.RunAsync(request, ct).ConfigureAwait(false);
        }
        catch (ProcessStartException)
        {
            return NodeResult.Failure("git not found on PATH");
        }

        // Both streams are finished before any failure check, although only stderr feeds a failure
        // message.
        var stdout = ProcessCapture.Finish(result.StdOut, result.StdOutTruncated, "stdout");
        var stderr = ProcessCapture.Finish(result.StdErr, result.StdErrTruncated, "stderr");

        // The timeout is checked before the exit code, so a killed process reports the timeout
        // rather than whatever exit code it was given.
        if (result.TimedOut)
        {
            return NodeResult.Failure($"git timed out after {timeoutSeconds}s");
        }
        if (failOnNonZero && result.ExitCode != 0)
        {
            return NodeResult.Failure(ProcessCapture.FailureMessage("git", result.ExitCode, stderr));
        }

        var success = NodeResult.Success(new Dictionary<string, object>
        {
            ["stdout"] = stdout,
            ["stderr"] = stderr,
            ["exitCode"] = result.ExitCode.ToString(CultureInfo.InvariantCulture),
        });
        // With failOnNonZeroExit=false, a non-zero exit still counts as success. Downstream nodes
        // must read exitCode to tell the two cases apart.
        return result.ExitCode == 0
            ? success
            // failOnNonZeroExit=false + non-zero: the run keeps its exit code in the
            // output, the warning keeps it visible.
            : success with { Warnings = [ProcessCapture.ExitSummary("git", result.ExitCode)] };
    }

    /// <summary>
    /// Builds the argv: the non-interactive prefix and the operation, then for
    /// <c>commit</c> the message and extra args; otherwise the extra args, the ref
    /// for ref-taking operations, and a <c>--</c>-separated pathspec list for
    /// path-taking operations.
    /// </summary>
    private static List<string> BuildArgv(
        string op, string gitRef, string message, List<string> extraArgs, List<string> paths)
    {
        // The non-interactive prefix must come before the operation, because git reads -c and
        // --no-pager only as global options ahead of the subcommand.
        var argv = new List<string>(NonInteractivePrefix) { op };

        // For commit, the ref and paths are ignored. Extra args follow the message, so an extra -m
        // adds a further paragraph rather than replacing it.
        if (op == "commit")
        {
            argv.Add("-m");
            argv.Add(message);
            argv.AddRange(extraArgs);
            return argv;
        }

        // Extra args go before the ref and the pathspec, so the ref and paths always stay the
        // trailing positional arguments.
        argv.AddRange(extraArgs);
        if (gitRef.Length > 0 && RefOps.Contains(op))
        {
            argv.Add(gitRef);
        }
        if (paths.Count > 0 && PathOps.Contains(op))
        {
            // The separator makes git read every following token as a path, even one that looks
            // like a branch name or starts with '-'.
            argv.Add("--");
            argv.AddRange(paths);
        }
        return argv;
    }

    /// <summary>
    /// Splits the text into lines and drops blank ones. Every surviving token is
    /// passed as one argv element with no shell involved.
    /// </summary>
    private static List<string> SplitNonBlankLines(string text)
    {
        // Lines are not trimmed, so surrounding spaces stay inside the token. Only lines that are
        // empty or all whitespace are dropped. A lone '\r' without '\n' is not treated as a line
        // break.
        return text.Replace("\r\n", "\n").Split('\n')
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();
    }
}

public sealed class GitOpNodeFactory : INodeFactory
{
    private IProcessRunner processRunner;

    public GitOpNodeFactory(IProcessRunner processRunner)
    {
        this.processRunner = processRunner;
        // One node is built here only to derive the definition. Create returns a fresh node on
        // every call, all sharing the same runner.
        Definition = NodeDefinition.FromNode(new GitOpNode(processRunner));
    }

    public NodeDefinition Definition { get; }

    public INode Create() => new GitOpNode(processRunner);
}
