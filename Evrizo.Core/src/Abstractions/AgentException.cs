namespace Evrizo.Core.Abstractions;

/// <summary>The agent run failed; <see cref="StatusCode"/> is the provider's HTTP status when there was one.</summary>
public sealed class AgentException : Exception
{
    public AgentException(string message, int? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    public int? StatusCode { get; }
}
