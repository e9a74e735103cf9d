namespace Evrizo.Core.Abstractions;

/// <summary>Resolves credential names to secret values.</summary>
public interface ICredentialStore
{
    /// <summary>Throws <see cref="CredentialNotFoundException"/> when the name is unknown.</summary>
    string Resolve(string name);
}
