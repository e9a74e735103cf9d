using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;
using Evrizo.Ade.Sessions;

namespace Evrizo.Ade.Host;

/// <summary>Session directory enumeration, persistence and deletion for Ade Host.</summary>
/// <remarks>
/// Session folders are Guid-named directories below the session root. Deletion first renames a
/// folder to a tombstone and then removes it; leftover tombstones are cleaned on the next read.
/// </remarks>
public sealed class SessionCatalog(string root, Action<string, Exception>? failure = null) : ISessionCatalog
{
    private const string DeletedSuffix = ".deleted";
    private readonly string data = Path.Combine(root, "sessions");
    private readonly Action<string, Exception>? onFailure = failure;

    string Folder(string id) => Path.Combine(data, id);
    static string Metadata(string folder) => Path.Combine(folder, "session.json");
    public IEnumerable<SessionView> ReadSaved()
    {
        Directory.CreateDirectory(data);
        foreach (string folder in Directory.EnumerateDirectories(data))
        {
            // Symbolic links and junctions are skipped, so enumeration never follows a link out of
            // the session root.
            if (new DirectoryInfo(folder).LinkTarget != null) continue;
            string name = Path.GetFileName(folder);
            if (name.EndsWith(DeletedSuffix, StringComparison.Ordinal) &&
                Guid.TryParseExact(name[..^DeletedSuffix.Length], "N", out _))
            {
                // A tombstone left over from an interrupted deletion is cleaned up, not listed.
                CleanDeleted(folder);
                continue;
            }

            // Finish or discard an interrupted atomic write before reading the metadata.
            string metadata = Metadata(folder);
            // Only Guid-named folders get unfinished writes discarded; other names are still read,
            // but nothing in them is changed.
            if (Guid.TryParseExact(name, "N", out _)) AtomicJsonFile.DiscardUnfinishedWrites(metadata);
            SessionView saved = AtomicJsonFile.TryRead<SessionView>(metadata);
            // A missing or unreadable record, or one whose Id differs from its folder name, is
            // left out of the listing.
            if (saved is null || saved.Id != name) continue;
            if (saved.ArchiveTransferPending && Guid.TryParseExact(saved.AgentId, "N", out _) &&
                Guid.TryParseExact(name, "N", out _))
            {
                // An interrupted archive transfer is resolved by whether the archive exists.
                saved.Archived = new ArchiveContext(folder, saved.AgentId).Exists;
                // The corrected flags live only in the yielded view; the file on disk keeps the
                // pending flag until Save is called.
                saved.ArchiveTransferPending = false;
            }
            yield return saved;
        }
    }
    public SessionState OpenState(SessionView view) => new(view, Folder(view.Id));
    public void Save(SessionView view) => AtomicJsonFile.Write(Metadata(Folder(view.Id)), view);
    public bool ContainsOnlyMetadata(string id) =>
        Directory.EnumerateFileSystemEntries(Folder(id)).All(file => Path.GetFileName(file) == "session.json");

    /// <summary>Remove a session directory and everything in it.</summary>
    /// <exception cref="IOException">The id is not a Guid or the session directory is a link.</exception>
    public void Delete(string id)
    {
        string folder = Folder(id);
        // The Guid check keeps the id from being a path like "..", and the link check stops a
        // rename that would move only the link.
        if (!Guid.TryParseExact(id, "N", out _) || new DirectoryInfo(folder).LinkTarget != null) throw new IOException(AdeText.Get("InvalidSessionDirectory"));
        string deleted = folder + DeletedSuffix;
        // Atomically stop listing this directory before the non-atomic multi-file deletion.
        Directory.Move(folder, deleted);
        CleanDeleted(deleted);
    }

    private void CleanDeleted(string folder)
    {
        // The tombstone remains on failure, so the next read of saved sessions finishes the deletion.
        try { Directory.Delete(folder, recursive: true); }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported here; any other exception propagates to the
            // caller.
            onFailure?.Invoke("delete", exception);
        }
    }
}
