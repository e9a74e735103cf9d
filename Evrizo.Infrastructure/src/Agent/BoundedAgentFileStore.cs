using Microsoft.Agents.AI;

namespace Evrizo.Infrastructure.Agent;

/// <summary>
/// Bounds what the agent's file tools can pull into a run: files larger than the read cap are
/// refused before they are read, and searches and listings return at most their caps. Every
/// operation, and the confinement to the root, is left to the inner store.
/// </summary>
internal sealed class BoundedAgentFileStore : AgentFileStore
{
    private readonly AgentFileStore _inner;
    private readonly string _root;
    private readonly int _maxReadBytes;
    private readonly int _maxSearchResults;
    private readonly int _maxListEntries;

    public BoundedAgentFileStore(AgentFileStore inner, string root, int maxReadBytes, int maxSearchResults,
        int maxListEntries)
    {
        _inner = inner;
        _root = Path.GetFullPath(root);
        _maxReadBytes = maxReadBytes;
        _maxSearchResults = maxSearchResults;
        _maxListEntries = maxListEntries;
    }

    public override Task WriteAsync(string path, string content, CancellationToken cancellationToken) =>
        _inner.WriteAsync(path, content, cancellationToken);

    public override Task<string?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        // The size is checked on the file the inner store would open; a path outside the root is
        // left for the inner store to refuse.
        var full = Path.GetFullPath(Path.Combine(_root, path));
        if (full.StartsWith(Path.TrimEndingDirectorySeparator(_root) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && new FileInfo(full) is { Exists: true, Length: var length } && length > _maxReadBytes)
        {
            throw new IOException($"file '{path}' is {length} bytes; files larger than {_maxReadBytes} bytes cannot be read");
        }

        return _inner.ReadAsync(path, cancellationToken);
    }

    public override Task<bool> DeleteAsync(string path, CancellationToken cancellationToken) =>
        _inner.DeleteAsync(path, cancellationToken);

    public override async Task<IReadOnlyList<FileStoreEntry>> ListChildrenAsync(string directory,
        CancellationToken cancellationToken)
    {
        var entries = await _inner.ListChildrenAsync(directory, cancellationToken).ConfigureAwait(false);
        return entries.Count <= _maxListEntries ? entries : entries.Take(_maxListEntries).ToList();
    }

    public override Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken) =>
        _inner.FileExistsAsync(path, cancellationToken);

    public override async Task<IReadOnlyList<FileSearchResult>> SearchAsync(string directory, string regexPattern,
        string? globPattern, bool recursive, CancellationToken cancellationToken)
    {
        var results = await _inner.SearchAsync(directory, regexPattern, globPattern, recursive, cancellationToken)
            .ConfigureAwait(false);
        return results.Count <= _maxSearchResults ? results : results.Take(_maxSearchResults).ToList();
    }

    public override Task CreateDirectoryAsync(string path, CancellationToken cancellationToken) =>
        _inner.CreateDirectoryAsync(path, cancellationToken);
}
