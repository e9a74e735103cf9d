namespace Evrizo.Core.Abstractions;

/// <summary>One completion request.</summary>
/// <param name="JsonSchema">When set, structured output matching this schema is requested.</param>
/// <param name="ApiKey">Null for endpoints that need none.</param>
/// <param name="TimeoutMs">0 means no timeout.</param>
public sealed record LlmRequest(
    LlmProtocol Protocol,
    string BaseUrl,
    string Model,
    string? SystemPrompt,
    string UserPrompt,
    double? Temperature,
    int? MaxTokens,
    string? JsonSchema,
    string? ApiKey,
    IReadOnlyList<(string Name, string Value)>? Headers = null,
    int TimeoutMs = 0);
