using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.FileSystem;

/// <summary>
/// <see cref="IFileSystem"/> over the local disk. Failures of the operating system (access
/// denied, missing directory, a file in use) surface as <see cref="FileAccessException"/> naming
/// the path that failed.
/// </summary>
public sealed class SystemFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => Guard(path, () => Directory.CreateDirectory(path));

    public void DeleteFile(string path) => Guard(path, () => File.Delete(path));

    public void MoveFile(string sourcePath, string destinationPath) =>
        Guard(sourcePath, () => File.Move(sourcePath, destinationPath));

    public long GetFileLength(string path) => Guard(path, () => new FileInfo(path).Length);

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern) =>
        Guard(path, () => Directory.EnumerateFiles(path, searchPattern).ToList());

    public IEnumerable<string> EnumerateDirectories(string path) =>
        Guard(path, () => Directory.Exists(path) ? Directory.EnumerateDirectories(path).ToList() : []);

    public async Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct)
    {
        try
        {
            return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new FileAccessException(path, ex.Message, ex);
        }
    }

    /// <summary>Replaces the file's content, or adds to its end when <paramref name="append"/> is set;
    /// a missing file is created.</summary>
    public async Task WriteAllBytesAsync(string path, byte[] bytes, bool append, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(path, append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read, 4096, useAsync: true);
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new FileAccessException(path, ex.Message, ex);
        }
    }

    /// <summary>
    /// Writes the whole file beside its destination and moves it into place, so a reader sees the
    /// previous file or the new one, never a part of it. An existing file is replaced.
    /// </summary>
    public async Task WriteNewFileAsync(string path, byte[] bytes, CancellationToken ct)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 4096, useAsync: true))
            {
                await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            try
            {
                File.Delete(temporary);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }

            if (ex is OperationCanceledException)
            {
                throw;
            }

            throw new FileAccessException(path, ex.Message, ex);
        }
    }

    private static void Guard(string path, Action action) => Guard(path, () =>
    {
        action();
        return 0;
    });

    private static T Guard<T>(string path, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new FileAccessException(path, ex.Message, ex);
        }
    }
}
