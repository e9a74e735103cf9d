// Stands in for the provider presets of the ADE's agent program evrizo-code (library Evrizo.Code),
// which is not available here.
namespace Evrizo.Code;

/// <summary>
/// A model provider the agent knows by name: how it signs in (a key, a key with a parameter, a
/// browser sign-in, or nothing for a local server), where its API is, and the models it offers.
/// </summary>
public sealed record ProviderPreset(string Name)
{
    public bool UsesLogin { get; init; }
    /// <summary>A server on this machine, reached at <see cref="BaseUrl"/> without a key.</summary>
    public bool Local { get; init; }
    public string? BaseUrl { get; init; }
    /// <summary>Where the key is read from when none is named with --api-key-env.</summary>
    public string? ApiKeyVariable { get; init; }
    public string? AlternateKeyVariable { get; init; }
    /// <summary>The variable holding the preset's one extra setting, such as a resource address.</summary>
    public string? ParameterVariable { get; init; }
    public string? AlternateParameterVariable { get; init; }
    /// <summary>The ADE text key that labels the parameter.</summary>
    public string? ParameterLabelKey { get; init; }
    public bool ParameterIsAddress { get; init; }
    public string? DefaultModel { get; init; }
    public IReadOnlyList<string> Models { get; init; } = [];

    public static IReadOnlyList<ProviderPreset> All { get; } =
    [
        new("openai")
        {
            BaseUrl = "https://api.openai.com/v1", ApiKeyVariable = "OPENAI_API_KEY",
            DefaultModel = "gpt-5", Models = ["gpt-5", "gpt-5-mini", "gpt-4.1"],
        },
        new("anthropic")
        {
            BaseUrl = "https://api.anthropic.com/v1", ApiKeyVariable = "ANTHROPIC_API_KEY",
            AlternateKeyVariable = "ANTHROPIC_AUTH_TOKEN",
            DefaultModel = "claude-sonnet-4-5", Models = ["claude-sonnet-4-5", "claude-haiku-4-5"],
        },
        new("azure")
        {
            ApiKeyVariable = "AZURE_OPENAI_API_KEY", ParameterVariable = "AZURE_OPENAI_ENDPOINT",
            ParameterLabelKey = "ResourceEndpoint", ParameterIsAddress = true,
            DefaultModel = "gpt-5", Models = ["gpt-5", "gpt-5-mini"],
        },
        new("codex") { UsesLogin = true, DefaultModel = "gpt-5-codex", Models = ["gpt-5-codex", "gpt-5"] },
        new("ollama")
        {
            Local = true, BaseUrl = "http://127.0.0.1:11434/v1",
            DefaultModel = "llama3.2", Models = ["llama3.2", "qwen3"],
        },
    ];
}
