using System.Text;
using System.Text.Json;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Ids;

namespace Evrizo.Nodes.Internal;

/// <summary>
/// Code shared by the container-runtime nodes: the container-id guard, the <c>--env-file</c> tempfile, and the
/// volume-mount parser. Internal and runtime-agnostic.
/// </summary>
internal static class ContainerSupport
{
    // The container-delete budget.
    private const int CleanupTimeoutMs = 30_000;

    /// <summary>
    /// Removes the node-created container once the inner run ends (<c>rm -f</c>). The identifier is used only
    /// when it has the container-id format; otherwise the container name is used, and with neither nothing is
    /// removed. Best-effort: any failure of the cleanup call is ignored.
    /// </summary>
    public static async Task ReapAsync(
        string runtime, string cid, string name, IProcessRunner runner, CancellationToken ct)
    {
        // A cid that is not 12–64 hex characters is passed over in favour of the name, so an
        // arbitrary string never reaches the runtime as an argument to rm.
        var target = ContainerSupport.IsContainerId(cid ?? "") ? cid
            : !string.IsNullOrEmpty(name) ? name
            : null;
        // With neither a usable id nor a name there is nothing to remove, and no process is
        // spawned.
        if (target is null) return;
        try
        {
            var request = new ProcessRequest(
                FileName: runtime,
                Arguments: new[] { "rm", "-f", target },
                StandardInput: null,
                Environment: null,
                WorkingDirectory: "",
                TimeoutMilliseconds: CleanupTimeoutMs,
                MaxOutputBytes: ProcessCapture.MaxCaptureBytes);
            // The caller's token is passed through, so a cancelled run also cancels the cleanup;
            // that exception is swallowed below like any other failure.
            await runner.RunAsync(request, ct).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort: the container may already be gone. The node's own outcome is already decided
            // by the time this runs.
        }
    }

    /// <summary>
    /// A runtime-reported identifier: 12–64 hex characters (a short container ID, a full ID, or a sha256
    /// digest). Nothing else.
    /// </summary>
    public static bool IsContainerId(string s)
    {
        var len = s.Length;
        // Bounds: 12 for a short ID, 64 for a full ID or sha256 digest. An 11-character or a
        // 65-character hex string is rejected.
        if (len < 12 || len > 64) return false;
        // Upper- and lower-case hex are both accepted; any other character, including a "sha256:"
        // prefix, fails the check.
        return s.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F'));
    }

    /// <summary>
    /// A unique path in the system temp directory for a temp file the caller creates.
    /// </summary>
    public static string ReserveTempPath(string kind)
    {
        // The ULID makes every call distinct, which the CreateNew open in WriteEnvFile relies on;
        // a repeated path would fail that open instead of reusing the file.
        return Path.Combine(Path.GetTempPath(), $"evrizo-{kind}-{Ulid.NewId()}");
    }

