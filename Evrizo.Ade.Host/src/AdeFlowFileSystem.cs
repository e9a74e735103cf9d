/*
 * Adapts another IFileSystem for automation runs by passing each path argument through
 * AdeFlowScope.ResolvePath on every call, so the outcome follows whatever that static scope
 * resolves to at the moment of the call. The adapter keeps no state besides the wrapped file
 * system. Contents, search patterns, append flags and cancellation tokens pass through unchanged.
 * Paths returned by the enumeration methods come back as the inner file system produces them, not
 * in the caller's form.
 */
using Evrizo.Core.Abstractions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Evrizo.Ade.Host;

/// <summary>
/// <see cref="IFileSystem"/> for automation runs. Every path argument is resolved
/// through <see cref="AdeFlowScope.ResolvePath"/> before it reaches the inner file system.
/// </summary>
internal sealed class AdeFlowFileSystem : IFileSystem, IProjectPathResolver
{
    private readonly IFileSystem _inner;

    public AdeFlowFileSystem(IFileSystem inner) => _inner = inner;

    /// <summary>
    /// Exposed through IProjectPathResolver so other components can resolve paths exactly as this
    /// adapter does.
    /// </summary>
    public string ResolvePath(string path) => AdeFlowScope.ResolvePath(path);
    public bool FileExists(string path) => _inner.FileExists(ResolvePath(path));
    public bool DirectoryExists(string path) => _inner.DirectoryExists(ResolvePath(path));
    public Task WriteNewFileAsync(string path, byte[] bytes, CancellationToken ct)
        => _inner.WriteNewFileAsync(ResolvePath(path), bytes, ct);
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
        => _inner.EnumerateFiles(ResolvePath(path), searchPattern);
    public IEnumerable<string> EnumerateDirectories(string path)
        => _inner.EnumerateDirectories(ResolvePath(path));
    public long GetFileLength(string path) => _inner.GetFileLength(ResolvePath(path));
    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct)
        => _inner.ReadAllBytesAsync(ResolvePath(path), ct);
    public Task WriteAllBytesAsync(string path, byte[] bytes, bool append, CancellationToken ct)
        => _inner.WriteAllBytesAsync(ResolvePath(path), bytes, append, ct);
    public void MoveFile(string sourcePath, string destinationPath)
        => _inner.MoveFile(ResolvePath(sourcePath), ResolvePath(destinationPath));
    public void DeleteFile(string path) => _inner.DeleteFile(ResolvePath(path));
    public void CreateDirectory(string path) => _inner.CreateDirectory(ResolvePath(path));
}
