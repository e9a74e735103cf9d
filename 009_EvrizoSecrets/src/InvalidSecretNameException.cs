namespace Evrizo.Secrets;

/// <summary>A secret name the store cannot hold.</summary>
public sealed class InvalidSecretNameException : Exception
{
    public InvalidSecretNameException(string name)
        : base($"'{name}' is not a valid secret name: it needs at least one letter or digit.")
    {
        Name = name;
    }

    public string Name { get; }
}
