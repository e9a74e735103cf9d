namespace Evrizo.Core.Abstractions;

/// <summary>
/// Marks a node the engine times itself: it holds the incoming message for the duration in
/// parameter <paramref name="DurationParam"/>, then emits it on <paramref name="OutputPort"/>.
/// </summary>
public sealed record TimerSpec(string DurationParam, string OutputPort);
