namespace Evrizo.Mcp.Shared;

/// <summary>
/// Where a machine's shared servers live. State is per user and local, never under the
/// repository: the file carries the token that authenticates every request, so checking
/// it in would publish the credential the loopback endpoint relies on.
/// </summary>
public static class McpStatePaths
{
    /// <summary>
    /// Every derived file name carries the port, so servers on different ports keep separate state,
    /// locks and logs.
    /// </summary>
    public const int DefaultPort = 47810;

    /// <summary>Per-user local application data, suffixed for the OS convention.</summary>
    public static string DefaultDirectory()
    {
        var local = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        // DoNotVerify can still yield an empty path where the OS defines no such folder; failing
        // here avoids writing state relative to the working directory.
        if (string.IsNullOrEmpty(local))
            throw new InvalidOperationException(
                "no per-user local application data directory for the evrizo MCP state");
        return Path.Combine(local, "evrizo", "mcp");
    }

    public static string InstanceFile(string stateDir, int port) =>
        Path.Combine(stateDir, $"server-{port}.json");

    public static string LeaseFile(string stateDir, int port) =>
        Path.Combine(stateDir, $"starting-{port}.json");

    public static string LockFile(string stateDir, int port) =>
        Path.Combine(stateDir, $"connect-{port}.lock");

    public static string LogFile(string stateDir, int port) =>
        Path.Combine(stateDir, $"server-{port}.log");
}
