namespace Evrizo.Core.Abstractions;

/// <summary>
/// Abstraction over the runner's "emit a new trigger Message now" capability (a
/// trigger source like <c>TimerNode</c> lives in another assembly) — the ONLY form of
/// delivery a source node uses; it has no inbound data, so this class of node never
/// inspects its own input the way a normal node does.
/// </summary>
public interface ITriggerSink
{
    /// <summary>
    /// Starts a NEW logical run seeded by <paramref name="message"/> at this
    /// source node.
    /// </summary>
    void Emit(Message message);
}
