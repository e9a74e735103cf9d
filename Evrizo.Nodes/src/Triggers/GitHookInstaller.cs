using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Triggers;

/// <summary>
/// Writes/removes the evrizo git.trigger hook scripts in a repo's resolved core.hooksPath. Per-hook install is a
/// tmp-write + atomic rename under a cross-process lock; any error leaves the real hook untouched. Ownership
/// is by the "# evrizo-git-trigger nodeId= installId=" sentinel line; foreign hooks are chained through a hook-named
/// "&lt;name&gt;.evrizo-orig" sidecar.
/// </summary>
public sealed partial class GitHookInstaller(IProcessRunner git)
{
	/// <summary>
	/// Each name must have a FileProbe case, or GenerateScript throws for it.
	/// </summary>
	public static readonly IReadOnlyList<string> Events = ["post-commit", "post-merge", "post-checkout"];
	private const string SentinelPrefix = "# evrizo-git-trigger ";
	private const string SidecarSuffix = ".evrizo-orig";
	private const string TmpSuffix = ".evrizo-tmp";
	private const string LockName = ".evrizo-hook.lock";

	// Baked tokens must round-trip curl/sh quoting untouched; anything else is a config error, never escaped.
	[System.Text.RegularExpressions.GeneratedRegex("\\A[A-Za-z0-9._~+/=-]+\\z")] private static partial Regex TokenAllowlist();
	// nodeId/installId land in the evrizo-owned sentinel line — an injectable id must never impersonate another node.
	[GeneratedRegex(@"\A[A-Za-z0-9._:+=/~-]+\z")] private static partial Regex SentinelSafe();
	/// <summary>
	/// Must match exactly the line GenerateScript writes as line 2; the \S+ groups are then
	/// rechecked against SentinelSafe.
	/// </summary>
	[GeneratedRegex(@"\A# evrizo-git-trigger nodeId=(\S+) installId=(\S+)\z")] private static partial Regex SentinelRegex();

	/// <summary>The exact hook-script bytes (LF). <paramref name="chained"/> adds the "exec the sidecar with the same $@" line.</summary>
	public static string GenerateScript(string hookName, int port, string token, string nodeId, string installId, bool chained)
	{
		// Checked before anything is written, so an unsafe token never reaches disk: the token is
		// spliced inside single quotes in the script.
		if (!TokenAllowlist().IsMatch(token ?? "")) throw new InvalidOperationException("git.trigger: auth token must be non-empty and use only [A-Za-z0-9._~+/=-] (no quotes/space/$/backtick/backslash/newline) — refusing to bake a shell-unsafe token.");
		if (!SentinelSafe().IsMatch(nodeId ?? "") || !SentinelSafe().IsMatch(installId ?? "")) throw new InvalidOperationException("git.trigger: nodeId/installId must be non-empty and free of whitespace/control chars — refusing to embed an injectable id in the hook sentinel.");
		var sb = new StringBuilder();
		sb.Append("#!/bin/sh\n");
		sb.Append(CultureInfo.InvariantCulture, $"{SentinelPrefix}nodeId={nodeId} installId={installId}\n");
		if (chained)
		{
			var side = hookName + SidecarSuffix;
			// The foreign hook runs first with the same arguments; its exit status is ignored, so
			// the notification still goes out when it fails.
			sb.Append(CultureInfo.InvariantCulture, $"[ -x \"$(dirname \"$0\")/{side}\" ] && \"$(dirname \"$0\")/{side}\" \"$@\"\n");
		}
		sb.Append("sha=$(git rev-parse HEAD 2>/dev/null)\n");
		sb.Append("ref=$(git symbolic-ref -q HEAD 2>/dev/null || echo DETACHED)\n");
		sb.Append("branch=${ref#refs/heads/}\n");
		// If mktemp fails the hook exits 0: the notification is best-effort and must never fail
		// the git command that ran the hook.
		sb.Append("body=$(mktemp 2>/dev/null) || exit 0\n");
		sb.Append("trap 'rm -f \"$body\"' EXIT\n");
		// Body is NUL-separated: ref, branch, then the NUL-terminated changed-file list, so names
		// with spaces or newlines survive.
		sb.Append(CultureInfo.InvariantCulture, $"{{ printf '%s\\0%s\\0' \"$ref\" \"$branch\"; {FileProbe(hookName)} 2>/dev/null; }} > \"$body\"\n");
		// Token via -K stdin with single quotes — the token stays out of curl's argv.
		sb.Append(CultureInfo.InvariantCulture, $"printf 'header = \"X-Evrizo-Token: %s\"\\n' '{token}' | curl -sS --max-time 3 -K - \\\n");
		sb.Append(CultureInfo.InvariantCulture, $"     -H \"X-Evrizo-Event: {hookName}\" -H \"X-Evrizo-Sha: $sha\" \\\n");
		sb.Append("     -H \"Content-Type: application/octet-stream\" \\\n");
		// Loopback only, with a 3s cap and "|| true", so an unreachable tool delays a commit by at
		// most about 3s and never fails it.
		sb.Append(CultureInfo.InvariantCulture, $"     --data-binary @\"$body\" \"http://127.0.0.1:{port.ToString(CultureInfo.InvariantCulture)}/\" >/dev/null 2>&1 || true\n");
		sb.Append("exit 0\n");
		return sb.ToString();
	}

