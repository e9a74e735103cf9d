namespace Evrizo.Core.Abstractions;

/// <summary>The completion text, or the fact that none came in time.</summary>
public sealed record LlmResponse(string? Text, bool TimedOut);
