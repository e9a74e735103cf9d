namespace Evrizo.Core.Abstractions;

/// <summary>
/// File access for nodes and stores. Failures of the operating system surface as
/// <see cref="FileAccessException"/>.
/// </summary>
public interface IFileSystem
{
    bool FileExists(string path);

    bool DirectoryExists(string path);

    void CreateDirectory(string path);

    void DeleteFile(string path);

    void MoveFile(string sourcePath, string destinationPath);

    long GetFileLength(string path);

    IEnumerable<string> EnumerateFiles(string path, string searchPattern);

    IEnumerable<string> EnumerateDirectories(string path);

    Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct);

    /// <summary>Creates or replaces the file, or appends to it when <paramref name="append"/> is set.</summary>
    Task WriteAllBytesAsync(string path, byte[] bytes, bool append, CancellationToken ct);

    /// <summary>
    /// Writes the whole file beside its destination and moves it into place, so a reader never sees a
    /// part of it; an existing file is replaced.
    /// </summary>
    Task WriteNewFileAsync(string path, byte[] bytes, CancellationToken ct);
}