	private static string FileProbe(string hookName) => hookName switch
	{
		"post-commit" => "git diff-tree --root --no-commit-id --name-only -r -z HEAD",
		"post-merge" => "git diff --name-only -z HEAD@{1} HEAD",
		"post-checkout" => "[ \"$3\" = 1 ] && git diff --name-only -z \"$1\" \"$2\"",
		_ => throw new InvalidOperationException($"git.trigger: unsupported hook '{hookName}'."),
	};

	/// <summary>Resolve the hooks dir: core.hooksPath (relative resolved vs the repo top-level; a path inside the worktree but NOT under the git dir refuses — never write the token into a tracked file) else --path-format=absolute --git-path hooks. Ensures it exists. Bare repos are v1-unsupported.</summary>
	public async Task<string> ResolveHooksDirAsync(string repository, CancellationToken ct)
	{
		var bare = (await GitAsync(repository, ["rev-parse", "--is-bare-repository"], ct)).Out.Trim(); // the probe — no throw-on-error
		if (bare == "true") throw new InvalidOperationException($"git.trigger: '{repository}' is a bare repository (unsupported in v1).");
		var (hpCode, hpOut) = await GitAsync(repository, ["config", "--path", "--get", "core.hooksPath"], ct);
		string dir;
		// Exit 0 with output means core.hooksPath is set; exit 1 with no output means it is unset;
		// any other result is an error rather than a fallback.
		if (hpCode == 0 && hpOut.Trim().Length > 0)
		{
			var raw = hpOut.Trim();
			if (IsNullDevice(raw)) throw new InvalidOperationException($"git.trigger: core.hooksPath is a null device ('{raw}').");
			// A relative hooksPath resolves against the top-level, so the containment check below
			// compares like with like.
			var top = Path.GetFullPath((await GitAsync(repository, ["rev-parse", "--show-toplevel"], ct, throwOnError: true)).Out.Trim());
			var gitDir = Path.GetFullPath((await GitAsync(repository, ["rev-parse", "--absolute-git-dir"], ct, throwOnError: true)).Out.Trim());
			dir = Path.GetFullPath(Path.IsPathRooted(raw) ? raw : Path.Combine(top, raw));
			if (IsUnder(dir, top) && !IsUnder(dir, gitDir)) throw new InvalidOperationException($"git.trigger: hooks dir '{dir}' is inside the worktree but not under the git dir — refusing to write a token into a tracked path.");
		}
		else if (hpCode == 1 && hpOut.Trim().Length == 0)
		{
			dir = Path.GetFullPath((await GitAsync(repository, ["rev-parse", "--path-format=absolute", "--git-path", "hooks"], ct, throwOnError: true)).Out.Trim());
		}
		else throw new InvalidOperationException($"git.trigger: could not read core.hooksPath (git exit {hpCode}).");
		Directory.CreateDirectory(dir);
		return dir;
	}

	private async Task<(int ExitCode, string Out)> GitAsync(string repository, IReadOnlyList<string> args, CancellationToken ct, bool throwOnError = false)
	{
		// -C pins git to the repository regardless of this process's working directory.
		var full = new List<string> { "-C", repository }; full.AddRange(args);
		// GIT_TERMINAL_PROMPT=0 — git must never prompt on a headless runner.
		var req = new ProcessRequest("git", full, repository, new Dictionary<string, string> { ["GIT_TERMINAL_PROMPT"] = "0" }, "", 30000, 1048576, true, null);
		ProcessResult res;
		try { res = await git.RunAsync(req, ct).ConfigureAwait(false); }
		catch (ProcessStartException) { throw new InvalidOperationException("git.trigger: git not found on PATH."); }
		// `rev-parse` in a non-repo exits non-zero — the throw-on-error mode for the repo-probing calls turns that into
		// an actionable "not a git repository" message.
		if (throwOnError && res.ExitCode != 0) throw new InvalidOperationException($"git.trigger: '{repository}' is not a git repository (git {string.Join(' ', args)} exit {res.ExitCode}).");
		return (res.ExitCode, res.StdOut);
	}

	/// <summary>
	/// Accepts "nul", "NUL:" and "/dev/null" in either slash style, case-insensitively.
	/// </summary>
	private static bool IsNullDevice(string p) { var x = p.Trim().TrimEnd(':').Replace('\\', '/'); return x.Equals("/dev/null", StringComparison.OrdinalIgnoreCase) || x.Equals("nul", StringComparison.OrdinalIgnoreCase); }

