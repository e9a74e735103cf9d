namespace Evrizo.Core.Abstractions;

public interface ILlmClient
{
    /// <summary>Throws <see cref="LlmException"/> when the provider fails the request.</summary>
    Task<LlmResponse> CompleteAsync(LlmRequest request, CancellationToken ct);
}
