using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// An image attached to a sent prompt, kept in the session's attachment cache.
public sealed record SentImage(string Directory, FeedImage File)
{
    /// A marker is valid when its bracketed name stands at its offset in the prompt text.
    internal static bool Valid(FeedImage f, string text) =>
        f.Id is { Length: 64 } && f.Id.All(char.IsAsciiHexDigit) &&
        f.Name is { Length: > 0 } && Path.GetExtension(f.Name).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" &&
        f.Offset is >= 0 && f.Offset <= text.Length &&
        text.AsSpan(f.Offset).StartsWith("[" + f.Name + "]", StringComparison.Ordinal);

    /// Restores bytes only from this session's attachment cache and only when their hash matches the id.
    internal DraftAttachment? Read()
    {
        try
        {
            var cache = new DirectoryInfo(Path.Combine(Directory, "attachments"));
            // Linked cache directories are refused, and the id is rechecked because Read may be
            // reached without Valid.
            if (cache.Parent.LinkTarget is not null || cache.LinkTarget is not null ||
                File.Id.Length != 64 || !File.Id.All(char.IsAsciiHexDigit)) return null;
            var path = new FileInfo(Path.Combine(cache.FullName, File.Id));
            if (path.LinkTarget is not null) return null;
            using var file = path.OpenRead();
            // Empty files and files over 8 MiB are rejected before allocating the buffer.
            if (file.Length is <= 0 or > 8 * 1024 * 1024) return null;
            byte[] bytes = new byte[(int)file.Length];
            file.ReadExactly(bytes);
            // The uppercase hex from ToHexString means a lowercase id never matches.
            return Convert.ToHexString(SHA256.HashData(bytes)) == File.Id ? new DraftAttachment(File.Name, bytes) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
