/*
 * Recovers image markers for user prompts from a session's events.jsonl. LoadAsync gathers the
 * keys on a page that still need a lookup, reads the file off the calling thread and caches the
 * results per key. Find then answers from that cache. The cache belongs to one session directory
 * and is cleared when another one loads.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// Reads image markers left by the daemon's append-only history.
internal sealed class SentImageHistory
{
    readonly Dictionary<string, FeedImage[]> found = new();
    string? session;

    public static bool NeedsLookup(FeedRow? row) =>
        row is { Kind: "user", Key: not null, Images: null } && row.Text.Contains('[');

    public FeedImage[] Find(string? key) => key is not null && found.TryGetValue(key, out var images)
        ? images : [];

    public async Task LoadAsync(string directory, FeedRow[] page)
    {
        if (session != directory)
        {
            session = directory;
            found.Clear();
        }
        var ids = page.Where(NeedsLookup).Select(r => r.Key!).Where(id => !found.ContainsKey(id)).ToHashSet();
        if (ids.Count == 0) return;
        var result = await Task.Run(() => Read(directory, ids));
        // Results are dropped if another session loaded during the read or if the read failed.
        // Failed keys stay uncached and are retried on the next load.
        if (session != directory || result is null) return;
        // Keys without a marker get an empty array, so they are not read again.
        foreach (var id in ids) found[id] = result.GetValueOrDefault(id) ?? [];
    }

    /// <summary>
    /// One malformed marker line, such as one missing its name, id or offset, fails the whole read
    /// and returns null.
    /// </summary>
    [SuppressMessage("Design", "CA1031", Justification = "An unreadable history only omits a rare marker.")]
    private static Dictionary<string, FeedImage[]>? Read(string directory, HashSet<string> ids)
    {
        try
        {
            var history = new FileInfo(Path.Combine(directory, "events.jsonl"));
            // The file is shared for writing and deletion while it is read, so the daemon can keep
            // appending to it.
            if (!history.Exists || history.LinkTarget is not null || history.Directory!.LinkTarget is not null)
                return null;
            using FileStream stream = history.Open(FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using StreamReader reader = new(stream);
            var result = new Dictionary<string, FeedImage[]>();
            while (reader.ReadLine() is { } line)
            {
                // A substring test skips lines without markers before any JSON parse is done.
                if (!line.Contains("\"_evrizo_attachments\"", StringComparison.Ordinal)) continue;
                using var document = JsonDocument.Parse(line);
                var row = document.RootElement;
                if (row.GetProperty("kind").GetString() != "message") continue;
                var data = row.GetProperty("data");
                if (data.GetProperty("role").GetString() != "user" || !data.TryGetProperty("id", out var id) ||
                    id.GetString() is not { } key || !ids.Contains(key)) continue;
                // At most 16 images are kept per prompt, and a later line for the same key
                // replaces an earlier one.
                if (data.TryGetProperty("_evrizo_attachments", out var marked))
                    result[key] = marked.EnumerateArray().Take(16).Select(file =>
                        new FeedImage(file.GetProperty("name").GetString()!, file.GetProperty("id").GetString()!,
                            file.GetProperty("offset").GetInt32())).ToArray();
                // Reading stops once every requested key has been found.
                if (result.Count == ids.Count) break;
            }
            return result;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or
            KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
    }
}
