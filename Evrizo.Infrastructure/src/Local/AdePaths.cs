namespace Evrizo.Infrastructure.Local;

/// <summary>
/// Where the ADE host and desktop keep their state, read from the command line both share:
/// <c>--state-dir &lt;dir&gt;</c> (default <c>&lt;local application data&gt;/evrizo/ade</c>),
/// <c>--address &lt;socket path or pipe name&gt;</c> and <c>--isolated</c> (test mode: keys kept
/// in memory, no platform secret store, agent data under the state root). Other arguments are
/// left to the program.
/// </summary>
public sealed class AdePaths
{
    private AdePaths(string root, string? address, bool isolated)
    {
        Root = root;
        Address = address;
        Isolated = isolated;
    }

    /// <summary>The state root, as a full path.</summary>
    public string Root { get; }

    /// <summary>The host's endpoint when given explicitly; null means the host's default.</summary>
    public string? Address { get; }

    public bool Isolated { get; }

    /// <summary>The agent's data directory in test mode; null means the agent's own default.</summary>
    public string? IsolatedAgentData => Isolated ? Path.Combine(Root, "agent") : null;

    /// <summary>Paths compare without case on Windows and exactly elsewhere.</summary>
    public static StringComparer PathComparer { get; } =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public static AdePaths FromArgs(string[] args)
    {
        string? root = null;
        string? address = null;
        var isolated = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--state-dir" when i + 1 < args.Length:
                    root = args[++i];
                    break;
                case "--address" when i + 1 < args.Length:
                    address = args[++i];
                    break;
                case "--isolated":
                    isolated = true;
                    break;
            }
        }

        root ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evrizo", "ade");
        return new AdePaths(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), address, isolated);
    }

    /// <summary>Creates the state root, private to the user on Unix.</summary>
    public void Prepare()
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(Root);
        }
        else
        {
            Directory.CreateDirectory(Root,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>
    /// The execution log the agent keeps for one of its sessions,
    /// <c>&lt;agent data&gt;/sessions/&lt;agentId&gt;/execution.log</c>; null for no id or an id
    /// that is not a plain file name.
    /// </summary>
    public string? ExecutionLog(string? agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId) || agentId is "." or ".."
            || agentId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || agentId.IndexOfAny(['/', '\\']) >= 0)
        {
            return null;
        }

        var agentData = IsolatedAgentData ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evrizo", "code");
        return Path.Combine(agentData, "sessions", agentId, "execution.log");
    }

    /// <summary>The file name of a bundled program on this platform.</summary>
    public static string Binary(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;
}
