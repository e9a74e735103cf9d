namespace Evrizo.Secrets;

/// <summary>A secret is to be added under a name the store already holds.</summary>
public sealed class SecretAlreadyExistsException : Exception;
