using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

/// <summary>
/// Owns the Unix socket path, including the short /tmp fallback. The directory is private because macOS
/// ignores the socket file mode when connecting.
/// </summary>
[UnsupportedOSPlatform("windows")] internal sealed class UnixHostSocket
{
    /// <summary>
    /// Owner-only rwx: the directory mode is what keeps other users from connecting, since macOS
    /// ignores the socket file's own mode.
    /// </summary>
    const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    readonly string? temporary;
    bool created;

    public string Address { get; }

    public UnixHostSocket(AdePaths paths, string? previous)
    {
        string root = Path.TrimEndingDirectorySeparator(paths.Root);
        // An explicit address is taken as given and never moved to /tmp; only the default name
        // under the root can fall back.
        string address = Path.GetFullPath(paths.Address ?? Path.Combine(root, "host.sock"));
        // Compared after trimming the trailing separator so a root written as "dir/" still matches
        // GetDirectoryName's result.
        if (Path.GetDirectoryName(address) != root)
        {
            throw new ArgumentException(AdeText.Get("TheSocketMustBeInThe"));
        }
        // AF_UNIX silently truncates paths it cannot place in sun_path. The private root remains the
        // normal home; /tmp is used only when the full path would be truncated.
        if (paths.Address is null && Encoding.UTF8.GetByteCount(address) > 99)
        {
            // A fresh GUID per run makes each temporary path belong to one generation, so cleanup
            // of an old one never hits a newer socket.
            temporary = Path.Combine("/tmp", "kade-" + Guid.NewGuid().ToString("N"));
            address = Path.Combine(temporary, "host.sock");
        }
        Address = address;
        // A previous address equal to the current one is already covered by the stale-socket
        // removal below.
        if (previous is not null && previous != address)
        {
            RecoverPrevious(root, previous);
        }
        // A stale permanent socket is not terminal evidence and survives a SIGKILL. Remove it before the
        // catalog finalizes PID/PGID termination evidence. A temporary pathname is unique to its
        // generation, so /tmp rollback cannot remove a replacement generation's socket.
        if (temporary is null)
        {
            RemoveStaleSocket(address);
        }
    }

    /// <summary>Creates private temporary ownership only after publication; permanent root already exists.</summary>
    public void Prepare()
    {
        if (temporary is null)
        {
            return;
        }
        DirectoryInfo info = new(temporary);
        // Any existing entry, including a dangling symlink that Path.Exists reports as absent,
        // means the name is taken; creating through it would hand ownership elsewhere.
        if (Path.Exists(temporary) || info.LinkTarget is not null)
        {
            throw new IOException(AdeText.Get("SocketDirectoryInUse"));
        }
        Directory.CreateDirectory(temporary, Private);
        // Set only after this run made the directory, so removal never touches a directory it did
        // not create.
        created = true;
    }

    /// <summary>Removes only the empty generation-private /tmp directory; a reused symlink name is left intact.</summary>
    public void RemoveTemporaryDirectory()
    {
        if (created)
        {
            RemoveEmptyDirectory(temporary!);
        }
    }

    static void RecoverPrevious(string root, string previous)
    {
        // Accepts only a canonical absolute path; anything with NUL or that normalizes differently
        // is ignored rather than cleaned.
        if (previous.Contains('\0') || !Path.IsPathFullyQualified(previous) || Path.GetFullPath(previous) != previous)
        {
            return;
        }
        string? directory = Path.GetDirectoryName(previous);
        if (directory == root)
        {
            RemoveStaleSocket(previous);
            return;
        }
        if (directory is not null && Path.GetDirectoryName(directory) == "/tmp" && Path.GetFileName(previous) == "host.sock")
        {
            string name = Path.GetFileName(directory);
            // Every check must pass before deletion: kade-<32 hex> name, a real directory, mode
            // exactly 0700, and owned by this user.
            if (name.StartsWith("kade-", StringComparison.Ordinal) && Guid.TryParseExact(name[5..], "N", out _) &&
                Directory.Exists(directory) && new DirectoryInfo(directory).LinkTarget is null &&
                File.GetUnixFileMode(directory) == Private && UnixTest("-O", directory))
            {
                RemoveStaleSocket(previous);
                RemoveEmptyDirectory(directory);
            }
        }
    }

    /// <summary>Removes an empty ownership directory named by the catalog; a reused symlink name is deliberately left intact.</summary>
    static void RemoveEmptyDirectory(string directory)
    {
        DirectoryInfo info = new(directory);
        if (info.Exists && info.LinkTarget is null && !info.EnumerateFileSystemInfos().Any())
        {
            info.Delete();
        }
    }

    /// <summary>
    /// Returns quietly when nothing exists; throws on a symlink, a non-socket file, or a live
    /// listener, and deletes only on a refused connect.
    /// </summary>
    static void RemoveStaleSocket(string path)
    {
        // An object pointing at another generation's socket must not retarget cleanup onto that socket.
        if (new FileInfo(path).LinkTarget is not null)
        {
            throw new IOException(AdeText.Get("SocketPathSymlink"));
        }
        if (!Path.Exists(path))
        {
            return;
        }
        if (!UnixTest("-S", path))
        {
            throw new IOException(AdeText.Get("SocketPathInUse"));
        }
        // A connect() by a process that cannot open the private directory reports permission instead of
        // refusal when /tmp has its sticky bit. Use the socket identity directly, with no directory walk.
        using Socket probe = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
        { Blocking = false };
        try
        {
            // Non-blocking, so a live listener yields success or in-progress instead of waiting;
            // both reach the throw below.
            probe.Connect(new UnixDomainSocketEndPoint(path));
        }
        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionRefused)
        {
            File.Delete(path);
            return;
        }
        throw new IOException(AdeText.Get("SocketAlreadyServing"));
    }

    /// <summary>
    /// Runs test(1) through sh with the path as a positional argument, so it is never parsed as
    /// shell text.
    /// </summary>
    static bool UnixTest(string predicate, string path)
    {
        // A symlink read-loop can exceed the private directory before reaching /bin/test itself.
        ProcessStartInfo start = new("/bin/sh") { UseShellExecute = false };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add("test \"$1\" \"$2\"");
        // Fills $0; the predicate and path then become $1 and $2.
        start.ArgumentList.Add("evrizo-ade-host");
        start.ArgumentList.Add(predicate);
        start.ArgumentList.Add(path);
        using Process process = Process.Start(start)!;
        process.WaitForExit();
        // Any non-zero exit, including failure to evaluate, counts as false.
        return process.ExitCode == 0;
    }
}
