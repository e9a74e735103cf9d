namespace Evrizo.Core.Automation;

/// <summary>
/// <c>attach</c> a running process by its PID (<c>pid:</c>). Emitted by the parser, executed by the
/// automation client. The client rejects a non-positive and an out-of-range PID:
/// validation is the client's concern, not the grammar's, so this type carries no invariants of its
/// own.
/// </summary>
public sealed record AttachByPidCommand(int Pid) : AutomationCommand
{
    /// <summary>
    /// Same verb as AttachByNameCommand; only the record type and its Pid distinguish this form.
    /// </summary>
    public override string Verb => "attach";
}
