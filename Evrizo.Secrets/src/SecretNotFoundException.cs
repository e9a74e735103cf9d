namespace Evrizo.Secrets;

/// <summary>A secret is to be changed or removed under a name the store does not hold.</summary>
public sealed class SecretNotFoundException : Exception;
