namespace Evrizo.Core.Abstractions;

/// <summary>One user-set parameter of a node: raw text, optionally edited with a chosen editor.</summary>
public sealed record ParameterDescriptor
{
    /// <param name="Name">Key under which the value is stored.</param>
    /// <param name="Kind">What the value carries.</param>
    /// <param name="Required">The node needs a non-empty value.</param>
    /// <param name="DefaultValue">Value a new node starts with.</param>
    /// <param name="Label">Caption shown by editors; blank means the name.</param>
    /// <param name="Description">Help text.</param>
    /// <param name="Editor">Editor to show; <see cref="ParameterEditor.Auto"/> lets the UI choose.</param>
    /// <param name="Options">Allowed values for a choice editor.</param>
    /// <param name="Min">Lower bound for numeric editors.</param>
    /// <param name="Max">Upper bound for numeric editors.</param>
    /// <param name="Step">Increment for numeric editors.</param>
    /// <param name="VisibleWhen">Shows the parameter only while another one holds given values.</param>
    /// <param name="Multiline">The value may span lines.</param>
    /// <param name="Hidden">Never shown by editors.</param>
    /// <param name="IsDataValueParameter">The value is data handed to the flow rather than
    /// configuration of the node.</param>
    public ParameterDescriptor(
        string Name,
        PortKind Kind,
        bool Required = false,
        string? DefaultValue = null,
        string? Label = null,
        string? Description = null,
        ParameterEditor Editor = ParameterEditor.Auto,
        IReadOnlyList<string>? Options = null,
        double? Min = null,
        double? Max = null,
        double? Step = null,
        VisibilityRule? VisibleWhen = null,
        bool Multiline = false,
        bool Hidden = false,
        bool IsDataValueParameter = false)
    {
        this.Name = Name;
        this.Kind = Kind;
        this.Required = Required;
        Default = DefaultValue;
        this.Label = Label;
        this.Description = Description;
        this.Editor = Editor;
        Choices = Options;
        this.Min = Min;
        this.Max = Max;
        this.Step = Step;
        this.VisibleWhen = VisibleWhen;
        this.Multiline = Multiline;
        this.Hidden = Hidden || Editor == ParameterEditor.Hidden;
        this.IsDataValueParameter = IsDataValueParameter;
    }

    public string Name { get; init; }
    public PortKind Kind { get; init; }
    public bool Required { get; init; }
    public string? Default { get; init; }
    public string? Label { get; init; }
    public string? Description { get; init; }
    public ParameterEditor Editor { get; init; }
    public IReadOnlyList<string>? Choices { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Step { get; init; }
    public VisibilityRule? VisibleWhen { get; init; }
    public bool Multiline { get; init; }
    public bool Hidden { get; init; }
    public bool IsDataValueParameter { get; init; }

    /// <summary>Whether list editors may mark entries optional; when false the optional toggle is locked.</summary>
    public bool AllowOptional { get; init; } = true;
}
