/*
 * Editor state for one node parameter. It keeps the value as a string, chooses the editor kind
 * from the descriptor, and reports user edits through the callback unless SyncSilent is writing
 * the value. BoolValue is a checkbox view over the same string, so both bindings stay consistent.
 */
using System;
using System.Collections.Generic;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.Ade.Flows;

/// <summary>Editor for one node parameter in the flow inspector.</summary>
public sealed class FlowParamFieldViewModel : ReactiveObject
{
    private readonly Action<string, string?> onChanged;
    private string value;
    /// <summary>
    /// Set only while SyncSilent runs, so values pushed in from outside are not echoed back through
    /// onChanged.
    /// </summary>
    private bool suppress;
    private bool isVisible = true;

    public FlowParamFieldViewModel(ParameterDescriptor descriptor, string? initialValue, Action<string, string?> onChanged)
    {
        Descriptor = descriptor;
        this.onChanged = onChanged;
        value = initialValue ?? "";
        Editor = ResolveEditor(descriptor);
        Choices = descriptor.Choices ?? Array.Empty<string>();
    }

    public ParameterDescriptor Descriptor { get; }
    public string Name => Descriptor.Name;
    public string Label => string.IsNullOrWhiteSpace(Descriptor.Label) ? Descriptor.Name : Descriptor.Label!;
    public string Description => Descriptor.Description ?? "";
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool IsRequired => Descriptor.Required;
    public bool IsAdvanced { get; init; }
    public ParameterEditor Editor { get; }
    public IReadOnlyList<string> Choices { get; }

    public bool IsBool => Editor == ParameterEditor.Bool;
    /// <summary>
    /// A Dropdown editor with no choices is not treated as a choice. IsText then becomes true and a
    /// plain text box is used.
    /// </summary>
    public bool IsChoice => Editor == ParameterEditor.Dropdown && Choices.Count > 0;
    public bool IsMultiline => Editor == ParameterEditor.Multiline;
    public bool IsText => !IsBool && !IsChoice && !IsMultiline;
    /// <summary>
    /// The null character leaves the text unmasked; only Secret editors are masked.
    /// </summary>
    public char PasswordChar => Editor == ParameterEditor.Secret ? '•' : '\0';

    public bool IsVisible
    {
        get => isVisible;
        private set => this.RaiseAndSetIfChanged(ref isVisible, value);
    }

    public string Value
    {
        get => value;
        set
        {
            // Null is treated as an empty string. An unchanged value returns early, so neither
            // change events nor the callback fire.
            var next = value ?? "";
            if (this.value == next)
                return;
            this.RaiseAndSetIfChanged(ref this.value, next);
            // BoolValue is derived from the same string, so it has to be raised by hand.
            this.RaisePropertyChanged(nameof(BoolValue));
            if (!suppress)
                onChanged(Name, next.Length == 0 && !IsRequired ? null : next);
        }
    }

    /// <summary>Boolean editors bind a checkbox to the same backing string as <see cref="Value"/>.</summary>
    public bool BoolValue
    {
        // Only "true", in any letter case, counts as checked; every other string, including empty,
        // reads as false.
        get => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        set => Value = value ? "true" : "false";
    }

    public void SetVisible(bool visible) => IsVisible = visible;

    public void SyncSilent(string? next)
    {
        suppress = true;
        // The finally block resets suppress even if a change handler throws, so later user edits
        // are still reported.
        try { Value = next ?? ""; }
        finally { suppress = false; }
    }

    private static ParameterEditor ResolveEditor(ParameterDescriptor p)
    {
        // An explicit editor always wins. Auto becomes Dropdown when choices exist, Secret for a
        // secret port kind, and Text otherwise.
        if (p.Editor != ParameterEditor.Auto)
            return p.Editor;
        if (p.Choices is { Count: > 0 })
            return ParameterEditor.Dropdown;
        return p.Kind == PortKind.Secret ? ParameterEditor.Secret : ParameterEditor.Text;
    }
}
