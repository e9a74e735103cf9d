namespace Evrizo.Core.Automation;

/// <summary>The state a <c>toggle</c> step asks for; <see cref="Toggle"/> flips the current one.</summary>
public enum ToggleTarget
{
    On,
    Off,
    Toggle,
}
