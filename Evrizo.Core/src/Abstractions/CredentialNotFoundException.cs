namespace Evrizo.Core.Abstractions;

/// <summary>
/// The message names the environment variable that can supply the credential instead.
/// </summary>
public sealed class CredentialNotFoundException : Exception
{
    public CredentialNotFoundException(string name)
        : base($"Credential '{name}' not found. Store it, or set {CredentialStore.EnvVarName(name)}.")
    {
        Name = name;
    }

    public string Name { get; }
}
