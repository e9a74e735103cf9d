namespace Evrizo.Shared.Ade;

// Access to a provider's interface, based on a preset.
public sealed record ProviderAccess(string Preset)
{
    /// <summary>
    /// Defaults to empty rather than null, so Name can be read without a null check.
    /// </summary>
    public string Name { get; init; } = "";
    public string? Address { get; init; }
    public string? Parameter { get; init; }
    /// <summary>
    /// Both flags default to false when not set.
    /// </summary>
    public bool AllowHttp { get; init; }
    public bool UseEnvironment { get; init; }
}
