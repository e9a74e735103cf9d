namespace Evrizo.Core.Automation;

/// <summary>A key pressed while the modifiers are held, as lower-case tokens (see <see cref="AutomationKeys"/>).</summary>
public sealed record KeyChord(IReadOnlyList<string> Modifiers, string Key);
