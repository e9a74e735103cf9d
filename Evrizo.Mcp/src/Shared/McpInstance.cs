using Evrizo.Infrastructure.Local;

namespace Evrizo.Mcp.Shared;

/// <summary>
/// The record a long-lived 'evrizo mcp serve' publishes so other sessions connect
/// to it instead of starting their own. The Streamable HTTP client legitimately
/// holds many sessions on one endpoint, so sharing one is safe, and a single
/// server shares one parsed git history instead of each session re-parsing its own.
/// </summary>
/// <param name="Pid">The serving process.</param>
/// <param name="StartedAtUnixMs">Process start time, for pid-reuse detection.</param>
/// <param name="Port">Loopback port the server is listening on.</param>
/// <param name="Token">Bearer token every request must carry. This machine-local file
/// is the credential boundary; it is never placed in an MCP configuration file.</param>
/// <param name="ProjectRoot">Absolute project root this server serves.</param>
/// <param name="ReadOnly">Capability mode the server was started in; a server in the
/// wrong mode is never handed out, so two modes never share one project at once.</param>
public sealed record McpInstance(
    int Pid,
    long StartedAtUnixMs,
    int Port,
    string Token,
    string ProjectRoot,
    bool ReadOnly,
    string Executable,
    string Version,
    bool Draining = false);

/// <summary>Reads and writes the instance file, validating what another process wrote.</summary>
public static class McpInstanceFile
{
    /// <summary>
    /// Tokens come from the shared local-endpoint helper so the guard and the record agree on their
    /// form.
    /// </summary>
    public static string NewToken() => LocalEndpoint.NewToken();

    /// <summary>Atomically publishes the record so a reader never sees a partial file.</summary>
    public static void Write(string path, McpInstance instance) =>
        AtomicJsonFile.Write(path, instance);

    /// <summary>Null when the file is absent or malformed; a truncated record is gone,
    /// not a crash, so the next invocation just starts a new server.</summary>
    public static McpInstance? TryRead(string path)
    {
        // Another process wrote this file, so every field the connector relies on is checked
        // before use.
        var instance = AtomicJsonFile.TryRead<McpInstance>(path);

        // A zero or negative pid or port, or an empty token, root or executable, makes the record
        // unusable, and it is treated exactly like an absent file.
        return instance is null
            || instance.Pid <= 0
            || instance.Port <= 0
            || instance.Token is not { Length: > 0 }
            || instance.ProjectRoot is not { Length: > 0 }
            || instance.Executable is not { Length: > 0 }
                ? null
                : instance;
    }

    /// <summary>
    /// Records that the server is gone for new sessions but its sessions are still
    /// finishing, so conflict detection can tell that state from a dead owner. A no-op when
    /// the file is not this process's, so a draining instance never marks another one's.
    /// </summary>
    public static void MarkDraining(string path, McpInstance instance)
    {
        // Re-reading right before writing means a record published by a newer server is left alone
        // rather than marked draining.
        if (TryRead(path)?.Pid == instance.Pid)
            Write(path, instance with { Draining = true });
    }

    /// <summary>Removes the file only while this process still owns it, so a stale
    /// instance shutting down cannot delete the record of the one that replaced it.</summary>
    public static void DeleteIfOwned(string path, int pid)
    {
        // The pid comparison is the ownership check; after a replacement the file holds the new
        // pid, so nothing is deleted.
        if (TryRead(path)?.Pid == pid)
            AtomicJsonFile.Delete(path);
    }
}
