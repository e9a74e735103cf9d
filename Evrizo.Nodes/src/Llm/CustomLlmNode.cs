/*
 * Defines a workflow node that sends one chat completion to an OpenAI-compatible server chosen by
 * the caller, and a factory for that node. ExecuteAsync reads the node's parameters and prompt
 * inputs and validates them one after another through LlmSupport, stopping at the first failure.
 * It then resolves an optional credential from the store, packs everything into an LlmRequest and
 * hands it with the client to LlmSupport.CompleteAsync. The result of that call becomes the node's
 * result. The factory gives the same client and credential store to every node it creates.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

namespace Evrizo.Nodes.Llm;

/// <summary>
/// Calls any OpenAI-compatible endpoint by base URL. Both <c>baseUrl</c> and <c>model</c> are required
/// not defaulted. Reuses the same prompt plumbing and failure handling as the typed nodes
/// (<see cref="LlmSupport"/>).
/// </summary>
public sealed class CustomLlmNode : INode
{
    /// <summary>
    /// The node keeps no per-run state. It holds only these two injected references.
    /// </summary>
    private readonly ILlmClient _client;
    private readonly ICredentialStore _credentials;

    public CustomLlmNode(ILlmClient client, ICredentialStore credentials)
    {
        _client = client;
        _credentials = credentials;
        Descriptor = new NodeDescriptor(
            "ai.llm.custom", "Custom LLM",
            "Calls any OpenAI-compatible endpoint (MiniMax, DeepSeek, Groq, vLLM, LM Studio, self-host) by base URL; outputs the completion text and parsed JSON when a schema is requested.",
            "Ai", "llm-custom");
        // Both ports are optional because each prompt can also come from the parameter of the same
        // name. ExecuteAsync fails only when neither source gives a non-blank user prompt.
        Inputs = new List<PortDescriptor>
        {
            new("userPrompt", PortKind.Text, Required: false),
            new("systemPrompt", PortKind.Text, Required: false),
        };
        Outputs = new List<PortDescriptor>
        {
            new("text", PortKind.Text, Required: true, 1, false, 1),
            new("json", PortKind.Json, Required: false),
        };
        // baseUrl, model and userPrompt are marked required, but ExecuteAsync still checks each of
        // them for blank values itself.
        Parameters = new List<ParameterDescriptor>
        {
            new("baseUrl", PortKind.Text, Required: true,
                Label: "Base URL",
                Description: "OpenAI-compatible API root, e.g. https://api.deepseek.com/v1 or http://localhost:8000/v1."),
            new("model", PortKind.Text, Required: true, Label: "Model",
                Description: "Model id."),
            new("userPrompt", PortKind.Text, Required: true, Label: "User prompt",
                Description: "Prompt sent to the model. Supports {{node.output}} and {{var.NAME}}. Overridden by the userPrompt input port when wired.",
                Editor: ParameterEditor.Multiline),
            new("systemPrompt", PortKind.Text, Required: false, Label: "System prompt",
                Description: "Optional system instructions. Overridden by the systemPrompt input port when wired.",
                Editor: ParameterEditor.Multiline),
            new("temperature", PortKind.Text, Required: false, DefaultValue: "1", Label: "Temperature",
                Description: "0-2. Higher = more random.", Editor: ParameterEditor.Slider,
                Min: 0, Max: 2, Step: 0.1),
            new("maxTokens", PortKind.Text, Required: false, Label: "Max tokens",
                Description: "Optional output cap.", Editor: ParameterEditor.Number),
            new("jsonSchema", PortKind.Json, Required: false, Label: "JSON schema",
                Description: "Optional. Sent as response_format (only if the server supports it).",
                Editor: ParameterEditor.Multiline),
            new("headers", PortKind.Text, Required: false, Label: "Extra headers",
                Description: "Non-secret 'Name: Value' lines. Never put a secret here (plaintext) - use Credential.",
                Editor: ParameterEditor.Multiline),
            new("credentialRef", PortKind.Text, Required: false, Label: "Credential",
                Description: "Optional. Sent as Authorization: Bearer. Stored credential name (or EVRIZO_CREDENTIAL_<NAME>).",
                Editor: ParameterEditor.Credential),
            new("timeoutSeconds", PortKind.Text, Required: false, DefaultValue: "120",
                Label: "Timeout (s)", Description: "0 = no timeout.", Editor: ParameterEditor.Number),
        };
    }

    public NodeDescriptor Descriptor { get; }
    public IReadOnlyList<PortDescriptor> Inputs { get; }
    public IReadOnlyList<PortDescriptor> Outputs { get; }
    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    /// <summary>
    /// Checks run in a fixed order: base URL, model, user prompt, temperature, max tokens, timeout,
    /// schema, headers, then credential. The first check that fails becomes the node's failure, and
    /// the client is never called unless every check passes.
    /// </summary>
    public async Task<NodeResult> ExecuteAsync(NodeExecutionInput input, CancellationToken ct)
    {
        var baseUrl = input.Param("baseUrl");
        if (string.IsNullOrWhiteSpace(baseUrl)) return NodeResult.Failure("baseUrl is required");
        // The request uses the normalized form of the URL, not the raw parameter.
        if (!LlmSupport.TryValidateBaseUrl(baseUrl!, out var baseUrlNormalized, out var baseUrlError))
            return NodeResult.Failure(baseUrlError!);
        var model = input.Param("model");
        if (string.IsNullOrWhiteSpace(model)) return NodeResult.Failure("model is required");
        var userPrompt = LlmSupport.PromptInput(input, "userPrompt");
        if (string.IsNullOrWhiteSpace(userPrompt))
            return NodeResult.Failure("userPrompt is required (wire the userPrompt input or set the parameter)");
        var systemPrompt = LlmSupport.PromptInput(input, "systemPrompt");
        // The 2 passed here is the same as the Max of 2 declared on the temperature parameter.
        if (!LlmSupport.TryParseTemperature(input.Param("temperature"), 2d, out var temperature, out var tempError))
            return NodeResult.Failure(tempError!);
        if (!LlmSupport.TryParseMaxTokens(input.Param("maxTokens"), out var maxTokens, out var tokensError))
            return NodeResult.Failure(tokensError!);
        if (!LlmSupport.TryParseTimeout(input.Param("timeoutSeconds"), out var timeoutSeconds, out var timeoutError))
            return NodeResult.Failure(timeoutError!);
        if (!LlmSupport.TryValidateJsonSchema(input.Param("jsonSchema"), out var schemaJson, out var schemaError))
            return NodeResult.Failure(schemaError!);
        if (!LlmSupport.TryParseHeaders(input.Param("headers"), out var headers, out var headersError))
            return NodeResult.Failure(headersError!);

        // The credential stays null when credentialRef is blank, so the request goes out with no
        // resolved key. A non-blank reference that fails to resolve stops the run with the store's
        // error.
        string? credential = null;
        var credentialRef = input.Param("credentialRef");
        if (!string.IsNullOrWhiteSpace(credentialRef)
            && !Internal.CredentialSupport.TryResolveKey(_credentials, credentialRef!, out credential, out var credentialError))
            return NodeResult.Failure(credentialError!);

        // The timeout is passed twice. The request gets it in milliseconds (120 seconds becomes
        // 120000, and 0 stays 0), and CompleteAsync gets it in seconds as a separate argument.
        var request = new LlmRequest(
            LlmProtocol.OpenAiChat,
            baseUrlNormalized,
            model!,
            systemPrompt,
            userPrompt!,
            temperature,
            maxTokens,
            schemaJson,
            credential,
            headers,
            timeoutSeconds * 1000);

        // The flag is true only when schema validation produced a schema, which tells
        // CompleteAsync that a JSON result was requested. The credential is also passed again next
        // to the request.
        return await LlmSupport.CompleteAsync(_client, request, schemaJson is not null, credential, timeoutSeconds, ct).ConfigureAwait(false);
    }
}

/// <summary>
/// Factory for <see cref="CustomLlmNode"/>.
/// </summary>
public sealed class CustomLlmNodeFactory : INodeFactory
{
    /// <summary>
    /// These are kept so that every node returned by Create shares the same client and credential
    /// store.
    /// </summary>
    private readonly ILlmClient _client;
    private readonly ICredentialStore _credentials;

    public CustomLlmNodeFactory(ILlmClient client, ICredentialStore credentials)
    {
        _client = client;
        _credentials = credentials;
        // A node is built here only to derive Definition from its descriptor and ports. Create
        // never returns this instance.
        Definition = NodeDefinition.FromNode(new CustomLlmNode(_client, _credentials));
    }

    public INode Create() => new CustomLlmNode(_client, _credentials);
    public NodeDefinition Definition { get; }
}
