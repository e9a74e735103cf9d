using Microsoft.Data.Sqlite;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Sessions;

/// <summary>
/// Persists one session's feed as a SQLite table, so that neither metadata (JSON)
/// nor in-memory storage has to hold it whole.
/// </summary>
public sealed class FeedJournal : IFeedWriter
{
    private readonly FeedDatabase database;
    private readonly object gate = new();
    private bool initialized;
    public int Count { get; private set; }
    public long Revision { get; private set; }

    public FeedJournal(string directory)
    {
        Directory.CreateDirectory(directory);
        database = new(directory);
        // Opening the database is deferred until a first Append when neither a database nor a
        // legacy file exists, so empty sessions create no file.
        if (database.Exists || File.Exists(Path.Combine(directory, "feed.jsonl")))
        {
            Initialize();
        }
    }

    private void Initialize()
    {
        (Count, Revision) = database.Initialize();
        initialized = true;
    }

    public int Append(FeedRow row)
    {
        lock (gate)
        {
            if (!initialized) Initialize();
            // Count starts at the Count read from the file, so appended indices continue after the
            // existing rows.
            Write(row with { Index = Count });
            return Count++;
        }
    }

    public void Replace(FeedRow row)
    {
        lock (gate)
        {
            // Replace never initializes; with no file Count is 0 and every index is refused.
            if ((uint)row.Index >= Count) throw new ArgumentOutOfRangeException(nameof(row));
            Write(row);
        }
    }

    private void Write(FeedRow row)
    {
        using var connection = database!.Open();
        using var command = connection.CreateCommand();
        FeedDatabase.Write(command, row);
        // Revision follows the writes made through this journal; the database revision advances
        // alongside through its triggers.
        Revision++;
    }

    internal DateTimeOffset? ReadLastMessageUtc()
    {
        // Count is 0 before initialization too, which keeps the query off a file that may not
        // exist.
        return Count == 0 ? null : database!.ReadLastMessageUtc();
    }

    internal (int Index, FeedRow Row)? ReadFailedTurn()
    {
        return Count == 0 ? null : database!.ReadFailedTurn();
    }

    public FeedMatch? Search(FeedSearch query, CancellationToken ct) => database!.Search(query, ct);

    public FeedRow[] Page(int offset, int limit)
    {
        lock (gate)
            return Count == 0 ? [] : database!.Page(Math.Max(0, offset), Math.Clamp(limit, 0, 100));
    }
}

/// <summary>A substring match in a row's conversation text.</summary>
/// <param name="Score">Two per query token found as a whole, case-insensitively; one per token
/// found only as letters in order with gaps between them.</param>
/// <param name="Preview">The text around the match.</param>
public sealed record FeedMatch(int Score, string Preview)
{
    /// <summary>The round's status for a row found through its End line.</summary>
    public string? Outcome { get; init; }
}

/// <summary>A parsed search query, kept apart from storage access.</summary>
public sealed class FeedSearch(string query)
{
    /// <summary>
    /// Splitting on null separators means any whitespace; an empty query has no tokens, so every
    /// non-blank text scores 0 and IsBest holds at once.
    /// </summary>
    private readonly string[] tokens = query.Split((char[]?)null,
        StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A score no other row can beat, so a newest-first search stops there.</summary>
    public bool IsBest(FeedMatch match) => match.Score == 2 * tokens.Length;

    /// <returns>The match for <paramref name="text"/>, or null when it lacks a token or cannot
    /// beat <paramref name="previousScore"/>.</returns>
    public FeedMatch? Match(string text, int previousScore)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // A query containing a space matches when all its terms appear in any order.
        int score = 0;
        int best = -1;
        foreach (string token in tokens)
        {
            int at = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                score += 2;
            }
            else
            {
                // A letter need not be adjacent to the one before it: the match is still one term.
                int matched = 0;
                for (int index = 0; index < text.Length; index++)
                {
                    // The in-order scan advances through the token letter by letter; at records
                    // where the first letter was found.
                    if (char.ToUpperInvariant(text[index]) == char.ToUpperInvariant(token[matched]))
                    {
                        if (matched == 0) at = index;
                        if (++matched == token.Length)
                        {
                            break;
                        }
                    }
                }
                if (matched != token.Length) return null;
                score++;
            }
            // The preview centers on the first token's position in the query order, not on the
            // earliest position in the text.
            if (best < 0)
            {
                best = at;
            }
        }
        if (score <= previousScore)
        {
            return null;
        }

        // The preview starts up to 32 characters before the match and spans at most 180; for a
        // match at 100 in a 500-character text it covers 68 to 247 with an ellipsis on both sides.
        int start = Math.Max(0, best - 32);
        string raw = text.Substring(start, Math.Min(180, text.Length - start));
        return new FeedMatch(score, (start == 0 ? "" : "…") +
            raw.Replace('\r', ' ').Replace('\n', ' ').Trim() +
            (start + raw.Length == text.Length ? "" : "…"));
    }
}
