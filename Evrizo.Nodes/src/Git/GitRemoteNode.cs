using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Git;

/// <summary>
/// <para><c>git.remote</c> — runs a network/auth or working-tree Git operation (<c>clone</c>,
/// <c>fetch</c>, <c>pull</c>, <c>push</c>, <c>checkout</c>, <c>worktree-add</c>,
/// <c>worktree-list</c>, <c>worktree-remove</c>) and captures stdout/stderr/exit code.</para>
/// <para><b>Credentials:</b> the <c>credentialRef</c> parameter carries a secret name that is
/// resolved through <see cref="ICredentialStore"/>. For a network operation the token reaches git
/// only through the <c>EVRIZO_GIT_*</c> environment variables, read by a transient credential
/// helper selected with <c>-c credential.helper=...</c> before the subcommand. It is never placed
/// on the command line, never persisted into the repository's <c>.git/config</c>, and captured
/// stdout/stderr and failure messages are scrubbed of it (<see cref="CredentialSupport"/>).</para>
/// <list type="bullet">
/// <item>argv only (the runner does no shell expansion); every user value rides as a separate
/// argument.</item>
/// <item>Argv option injection is blocked: <c>url</c> must not start with '-' for
/// <c>clone</c>, <c>remote</c>/<c>ref</c> must not start with '-' for the operations that take
/// them, and <c>worktreePath</c> must not start with '-'. <c>--</c> separates the clone URL
/// from the preceding options.</item>
/// <item>Non-interactive: <c>GIT_TERMINAL_PROMPT=0</c>, <c>GIT_ASKPASS=""</c> on network ops,
/// <c>GIT_PAGER=cat</c>, <c>--no-pager</c>, <c>-c core.editor=true</c>,
/// <c>-c commit.gpgsign=false</c>, and <c>-c credential.helper=</c> to reset the configured
/// helper chain on network ops.</item>
/// <item>Push is gated behind <c>allowPush=true</c> and takes a plain branch only.</item>
/// <item>Captured stdout is capped at 10 MiB; <c>timeoutSeconds</c> (0 = none) is limited to
/// 2,147,483 s.</item>
/// </list>
/// </summary>
public sealed class GitRemoteNode : INode
{
    /// <summary>
    /// Transient credential helper that answers a <c>get</c> request with the username and token
    /// taken from the process environment.
    /// </summary>
    public const string CredentialHelper =
        "!f() { test \"$1\" = get && printf 'username=%s\\npassword=%s\\n' \"$EVRIZO_GIT_USERNAME\" \"$EVRIZO_GIT_TOKEN\"; }; f";

    /// <summary>The eight supported Git operations.</summary>
    private static readonly IReadOnlyList<string> Ops =
        new[]
        {
            "clone", "fetch", "pull", "push", "checkout",
            "worktree-add", "worktree-list", "worktree-remove",
        };

    /// <summary>Operations that talk to a remote and so can carry credentials.</summary>
    private static readonly HashSet<string> NetworkOps = new(StringComparer.Ordinal)
    {
        "clone", "fetch", "pull", "push",
    };

    /// <summary>Operations that take a <c>remote</c> parameter.</summary>
    private static readonly HashSet<string> RemoteOps = new(StringComparer.Ordinal)
    { "fetch", "pull", "push" };

    /// <summary>Operations that take a <c>ref</c> parameter (validated against option injection).</summary>
    private static readonly HashSet<string> RefOps = new(StringComparer.Ordinal)
    { "clone", "fetch", "pull", "push", "checkout", "worktree-add" };

    /// <summary>Operations whose <c>worktreePath</c> must not start with '-'.</summary>
    private static readonly HashSet<string> WorktreePathOps = new(StringComparer.Ordinal)
    { "worktree-add", "worktree-remove" };

    /// <summary>Operations that honor a shallow <c>depth</c>.</summary>
    private static readonly HashSet<string> DepthOps = new(StringComparer.Ordinal)
    { "clone", "fetch" };

