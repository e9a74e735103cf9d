namespace Evrizo.App.ViewModels;

// One row in a value list: a label and a display string of its value.
public sealed record PortValueRow(string Label, string Value);