    /// <summary>
    /// Writes <paramref name="env"/> as a runtime <c>--env-file</c>: one <c>KEY=VALUE</c> per line, no
    /// quoting (the file format has none). Written with <see cref="FileMode.CreateNew"/> (O_CREAT|O_EXCL)
    /// so the open either creates a fresh file or fails — it never blocks on a FIFO and never follows a
    /// symlink. On Unix mode 0600: the file holds resolved secrets, and the default (umask 0022) would leave it
    /// group/world-readable.
    /// </summary>
    public static string WriteEnvFile(IReadOnlyDictionary<string, string> env)
    {
        var path = ReserveTempPath("cenv");
        var sb = new StringBuilder();
        // Keys and values are written verbatim, so a CR, LF or NUL would break the
        // one-entry-per-line format; HasEnvFileControlChar detects those.
        foreach (var (key, value) in env) sb.Append(key).Append('=').Append(value).Append('\n');
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            using var stream = new FileStream(path, options);
            // No BOM: a leading U+FEFF would become part of the first key.
            using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            writer.Write(sb.ToString());
        }
        catch
        {
            // A partial file may hold some secrets, so it is removed before the exception
            // propagates.
            TryDelete(path);
            throw;
        }
        return path;
    }

    /// <summary>
    /// Parses the shared <c>mounts</c> parameter — newline-separated <c>host:container[:ro]</c>. The host
    /// must be a path (<c>/</c> or <c>\</c>) — a bare name is an engine-created named volume, not supported.
    /// </summary>
    public static bool ParseVolumes(
        string raw, out List<(string host, string container, bool ro)> mounts, out string error)
    {
        mounts = new List<(string, string, bool)>();
        error = "";

        foreach (var line in SplitNonBlankLines(raw ?? ""))
        {
            var spec = line.Trim();
            var ro = false;
            // The suffix is stripped before the colon split, so "/a:/b:ro" splits at the colon
            // before "/b", not at the one before "ro".
            if (spec.EndsWith(":ro", StringComparison.Ordinal))
            {
                ro = true;
                spec = spec[..^":ro".Length];
            }
            else if (spec.EndsWith(":rw", StringComparison.Ordinal))
            {
                // ":rw" is the default mode and is only stripped; the mount stays read-write.
                spec = spec[..^":rw".Length];
            }

            // The last colon is used so that a Windows host such as "C:\data:/data" splits after
            // "data", not at the drive letter.
            var split = spec.LastIndexOf(':');
            // Rejects an empty host (":/x") and an empty container ("/x:"), and a spec with no
            // colon (split is -1).
            if (split <= 0 || split == spec.Length - 1)
            {
                error = $"invalid mount (expected host:container[:ro]): '{line}'";
                return false;
            }
            var host = spec[..split];
            var container = spec[(split + 1)..];
            // A Windows drive path like "C:\x" passes because of its backslash; "cache" and
            // "cache:/x" do not.
            if (host.IndexOfAny(new[] { '/', '\\' }) < 0)
            {
                // A bare name like "cache" is an engine-created named volume; this node mounts host
                // directories and rejects it rather than silently bind-mounting a literal ./cache.
                error = $"invalid mount: host must be a path, not a bare name (named volumes are not supported): '{line}'";
                return false;
            }
            // A colon can't appear in a mount host (a Windows drive-letter colon is the only exception)
            if (HostHasUnsupportedColon(host))
            {
                error = $"invalid mount: host path must not contain ':' (except a Windows drive letter): '{line}'";
                return false;
            }
            if (!container.StartsWith('/'))
            {
                error = $"invalid mount: container path must be absolute (start with '/'): '{line}'";
                return false;
            }
            mounts.Add((host, container, ro));
        }
        return true;
    }

    /// <summary>True when <paramref name="host"/> contains a colon that is not part of a drive-letter prefix (e.g. <c>C:</c>).</summary>
    public static bool HostHasUnsupportedColon(string host)
    {
        // Only one leading letter and colon are exempt: "C:\a" passes, "C:\a:b" and "ab:c" fail.
        var afterDrive = (host.Length >= 2 && char.IsLetter(host[0]) && host[1] == ':')
            ? host[2..]
            : host;
        return afterDrive.Contains(':');
    }

    /// <summary>True when <paramref name="s"/> contains a character that corrupts a one-<c>KEY=VALUE</c>-per-line <c>--env-file</c>.</summary>
    public static bool HasEnvFileControlChar(string s) => s.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0;

    /// <summary>Blank/whitespace-only lines (the unset-parameter fallback) are ignored, not errors.</summary>
    public static List<string> SplitNonBlankLines(string text) =>
        text.Replace("\r\n", "\n").Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToList();

    public static void TryDelete(string path)
    {
        // File.Delete does not throw for a missing file, so only real failures (access, IO) reach
        // the catch.
        try { File.Delete(path); }
        catch
        {
            // Cleanup must never mask the node's real outcome.
        }
    }
}
