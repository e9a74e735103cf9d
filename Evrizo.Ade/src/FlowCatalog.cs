namespace Evrizo.Ade;

/// <summary>The project's flow files: every <c>*.knodrflow</c> under the root, and a watcher that
/// reports when any of them is added, changed, renamed or removed.</summary>
public sealed class FlowCatalog : IDisposable
{
    private const string Pattern = "*.knodrflow";

    private readonly string root;

    private readonly FileSystemWatcher watcher;

    /// <summary>Throws <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>
    /// when the root cannot be watched.</summary>
    public FlowCatalog(string root)
    {
        this.root = root;
        watcher = new FileSystemWatcher(root, Pattern) { IncludeSubdirectories = true };
        watcher.Created += Raise;
        watcher.Changed += Raise;
        watcher.Deleted += Raise;
        watcher.Renamed += Raise;
        watcher.EnableRaisingEvents = true;
    }

    /// <summary>Raised off the UI thread, once per file event.</summary>
    public event Action? Changed;

    /// <summary>Full paths of the flow files, reading folders the user may not enter as empty.</summary>
    public IReadOnlyList<string> List() =>
        Directory.EnumerateFiles(root, Pattern, new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        }).ToArray();

    public Task<string> ReadAsync(string path) => File.ReadAllTextAsync(path);

    private void Raise(object sender, FileSystemEventArgs args) => Changed?.Invoke();

    public void Dispose() => watcher.Dispose();
}
