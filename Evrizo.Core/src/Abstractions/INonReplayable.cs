namespace Evrizo.Core.Abstractions;

/// <summary>A node with side effects outside the run (a started process) that must not be replayed.</summary>
public interface INonReplayable
{
}