    /// <summary>
    /// The prepended spec's non-interactive/identity switches: <c>--no-pager</c> keeps every
    /// operation one-shot (no paging however large the output); <c>core.editor=true</c> makes
    /// a merge/pull that would open an editor run <c>true</c> and exit zero instead of
    /// blocking; <c>commit.gpgsign=false</c> pins signing off so a runner/repo config can't
    /// make a merge, pull (when it merges or rebases), or worktree-add fail/prompt on an
    /// unsigned-commit environment.
    /// </summary>
    private static readonly string[] NonInteractivePrefix =
    {
        "--no-pager",
        "-c", "core.editor=true",
        "-c", "commit.gpgsign=false",
    };

    /// <summary>Git trace variables forced to "0" when a credential is in the environment.</summary>
    private static readonly string[] TraceDisableTargets =
    {
        "GIT_TRACE", "GIT_TRACE_PACKET", "GIT_TRACE_PERFORMANCE", "GIT_TRACE_SETUP",
        "GIT_TRACE_SHALLOW", "GIT_TRACE_REFS", "GIT_TRACE_CURL", "GIT_CURL_VERBOSE",
        "GIT_TRACE2", "GIT_TRACE2_EVENT", "GIT_TRACE2_PERF",
    };

    public GitRemoteNode(IProcessRunner processRunner, ICredentialStore credentials)
    {
        this.processRunner = processRunner;
        this.credentials = credentials;
        Descriptor = new NodeDescriptor(
            Type: "git.remote",
            DisplayName: "Git Remote",
            Description:
                "Runs a network/auth or working-tree git operation (clone, fetch, pull, push, " +
                "checkout, worktree add/list/remove) and captures stdout, stderr, and exit code.",
            Category: "Git",
            Icon: "git-remote");

        Inputs = new[] { new PortDescriptor("in", PortKind.Execution, false) };
        Outputs = new[]
        {
            new PortDescriptor("stdout", PortKind.Data, true, 1, false, 1),
            new PortDescriptor("stderr", PortKind.Data, true),
            new PortDescriptor("exitCode", PortKind.Data, true),
        };

        Parameters = new[]
        {
            new ParameterDescriptor("operation", PortKind.Data, false, "clone", "Operation",
                Editor: ParameterEditor.Dropdown, Options: Ops),
            new ParameterDescriptor("url", PortKind.Data, false, "", "Repository URL",
                VisibleWhen: new VisibilityRule("operation", new[] { "clone" })),
            new ParameterDescriptor("repository", PortKind.Data, false, "", "Repository (clone target / existing repo)",
                Editor: ParameterEditor.Directory),
            new ParameterDescriptor("remote", PortKind.Data, false, "origin", "Remote",
                VisibleWhen: new VisibilityRule("operation", new[] { "fetch", "pull", "push" })),
            new ParameterDescriptor("ref", PortKind.Data, false, "", "Ref (branch/commit)",
                VisibleWhen: new VisibilityRule("operation", new[] { "clone", "fetch", "pull", "push", "checkout", "worktree-add" })),
            new ParameterDescriptor("worktreePath", PortKind.Data, false, "", "Worktree path",
                Editor: ParameterEditor.Directory,
                VisibleWhen: new VisibilityRule("operation", new[] { "worktree-add", "worktree-remove" })),
            new ParameterDescriptor("credentialRef", PortKind.Data, false, "", "Credential (token secret name)",
                Editor: ParameterEditor.Credential,
                VisibleWhen: new VisibilityRule("operation", new[] { "clone", "fetch", "pull", "push" })),
            new ParameterDescriptor("username", PortKind.Data, false, "x-access-token", "Auth username",
                VisibleWhen: new VisibilityRule("operation", new[] { "clone", "fetch", "pull", "push" })),
            new ParameterDescriptor("depth", PortKind.Data, false, "0", "Shallow depth (0 = full)",
                Editor: ParameterEditor.Number,
                VisibleWhen: new VisibilityRule("operation", new[] { "clone", "fetch" })),
            new ParameterDescriptor("args", PortKind.Data, false, "", "Extra args (one token per line)",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor("allowPush", PortKind.Data, false, "false", "Allow push",
                Editor: ParameterEditor.Bool, VisibleWhen: new VisibilityRule("operation", new[] { "push" })),
            new ParameterDescriptor("timeoutSeconds", PortKind.Data, false, "0", "Timeout (s, 0 = none)",
                Editor: ParameterEditor.Number),
            new ParameterDescriptor("failOnNonZeroExit", PortKind.Data, false, "true", "Fail on non-zero exit",
                Editor: ParameterEditor.Bool),
        };
    }

    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Inputs { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // A missing operation defaults to clone. Matching is ordinal and case-sensitive after
        // trimming, so "Clone" is rejected.
        var operation = (input.Param("operation") ?? "clone").Trim();
        if (!Ops.Contains(operation))
        {
            return NodeResult.Failure("git.remote: unknown operation '" + operation + "'");
        }

        // This runs before the operation-specific checks, so a malformed timeout fails every
        // operation.
        if (!TryParseNonNegativeInt(input.Param("timeoutSeconds"), "timeoutSeconds", out var timeoutSeconds, out var timeoutError))
        {
            return NodeResult.Failure(timeoutError!);
        }

        // The cap keeps timeoutSeconds * 1000 inside an int: 2,147,483 s is 2,147,483,000 ms, just
        // under int.MaxValue (2,147,483,647). One second more would overflow the millisecond
        // timeout passed to the runner.
        if (timeoutSeconds > 2147483)
        {
            return NodeResult.Failure($"timeoutSeconds too large (max {2147483})");
        }

        // bool.TryParse accepts "true" and "false" in any letter case; anything else, including
        // empty text, fails the node.
        var failOnText = (input.Param("failOnNonZeroExit") ?? "true").Trim();
        if (!bool.TryParse(failOnText, out var failOnNonZeroExit))
        {
            return NodeResult.Failure("failOnNonZeroExit must be 'true' or 'false', got '" + failOnText + "'");
        }

        // A bad depth only fails clone and fetch, the operations that use it. For any other
        // operation the parse error is ignored and depth never reaches argv, because BuildArgv
        // reads it only in those two cases.
        if (!TryParseNonNegativeInt(input.Param("depth"), "depth", out var depth, out var depthError)
            && DepthOps.Contains(operation))
        {
            return NodeResult.Failure(depthError!);
        }

        var url = (input.Param("url") ?? "").Trim();
        var remote = (input.Param("remote") ?? "origin").Trim();
        var gitRef = (input.Param("ref") ?? "").Trim();
        var worktreePath = (input.Param("worktreePath") ?? "").Trim();
        var extraArgs = SplitNonBlankLines(input.Param("args") ?? "");

        // Injection checks run before the emptiness checks. An empty url passes this check and is
        // rejected further down.
        if (operation == "clone" && url.StartsWith('-'))
        {
            return NodeResult.Failure(
                "git.remote: url must not start with '-' (use args for flags)");
        }

        if (RemoteOps.Contains(operation) && remote.StartsWith('-'))
        {
            return NodeResult.Failure(
                "git.remote: remote must not start with '-'");
        }

        if (RefOps.Contains(operation) && gitRef.StartsWith('-'))
        {
            return NodeResult.Failure(
                "git.remote: ref must not start with '-' (use args for flags)");
        }

        // A refspec of "+dest:src", "src:dest", or ":dest" retargets/deletes remote
        // refs; require a plain branch name.
        if (operation == "push" && (gitRef.StartsWith('+') || gitRef.Contains(':')))
        {
            return NodeResult.Failure(
                "git.remote push: ref must be a plain branch (no '+force' or 'src:dst'/':delete' refspec)");
        }

        // The check runs on the raw text, before GetFullPath. Once canonicalized, the path would
        // no longer start with '-'.
        if (WorktreePathOps.Contains(operation) && worktreePath.StartsWith('-'))
        {
            return NodeResult.Failure(
                "git.remote: worktreePath must not start with '-'");
        }

        if (operation == "clone" && url.Length == 0)
        {
            return NodeResult.Failure("git.remote clone: url is required");
        }

        if (operation == "checkout" && gitRef.Length == 0)
        {
            return NodeResult.Failure("git.remote checkout: ref is required");
        }

        if (WorktreePathOps.Contains(operation) && worktreePath.Length == 0)
        {
            return NodeResult.Failure($"git.remote {operation}: worktreePath is required");
        }

        // The repository is required for every operation: for clone it is the target directory,
        // and for the rest it is the -C directory.
        var repositoryText = (input.Param("repository") ?? "").Trim();
        if (repositoryText.Length == 0)
        {
            return NodeResult.Failure("git.remote: repository is required");
        }

        // Canonicalize to an absolute path before the existence check and before it reaches git.
        var repository = ProjectPath.Full(processRunner, repositoryText);
        if (operation != "clone" && !Directory.Exists(repository))
        {
            return NodeResult.Failure($"repository not found: {repository}");
        }

        if (WorktreePathOps.Contains(operation))
        {
            // The path is canonicalized for both worktree operations. Only remove requires it to
            // exist; add expects git to create it.
            worktreePath = ProjectPath.Full(processRunner, worktreePath);
            if (operation == "worktree-remove" && !Directory.Exists(worktreePath))
            {
                return NodeResult.Failure($"git.remote worktree-remove: worktree path not found: {worktreePath}");
            }
        }

        if (operation == "push")
        {
            // Push rewrites the remote, so it is gated behind an explicit opt-in, and requires
            // an explicit remote + branch (never defaulting to the remote's configured push target).
            var allowPushText = (input.Param("allowPush") ?? "false").Trim();
            if (!bool.TryParse(allowPushText, out var allowPush))
            {
                return NodeResult.Failure("allowPush must be 'true' or 'false', got '" + allowPushText + "'");
            }
            // The check fails closed: allowPush is validated, and must be true, only when the
            // operation is push. For other operations its value is never parsed.
            if (!allowPush)
            {
                return NodeResult.Failure(
                    "git.remote push: blocked — set allowPush=true to permit a push (it writes to the remote)");
            }
            // remote defaults to "origin" when the parameter is absent. An explicitly blank value
            // trims to empty and is rejected here.
            if (remote.Length == 0)
            {
                return NodeResult.Failure("git.remote push: remote is required");
            }
            if (gitRef.Length == 0)
            {
                return NodeResult.Failure("git.remote push: ref (branch) is required");
            }
        }

        string? token = null;
        var credentialRef = (input.Param("credentialRef") ?? "").Trim();
        // A username parameter that is present but blank trims to empty and is passed to the
        // helper as an empty username.
        var username = (input.Param("username") ?? "x-access-token").Trim();
        // Credentials are resolved only for network operations. A credentialRef set on checkout or
        // worktree-* is ignored, and no token enters the environment.
        if (credentialRef.Length > 0 && NetworkOps.Contains(operation))
        {
            if (!CredentialSupport.TryResolveKey(credentials, credentialRef, out token, out var resolveError))
            {
                return NodeResult.Failure(resolveError);
            }
            // A CR, LF or NUL in the token or username would corrupt the helper's output and
            // defeat the line-oriented redaction of captured output.
            if (HasControlChar(token))
            {
                return NodeResult.Failure(
                    "git.remote: the credential for '" + credentialRef
                    + "' contains a newline/control character and cannot be used");
            }
            if (HasControlChar(username))
            {
                return NodeResult.Failure("git.remote: username contains a newline/control character");
            }
        }

        // The helper is requested only when a token was resolved. A network operation without
        // credentialRef still gets the helper reset, so git cannot fall back to stored
        // credentials.
        var argv = BuildArgv(operation, url, repository, remote, gitRef, worktreePath, depth, extraArgs, token != null);

        // The runner does no shell expansion.
        var env = new Dictionary<string, string>
        {
            // Forbid the askpass/username/password prompt entirely.
            ["GIT_TERMINAL_PROMPT"] = "0",
            // Override any GIT_PAGER the host environment pins; "cat" always exists.
            ["GIT_PAGER"] = "cat",
        };

        // An empty GIT_ASKPASS overrides any host-configured askpass program on
        // clone/fetch/pull/push.
        if (NetworkOps.Contains(operation))
        {
            // Set only for network operations. Local operations never authenticate, so they keep
            // the host's askpass setting untouched.
            env["GIT_ASKPASS"] = "";
        }

        // Token in the environment for the transient credential helper; neither it nor the
        // username is persisted into .git/config nor logged. All trace knobs are switched off
        // so the token cannot end up in trace output.
        if (token != null)
        {
            env["EVRIZO_GIT_TOKEN"] = token;
            env["EVRIZO_GIT_USERNAME"] = username;
            // Trace output is written by git itself, outside captured stdout, so Redact cannot
            // scrub it. The trace variables are therefore forced off whenever the token is in the
            // environment.
            foreach (var traceVar in TraceDisableTargets)
            {
                env[traceVar] = "0";
            }

            // GIT_TRACE2_ENV_VARS / GIT_TRACE2_CONFIG_PARAMS name variables and config that
            // trace2 logs; emptying them keeps the credential variables out of any trace.
            env["GIT_TRACE2_ENV_VARS"] = "";
            env["GIT_TRACE2_CONFIG_PARAMS"] = "";
        }

        // Standard input is empty, so any read git attempts hits EOF instead of hanging. A timeout
        // of 0 means no limit.
        var request = new ProcessRequest(
            "git",
            argv,
            WorkingDirectory: null,
            Environment: env!,
            StandardInput: "",
            TimeoutMilliseconds: timeoutSeconds * 1000,
            MaxOutputBytes: ProcessCapture.MaxCaptureBytes);

        ProcessResult result;
        try
        {
            result = await processRunner.RunAsync(request, ct).ConfigureAwait(false);
        }
        catch (ProcessStartException)
        {
            return NodeResult.Failure("git not found on PATH");
        }

        // The captures are finished before the timeout check. The timeout failure message itself
        // carries no git output, so it needs no redaction.
        var stdout = ProcessCapture.Finish(result.StdOut, result.StdOutTruncated, "stdout");
        var stderr = ProcessCapture.Finish(result.StdErr, result.StdErrTruncated, "stderr");

        // A timeout fails the node even when failOnNonZeroExit is false, because the exit code is
        // not meaningful then.
        if (result.TimedOut)
        {
            return NodeResult.Failure($"git timed out after {timeoutSeconds}s");
        }

        // By default a non-zero exit fails the node (message redacted — git can echo a
        // credentialed remote URL). When failOnNonZeroExit=false the non-zero exit is
        // reported as a warning.
        if (failOnNonZeroExit && result.ExitCode != 0)
        {
            // The failure message embeds stderr, which may echo the token. It is redacted with the
            // same token as the outputs; when token is null, nothing was placed in the environment
            // to leak.
            return NodeResult.Failure(
                CredentialSupport.Redact(ProcessCapture.FailureMessage("git", result.ExitCode, stderr), token));
        }

        var outputs = new Dictionary<string, object>
        {
            ["stdout"] = CredentialSupport.Redact(stdout, token),
            ["stderr"] = CredentialSupport.Redact(stderr, token),
            ["exitCode"] = result.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        var resultWhole = NodeResult.Success(outputs);
        // This path is reached only when failOnNonZeroExit is false. The outputs are still
        // returned, with a warning summarizing the exit code.
        return result.ExitCode != 0
            ? resultWhole with { Warnings = new List<string> { ProcessCapture.ExitSummary("git", result.ExitCode) } }
            : resultWhole;
    }

    /// <summary>
    /// Builds the argv vector (no shell).
    /// </summary>
    /// <remarks>
    /// Every argument is a separate element — the runner hands each entry to the process
    /// verbatim with no shell expansion. When <paramref name="withCredentialHelper"/> is
    /// true, the transient credential helper is appended immediately after the
    /// <c>-c credential.helper=</c> reset, BEFORE the git subcommand, so that
    /// the helper chain is fully reset then selected; it echoes the username/password
    /// from <c>$EVRIZO_GIT_USERNAME</c>/<c>$EVRIZO_GIT_TOKEN</c> — keeping the secret in git's
    /// environment only, never on the command line.
    /// </remarks>
    private static List<string> BuildArgv(
        string op, string url, string repository, string remote, string gitRef,
        string worktreePath, int depth, List<string> extraArgs, bool withCredentialHelper)
    {
        var argv = new List<string>(NonInteractivePrefix);
        // The empty credential.helper= entry clears every helper inherited from system, global or
        // repo config. When a token is present, the helper that reads the EVRIZO_GIT_* variables
        // is added after the reset. Reversing these two entries would make the reset discard the
        // helper.
        if (NetworkOps.Contains(op))
        {
            argv.Add("-c");
            argv.Add("credential.helper=");
            if (withCredentialHelper)
            {
                argv.Add("-c");
                argv.Add("credential.helper=" + CredentialHelper);
            }
        }

        // Clone has no -C, because the repository path is the clone target and is passed after the
        // URL. Every other operation runs inside the existing repository.
        if (op != "clone")
        {
            argv.Add("-C");
            argv.Add(repository);
        }

        switch (op)
        {
            case "clone":
                argv.Add("clone");
                // Depth is 0 when the field is unset, which means a full clone. Only a positive
                // value adds --depth.
                if (depth > 0)
                {
                    argv.Add("--depth");
                    argv.Add(depth.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                if (gitRef.Length > 0)
                {
                    argv.Add("-b");
                    argv.Add(gitRef);
                }

                // extraArgs go before "--", so user flags are still parsed as options. The URL and
                // target directory come after it, so they are only ever read as positional
                // arguments.
                argv.AddRange(extraArgs);
                argv.Add("--");
                argv.Add(url);
                argv.Add(repository);
                break;
            case "fetch":
                argv.Add("fetch");
                if (depth > 0)
                {
                    argv.Add("--depth");
                    argv.Add(depth.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                argv.AddRange(extraArgs);
                // The remote is always passed, and the ref only when given. Without a ref, git
                // falls back to the remote's configured refspecs.
                argv.Add(remote);
                if (gitRef.Length > 0)
                {
                    argv.Add(gitRef);
                }

                break;
            case "pull":
                argv.Add("pull");
                // Pull may merge: --ff-only refuses a merge commit and --no-edit keeps the
                // editor closed.
                argv.Add("--ff-only");
                argv.Add("--no-edit");
                argv.AddRange(extraArgs);
                argv.Add(remote);
                if (gitRef.Length > 0)
                {
                    argv.Add(gitRef);
                }

                break;
            case "push":
                argv.Add("push");
                argv.AddRange(extraArgs);
                argv.Add(remote);
                // gitRef is never empty here, because push rejects an empty ref earlier. This
                // guarantees git never falls back to its own push.default target.
                argv.Add(gitRef);
                break;
            case "checkout":
                argv.Add("checkout");
                argv.AddRange(extraArgs);
                argv.Add(gitRef);
                break;
            case "worktree-add":
                argv.Add("worktree");
                argv.Add("add");
                argv.AddRange(extraArgs);
                argv.Add(worktreePath);
                // Without a ref, worktree add checks out a new branch named after the path's last
                // component, which is git's own default.
                if (gitRef.Length > 0)
                {
                    argv.Add(gitRef);
                }

                break;
            case "worktree-list":
                argv.Add("worktree");
                argv.Add("list");
                // --porcelain gives a stable, machine-readable format, regardless of the user's
                // locale or configuration.
                argv.Add("--porcelain");
                argv.AddRange(extraArgs);
                break;
            case "worktree-remove":
                argv.Add("worktree");
                argv.Add("remove");
                argv.AddRange(extraArgs);
                argv.Add(worktreePath);
                break;
        }

        return argv;
    }

    /// <summary>
    /// A negative number parses but is still rejected; the out value then holds that negative
    /// number, not 0. On non-numeric text the out value is 0.
    /// </summary>
    private static bool TryParseNonNegativeInt(string? text, string name, out int value, out string error)
    {
        error = "";
        // Null-safe: a missing/unset depth or timeoutSeconds must parse as 0, not throw before
        // argv/operation validation runs.
        if (!int.TryParse(text ?? "0", System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value) || value < 0)
        {
            error = name + " must be a non-negative integer, got '" + text + "'";
            return false;
        }

        return true;
    }

    /// <summary>Whether the text contains a CR, LF or NUL character.</summary>
    private static bool HasControlChar(string s) => s.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0;

    /// <summary>Splits a multi-line text field into its non-blank lines.</summary>
    private static List<string> SplitNonBlankLines(string text) =>
        text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.None)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

    private readonly IProcessRunner processRunner;
    private readonly ICredentialStore credentials;
}