	/// <summary>Path containment via the relative path from <paramref name="ancestor"/> to <paramref name="path"/>.</summary>
	private static bool IsUnder(string path, string ancestor) { var rel = Path.GetRelativePath(ancestor, path); return rel != ".." && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(rel); }

	/// <summary>Install nodeId's <paramref name="hookName"/>: tmp-write + atomic rename under the cross-process lock.</summary>
	public void Install(string hooksDir, string hookName, int port, string token, string nodeId, string installId)
	{
		using var _ = Lock(hooksDir);
		var hook = Path.Combine(hooksDir, hookName);
		var sidecar = hook + SidecarSuffix;
		var tmp = hook + TmpSuffix;
		bool chained;
		bool createSidecar = false;
		if (File.Exists(hook))
		{
			// Our own hook is overwritten in place whatever its node id, so reinstalling never
			// stacks chains.
			if (TryParseSentinel(hook, out var id, out var _))
			{
				chained = File.Exists(sidecar); // ours already—keep a chain through a previously-stashed foreign hook
			}
			else
			{
				// Stashing this hook would clobber an existing sidecar, losing one of the two
				// foreign hooks.
				if (File.Exists(sidecar)) throw new InvalidOperationException($"git.trigger: refusing to install — '{hookName}' is a foreign hook and a '{SidecarSuffix}' sidecar already exists. Resolve the collision manually.");
				chained = true; createSidecar = true;
			}
		}
		else chained = File.Exists(sidecar); // no hook — chain through a sidecar if one is present
		var script = GenerateScript(hookName, port, token, nodeId, installId, chained);
		try
		{
			File.WriteAllText(tmp, script);
			// Mode is set on the temp file so the hook is executable from the moment the rename
			// makes it visible.
			if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); // 0700
			if (createSidecar) File.Move(hook, sidecar); // stash the foreign hook as the chain handover
			File.Move(tmp, hook, overwrite: true); // sidecar-then-hook order: no triggered run ever execs a missing sidecar
		}
		catch
		{
			// Only put back when the hook is gone and the stash exists, i.e. the failure came
			// between the two moves.
			if (createSidecar && !File.Exists(hook) && File.Exists(sidecar)) File.Move(sidecar, hook, overwrite: true); // undo the stash
			try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
			throw;
		}
	}

	/// <summary>Remove nodeId's hook iff it still carries our sentinel — chained: restore the foreign hook from the sidecar. A hook a human replaced under us is left alone; a stray sidecar with our hook already gone is ignored.</summary>
	public void Uninstall(string hooksDir, string hookName, string nodeId, string installId)
	{
		using var _ = Lock(hooksDir);
		var hook = Path.Combine(hooksDir, hookName);
		// Only the exact nodeId and installId pair removes a hook; a reinstall under a new
		// installId is left for that install to remove.
		if (!File.Exists(hook) || !TryParseSentinel(hook, out var id, out var install) || id != nodeId || install != installId) return;
		var sidecar = hook + SidecarSuffix;
		// Restore by an overwriting rename: a single atomic step replaces our hook with the foreign one.
		if (File.Exists(sidecar)) File.Move(sidecar, hook, overwrite: true);
		else File.Delete(hook);
	}

	private static bool TryParseSentinel(string hookPath, out string nodeId, out string installId)
	{
		nodeId = installId = "";
		string line;
		Match m;
		try
		{
			using var r = new StreamReader(hookPath);
			r.ReadLine(); // line 1 is the shebang
			line = r.ReadLine() ?? "";
		}
		catch (IOException) { return false; }
		// A file of fewer than two lines yields "" here, which fails the match and counts as
		// foreign.
		m = SentinelRegex().Match(line);
		if (!m.Success) return false;
		nodeId = m.Groups[1].Value; installId = m.Groups[2].Value;
		// Restricted alphabet — a sentinel id is evrizo-owned & allowlist-safe (generator refuses injectable ids), so any
		// other id is someone else's file, not ours.
		if (!SentinelSafe().IsMatch(nodeId) || !SentinelSafe().IsMatch(installId)) { nodeId = installId = ""; return false; }
		return true;
	}

	/// <summary>
	/// Cross-process install/uninstall lock: <c>FileShare.None</c> + 25ms<c>Thread.Sleep</c> retry up to 5s, then an
	/// actionable error.
	/// </summary>
	private static IDisposable Lock(string hooksDir)
	{
		var lockPath = Path.Combine(hooksDir, LockName);
		var deadline = Environment.TickCount64 + 5000;
		while (true)
		{
			// FileShare.None makes the open itself the mutex; the lock file is never deleted, only
			// closed on dispose.
			try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
			catch (IOException) when (Environment.TickCount64 < deadline) { Thread.Sleep(25); }
			catch (IOException) { throw new InvalidOperationException($"git.trigger: could not acquire the hook lock '{lockPath}' (another session installing?)."); }
		}
	}
}
