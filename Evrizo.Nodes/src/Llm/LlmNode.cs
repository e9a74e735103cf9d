/*
 * Sends one chat completion to OpenAI, Anthropic or Ollama through an injected client and emits
 * the text, plus JSON when a schema applies. The constructor builds the node's descriptors once
 * per instance. ExecuteAsync first picks the provider's protocol and limits. It then validates
 * each parameter in turn and returns a failure at the first bad one. Only after all checks pass
 * does it resolve the API key, and it then hands the request to LlmSupport.CompleteAsync, which
 * makes the call and shapes the outputs.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Llm;

/// <summary>
/// Calls an LLM (OpenAI / Anthropic / Ollama) and emits the completion. The node is
/// provider-pluggable — the call goes through the <see cref="ILlmClient"/> it was given.
/// </summary>
public sealed class LlmNode : INode
{
    /// <summary>
    /// The client and the credential store are held for the node's lifetime and used on every run.
    /// </summary>
    private readonly ILlmClient _client;
    private readonly ICredentialStore _credentials;

    public LlmNode(ILlmClient client, ICredentialStore credentials)
    {
        _client = client;
        _credentials = credentials;
        Descriptor = new NodeDescriptor(
            "ai.llm", "LLM",
            "Sends a system+user prompt to OpenAI, Anthropic, or Ollama; outputs the completion text and parsed JSON when a schema is requested.",
            "Ai", "llm");
        // Both prompts exist as ports and as parameters of the same name; ExecuteAsync reads each
        // through LlmSupport.PromptInput.
        Inputs = new[]
        {
            new PortDescriptor("userPrompt", PortKind.Text, Required: true),
            new PortDescriptor("systemPrompt", PortKind.Text, Required: false),
        };
        Outputs = new[]
        {
            new PortDescriptor("text", PortKind.Text, true, 1, false, 1),
            new PortDescriptor("json", PortKind.Json, Required: false),
        };
        // Parameter values arrive as text at run time and ExecuteAsync parses and range-checks
        // each one, so the slider's 0 to 2 range is not what limits Anthropic to 1.
        Parameters = new[]
        {
            new ParameterDescriptor(
                "provider", PortKind.Text, Required: true, DefaultValue: "openai",
                Label: "Provider", Description: "Which LLM API to call.",
                Editor: ParameterEditor.Dropdown,
                Options: new[] { "openai", "anthropic", "ollama" }),
            new ParameterDescriptor(
                "model", PortKind.Text, Required: true, Label: "Model",
                Description: "Model id, e.g. gpt-4o, claude-sonnet-4-6, llama3.2."),
            new ParameterDescriptor(
                "userPrompt", PortKind.Text, Required: true, Label: "User prompt",
                Description: "Prompt sent to the model. Supports {{node.output}} and {{var.NAME}}. Overridden by the userPrompt input port when wired.",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor(
                "systemPrompt", PortKind.Text, Label: "System prompt",
                Description: "Optional system instructions. Overridden by the systemPrompt input port when wired.",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor(
                "temperature", PortKind.Text, DefaultValue: "1", Label: "Temperature",
                Description: "0-2 (Anthropic 0-1). Higher = more random.",
                Editor: ParameterEditor.Slider, Min: 0, Max: 2, Step: 0.1),
            new ParameterDescriptor(
                "maxTokens", PortKind.Text, Label: "Max tokens",
                Description: "Optional output cap. Anthropic uses 4096 when blank.",
                Editor: ParameterEditor.Number),
            new ParameterDescriptor(
                "jsonSchema", PortKind.Json, Label: "JSON schema",
                Description: "Optional. Requests structured output (OpenAI/Ollama). Anthropic needs Allow text fallback.",
                Editor: ParameterEditor.Multiline),
            new ParameterDescriptor(
                "allowTextFallback", PortKind.Text, DefaultValue: "false",
                Label: "Allow text fallback",
                Description: "If the provider has no structured-output support, return raw text instead of failing.",
                Editor: ParameterEditor.Bool,
                VisibleWhen: new VisibilityRule("provider", new[] { "anthropic" })),
            new ParameterDescriptor(
                "credentialRef", PortKind.Text,
                Label: "Credential",
                Description: "Stored credential name (or EVRIZO_CREDENTIAL_<NAME>). Not used for Ollama.",
                Editor: ParameterEditor.Credential,
                VisibleWhen: new VisibilityRule("provider", new[] { "openai", "anthropic" })),
            new ParameterDescriptor(
                "baseUrl", PortKind.Text,
                Label: "Base URL override",
                Description: "Optional. Override the provider endpoint (remote Ollama / proxy)."),
            new ParameterDescriptor(
                "timeoutSeconds", PortKind.Text, DefaultValue: "120",
                Label: "Timeout (s)", Description: "0 = no timeout.",
                Editor: ParameterEditor.Number),
        };
    }

    /// <summary>
    /// Set once in the constructor and never changed, so every run of this instance reports the
    /// same ports and parameters.
    /// </summary>
    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Inputs { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    /// <summary>Anthropic requires max_tokens; used only when the parameter is unset.</summary>
    private const int AnthropicDefaultMaxTokens = 4096;

    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        // A missing provider falls back to openai; trimming and lower-casing make " Anthropic "
        // select the anthropic case.
        var providerName = (input.Param("provider") ?? "openai").Trim().ToLowerInvariant();
        LlmProtocol protocol;
        string defaultBaseUrl;
        bool needsKey;
        bool supportsStructuredOutput;
        double maxTemperature;
        // Each case fixes the wire protocol, default endpoint, key requirement, structured-output
        // support and temperature cap that later checks depend on, so this switch must run before
        // them.
        switch (providerName)
        {
            case "openai":
                protocol = LlmProtocol.OpenAiChat;
                defaultBaseUrl = "https://api.openai.com/v1";
                needsKey = true;
                supportsStructuredOutput = true;
                maxTemperature = 2;
                break;
            case "anthropic":
                protocol = LlmProtocol.AnthropicMessages;
                defaultBaseUrl = "https://api.anthropic.com/v1";
                needsKey = true;
                supportsStructuredOutput = false;
                maxTemperature = 1;
                break;
            case "ollama":
                protocol = LlmProtocol.OllamaChat;
                defaultBaseUrl = "http://localhost:11434";
                needsKey = false;
                supportsStructuredOutput = true;
                maxTemperature = 2;
                break;
            default:
                return NodeResult.Failure($"provider must be one of openai, anthropic, ollama, got '{providerName}'");
        }

        // The model text is passed on untrimmed; only a missing or blank value is refused.
        var model = input.Param("model");
        if (string.IsNullOrWhiteSpace(model))
        {
            return NodeResult.Failure("model is required");
        }

        // A prompt of only whitespace counts as missing; the system prompt has no such check and
        // may be null.
        var userPrompt = LlmSupport.PromptInput(input, "userPrompt");
        if (string.IsNullOrWhiteSpace(userPrompt))
        {
            return NodeResult.Failure("userPrompt is required (wire the userPrompt input or set the parameter)");
        }

        var systemPrompt = LlmSupport.PromptInput(input, "systemPrompt");

        // The cap comes from the provider: "1.5" passes for openai and ollama but fails for
        // anthropic, whose maximum is 1.
        if (!LlmSupport.TryParseTemperature(input.Param("temperature"), maxTemperature, out var temperature, out var tempError))
        {
            return NodeResult.Failure(tempError);
        }

        if (!LlmSupport.TryParseMaxTokens(input.Param("maxTokens"), out var maxTokens, out var maxTokensError))
        {
            return NodeResult.Failure(maxTokensError);
        }

        // A blank value becomes 120 seconds, later sent as 120000 milliseconds.
        if (!LlmSupport.TryParseTimeout(input.Param("timeoutSeconds"), out var timeoutSeconds, out var timeoutError))
        {
            return NodeResult.Failure(timeoutError);
        }

        if (!LlmSupport.TryValidateJsonSchema(input.Param("jsonSchema"), out var schema, out var schemaError))
        {
            return NodeResult.Failure(schemaError);
        }

        // Parsed for every provider, even though the editor shows it only for anthropic, so a
        // malformed value fails the run anywhere.
        if (!LlmSupport.TryParseBool(input.Param("allowTextFallback"), "allowTextFallback", out var allowFallback, out var fallbackError))
        {
            return NodeResult.Failure(fallbackError);
        }

        // An override replaces the whole default endpoint, after validation has trimmed it and
        // stripped trailing slashes.
        var baseUrl = defaultBaseUrl;
        var baseUrlParam = input.Param("baseUrl");
        if (!string.IsNullOrWhiteSpace(baseUrlParam))
        {
            if (!LlmSupport.TryValidateBaseUrl(baseUrlParam, out var validated, out var urlError))
            {
                return NodeResult.Failure(urlError);
            }

            baseUrl = validated;
        }

        // When the provider lacks structured output, a schema either fails the run or, with
        // fallback on, is dropped; the request then carries no schema and CompleteAsync emits no
        // json output.
        var effectiveSchema = schema;
        if (effectiveSchema is not null && !supportsStructuredOutput)
        {
            if (!allowFallback)
            {
                return NodeResult.Failure(
                    $"provider '{providerName}' has no structured-output support; remove jsonSchema or set allowTextFallback=true");
            }

            effectiveSchema = null;
        }

        // Only Anthropic gets a default cap; for the other providers a null maxTokens stays null.
        if (maxTokens is null && protocol == LlmProtocol.AnthropicMessages)
        {
            maxTokens = AnthropicDefaultMaxTokens;
        }

        // The key is looked up last, after every other check, so a run that fails validation never
        // touches the credential store; Ollama skips the lookup and ignores any credentialRef it
        // has.
        string? apiKey = null;
        if (needsKey)
        {
            var credentialRef = input.Param("credentialRef");
            if (string.IsNullOrWhiteSpace(credentialRef))
            {
                return NodeResult.Failure($"credentialRef is required for provider '{providerName}'");
            }

            if (!CredentialSupport.TryResolveKey(_credentials, credentialRef, out apiKey, out var keyError))
            {
                return NodeResult.Failure(keyError);
            }
        }

        // Headers are always empty here; the final positional argument is the timeout in
        // milliseconds, which TryParseTimeout has kept within int range.
        var request = new LlmRequest(
            Protocol: protocol,
            BaseUrl: baseUrl,
            Model: model,
            SystemPrompt: systemPrompt,
            UserPrompt: userPrompt,
            Temperature: temperature,
            MaxTokens: maxTokens,
            JsonSchema: effectiveSchema,
            ApiKey: apiKey,
            Headers: System.Array.Empty<(string, string)>(),
            timeoutSeconds * 1000);

        // The key is passed along so that client error messages can be redacted, and the seconds
        // value so that a timeout failure can report it.
        return await LlmSupport.CompleteAsync(_client, request, effectiveSchema is not null, apiKey, timeoutSeconds, ct)
            .ConfigureAwait(false);
    }
}
