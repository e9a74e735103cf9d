namespace Evrizo.Core.Automation;

/// <summary>Which click a click step makes.</summary>
public enum ClickKind
{
    Left,
    Right,
    /// <summary>A left double click.</summary>
    Double,
}
