using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Internal;

internal static class CredentialSupport
{
    public static bool TryResolveKey(ICredentialStore credentials, string credRef,
        out string? apiKey, out string error)
    {
        apiKey = null;
        error = "";
        try
        {
            // Any exception other than the two below propagates to the caller.
            apiKey = credentials.Resolve(credRef);
            return true;
        }
        catch (CredentialNotFoundException ex)
        {
            error = ex.Message;
            return false;
        }
        catch (ArgumentException)
        {
            // The exception message is not used here; a fixed text is reported instead.
            error = "credentialRef is not a usable credential name";
            return false;
        }
    }

    /// <summary>
    /// Removes the literal credential value from a message, replacing every occurrence of the value with
    /// <c>***</c>. An empty or null value leaves the message unchanged.
    /// </summary>
    public static string Redact(string message, string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return message;
        return message.Replace(secret, "***");
    }

    /// <summary>
    /// Redacts a message of every non-empty value in <paramref name="secrets"/>, longest first so a
    /// shorter value that happens to be a substring of a longer one can't leave the longer one's tail
    /// behind.
    /// </summary>
    public static string Redact(string message, IEnumerable<string> secrets)
    {
        // Example: with "abc" and "abcdef", replacing "abc" first would turn "abcdef" into
        // "***def", leaving "def" visible; longest first gives "***".
        var ordered = secrets.Where(s => !string.IsNullOrEmpty(s))
            .OrderByDescending(s => s.Length);
        foreach (var secret in ordered)
            message = Redact(message, secret);
        return message;
    }
}
