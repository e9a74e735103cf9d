namespace Evrizo.Core.Automation;

/// <summary>
/// <c>attach</c> a running process by its executable name (<c>name:</c>). Emitted by the parser,
/// executed by the automation client. The client rejects the empty name and any name that is not a
/// plain file name: validation is the client's concern, not the grammar's, so this
/// type carries no invariants of its own.
/// </summary>
public sealed record AttachByNameCommand(string Name) : AutomationCommand
{
    /// <summary>
    /// Shares this verb with AttachByPidCommand, so the record type, not the verb, marks
    /// attach-by-name.
    /// </summary>
    public override string Verb => "attach";
}
