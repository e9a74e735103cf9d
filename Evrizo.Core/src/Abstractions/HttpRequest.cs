namespace Evrizo.Core.Abstractions;

/// <summary>One HTTP request.</summary>
/// <param name="TimeoutMs">0 means no timeout.</param>
/// <param name="MaxResponseBytes">Bytes of body kept; the rest is dropped and the response marked truncated.</param>
public sealed record HttpRequest(
    string Method,
    string Url,
    IReadOnlyList<(string Name, string Value)> Headers,
    string? Body,
    int TimeoutMs,
    long MaxResponseBytes);
