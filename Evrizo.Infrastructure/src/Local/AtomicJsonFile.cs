using System.Text.Json;

namespace Evrizo.Infrastructure.Local;

/// <summary>
/// Small JSON state files shared between processes. A write goes to a temporary file beside the
/// target (<c>&lt;name&gt;.&lt;random&gt;.tmp</c>) and is renamed over it, so a reader sees the
/// previous record or the new one, never a part of either.
/// </summary>
public static class AtomicJsonFile
{
    private const string TemporarySuffix = ".tmp";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Writes <paramref name="value"/> to <paramref name="path"/>, creating its directory. On Unix
    /// the file is readable by its owner only, since some records carry bearer tokens.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory,
            Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + TemporarySuffix);
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        try
        {
            using (var stream = new FileStream(temporary, options))
            {
                JsonSerializer.Serialize(stream, value, Options);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
    }

    /// <summary>The record, or null when the file is missing, unreadable or not valid JSON for
    /// <typeparamref name="T"/>.</summary>
    public static T? TryRead<T>(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(stream, Options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return default;
        }
    }

    /// <summary>Removes the file; a missing file is fine.</summary>
    public static void Delete(string path) => File.Delete(path);

    /// <summary>
    /// Removes temporary files that writes of <paramref name="path"/> left behind when their
    /// process died before the rename. Call it only while no other process can be writing.
    /// </summary>
    public static void DiscardUnfinishedWrites(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (var leftover in Directory.EnumerateFiles(directory, Path.GetFileName(path) + ".*" + TemporarySuffix))
        {
            TryDelete(leftover);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
