namespace Evrizo.Core.Abstractions;

/// <summary>Tells whether a recorded process is still the one running under its pid.</summary>
public interface IProcessLiveness
{
    /// <param name="startTicks">When the process started, so a reused pid is not mistaken for it.</param>
    bool IsAlive(int pid, long startTicks);
}
