namespace Evrizo.Core.Abstractions;

/// <summary>An HTTP response, or the fact that none came in time.</summary>
public sealed record HttpResponse(
    int StatusCode,
    IReadOnlyList<(string Name, string Value)> Headers,
    byte[] Body,
    bool BodyTruncated,
    bool TimedOut);
