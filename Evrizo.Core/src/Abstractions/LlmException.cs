namespace Evrizo.Core.Abstractions;

/// <summary>The provider refused or failed the request; the message carries its error text.</summary>
public sealed class LlmException : Exception
{
    public LlmException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
