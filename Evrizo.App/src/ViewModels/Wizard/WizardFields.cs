using System.Collections.Immutable;
using System.Reactive;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.App.ViewModels.Wizard;

/// <summary>A single line of text input.</summary>
public sealed class TextFieldViewModel(string name, string label, string description, bool required, string? value)
    : WizardFieldViewModel(name, label, description, required, value);

/// <summary>Multi-line text input.</summary>
public sealed class MultilineFieldViewModel(string name, string label, string description, bool required, string? value)
    : WizardFieldViewModel(name, label, description, required, value);

/// <summary>Secret text input.</summary>
public sealed class SecretFieldViewModel(string name, string label, string description, bool required, string? value)
    : WizardFieldViewModel(name, label, description, required, value);

/// <summary>A numeric input, validated as a non-negative integer.</summary>
public sealed class NumberFieldViewModel(string name, string label, string description, bool required, string? value)
    : WizardFieldViewModel(name, label, description, required, value)
{
    /// <summary>
    /// An empty value is valid only when the field is optional; otherwise it must parse as an
    /// invariant-culture integer of zero or more, so "-1" and "1.5" both fail.
    /// </summary>
    public override bool IsValid =>
        string.IsNullOrEmpty(Value)
            ? !Required
            : int.TryParse(Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) && number >= 0;
}

/// <summary>A boolean toggle. The flag is serialized as "true"/"false".</summary>
public sealed class BoolFieldViewModel(string name, string label, string description, bool required, string? value)
    : WizardFieldViewModel(name, label, description, required, value ?? "false")
{
    public bool Flag
    {
        // Any casing of "true" counts as set; every other value, including null, reads as false.
        get => string.Equals(Value, "true", StringComparison.OrdinalIgnoreCase);
        set
        {
            Value = value ? "true" : "false";
            // Setting Value alone does not notify bindings on Flag, so the toggle is raised here
            // too.
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Any stored text maps to true or false through Flag, so the field never blocks the dialog.
    /// </summary>
    public override bool IsValid => true;
}

/// <summary>A single-choice selection from a fixed list of options.</summary>
public sealed class ChoiceFieldViewModel(
    string name,
    string label,
    string description,
    bool required,
    string? value,
    IReadOnlyList<string> choices) : WizardFieldViewModel(name, label, description, required, value)
{
    public IReadOnlyList<string> Choices { get; } = choices;

    /// <summary>
    /// A null value is invalid even when the field is optional, and the match against the choices
    /// is exact.
    /// </summary>
    public override bool IsValid => Value is not null && Choices.Contains(Value);
}

/// <summary>A file path field with a Browse button. The actual file dialog is
/// injected as a function so the view model stays decoupled from UI APIs.</summary>
public sealed class PathFieldViewModel : WizardFieldViewModel
{
    public PathFieldViewModel(
        string name,
        string label,
        string description,
        bool required,
        string? value,
        Func<Task<string?>> pick) : base(name, label, description, required, value)
    {
        // A cancelled picker returns null and leaves the current path unchanged instead of
        // clearing it.
        Browse = ReactiveCommand.CreateFromTask(async () =>
        {
            var chosen = await pick();
            if (chosen is not null)
            {
                Value = chosen;
            }
        });
    }

    public ReactiveCommand<Unit, Unit> Browse { get; }
}

/// <summary>A numeric slider bounded by min/max with a step.</summary>
public sealed partial class SliderFieldViewModel : WizardFieldViewModel
{
    public SliderFieldViewModel(string name, string label, string description, bool required, string? value, double min, double max, double step)
        : base(name, label, description, required, value)
    {
        Min = min;
        Max = max;
        Step = step;
    }

    public double Min { get; }
    public double Max { get; }
    public double Step { get; }

    /// <summary>Backs the slider; two-way bound to the serialized <see cref="WizardFieldViewModel.Value"/>.</summary>
    public double Number
    {
        // Unparseable or empty text shows the slider at Min without writing Min back into Value.
        get => double.TryParse(Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number
            : Min;
        set
        {
            // Invariant culture keeps the decimal point as "." so the stored value reads back the
            // same on any locale.
            Value = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Unlike Number, an unparseable value is invalid here rather than falling back to Min, and
    /// both bounds are inclusive.
    /// </summary>
    public override bool IsValid =>
        double.TryParse(Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)
        && number >= Min && number <= Max;
}

/// <summary>Chooses the wizard field shape for a descriptor based on its
/// <see cref="ParameterEditor"/> hint.</summary>
public static class WizardFieldFactory
{
    /// <summary>
    /// Creates the field view model for a descriptor.
    /// </summary>
    /// <param name="p">The parameter descriptor.</param>
    /// <param name="value">The serialized value (defaults used when <c>null</c>).</param>
    /// <param name="pickPath">Function to open a file or directory picker.</param>
    public static WizardFieldViewModel Create(
        ParameterDescriptor p,
        string? value,
        Func<Task<string?>>? pickPath = null,
        IReadOnlySet<string>? wiredPorts = null)
    {
        // Only the resolved editor picks the shape; the default branch makes any unmatched hint a
        // plain text field.
        var editor = ParameterEditorResolver.Resolve(p);

        // Multiline, FilePath, Secret and Text fields take the value without falling back to the
        // descriptor default, so a null value leaves them empty.
        return editor switch
        {
            ParameterEditor.JsonPathList => new JsonPathListFieldViewModel(p.Name, p.Label, p.Description, p.Required, value ?? p.Default),
            ParameterEditor.VariableList => new VariableListFieldViewModel(p.Name, p.Label, p.Description, p.Required, value ?? p.Default, p.AllowOptional),
            ParameterEditor.PortList => new PortListFieldViewModel(p.Name, p.Label, p.Description, p.Required, value ?? p.Default, wiredPorts),

            ParameterEditor.Multiline => new MultilineFieldViewModel(p.Name, p.Label, p.Description, p.Required, value),
            ParameterEditor.Number => new NumberFieldViewModel(p.Name, p.Label, p.Description, p.Required, value ?? p.Default),
            ParameterEditor.Bool => new BoolFieldViewModel(p.Name, p.Label, p.Description, p.Required, value ?? p.Default),
            ParameterEditor.Dropdown => new ChoiceFieldViewModel(p.Name, p.Label, p.Description, p.Required, value ?? p.Default, p.Choices),
            ParameterEditor.FilePath => new PathFieldViewModel(
                p.Name, p.Label, p.Description, p.Required, value,
                pickPath ?? (() => Task.FromResult<string?>(null))),
            ParameterEditor.Slider => new SliderFieldViewModel(
                p.Name, p.Label, p.Description, p.Required, value ?? p.Default,
                p.Min ?? 0, p.Max ?? 1, p.Step ?? 0.1),
            ParameterEditor.Secret => new SecretFieldViewModel(p.Name, p.Label, p.Description, p.Required, value),
            _ => new TextFieldViewModel(p.Name, p.Label, p.Description, p.Required, value),
        };
    }
}
