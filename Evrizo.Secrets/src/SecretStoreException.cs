/*
 * Exception that records which resource, such as a lock path, the failure concerns.
 */
namespace Evrizo.Secrets;

public sealed class SecretStoreException : Exception
{
    public SecretStoreException(string resource, string message, Exception? inner = null)
        : base(message, inner) => Resource = resource;

    public string Resource { get; }
}
