namespace Evrizo.Secrets;

/// <summary>A secret is to be changed or removed under a name the store does not hold.</summary>
public sealed class SecretNotFoundException : Exception
{
    public SecretNotFoundException(string name)
        : base($"No secret named '{name}' exists.")
    {
        Name = name;
    }

    public string Name { get; }
}
