using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Threading.Tasks;
using Evrizo.App.ViewModels.Wizard;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>Backs the node wizard dialog: renders the definition's <see cref="ParameterDescriptor" />s as editable fields (see <see cref="WizardFieldFactory" />), driven by the registry metadata alone. Save only enables when every visible field passes (see <see cref="WizardFieldViewModel.IsValid" />).</summary>
public sealed class NodeWizardViewModel : ReactiveObject
{
    public NodeWizardViewModel(NodeDefinition definition, IReadOnlyDictionary<string, string> values, IReadOnlySet<string>? wiredInputPorts = null, bool isAdding = false)
    {
        Title = definition.Descriptor.DisplayName;
        Description = definition.Descriptor.Description;
        PrimaryButtonText = isAdding ? "Add" : "Save";
        foreach (var p in definition.Parameters)
        {
            // A stored value wins over the parameter default, even when it is an empty string.
            var initial = values.TryGetValue(p.Name, out var v) ? v : p.Default;
            // Fields[^1] on the next line is the field this call just added.
            Fields.Add(WizardFieldFactory.Create(p, initial, () => PickPath.Handle(Unit.Default), wiredInputPorts));
            Fields[^1].IsVisible = !p.Hidden; // hidden parameters never show in the dialog
        }

        foreach (var field in Fields)
        {
            // These stay visible but cannot be edited; any hidden flag set above still applies.
            if (field.Name is "scopeId" or "closesScope")
            {
                field.IsReadOnly = true;
            }
        }

        // visibleWhen: another field's value gates this one's visibility, re-evaluated whenever the gate field's value changes
        var byName = Fields.ToDictionary(f => f.Name);
        foreach (var p in definition.Parameters)
        {
            if (p.Hidden) continue; // always hidden, regardless of any rule
            if (p.VisibleWhen is not { } rule) continue;
            // A rule naming a field that does not exist is ignored, and the dependent keeps its
            // visibility from above.
            if (!byName.TryGetValue(p.Name, out var dependent) || !byName.TryGetValue(rule.DependsOn, out var gate)) continue;
            // WhenAnyValue fires at once with the gate's current value, so visibility is set from
            // the initial values. A null gate value is matched as "".
            gate.WhenAnyValue(g => g.Value).Subscribe(val => dependent.IsVisible = rule.WhenValueIn.Contains(val ?? ""));
        }

        // These subscriptions also fire immediately, so validity is recomputed once per field
        // while the dialog is built.
        foreach (var field in Fields) // re-validate whenever a field's value or visibility changes
        {
            field.WhenAnyValue(f => f.Value).Subscribe(_ => RecomputeValidity());
            field.WhenAnyValue(f => f.IsVisible).Subscribe(_ => RecomputeValidity()); // a now-hidden field stops counting
        }
        // Needed when there are no fields: All over an empty set is true, so such a dialog starts
        // valid.
        RecomputeValidity();

        // the inner-flow button reads "Create inner flow" while the flow field has no path yet
        HasInnerFlowParam = Fields.FirstOrDefault(f => f.Name == "flow") is not null;
        // Only the first field named "flow" drives the button text.
        if (Fields.FirstOrDefault(f => f.Name == "flow") is { } flowField)
        {
            // A whitespace-only path counts as no path yet.
            flowField.WhenAnyValue(f => f.Value).Subscribe(v => InnerFlowButtonText = string.IsNullOrWhiteSpace(v) ? "Create inner flow" : "Open inner flow");
        }

        // Only raises the flag; closing the dialog is left to the host.
        OpenInnerFlow = ReactiveCommand.Create(() => { InnerFlowRequested = true; });
        // Save/Cancel do nothing themselves; the dialog host reads the resulting state.
        Save = ReactiveCommand.Create(() => { });
        Cancel = ReactiveCommand.Create(() => { });
    }

    public bool HasInnerFlowParam { get; }

    private string _innerFlowButtonText = "Open inner flow";
    public string InnerFlowButtonText { get => _innerFlowButtonText; private set => this.RaiseAndSetIfChanged(ref _innerFlowButtonText, value); }

    /// <summary>Set to true by <see cref="OpenInnerFlow" />; read by the dialog host after the dialog closes.</summary>
    public bool InnerFlowRequested { get; private set; }

    public ReactiveCommand<Unit, Unit> OpenInnerFlow { get; }
    public string Title { get; }
    public string Description { get; }
    public string PrimaryButtonText { get; }
    public ObservableCollection<WizardFieldViewModel> Fields { get; } = [];
    public Interaction<Unit, string> PickPath { get; } = new(); // shared by every path field's picker

    /// <summary>True iff every visible <see cref="Fields" /> entry passes its own check (see <see cref="WizardFieldViewModel.IsValid" />).</summary>
    private bool _isValid;

    public bool IsValid { get => _isValid; private set => this.RaiseAndSetIfChanged(ref _isValid, value); }

    /// <summary>
    /// Hidden fields are returned too, with their current or default values.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetValues() => Fields.ToDictionary(f => f.Name, f => f.Value);

    /// <summary>
    /// A hidden field never blocks Save, even when its own value fails its check.
    /// </summary>
    private void RecomputeValidity() => IsValid = Fields.Where(f => f.IsVisible).All(f => f.IsValid);
    public ReactiveCommand<Unit, Unit> Save { get; }
    public ReactiveCommand<Unit, Unit> Cancel { get; }
}
