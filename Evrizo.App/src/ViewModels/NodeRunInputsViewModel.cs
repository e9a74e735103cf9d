using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Evrizo.App.ViewModels;

/// <summary>Backs the per-node "Run inputs" dialog: one editable row per input port. Pre-filled from the given values; the dialog returns the whole set.</summary>
public sealed class NodeRunInputsViewModel : ReactiveUI.ReactiveObject
{
    public NodeRunInputsViewModel(string title, IReadOnlyList<string> portNames, IReadOnlyDictionary<string, object> prefill)
    {
        Title = title;
        // One row per port name, in the given order; prefill entries for ports not listed are
        // ignored.
        foreach (var name in portNames)
        {
            // Prefill values become their ToString text. A port missing from prefill, or mapped to
            // null, starts with null text.
            var text = prefill.TryGetValue(name, out var v) ? v?.ToString() : null;
            Rows.Add(new NodeRunInputRow(name, text));
        }

    }

    public string Title { get; }
    public ObservableCollection<NodeRunInputRow> Rows { get; } = new();

    /// <summary>The edited values, keyed by port name.</summary>
    public IReadOnlyDictionary<string, object> GetInputs() => Rows.ToDictionary(r => r.Name, r => (object)r.Value);
}
