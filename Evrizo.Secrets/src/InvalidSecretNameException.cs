namespace Evrizo.Secrets;

/// <summary>A secret name the store cannot hold.</summary>
public sealed class InvalidSecretNameException : Exception;
