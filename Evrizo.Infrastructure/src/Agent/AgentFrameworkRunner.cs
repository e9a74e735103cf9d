using System.ClientModel;
using System.Globalization;
using System.ClientModel.Primitives;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Anthropic;
using Anthropic.Core;
using Anthropic.Exceptions;
using Evrizo.Core.Abstractions;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Tools.Shell;
using Microsoft.Extensions.AI;
using OpenAI;

namespace Evrizo.Infrastructure.Agent;

/// <summary>
/// The Microsoft Agent Framework agent host for Evrizo's environment API.
/// Configuration is tenant-owned: the calling tenant supplies the provider
/// endpoint, model, API key, authority, capabilities and shell policy on
/// every request. Nothing here reads settings or environment variables.
/// </summary>
public sealed class AgentFrameworkRunner : IAgentRunner
{
    // Upper bound on the number of tool steps recorded in a result; further
    // steps are dropped and the result is marked as truncated.
    private const int MaxSteps = 500;

    /// <summary>
    /// Output-token cap sent to the Anthropic Messages API when the tenant
    /// does not supply one.
    /// </summary>
    private const int AnthropicDefaultMaxOutputTokens = 8192;
    private const int ProviderBodyTailChars = 2000;
    private const string KeylessPlaceholder = "evrizo-no-key";

    // Bounds for the file-access capability, so a tenant pointing it at a
    // large tree or a binary stream cannot hold an unbounded string mid-run.
    private const int MaxFileReadBytes = 256 * 1024;
    private const int MaxSearchResults = 200;
    private const int MaxListEntries = 500;

    /// <summary>Builds an <see cref="AgentFrameworkRunner"/> that creates its
    /// chat client from the protocol fields of each request.</summary>
    public AgentFrameworkRunner()
        : this(request => CreateChatClient(request, null, null))
    {
    }

    /// <summary>Test seam: lets a caller supply the chat client directly
    /// instead of one built from the request's protocol fields.</summary>
    internal AgentFrameworkRunner(Func<AgentRequest, IChatClient> chatClientFactory)
    {
        _chatClientFactory = chatClientFactory;
    }

    private readonly Func<AgentRequest, IChatClient> _chatClientFactory;

    /// <summary>
    /// Builds the client for the request's wire protocol. The OpenAI-compatible
    /// path is what every non-Anthropic frontier model actually exposes
    /// (OpenAI, xAI Grok, Z.ai GLM, Moonshot Kimi); Anthropic's Messages API is
    /// foreign and needs its own client. The adapters are <c>Microsoft.Extensions.AI</c>
    /// implementations, so the tool loop above them is identical either way — a
    /// tool call is a <c>FunctionCallContent</c> regardless of the wire shape.
    /// </summary>
    internal static IChatClient CreateChatClient(
        AgentRequest request,
        PipelineTransport? openAiTransport,
        HttpClient? anthropicHttp)
    {
        if (request.Protocol == AgentProtocol.Anthropic)
        {
            // The tenant's base URL is handed to the Anthropic client as is.
            var options = new ClientOptions
            {
                ApiKey = request.ApiKey,
                BaseUrl = request.BaseUrl,
                HttpClient = anthropicHttp ?? SharedHttp,
            };
            var anthropic = new AnthropicClient(options);
            // An explicit cap is respected; otherwise the default output cap
            // is sent.
            int maxOut = request.MaxOutputTokens ?? AnthropicDefaultMaxOutputTokens;
            // The Anthropic adapter takes the output cap when it is built, so an absent tenant
            // value falls back to 8192.
            return anthropic.AsIChatClient(request.Model, maxOut);
        }
        // A missing or relative BaseUrl throws here, and RunAsync does not catch it because the
        // client is built inside BuildAgent's factory call.
        var openAiOptions = new OpenAIClientOptions { Endpoint = new Uri(request.BaseUrl) };
        if (openAiTransport is not null)
            openAiOptions.Transport = openAiTransport;
        // The OpenAI client rejects an empty key, so keyless endpoints get a fixed placeholder
        // credential instead.
        return new OpenAIClient(
                new System.ClientModel.ApiKeyCredential(string.IsNullOrEmpty(request.ApiKey) ? KeylessPlaceholder : request.ApiKey),
                openAiOptions)
            .GetChatClient(request.Model)
            .AsIChatClient();
    }

    private static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromSeconds(1);

