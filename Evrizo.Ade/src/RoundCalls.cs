/*
 * Folds the tool and permission rows of each finished round into a RoundCalls group right after
 * its prompt. A previous group is reused when it holds the same rows, so its IsExpanded state
 * survives regrouping.
 */
using System.Linq;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// Contiguous daemon calls before the root model message belong beneath that prompt.
public sealed class RoundCalls(IReadOnlyList<FeedRowViewModel> rows)
{
    public IReadOnlyList<FeedRowViewModel> Rows { get; } = rows;
    public string AccessibleName => AdeText.Get("IntermediateCalls");
    public bool IsExpanded { get; set; }
}

/// Groups each root round immediately after its user prompt without hiding the turn outcome.
internal static class RoundFeed
{
    public static List<object> Group(
        IReadOnlyList<FeedRowViewModel> rows, IEnumerable<RoundCalls> previous)
    {
        var expanded = previous.ToDictionary(group => group.Rows[0].Index);
        var result = new List<object>();
        var user = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            result.Add(row);
            // user marks where the current round starts: just after the latest user, model or
            // effort row.
            if (row.IsUser || row.Value.Kind is "model" or "effort") user = i + 1;
            if (row.Value.Kind != "end") continue;
            var model = i - 1;
            while (model >= user && !rows[model].IsTool && !rows[model].IsPermission) model--;
            if (model >= user)
            {
                var calls = rows.Skip(user).Take(model - user + 1).ToArray();
                // Example: a prompt at 3 gives user = 4. Tools at 4 and 5, a reply at 6 and the
                // end at 7 group rows 4 to 5, which start 4 items from the end of result. The
                // reply and the end stay visible.
                var start = result.Count - (i - user + 1);
                result.RemoveRange(start, calls.Length);
                if (!expanded.TryGetValue(calls[0].Index, out var group) || !group.Rows.SequenceEqual(calls))
                    group = new RoundCalls(calls);
                result.Insert(start, group);
            }
            user = i + 1;
        }
        return result;
    }
}
