using System.Text;
using Evrizo.Secrets;

namespace Evrizo.Core.Abstractions;

/// <summary>
/// Resolves a credential from the environment variable <c>EVRIZO_CREDENTIAL_&lt;NAME&gt;</c> when
/// it is set, otherwise from the platform secret store.
/// </summary>
public sealed class CredentialStore : ICredentialStore
{
    private const string EnvPrefix = "EVRIZO_CREDENTIAL_";
    private readonly IPlatformSecretStore _secrets;

    public CredentialStore(IPlatformSecretStore secrets)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        _secrets = secrets;
    }

    /// <summary>
    /// The environment variable for a credential name: upper case, with every character other than
    /// an ASCII letter or digit turned into an underscore. "openai-key" gives
    /// <c>EVRIZO_CREDENTIAL_OPENAI_KEY</c>.
    /// </summary>
    public static string EnvVarName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var text = new StringBuilder(EnvPrefix, EnvPrefix.Length + name.Length);
        foreach (var c in name)
            text.Append(char.IsAsciiLetterOrDigit(c) ? char.ToUpperInvariant(c) : '_');
        return text.ToString();
    }

    public string Resolve(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new CredentialNotFoundException(name ?? "");
        var fromEnvironment = Environment.GetEnvironmentVariable(EnvVarName(name));
        if (!string.IsNullOrEmpty(fromEnvironment)) return fromEnvironment;
        return _secrets.Resolve(name) ?? throw new CredentialNotFoundException(name);
    }
}
