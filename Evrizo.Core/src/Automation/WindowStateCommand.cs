namespace Evrizo.Core.Automation;

/// <summary><c>minimize</c>, <c>maximize</c>, <c>restore</c> or <c>closeWindow</c> on the target window.</summary>
public sealed record WindowStateCommand(WindowStateKind State) : AutomationCommand
{
    public override string Verb => State switch
    {
        WindowStateKind.Minimize => "minimize",
        WindowStateKind.Maximize => "maximize",
        WindowStateKind.Restore => "restore",
        _ => "closeWindow",
    };
}
