/*
 * Holds the inspector state for one selected flow node. Inspect rebinds everything: it copies the
 * model's parameter values into a private dictionary and splits the visible parameters into
 * primary and advanced editors. Each editor's change callback updates that dictionary,
 * re-evaluates the visibility rules and then forwards the change to the caller. ApplyRun and
 * ApplyOutput later fill paused inputs and captured output for the same selection. Inspect clears
 * both, so they must be called after Inspect to show data for the new node. The computed Has*
 * properties raise no change events on their own, so every mutator raises them explicitly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Graph;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade.Flows;

/// <summary>
/// Inspector state for the selected flow node: parameter editors,
/// paused inputs and captured output.
/// </summary>
public sealed class FlowNodeInspectorViewModel : ReactiveObject
{
    /// <summary>
    /// Current parameter values keyed by exact (ordinal) name. Visibility rules read from it, and
    /// Inspect empties it on every call.
    /// </summary>
    private readonly Dictionary<string, string> values = new(StringComparer.Ordinal);
    private FlowNodeViewModel? selectedNode;
    private string nodeDescription = "";
    private string stdout = "";
    private string stderr = "";
    private string nodeError = "";

    public ObservableCollection<FlowParamFieldViewModel> PrimaryFields { get; } = new();
    public ObservableCollection<FlowParamFieldViewModel> AdvancedFields { get; } = new();
    public ObservableCollection<FlowKeyValue> PausedInputs { get; } = new();
    public ObservableCollection<FlowPortSnapshot> Ports { get; } = new();

    public FlowNodeViewModel? SelectedNode
    {
        get => selectedNode;
        private set => this.RaiseAndSetIfChanged(ref selectedNode, value);
    }

    public bool HasSelection => SelectedNode is not null;
    public string NodeTitle => SelectedNode?.Title ?? "";
    public string NodeTypeId => SelectedNode?.TypeId ?? "";
    public string NodeId => SelectedNode?.Id ?? "";
    public string NodeDescription
    {
        get => nodeDescription;
        private set => this.RaiseAndSetIfChanged(ref nodeDescription, value);
    }

    /// <summary>
    /// Counts only advanced fields that their visibility rule leaves visible, so the advanced
    /// section can stay hidden when every advanced field is ruled out.
    /// </summary>
    public bool HasAdvancedFields => AdvancedFields.Any(f => f.IsVisible);
    public bool HasPausedInputs => PausedInputs.Count > 0;

    public string Stdout
    {
        get => stdout;
        private set => this.RaiseAndSetIfChanged(ref stdout, value);
    }

    public string Stderr
    {
        get => stderr;
        private set => this.RaiseAndSetIfChanged(ref stderr, value);
    }

    public string NodeError
    {
        get => nodeError;
        private set => this.RaiseAndSetIfChanged(ref nodeError, value);
    }

    public bool HasStdout => Stdout.Length > 0;
    public bool HasStderr => Stderr.Length > 0;
    public bool HasNodeError => NodeError.Length > 0;
    public bool HasPorts => Ports.Count > 0;
    public bool HasOutput => HasStdout || HasStderr || HasNodeError || HasPorts;

    /// <summary>Binds the inspector to a flow node (or clears it when <paramref name="node"/> is null).</summary>
    public void Inspect(FlowNodeViewModel? node, NodeModel? model, NodeDefinition? definition, Action<string, string?> onChanged)
    {
        SelectedNode = node;
        NodeDescription = definition?.Descriptor.Description ?? "";
        PrimaryFields.Clear();
        AdvancedFields.Clear();
        values.Clear();
        // Editors are built only when node, model and definition are all present. Otherwise the
        // lists stay empty, but the header and output are still reset below.
        if (node is not null && model is not null && definition is not null)
        {
            foreach (var (name, value) in model.Parameters)
                values[name] = value;
            var visible = definition.Parameters.Where(p => !p.Hidden).ToArray();
            // A parameter is primary if it is required or already has a non-blank value. Example:
            // A is required, B holds "x" and C is empty, so A and B are primary and C goes to
            // advanced.
            var primary = visible
                .Where(p => p.Required || !string.IsNullOrWhiteSpace(values.GetValueOrDefault(p.Name)))
                .ToHashSet();
            // If no parameter qualifies, the first three visible parameters become primary, so the
            // editor does not open with everything under advanced.
            if (primary.Count == 0)
                foreach (var p in visible.Take(3))
                    primary.Add(p);
            foreach (var p in visible)
            {
                var isAdvanced = !primary.Contains(p);
                var field = new FlowParamFieldViewModel(p, values.GetValueOrDefault(p.Name), (name, next) =>
                {
                    // The dictionary must be updated before RefreshVisibility so that rules
                    // depending on this parameter see the new value; the caller is notified last.
                    values[name] = next;
                    RefreshVisibility();
                    onChanged(name, next);
                })
                { IsAdvanced = isAdvanced };
                (isAdvanced ? AdvancedFields : PrimaryFields).Add(field);
            }

            // Sets the initial visibility once every field exists, because a rule may depend on a
            // parameter that appears later in the list.
            RefreshVisibility();
        }

        // Clears captured output for the new selection. NodeError can still show the node's own
        // Error through the fallback in ApplyOutput.
        ApplyOutput(null);
        PausedInputs.Clear();
        NotifyHeader();
    }

    /// <summary>Refreshes paused-input edit fields from the authoritative run view.</summary>
    public void ApplyRun(FlowRunView? run)
    {
        // Paused inputs are shown only when the run state is "paused", the paused node is the
        // selected one and at least one input exists. In every other case the list is emptied.
        var paused = SelectedNode is not null && run?.State == "paused" && run.PausedNodeId == SelectedNode.Id && run.PausedInputs is { Count: > 0 }
            ? run.PausedInputs.Select(kv => new FlowKeyValue(kv.Key, kv.Value)).ToArray()
            : Array.Empty<FlowKeyValue>();
        CollectionItems.Update(PausedInputs, paused);
        this.RaisePropertyChanged(nameof(HasPausedInputs));
    }

    /// <summary>Shows the selected node's real captured stdout/stderr + port previews.</summary>
    public void ApplyOutput(FlowNodeOutputReply? output)
    {
        Stdout = output?.Stdout ?? "";
        Stderr = output?.Stderr ?? "";
        // Error precedence: the output's error first, then the selected node's Error, otherwise an
        // empty string.
        NodeError = output?.Error ?? SelectedNode?.Error ?? "";
        CollectionItems.Update(Ports, output?.Ports ?? Array.Empty<FlowPortSnapshot>());
        this.RaisePropertyChanged(nameof(HasStdout));
        this.RaisePropertyChanged(nameof(HasStderr));
        this.RaisePropertyChanged(nameof(HasNodeError));
        this.RaisePropertyChanged(nameof(HasPorts));
        this.RaisePropertyChanged(nameof(HasOutput));
    }

    private void RefreshVisibility()
    {
        foreach (var field in PrimaryFields.Concat(AdvancedFields))
            field.SetVisible(IsParamVisible(field.Descriptor));
        this.RaisePropertyChanged(nameof(HasAdvancedFields));
    }

    private bool IsParamVisible(ParameterDescriptor p)
    {
        var rule = p.VisibleWhen;
        if (rule is null)
            return true;
        var current = values.GetValueOrDefault(rule.DependsOn) ?? "";
        // A missing dependency value is compared as an empty string, and matching ignores case.
        // Example: with WhenValueIn ["POST"], a current value of "post" makes the field visible.
        return rule.WhenValueIn.Any(v => string.Equals(v, current, StringComparison.OrdinalIgnoreCase));
    }

    private void NotifyHeader()
    {
        // These properties are computed from SelectedNode and the collections, so they must be
        // raised by hand after a rebind.
        foreach (var p in new[] { nameof(HasSelection), nameof(NodeTitle), nameof(NodeTypeId), nameof(NodeId), nameof(HasAdvancedFields), nameof(HasPausedInputs) })
            this.RaisePropertyChanged(p);
    }
}
