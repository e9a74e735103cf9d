namespace Evrizo.Core.Abstractions;

/// <summary>A file-system operation on <see cref="Path"/> failed.</summary>
public sealed class FileAccessException : Exception
{
    public FileAccessException(string path, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Path = path;
    }

    public string Path { get; }
}