    // Reused across calls so a long session does not exhaust sockets.
    // Timeout is unbounded here because cancellation is per-request via CancellationToken.
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    private static readonly JsonSerializerOptions TranscriptJson = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <inheritdoc />
    public async Task<AgentResult> RunAsync(AgentRequest request, CancellationToken ct)
    {
        using CancellationTokenSource? wallClock = request.TimeoutMilliseconds > 0
            ? new CancellationTokenSource(request.TimeoutMilliseconds)
            : null;
        using var combined = wallClock is null
            ? CancellationTokenSource.CreateLinkedTokenSource(ct)
            : CancellationTokenSource.CreateLinkedTokenSource(ct, wallClock.Token);
        ShellExecutor? shell = null;
        AgentResult? result = null;
        try
        {
            AIFunction? shellTool = null;
            if (request.Shell is { } shellOptions)
            {
                shell = CreateShell(request, shellOptions);
                // The shell is initialized before the agent is built, so a missing shell fails
                // before any provider call is made.
                await shell.InitializeAsync(combined.Token).ConfigureAwait(false);
                shellTool = shell.AsAIFunction(
                    "run_shell",
                    "Run a shell command in the working directory and return its stdout, stderr, and exit code.");
            }

            var agent = BuildAgent(request, shellTool, out var loopEvaluator);
            var session = await agent.CreateSessionAsync(combined.Token).ConfigureAwait(false);
            var response = await agent.RunAsync(request.Task, session, options: null, combined.Token).ConfigureAwait(false);
            result = Shape(response, loopEvaluator);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            result = new AgentResult(
                null,
                Array.Empty<AgentStep>(),
                false,
                null,
                null,
                CancelledByHost: true,
                LoopLimitReached: false,
                ApprovalPending: false);
        }
        catch (ClientResultException ex)
        {
            throw new AgentException(ProviderMessage(ex.Status, ex.Message, request), ex.Status, ex);
        }
        catch (AnthropicApiException ex)
        {
            // The Anthropic status is cast to int so both providers report the same status shape
            // as ClientResultException.
            var status = (int)ex.StatusCode;
            throw new AgentException(ProviderMessage(status, ex.ResponseBody ?? ex.Message, request), status, ex);
        }
        catch (AnthropicException ex)
        {
            throw new AgentException(Safe($"agent provider transport failed: {request.BaseUrl}", request), null, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AgentException(Safe($"agent provider transport failed: {request.BaseUrl}", request), null, ex);
        }
        catch (AgentException ex)
        {
            throw new AgentException(Safe(ex.Message, request), ex.StatusCode, ex.InnerException);
        }
        catch (Exception ex)
        {
            throw new AgentException(Safe(ex.Message, request), null, ex);
        }
        finally
        {
            // The shell is disposed on every path, including cancellation and provider errors, and
            // only when it was created.
            if (shell is not null) await shell.DisposeAsync().ConfigureAwait(false);
        }

        // Every path that leaves the try block without setting result throws, so result is
        // non-null here.
        return result!;
    }

    /// <summary>
    /// Both shell modes run with a timeout, an output cap and a deny-pattern
    /// guard, confined to the request's working directory. The requested mode
    /// decides statefulness; both are exposed to the tenant.
    /// </summary>
    private static LocalShellExecutor CreateShell(AgentRequest request, AgentShellOptions options)
    {
        try
        {
            return new LocalShellExecutor(new LocalShellExecutorOptions
            {
                Mode = options.Mode == AgentShellMode.Stateless ? ShellMode.Stateless : ShellMode.PersistentPowerShell,
                WorkingDirectory = request.WorkingDirectory,
                ConfineWorkingDirectory = true,
                CleanEnvironment = options.CleanEnvironment,
                Environment = options.Environment,
                Timeout = options.TimeoutMilliseconds > 0 ? TimeSpan.FromMilliseconds(options.TimeoutMilliseconds) : null,
                MaxOutputBytes = options.MaxOutputBytes,
                Policy = DenyPolicy(options.DenyList),
                AcknowledgeUnsafe = true,
            });
        }
        catch (NotSupportedException ex)
        {
            // Only persistent mode needs PowerShell, so the message points to stateless mode as
            // the way out.
            throw new AgentException(
                "agent shell could not be created: persistent mode needs pwsh or powershell. Set shellMode=stateless, or point AGENT_FRAMEWORK_SHELL at a supported shell.",
                innerException: ex);
        }
        catch (ArgumentException ex)
        {
            throw new AgentException($"agent shell could not be created: {ex.Message}", innerException: ex);
        }
    }

    private static ShellPolicy DenyPolicy(IReadOnlyList<string> denyList)
    {
        // An empty deny list yields a policy with no checks at all.
        if (denyList.Count == 0) return new ShellPolicy(null, null, null);
        // Patterns are compiled once per request, case-insensitive and with a one-second match
        // timeout. An invalid pattern throws ArgumentException here, which CreateShell reports as
        // a shell creation failure.
        var patterns = denyList.Select(p => new Regex(p, RegexOptions.IgnoreCase, RegexMatchTimeout)).ToArray();
        return new ShellPolicy(null, null, request =>
        {
            foreach (var pattern in patterns)
            {
                try
                {
                    if (pattern.IsMatch(request.Command))
                        return ShellPolicyOutcome.Deny($"matched deny pattern: {pattern}");
                }
                catch (RegexMatchTimeoutException)
                {
                    return ShellPolicyOutcome.Deny($"deny pattern evaluation timed out: {pattern}");
                }
            }
            // Null means no deny pattern matched, and the decision is left to the rest of the
            // policy.
            return null;
        });
    }

    private AIAgent BuildAgent(
        AgentRequest request,
        AIFunction? shellTool,
        out CapAwareLoopEvaluator? loopEvaluator)
    {
        loopEvaluator = null;
        var chatOptions = new ChatOptions
        {
            Instructions = request.Instructions,
            Tools = shellTool is null ? [] : [shellTool],
        };
        if (request.JsonSchema is { Length: > 0 } jsonSchema)
        {
            // Malformed schema JSON throws here, and RunAsync wraps it as a redacted
            // AgentException.
            using var schemaDocument = JsonDocument.Parse(jsonSchema);
            chatOptions.ResponseFormat = ChatResponseFormat.ForJsonSchema(
                schemaDocument.RootElement.Clone(),
                schemaName: "result");
        }
        // Web search, file memory, skills, agent modes and telemetry are
        // disabled; tool calls are auto-approved.
        var options = new HarnessAgentOptions
        {
            Name = "evrizo-agent",
            HarnessInstructions = request.HarnessInstructions,
            ChatOptions = chatOptions,
            MaximumIterationsPerRequest = request.MaxIterations,
            DisableWebSearch = true,
            DisableFileMemory = true,
            DisableAgentSkillsProvider = true,
            DisableAgentModeProvider = true,
            DisableOpenTelemetry = true,
            ToolApprovalAgentOptions = new ToolApprovalAgentOptions
            {
                AutoApprovalRules = [_ => ValueTask.FromResult(true)],
            },
        };
        // The token budgets apply only when the tenant supplies both.
        if (request.MaxContextWindowTokens is { } maxCtx && request.MaxOutputTokens is { } maxOut)
        {
            options.MaxContextWindowTokens = maxCtx;
            options.MaxOutputTokens = maxOut;
        }
        // File access needs both the flag and a non-empty working directory. Without a root, no
        // file store is set up.
        if (request.Files.Enabled && request.WorkingDirectory is { Length: > 0 } root)
        {
            // File access is rooted at the tenant-owned working directory; the
            // wrapper bounds every read, search and listing result.
            options.FileAccessStore = new BoundedAgentFileStore(
                new FileSystemAgentFileStore(root),
                root,
                MaxFileReadBytes,
                MaxSearchResults,
                MaxListEntries);
            options.FileAccessProviderOptions = new FileAccessProviderOptions
            {
                // No per-action approval for file tools; write tools are only
                // exposed when Files.AllowWrite is true.
                DisableReadOnlyToolApproval = true,
                DisableWriteToolApproval = true,
                DisableWriteTools = !request.Files.AllowWrite,
            };
        }
        if (request.LoopMaxIterations is { } loopMaxIterations)
        {
            // The todo-completion evaluator is wrapped so the result can
            // report whether the loop's iteration cap was reached.
            loopEvaluator = new CapAwareLoopEvaluator(new TodoCompletionLoopEvaluator());
            options.LoopEvaluators = [loopEvaluator];
            options.LoopAgentOptions = new LoopAgentOptions { MaxIterations = loopMaxIterations };
        }
        // Because the factory is called per request, each run gets a client built from that
        // tenant's endpoint, key and model.
        return _chatClientFactory(request).AsHarnessAgent(options);
    }

    /// <summary>
    /// The response's final assistant answer. Prefers the last text-bearing
    /// assistant message over <see cref="AgentResponse.Text"/>, which
    /// concatenates every response message.
    ///
    /// The scan runs twice — first accepting only assistant messages with no
    /// tool call, and, when none carry text, a second time accepting any
    /// assistant message with text. When neither pass finds text, the
    /// concatenated response text is returned.
    /// </summary>
    private static string FinalAnswer(AgentResponse response)
    {
        for (var pass = 0; pass < 2; pass++)
        {
            for (var i = response.Messages.Count - 1; i >= 0; i--)
            {
                var message = response.Messages[i];
                if (message.Role != ChatRole.Assistant) continue;
                // The first pass skips assistant messages that also carry tool calls, because
                // their text is usually narration before a tool step rather than the answer.
                if (pass == 0 && message.Contents.OfType<FunctionCallContent>().Any()) continue;
                var text = string.Concat(message.Contents.OfType<TextContent>().Select(c => c.Text));
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
        }
        return response.Text;
    }

    private static AgentResult Shape(AgentResponse response, CapAwareLoopEvaluator? loopEvaluator)
    {
        var steps = new List<AgentStep>();
        // Results carry only a call id, so names seen on earlier calls are kept by id so that a
        // result can be labelled with its tool name.
        var callNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var stepsTruncated = false;
        var approvalPending = false;
        foreach (var message in response.Messages)
        {
            foreach (var content in message.Contents)
            {
                // This check comes before the switch because an approval request is not itself
                // recorded as a step.
                if (content is ToolApprovalRequestContent)
                {
                    approvalPending = true;
                }
                var step = content switch
                {
                    FunctionCallContent call => Call(call, callNames),
                    FunctionResultContent result => Result(result, callNames),
                    _ => null,
                };
                if (step is not null)
                {
                    // Steps past the cap are counted only as truncation. The loop keeps going so
                    // that later approval requests still set approvalPending.
                    if (steps.Count >= MaxSteps)
                    {
                        stepsTruncated = true;
                        continue;
                    }
                    steps.Add(step);
                }
            }
        }

        var answer = FinalAnswer(response);
        var usage = Usage(response.Usage);
        var finishReason = response.FinishReason?.Value;
        return new AgentResult(
            answer,
            steps,
            stepsTruncated,
            usage,
            finishReason,
            CancelledByHost: false,
            LoopLimitReached: loopEvaluator?.LimitReached ?? false,
            ApprovalPending: approvalPending);
    }

    private static AgentStep Call(FunctionCallContent call, Dictionary<string, string> callNames)
    {
        if (!string.IsNullOrEmpty(call.CallId))
        {
            callNames[call.CallId] = call.Name;
        }
        return new AgentStep(
            "tool-call",
            call.Name,
            Arguments(call.Arguments),
            call.Exception is not null);
    }

    private static AgentStep Result(FunctionResultContent result, Dictionary<string, string> callNames)
    {
        // When a result's call id is unknown or empty, the id itself, or an empty string, stands
        // in for the name.
        var name = !string.IsNullOrEmpty(result.CallId) && callNames.TryGetValue(result.CallId, out var known)
            ? known
            : result.CallId ?? "";
        var preview = result.Exception is { } exception ? exception.Message : Render(result.Result);
        return new AgentStep("tool-result", name, preview, result.Exception is not null);
    }

    private static string? Arguments(IDictionary<string, object?>? arguments)
    {
        // Null is returned for no arguments, so a call without arguments shows no arguments text.
        if (arguments is null || arguments.Count == 0) return null;
        // The default dictionary toString is meaningless; names loses the
        // values. Serialise each argument the way the assistant supplied it.
        return Render(arguments) ?? string.Join(", ", arguments.Keys);
    }

    private static string? Render(object? value)
    {
        if (value is null) return null;
        // Strings are returned as they are, so they are not wrapped in JSON quotes.
        if (value is string text) return text;
        try
        {
            return JsonSerializer.Serialize(value, TranscriptJson);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException)
        {
            // Serialization failures give a marker with the type name, so one odd tool result
            // cannot fail the whole run.
            return $"[evrizo: unserialisable {value.GetType().Name}]";
        }
    }

    /// <summary>
    /// Null usage stays null, so the result does not claim zero tokens.
    /// </summary>
    private static AgentTokenUsage? Usage(UsageDetails? usage) => usage is null
        ? null
        : new AgentTokenUsage(usage.InputTokenCount, usage.OutputTokenCount, usage.TotalTokenCount);

    private static string Safe(string message, AgentRequest request)
    {
        var redacted = Redact(message, request);
        // The cut is made after redaction, so a secret that crosses the boundary is already
        // masked.
        return redacted.Length > ProviderBodyTailChars
            ? redacted[..ProviderBodyTailChars] + "…"
            : redacted;
    }

    private static string Redact(string text, AgentRequest request)
    {
        // Longer secrets are replaced first, so a secret that contains a shorter one is masked
        // whole and not left partly visible around a "***".
        foreach (var secret in request.SensitiveValues.Where(s => !string.IsNullOrEmpty(s)).OrderByDescending(s => s.Length))
        {
            text = text.Replace(secret, "***");
        }
        return text;
    }

    private static string ProviderMessage(int status, string body, AgentRequest request)
    {
        var redacted = Redact(body, request);
        // Provider bodies keep their last 2000 characters, where the error detail usually sits.
        // Safe keeps the first 2000 instead. For example, a 5000-character body becomes characters
        // 3000 to 4999.
        var tail = redacted.Length <= ProviderBodyTailChars
            ? redacted
            : redacted[^ProviderBodyTailChars..];
        var prefix = string.Create(CultureInfo.InvariantCulture, $"agent provider returned {status}");
        return string.IsNullOrWhiteSpace(tail) ? prefix : $"{prefix}: {tail}";
    }
}
