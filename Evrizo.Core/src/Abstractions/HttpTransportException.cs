namespace Evrizo.Core.Abstractions;

/// <summary>The request could not be carried out (bad URL, connection refused, TLS failure).</summary>
public sealed class HttpTransportException : Exception
{
    public HttpTransportException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
