namespace Evrizo.Core.Abstractions;

/// <summary>A message's place in one looper's loop: the loop instance and its iteration (from 0).</summary>
public sealed record LoopFrame(string InstanceId, int Iteration);
