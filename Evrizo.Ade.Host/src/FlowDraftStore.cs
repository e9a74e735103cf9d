using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Ade.Sessions;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

/// <summary>
/// When a round counts as a draft for a flow, and how many drafts the coordinator waits for before
/// it is asked to distill them.
/// </summary>
/// <param name="MinCommands">A round with at least this many tool calls is substantive.</param>
/// <param name="MinCommandChars">A round whose commands add up to this many characters is
/// substantive even with fewer calls.</param>
/// <param name="PreviewChars">The agent's reply is kept up to this length.</param>
public sealed record FlowDraftPolicy(
    int MinPendingDrafts = 2,
    int MinCommands = 2,
    int MinCommandChars = 120,
    int PreviewChars = 400);

/// <summary>
/// Records finished session rounds that ran several commands as JSON lines in the project's
/// coordinator directory, so the coordinator can turn repeated work into flows. The coordinator
/// clears the file once it has handled the drafts.
/// </summary>
public sealed class FlowDraftStore
{
    private readonly CoordinatorMemoryStore memory;
    private readonly object gate = new();

    public FlowDraftStore(CoordinatorMemoryStore memory)
    {
        this.memory = memory;
    }

    public FlowDraftPolicy Policy { get; } = new();

    /// <summary>The drafts file of a project: one JSON object a line.</summary>
    public string DraftsPath(string project) =>
        Path.Combine(memory.DirectoryFor(project), "flow-drafts.jsonl");

    /// <summary>
    /// The last end row recorded per session. It is kept apart from the drafts file, which the
    /// coordinator truncates, so a round saved again is not recorded a second time.
    /// </summary>
    private string RecordedPath(string project) =>
        Path.Combine(memory.DirectoryFor(project), "flow-drafts-recorded.json");

    /// <summary>Drafts written and not yet cleared by the coordinator.</summary>
    public int CountPending(string project)
    {
        var path = DraftsPath(project);
        lock (gate)
            return File.Exists(path) ? File.ReadLines(path).Count(line => line.Trim().Length > 0) : 0;
    }

    /// <summary>
    /// Writes the round that ends at <paramref name="endRow"/> as a draft when it is substantive.
    /// The coordinator's own rounds are its work on drafts and are not recorded.
    /// </summary>
    public void RecordRound(SessionView view, FeedJournal feed, int endRow)
    {
        if (view.Role == "coordinator" || endRow < 0) return;
        lock (gate)
        {
            var recordedPath = RecordedPath(view.Project);
            var recorded = AtomicJsonFile.TryRead<Dictionary<string, int>>(recordedPath) ?? [];
            if (recorded.TryGetValue(view.Id, out var last) && last >= endRow) return;
            var round = Round(feed, endRow);
            var end = round.LastOrDefault(row => row.Index == endRow);
            var prompt = round.FirstOrDefault(row => row.Kind == "user");
            if (end is not { Kind: FeedKind.End } || prompt is null) return;
            var commands = round.Where(row => row.Kind == "tool").Select(row => row.Text).ToArray();
            var totalChars = commands.Sum(command => command.Length);
            if (commands.Length >= Policy.MinCommands || totalChars >= Policy.MinCommandChars)
            {
                var reply = round.LastOrDefault(row => row.Kind == "agent")?.Text ?? "";
                var draft = new JsonObject
                {
                    ["session"] = view.Id,
                    ["row"] = endRow,
                    ["recordedUtc"] = DateTimeOffset.UtcNow,
                    ["prompt"] = prompt.Text,
                    ["commandCount"] = commands.Length,
                    ["totalCommandChars"] = totalChars,
                    ["commands"] = new JsonArray(commands.Select(command => (JsonNode)command).ToArray()),
                    ["status"] = end.Status,
                    ["output"] = reply.Length <= Policy.PreviewChars ? reply : reply[..Policy.PreviewChars] + "…",
                };
                var path = DraftsPath(view.Project);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, draft.ToJsonString() + "\n", new UTF8Encoding(false));
            }
            recorded[view.Id] = endRow;
            AtomicJsonFile.Write(recordedPath, recorded);
        }
    }

    /// <summary>The rows from the round's user prompt up to and including its end row.</summary>
    private static List<FeedRow> Round(FeedJournal feed, int endRow)
    {
        var rows = new List<FeedRow>();
        // Pages of at most 100 rows are read backwards until the prompt that opened the round.
        for (var stop = endRow + 1; stop > 0;)
        {
            var start = Math.Max(0, stop - 100);
            var page = feed.Page(start, stop - start);
            rows.InsertRange(0, page);
            if (page.Any(row => row.Kind == "user")) break;
            stop = start;
        }
        var opening = rows.FindLastIndex(row => row.Kind == "user");
        return opening < 0 ? [] : rows[opening..];
    }
}
