/*
 * Runs one autonomous agent task through the injected runner and turns its result into node
 * outputs. ExecuteAsync reads ports and config, checks each setting in a fixed order, resolves
 * secrets from the credential store, builds a single AgentRequest and awaits the runner. Any
 * setting error returns NodeResult.Failure before the runner is called. A finish reason other than
 * "stop", or a runner exception, goes through Failure, which uses failOnError, errorOutput and the
 * inline mode to fail the node, fill the error port or mark the text port. Every resolved secret
 * is collected so Transcript can redact it from step details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Evrizo.Nodes.Agent;

using System.Text.Json;
using Evrizo.Core.Abstractions;
using Evrizo.Nodes.Internal;

/// <summary>
/// An autonomous agent running in-process on the Microsoft Agent Framework harness,
/// with an optional confined shell. Agent concerns only: provider, model, instructions,
/// loop bounds, tools and confinement. Delivery mechanics (retry, timeout, keys, error
/// routing) are node-generic.
/// </summary>
public sealed class AgentRunNode : INode
{
    /// <summary>
    /// ExecuteAsync hands the finished request to this runner through RunAsync, awaited once per
    /// execution.
    /// </summary>
    private readonly IAgentRunner runner;
    /// <summary>
    /// Resolves both the secretEnv references and credentialRef. The resolved values become shell
    /// variables, the API key and the redaction list.
    /// </summary>
    private readonly ICredentialStore credentials;

    /// <summary>Stdout bound for one shell command: 64 KiB. See ProcessCapture.</summary>
    private const int ShellMaxOutputBytes = 65_536;
    /// <summary>Per-step detail carried in the transcript port: the tail, capped at 2,000 chars.</summary>
    private const int MaxStepDetailChars = 2000;
    /// <summary>
    /// Prefixed to a step detail that Cap has shortened. Its length is taken out of the tail
    /// budget, so a capped detail is still exactly MaxStepDetailChars long.
    /// </summary>
    private const string TruncationMarker = "…[evrizo: truncated]";

    // Preserved from the CLI shell node: host credentials must not reach provider-approved subprocesses.
    private const string CredentialEnvPrefix = "EVRIZO_CREDENTIAL_";

    // Guard against catastrophic regex backtracking when compiling the user-configured deny list.
    private static readonly TimeSpan DenyPatternValidationTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Joined with '\n' so it matches the one-regex-per-line block that ExecuteAsync splits. The
    /// same text is the shellDenyList parameter default and the fallback when that config value is
    /// null.
    /// </summary>
    private static readonly string DefaultDenyList = string.Join(
        '\n',
        [
            @"\brm\s+-rf\b",
            @"\bsudo\b",
            @"\bshutdown\b",
            @"\bmkfs\b"
        ]);

    /// <summary>
    /// Only stores the two services and builds the static descriptor, port and parameter tables.
    /// Nothing here reads config or touches the file system, so construction cannot fail on user
    /// settings.
    /// </summary>
    public AgentRunNode(IAgentRunner runner, ICredentialStore credentials) : base()
    {
        this.runner = runner;
        this.credentials = credentials;
        Descriptor = new NodeDescriptor(
            Type: "agent.run",
            DisplayName: "Agent",
            Description: "Runs an autonomous AI agent in-process (Microsoft Agent Framework harness) with an optional confined shell and working-directory file access; outputs the final answer, parsed JSON when a schema is requested, and a step-by-step transcript.",
            Category: "Agent",
            Icon: "agent-run");

        // Each input port has a parameter of the same name. ExecuteAsync prefers the port value
        // when it is non-blank and otherwise falls back to the parameter.
        Inputs = new PortDescriptor[]
        {
            new("task", PortKind.Text, false, 1, false, 0),
            new("instructions", PortKind.Text, false, 1, false, 0),
            new("workingDirectory", PortKind.Text, false, 1, false, 0)
        };

        // Success fills text and transcript, plus json when a schema is set. The error port is
        // filled only by Failure when errorOutput is on.
        Outputs = new PortDescriptor[]
        {
            new("text", PortKind.Text, true, 1, false, 1),
            new("json", PortKind.Json, false, 1, false, 0),
            new("transcript", PortKind.Json, true, 1, false, 0),
            new("error", PortKind.Text, true, 1, false, 0)
        };

        // Matches the ports Failure chooses between for a tolerated failure: the error port in
        // port mode, or text in inline mode or when errors are simply tolerated.
        RoutingOutputs = ["text", "error"];

        // The descriptor defaults here are repeated as fallbacks in ExecuteAsync (read, 120, 40,
        // 5, 600, 2000, port, the marker). Changing a default in one place without the other makes
        // the UI and the runtime behaviour disagree.
        Parameters = new ParameterDescriptor[]
        {
            new(
                Name: "provider",
                Kind: PortKind.Text,
                Required: true,
                DefaultValue: "openai",
                Label: "Provider",
                Description: "openai and anthropic are the hosted APIs; custom is any OpenAI-compatible endpoint reached by baseUrl.",
                Editor: ParameterEditor.Dropdown,
                Options: ["openai", "anthropic", "custom"]),
            new(
                Name: "model",
                Kind: PortKind.Text,
                Required: true,
                Label: "Model",
                Description: "Model id, e.g. gpt-5.4-mini, claude-sonnet-4-6, deepseek-chat."),
            new(
                Name: "baseUrl",
                Kind: PortKind.Text,
                Required: false,
                Label: "Base URL",
                Description: "Required for provider=custom; otherwise an optional override of the provider endpoint."),
            new(
                Name: "task",
                Kind: PortKind.Text,
                Required: false,
                Label: "Task (used when the input port is unwired)",
                Description: "What the agent should accomplish. Supports {{node.output}} and {{var.NAME}}.",
                Editor: ParameterEditor.Multiline),
            new(
                Name: "instructions",
                Kind: PortKind.Text,
                Required: false,
                Label: "Instructions",
                Description: "Task-specific guidance (methodology, output style). Overridden by the instructions input port when wired.",
                Editor: ParameterEditor.Multiline),
            new(
                Name: "harnessInstructions",
                Kind: PortKind.Text,
                Required: false,
                Label: "Harness instructions (advanced)",
                Description: "Overrides the harness's default operating guidelines. Leave blank to keep them.",
                Editor: ParameterEditor.Multiline),
            new(
                Name: "credentialRef",
                Kind: PortKind.Text,
                Required: false,
                Label: "Credential",
                Description: "Stored credential name (or EVRIZO_CREDENTIAL_<NAME>). Required for openai and anthropic; optional for a keyless custom endpoint.",
                Editor: ParameterEditor.Credential),
            new(
                Name: "workingDirectory",
                Kind: PortKind.Text,
                Required: false,
                Label: "Working directory",
                Description: "Root for file access and the shell. Required unless fileAccess=none and allowShell=false. Overridden by the input port when wired.",
                Editor: ParameterEditor.Directory),
            new(
                Name: "fileAccess",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "read",
                Label: "File access",
                Description: "none = no file tools; read = read/search within the working directory; write = also create and modify files.",
                Editor: ParameterEditor.Dropdown,
                Options: ["none", "read", "write"]),
            new(
                Name: "allowShell",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "false",
                Label: "Allow shell commands",
                Description: "Lets the agent run commands in the working directory. Confinement and the deny list are accident guards, NOT a security boundary — use container.run for real isolation.",
                Editor: ParameterEditor.Bool),
            new(
                Name: "shellMode",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "stateless",
                Label: "Shell mode",
                Description: "stateless spawns a fresh shell per command and bounds its output (recommended). persistent keeps one shell so cd and exported variables survive, but its stderr buffer is unbounded within a command — a runaway command can exhaust memory.",
                Editor: ParameterEditor.Dropdown,
                Options: ["stateless", "persistent"],
                VisibleWhen: new VisibilityRule("allowShell", ["true"])),
            new(
                Name: "shellDenyList",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: DefaultDenyList,
                Label: "Shell deny list (one regex per line)",
                Description: "Commands matching any pattern are refused. A guardrail against accidents, not a security boundary; clearing it removes the guard.",
                Editor: ParameterEditor.Multiline,
                VisibleWhen: new VisibilityRule("allowShell", ["true"])),
            new(
                Name: "shellTimeoutSeconds",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "120",
                Label: "Shell timeout (s, 0 = none)",
                Description: "Per-command timeout. A timed-out command is killed with its process tree.",
                Editor: ParameterEditor.Number,
                VisibleWhen: new VisibilityRule("allowShell", ["true"])),
            new(
                Name: "cleanShellEnvironment",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "false",
                Label: "Clean shell environment (hardened)",
                Description: "Strips the inherited environment to PATH/HOME/USER/TEMP essentials. Hardens against env snooping but breaks toolchains needing PATHEXT, APPDATA, DOTNET_ROOT, etc.",
                Editor: ParameterEditor.Bool,
                VisibleWhen: new VisibilityRule("allowShell", ["true"])),
            new(
                Name: "env",
                Kind: PortKind.Text,
                Required: false,
                Label: "Shell environment (NAME=value per line)",
                Editor: ParameterEditor.Multiline,
                VisibleWhen: new VisibilityRule("allowShell", ["true"])),
            new(
                Name: "secretEnv",
                Kind: PortKind.Text,
                Required: false,
                Label: "Shell secret env (NAME=secretRef per line)",
                Description: "Resolved from the credential store into the shell's environment only. Never argv, never the flow file.",
                Editor: ParameterEditor.Multiline,
                VisibleWhen: new VisibilityRule("allowShell", ["true"])),
            new(
                Name: "maxIterations",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "40",
                Label: "Max tool iterations",
                Description: "Bound on the tool-calling loop within one agent run.",
                Editor: ParameterEditor.Number),
            new(
                Name: "loopUntilTodosDone",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "false",
                Label: "Loop until todos are done",
                Description: "Re-invokes the agent while its todo list still has open items.",
                Editor: ParameterEditor.Bool),
            new(
                Name: "maxLoops",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "5",
                Label: "Max loops",
                Description: null,
                Editor: ParameterEditor.Number,
                VisibleWhen: new VisibilityRule("loopUntilTodosDone", ["true"])),
            new(
                Name: "maxContextWindowTokens",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: null,
                Label: "Max context window tokens",
                Description: "Set together with maxOutputTokens to enable context compaction on long tool loops.",
                Editor: ParameterEditor.Number),
            new(
                Name: "maxOutputTokens",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: null,
                Label: "Max output tokens",
                Description: "Set together with maxContextWindowTokens.",
                Editor: ParameterEditor.Number),
            new(
                Name: "jsonSchema",
                Kind: PortKind.Json,
                Required: false,
                DefaultValue: null,
                Label: "JSON schema",
                Description: "Optional. Requests structured output and fills the json port.",
                Editor: ParameterEditor.Multiline),
            new(
                Name: "timeoutSeconds",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "600",
                Label: "Timeout (s, 0 = none)",
                Description: null,
                Editor: ParameterEditor.Number),
            new(
                Name: "failOnError",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "true",
                Label: "Fail on execution error (timeout / provider / approval)",
                Description: null,
                Editor: ParameterEditor.Bool),
            new(
                Name: "errorOutput",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "false",
                Label: "Route tolerated failures to the error port",
                Description: null,
                Editor: ParameterEditor.Bool),
            new(
                Name: "errorTailChars",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "2000",
                Label: "Error detail tail (chars)",
                Description: null,
                Editor: ParameterEditor.Number),
            new(
                Name: "errorOutputMode",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "port",
                Label: "Error output mode",
                Description: null,
                Editor: ParameterEditor.Dropdown,
                Options: ["port", "inline"],
                VisibleWhen: new VisibilityRule("errorOutput", ["true"])),
            new(
                Name: "errorMarker",
                Kind: PortKind.Text,
                Required: false,
                DefaultValue: "__AGENT_ERROR__",
                Label: "Inline error marker",
                Description: null,
                VisibleWhen: new VisibilityRule("errorOutputMode", ["inline"]))
        };
    }

    /// <summary>
    /// The member names are parsed case-insensitively from the provider setting and listed in its
    /// error message. Custom shares the OpenAI-compatible protocol and differs only in requiring
    /// baseUrl.
    /// </summary>
    private enum AgentProvider { OpenAI, Anthropic, Custom }

    /// <summary>
    /// Maps onto AgentFileOptions as two flags: None gives (false, false), Read gives (true, false)
    /// and Write gives (true, true).
    /// </summary>
    private enum AgentFileAccess { None, Read, Write }

    public NodeDescriptor Descriptor { get; }

    public IReadOnlyList<PortDescriptor> Inputs { get; }

    public IReadOnlyList<PortDescriptor> Outputs { get; }

    public IReadOnlyList<string> RoutingOutputs { get; }

    public IReadOnlyList<ParameterDescriptor> Parameters { get; }

    public async Task<NodeResult> ExecuteAsync(
        NodeExecutionInput input,
        CancellationToken ct)
    {
        // `task` is the task port, falling back to the task parameter when unwired.
        var taskRaw = input.Payload("task")?.ToString();
        // A port payload that is null, empty or only whitespace counts as unwired, so the task
        // parameter is used instead.
        if (string.IsNullOrWhiteSpace(taskRaw))
        {
            taskRaw = input.Config.Get("task");
        }

        // Checked before the provider or any credential, so a missing task is reported first,
        // whatever else is misconfigured.
        if (string.IsNullOrWhiteSpace(taskRaw))
        {
            return NodeResult.Failure("An agent task is required, either on the input port or in config.");
        }

        // ─── Provider and sampling (parameters, not ports: immediate UI validation). ───

        var providerText = input.Config.Get("provider");
        if (string.IsNullOrWhiteSpace(providerText))
        {
            return NodeResult.Failure("Config 'provider' is required.");
        }

        // The ignoreCase flag accepts "openai", "OpenAI" or "OPENAI" alike. A value that does not
        // parse is reported with the enum names, not the lowercase dropdown options.
        if (!Enum.TryParse<AgentProvider>(providerText, true, out var provider))
        {
            return NodeResult.Failure(
                $"Config 'provider' must be one of: {string.Join(", ", Enum.GetNames<AgentProvider>())}.");
        }

        var model = input.Config.Get("model");
        if (string.IsNullOrWhiteSpace(model))
        {
            return NodeResult.Failure("Config 'model' is required.");
        }

        // ─── Shell, deny list, environment and execution bounds are validated before any
        //     harness construction: argument and file errors never depend on provider work.

        var instructionsInput = input.Payload("instructions")?.ToString();
        // A non-blank instructions port wins outright. The parameter is never merged with it, only
        // used as the fallback.
        var instructions = !string.IsNullOrWhiteSpace(instructionsInput)
            ? instructionsInput
            : input.Config.Get("instructions");

        var harnessInstructions = input.Config.Get("harnessInstructions");

        var baseUrl = input.Config.Get("baseUrl");
        // Only custom needs an explicit endpoint. For openai and anthropic a blank baseUrl later
        // falls back to the hosted default in the request.
        if (provider == AgentProvider.Custom && string.IsNullOrWhiteSpace(baseUrl))
        {
            return NodeResult.Failure(
                "The 'baseUrl' config is required for provider 'custom' " +
                "(e.g. http://localhost:11434/v1).");
        }

        // A blank value becomes "read", the parameter default. Parsing ignores case, so "WRITE" is
        // accepted.
        if (!Enum.TryParse<AgentFileAccess>(
                NonBlankOr(input.Config.Get("fileAccess"), "read"),
                ignoreCase: true,
                out var fileAccess))
        {
            return NodeResult.Failure("Config 'fileAccess' must be none, read or write.");
        }

        var allowShell = false;
        // Default false when unset, matching the ParameterDescriptor DefaultValue.
        var allowShellRaw = input.Config.Get("allowShell");
        // Unset or blank keeps false. A value that is present must parse as a bool, so "yes" fails
        // rather than silently disabling the shell.
        if (!string.IsNullOrWhiteSpace(allowShellRaw)
            && !bool.TryParse(allowShellRaw, out allowShell))
        {
            return NodeResult.Failure(
                $"Config 'allowShell' must be 'true' or 'false', got '{allowShellRaw}'.");
        }

        var cleanShellEnvironment = false;

        var cleanShellRaw = input.Config.Get("cleanShellEnvironment");
        if (!string.IsNullOrWhiteSpace(cleanShellRaw)
            && !bool.TryParse(cleanShellRaw, out cleanShellEnvironment))
        {
            return NodeResult.Failure(
                $"Config 'cleanShellEnvironment' must be 'true' or 'false', got '{cleanShellRaw}'.");
        }

        // Not validated here. At request time only "persistent" (after trim and lowercasing)
        // selects the persistent shell, and every other value becomes stateless.
        var shellMode = (input.Config.Get("shellMode") ?? "stateless").Trim().ToLowerInvariant();

        // A null value falls back to the default patterns. An explicitly blank value yields no
        // patterns at all, because the parsing block below is skipped for whitespace-only text.
        var shellDenyList = input.Config.Get("shellDenyList") ?? DefaultDenyList;

        // Zero is allowed, and the label presents it as no timeout. The value is later multiplied
        // by 1000 for the request.
        if (!TryParseNonNegativeInt(input.Config.Get("shellTimeoutSeconds"), "shellTimeoutSeconds", 120, out var shellTimeoutSeconds, out var shellTimeoutError))
        {
            return NodeResult.Failure(shellTimeoutError);
        }

        // Must be at least 1. A blank value gives 40, and "0" or "-3" is rejected with the raw
        // text quoted.
        if (!TryParsePositiveInt(input.Config.Get("maxIterations"), "maxIterations", 40, out var maxIterations, out var maxIterationsError))
        {
            return NodeResult.Failure(maxIterationsError);
        }

        var loopUntilTodosDone = false;
        var loopUntilTodosDoneError = "";
        var loopUntilTodosDoneRaw = input.Config.Get("loopUntilTodosDone");
        // The blank guard keeps the default at false, because TryParseBoolDefaultTrue alone would
        // turn a blank value into true.
        if (!string.IsNullOrWhiteSpace(loopUntilTodosDoneRaw)
            && !TryParseBoolDefaultTrue(loopUntilTodosDoneRaw, "loopUntilTodosDone", out loopUntilTodosDone, out loopUntilTodosDoneError))
        {
            return NodeResult.Failure(loopUntilTodosDoneError);
        }

        if (!TryParsePositiveInt(input.Config.Get("maxLoops"), "maxLoops", 5, out var maxLoops, out var maxLoopsError))
        {
            return NodeResult.Failure(maxLoopsError);
        }

        // A fallback of 0 lets blank mean "not set", which the request maps to null. An explicit
        // "0" is still rejected because the helper requires a positive value.
        if (!TryParsePositiveInt(input.Config.Get("maxContextWindowTokens"), "maxContextWindowTokens", 0, out var maxContextWindowTokens, out var maxContextWindowTokensError))
        {
            return NodeResult.Failure(maxContextWindowTokensError);
        }

        if (!TryParsePositiveInt(input.Config.Get("maxOutputTokens"), "maxOutputTokens", 0, out var maxOutputTokens, out var maxOutputTokensError))
        {
            return NodeResult.Failure(maxOutputTokensError);
        }

        var jsonSchema = input.Config.Get("jsonSchema");

        // ─── Delivery: provider work happens only here; shell and settings failures above
        //     must not depend on a missing credential; tasks validate before any credential
        //     lookup, so input failures cannot depend on a stored secret. ───

        var failOnError = true;
        var failOnErrorError = "";
        var failOnErrorRaw = input.Config.Get("failOnError");
        // Unlike the flags around it, there is no blank guard here, so an unset failOnError takes
        // the helper's true default and matches the descriptor.
        if (!TryParseBoolDefaultTrue(failOnErrorRaw, "failOnError", out failOnError, out failOnErrorError))
        {
            return NodeResult.Failure(failOnErrorError);
        }

        var errorOutput = false;
        var errorOutputError = "";
        var errorOutputRaw = input.Config.Get("errorOutput");
        // The same blank guard as loopUntilTodosDone: error routing stays off unless a value is
        // given, and any value given must be a valid bool.
        if (!string.IsNullOrWhiteSpace(errorOutputRaw)
            && !TryParseBoolDefaultTrue(errorOutputRaw, "errorOutput", out errorOutput, out errorOutputError))
        {
            return NodeResult.Failure(errorOutputError);
        }

        if (!TryParsePositiveInt(
                input.Config.Get("errorTailChars"),
                "errorTailChars",
                2000,
                out var errorTailChars,
                out var errorTailCharsError))
        {
            return NodeResult.Failure(errorTailCharsError);
        }

        var inline = false;
        var errorMarker = "";

        // The mode and marker are read only when errorOutput is on, so inline can be true only
        // together with errorOutput. Failure depends on this pairing.
        if (errorOutput)
        {
            var rawMode = input.Config.Get("errorOutputMode");
            // A blank mode becomes "port". Other values are trimmed and lowercased before the
            // check, so " Inline " selects inline.
            var mode = (string.IsNullOrWhiteSpace(rawMode) ? "port" : rawMode.Trim().ToLowerInvariant());
            if (mode is not ("port" or "inline"))
            {
                return NodeResult.Failure(
                    $"Config 'errorOutputMode' must be 'port' or 'inline', got '{rawMode}'.");
            }

            inline = mode == "inline";
            errorMarker = NonBlankOr(input.Config.Get("errorMarker"), "__AGENT_ERROR__");
        }

        string? workspace;
        try
        {
            // The port directory takes precedence over the parameter, and configuredRawRoot below
            // follows the same choice.
            var suppliedWorkingDirectory = input.Payload("workingDirectory")?.ToString();
            var hasInputWorkingDirectory = !string.IsNullOrWhiteSpace(suppliedWorkingDirectory);
            var configuredWorkingDirectory = input.Config.Get("workingDirectory");
            var workingDirectoryConfigured = hasInputWorkingDirectory || !string.IsNullOrWhiteSpace(configuredWorkingDirectory);
            
            // A directory is needed whenever an agent tool can use it: the confined shell
            // working directory, or the confined file tools (any fileAccess above none).
            var needsDirectory = allowShell || fileAccess != AgentFileAccess.None;
            // A directory is demanded only when a tool can use it. A configured directory is still
            // checked below even if neither files nor shell are enabled.
            if (needsDirectory && !workingDirectoryConfigured) {
                return NodeResult.Failure(
                    "A working directory is required: the 'workingDirectory' parameter or workingDirectory input " +
                    "(needed for file access or the shell).");
            }
            
            // Accepted only with workingDirectory: there is no working directory to be
            // relative to otherwise.
            var configuredRawRoot = hasInputWorkingDirectory
                ? suppliedWorkingDirectory!
                : configuredWorkingDirectory!;
            
            // A relative path is refused rather than resolved against the host's current
            // directory. For example, "work" fails here, while "/srv/work" goes on to the
            // existence check.
            if (workingDirectoryConfigured && !Path.IsPathRooted(configuredRawRoot)) {
                return NodeResult.Failure(
                    "The configured 'workingDirectory' must be an absolute path.");
            }
            
            if (workingDirectoryConfigured && !Directory.Exists(configuredRawRoot)) {
                return NodeResult.Failure(
                    $"A configured 'workingDirectory' does not exist as a directory: {configuredRawRoot}.");
            }
            
            // Symlink-or-reparse-target-directory aliasing is not rejected here — it is
            // harmless to add, but FullPath (the root canonicalisation this line applies)
            // does not normalise reparse points. Kept for faithfulness to the CLI shell node.
            workspace = workingDirectoryConfigured ? Path.GetFullPath(configuredRawRoot) : null;
        }
        catch (ArgumentException ex)
        {
            // Path APIs such as GetFullPath throw ArgumentException for malformed paths, and this
            // returns that message as a node failure instead of letting it escape.
            return NodeResult.Failure(ex.Message);
        }

        // With the shell enabled, workspace is non-null because of the earlier requirement. This
        // repeats the existence check on the canonical path that the request will carry.
        if (allowShell && !Directory.Exists(workspace))
        {
            return NodeResult.Failure($"Configured workingDirectory does not exist as a directory: {workspace}");
        }

        var timeoutSeconds = 600;
        var timeoutError = "";
        var timeoutRaw = input.Config.Get("timeoutSeconds");
        if (!TryParseNonNegativeInt(timeoutRaw, "timeoutSeconds", 600, out timeoutSeconds, out timeoutError))
        {
            return NodeResult.Failure(timeoutError);
        }
        
        // Keeps the later timeoutSeconds * 1000 within int. 2147483 seconds becomes 2147483000 ms,
        // which is just under int.MaxValue (2147483647).
        if (timeoutSeconds > int.MaxValue / 1000) {
            return NodeResult.Failure("timeoutSeconds must be between 0 and 2147483 seconds.");
        }
        
        // Names compare case-insensitively, so "Path=a" followed by "PATH=b" leaves one entry
        // holding "b". Later lines overwrite earlier ones.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (allowShell) {
            var environmentText = input.Config.Get("env") ?? "";
            foreach (var line in SplitNonBlankLines(environmentText)) {
                var separator = line.IndexOf('=');
                // A separator at index 0 (an empty name) or a missing '=' is rejected. Only the
                // first '=' splits the line, so "A=x=y" gives the value "x=y", and "A=" gives an
                // empty value.
                if (separator <= 0)
                    return NodeResult.Failure($"Invalid 'env' line: '{line}'. Expected NAME=VALUE.");
        
                var name = line[..separator];
                var value = line[(separator + 1)..];
                if (name.StartsWith(CredentialEnvPrefix, StringComparison.OrdinalIgnoreCase))
                    return NodeResult.Failure($"Direct 'env' values must not use the {CredentialEnvPrefix}* namespace. Use 'secretEnv' instead.");
        
                // Entries made here are plain values. Secret entries written after this loop
                // overwrite a plain entry of the same name.
                env[name] = value;
            }
        }
        
        var secretEnv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (allowShell) {
            var secretEnvironmentText = input.Config.Get("secretEnv") ?? "";
            foreach (var line in SplitNonBlankLines(secretEnvironmentText)) {
                var separator = line.IndexOf('=');
                if (separator <= 0)
                    return NodeResult.Failure($"Invalid 'secretEnv' line: '{line}'. Expected NAME=SECRET_REF.");
        
                var name = line[..separator];
                var reference = line[(separator + 1)..];
                if (name.StartsWith(CredentialEnvPrefix, StringComparison.OrdinalIgnoreCase))
                    return NodeResult.Failure($"Secret env names must not use the {CredentialEnvPrefix}* namespace.");
                // Rejects a blank reference or one containing control characters before the
                // credential store is consulted.
                if (string.IsNullOrWhiteSpace(reference) || reference.Any(char.IsControl))
                    return NodeResult.Failure($"Invalid 'secretEnv' reference for '{name}'.");
        
                // Each secret goes into both maps. env feeds the shell environment, and secretEnv
                // keeps the values for redaction.
                try {
                    var value = credentials.Resolve(reference);
                    env[name] = value;
                    secretEnv[name] = value;
                }
                catch (CredentialNotFoundException ex) {
                    return NodeResult.Failure($"Cannot resolve secretEnv '{name}': {ex.Message}");
                }
            }
        }
        
        IReadOnlyList<string> shellDenyPatterns = [];
        // Patterns are parsed only when the shell is enabled. Otherwise the request carries no
        // shell options, so the list would be unused.
        if (allowShell && shellDenyList is not null && !string.IsNullOrWhiteSpace(shellDenyList)) {
            var patterns = new List<string>();
            foreach (var line in shellDenyList.ReplaceLineEndings("\n").Split('\n')) {
                if (string.IsNullOrWhiteSpace(line)) {
                    continue;
                }
        
                try {
                    // The compiled Regex is discarded. Construction only proves the line is a
                    // valid pattern, and the untrimmed line text is what the request carries, so
                    // the runner does its own matching.
                    _ = new Regex(
                        line,
                        RegexOptions.CultureInvariant,
                        DenyPatternValidationTimeout);
                    patterns.Add(line);
                }
                catch (ArgumentException ex) {
                    return NodeResult.Failure($"Invalid 'shellDenyList' regex '{line}': {ex.Message}");
                }
            }
        
            // Copied into a fresh collection so the request holds a fixed list, independent of the
            // local List.
            shellDenyPatterns = [.. patterns];
        }
        
        // A blank credentialRef gives no key, so ApiKey becomes null, which suits a keyless custom
        // endpoint. Otherwise the one resolved value is both the API key and a redaction secret.
        string[] credentialSecrets = string.IsNullOrWhiteSpace(input.Config.Get("credentialRef"))
            ? []
            : [credentials.Resolve(input.Config.Get("credentialRef")!)];
        // The credential secret comes first, then every secretEnv value. The same array is passed
        // to the runner as SensitiveValues and to Transcript for step-detail redaction.
        var redactionSecrets = credentialSecrets.Concat(secretEnv.Values).ToArray();

        // The request takes every value checked above. Both openai and custom use the OpenAI
        // protocol, and zero token limits become null so that compaction stays off unless both
        // limits are set.
        var request = new AgentRequest
        {
            Protocol = provider == AgentProvider.Anthropic ? AgentProtocol.Anthropic : AgentProtocol.OpenAi,
            BaseUrl = NonBlankOr(baseUrl, provider == AgentProvider.Anthropic ? "https://api.anthropic.com" : "https://api.openai.com/v1"),
            Model = model!,
            ApiKey = credentialSecrets.FirstOrDefault(),
            Task = taskRaw,
            Instructions = NullIfBlank(instructions),
            HarnessInstructions = NullIfBlank(harnessInstructions),
            WorkingDirectory = workspace,
            JsonSchema = NullIfBlank(jsonSchema),
            MaxIterations = maxIterations,
            LoopMaxIterations = loopUntilTodosDone ? maxLoops : null,
            MaxContextWindowTokens = maxContextWindowTokens > 0 ? maxContextWindowTokens : null,
            MaxOutputTokens = maxOutputTokens > 0 ? maxOutputTokens : null,
            TimeoutMilliseconds = timeoutSeconds * 1000,
            Files = new AgentFileOptions(fileAccess != AgentFileAccess.None, fileAccess == AgentFileAccess.Write),
            Shell = !allowShell ? null : new AgentShellOptions
            {
                Mode = shellMode == "persistent" ? AgentShellMode.Persistent : AgentShellMode.Stateless,
                CleanEnvironment = cleanShellEnvironment,
                Environment = BuildShellEnvironment(env, cleanShellEnvironment)!,
                TimeoutMilliseconds = shellTimeoutSeconds * 1000,
                MaxOutputBytes = ShellMaxOutputBytes,
                DenyList = shellDenyPatterns,
            },
            SensitiveValues = redactionSecrets,
        };

        try
        {
            // Cancellation of ct is outside the catch filter below, so an
            // OperationCanceledException from the runner reaches the caller instead of becoming a
            // node result.
            var result = await runner.RunAsync(request, ct).ConfigureAwait(false);

            // A null finish reason is treated as "" and so counts as abnormal. For example,
            // "length" or a missing reason is routed through Failure with the result attached,
            // keeping its transcript.
            if (!IsNormalFinish(result.FinishReason ?? ""))
            {
                var failureMessage = $"The agent run did not complete normally (finish reason: {result.FinishReason}).";

                return Failure(
                    "agent-run",
                    failureMessage,
                    failureMessage,
                    failOnError,
                    errorOutput,
                    inline,
                    errorMarker,
                    errorTailChars,
                    redactionSecrets,
                    result);
            }

            // The normal path always fills text and transcript. The transcript carries redacted,
            // capped step details even when the run used no tools.
            var outputs = new Dictionary<string, IReadOnlyList<Message>>
            {
                ["text"] = new[]
                {
                    new Message(result.Text, MessageMetadata.Empty)
                },

                ["transcript"] = new[]
                {
                    new Message(
                        Transcript(result, redactionSecrets),
                        MessageMetadata.Empty)
                }
            };

            // Registers as raw text port; schema validation and parsing belong to downstream nodes.
            if (!string.IsNullOrWhiteSpace(jsonSchema))
            {
                // The json port receives the same raw text as the text port, and only when a
                // schema was configured. No parsing happens here.
                outputs["json"] = new[]
                {
                    new Message(result.Text, MessageMetadata.Empty)
                };
            }

            return NodeResult.Of(outputs);
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or StackOverflowException or AccessViolationException))
        {
            // The log line names the provider, model and exception type, while the shorter
            // exception message becomes the failure reason. No result exists on this path, so the
            // transcript is empty.
            var logReason = $"agent '{provider} {model}': {ex.GetType().Name}: {ex.Message}";

            return Failure(
                "agent",
                ex.Message,
                logReason,
                failOnError,
                errorOutput,
                inline,
                errorMarker,
                errorTailChars,
                redactionSecrets,
                null);
        }
    }

    /// <summary>
    /// Decides how a run failure is delivered. With errorOutput off and failOnError on, the node
    /// fails. Otherwise it produces outputs with a transcript and a warning holding logReason.
    /// </summary>
    private static NodeResult Failure(string kind,
        string reason,
        string logReason,
        bool failOnError,
        bool errorOutput,
        bool inline,
        string errorMarker,
        int errorTailChars,
        IReadOnlyList<string>? secrets,
        AgentResult? result)
    {
        // Built before the branch but used only when outputs are produced. errorTailChars is
        // passed as the tail limit for the structured message.
        var structuredMessage = ProcessCapture.ErrorReason(
            "agent",
            kind,
            exitCode: null,
            reason,
            tailChars: errorTailChars);

        // Example: failOnError=true and errorOutput=false gives a plain node failure. If
        // failOnError=false or errorOutput=true, the run continues to the output branches below.
        if (!errorOutput && failOnError)
        {
            return NodeResult.Failure(reason);
        }

        var outputs = new Dictionary<string, IReadOnlyList<Message>>
        {
            ["transcript"] = new[]
            {
                new Message(Transcript(result, secrets), MessageMetadata.Empty)
            }
        };

        // Inline mode puts the marker directly in front of the structured message on the text
        // port, so downstream nodes can detect failures by checking that prefix.
        if (inline)
        {
            outputs["text"] = new[]
            {
                new Message(errorMarker + structuredMessage, MessageMetadata.Empty)
            };
        }
        else if (errorOutput)
        {
            outputs["error"] = new[]
            {
                new Message(structuredMessage, MessageMetadata.Empty)
            };
        }
        else
        {
            // Reached only when failOnError is off and errorOutput is off. The failure is
            // tolerated silently apart from the warning, and text carries an empty string.
            outputs["text"] = new[]
            {
                new Message("", MessageMetadata.Empty)
            };
        }

        // The with-expression keeps the outputs and attaches logReason as the only warning.
        return NodeResult.Of(outputs) with
        {
            Warnings = [logReason]
        };
    }

    /// <summary>
    /// Builds the JSON for the transcript port. A null result (the exception path) serializes with
    /// a null finish reason and usage, an empty step list and StepsTruncated set to false.
    /// </summary>
    private static string Transcript(
        AgentResult? result,
        IReadOnlyList<string>? secrets)
    {
        // Each detail is redacted before it is capped, so the 2,000-character limit applies to the
        // redacted text. A null detail stays null.
        var steps = (result?.Steps ?? Array.Empty<AgentStep>()).Select(
            s => new
            {
                s.Kind,
                s.Name,
                Detail = s.Detail is null ? null : Cap(CredentialSupport.Redact(s.Detail, secrets)),
                s.Failed
            });

        // Serialized with default options, so property names keep their PascalCase spelling:
        // FinishReason, Usage, Steps, StepsTruncated.
        var body = new
        {
            FinishReason = result?.FinishReason,

            Usage = result?.Usage is null ? null : new
            {
                result.Usage.InputTokens,
                result.Usage.OutputTokens,
                result.Usage.TotalTokens
            },

            Steps = steps,
            StepsTruncated = result?.StepsTruncated ?? false
        };

        return JsonSerializer.Serialize(body);
    }

    /// <summary>
    /// Merge the shell overlay (node-declared env plus resolved secretEnv) into the child
    /// environment. When cleanEnvironment is false, unset inherited EVRIZO_CREDENTIAL_*
    /// variables (they are host project credentials, never subprocess-approved). Lives
    /// here (not per-runner) because any ProcessStart-backed runner needs the same rule.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildShellEnvironment(
        IReadOnlyDictionary<string, string> overlay,
        bool cleanEnvironment)
    {
        // Keys compare ordinally. The map starts empty, so in a clean environment it holds only
        // the overlay entries.
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only the host variables whose names carry the credential prefix are added. All other
        // inherited variables are not copied into this map.
        if (!cleanEnvironment)
        {
            foreach (var key in Environment.GetEnvironmentVariables().Keys)
            {
                if (key is string name && name.StartsWith(CredentialEnvPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Each inherited credential-prefixed name gets a null value. The overlay
                    // written afterwards cannot replace these entries, because ExecuteAsync
                    // rejects that prefix for both env and secretEnv names.
                    merged[name] = null!;
                }
            }
        }

        // The overlay is applied last, so its entries replace any entry already in the map.
        if (overlay is not null)
        {
            foreach (var (name, value) in overlay)
            {
                merged[name] = value;
            }
        }

        return merged;
    }

    /// <summary>
    /// Example: a 5,000-character detail becomes the 20-character marker plus its last 1,980
    /// characters, 2,000 in total. A detail at or under 2,000 characters is returned unchanged.
    /// </summary>
    private static string Cap(string detail)
    {
        if (detail.Length <= MaxStepDetailChars)
        {
            return detail;
        }

        // Keep the last N characters (the tail).
        return TruncationMarker + detail[^(MaxStepDetailChars - TruncationMarker.Length)..];
    }

    // "stop" is the normal finish across every provider. Anything else — "length", a
    // content-filter reason, an unrecognised value — is the run not completing normally,
    // and it must never look like success. The check is family-agnostic: hardcoding
    // known non-success values would misclassify a reason we have not named.
    private static bool IsNormalFinish(string finish) =>
        finish.Equals("stop", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank input counts as "true". Callers that need a false default check for blank first, as
    /// loopUntilTodosDone and errorOutput do.
    /// </summary>
    private static bool TryParseBoolDefaultTrue(
        string? raw,
        string name,
        out bool value,
        out string error)
    {
        error = "";
        // Trimming lets " false " parse. The error quotes the trimmed text, not the raw value.
        var text = string.IsNullOrWhiteSpace(raw) ? "true" : raw.Trim();
        if (!bool.TryParse(text, out value))
        {
            error = $"{name} must be 'true' or 'false', got '{text}'";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Blank input returns the fallback and succeeds. Any non-blank value must parse as an int of
    /// at least 1.
    /// </summary>
    private static bool TryParsePositiveInt(
        string? raw,
        string name,
        int fallback,
        out int value,
        out string error)
    {
        error = "";
        value = fallback;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // NumberStyles.Integer allows a leading sign and surrounding whitespace, so "+5" and " 7 "
        // pass. "-5" parses but fails the range check, and "3.0" does not parse at all.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 1)
        {
            error = $"{name} must be a positive integer, got '{raw}'";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The same rules as TryParsePositiveInt, except that 0 is accepted. That is why it is used for
    /// the two timeout settings.
    /// </summary>
    private static bool TryParseNonNegativeInt(
        string? raw,
        string name,
        int fallback,
        out int value,
        out string error)
    {
        error = "";
        value = fallback;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // "0" passes and "-1" fails. Values above int.MaxValue fail to parse, and a range above
        // that is left to the caller, as timeoutSeconds does.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0)
        {
            error = $"{name} must be a non-negative integer, got '{raw}'";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Whitespace-only input counts as blank. A non-blank value is returned as given, without
    /// trimming.
    /// </summary>
    private static string NonBlankOr(string? raw, string fallback)
    {
        return string.IsNullOrWhiteSpace(raw) ? fallback : raw;
    }

    /// <summary>
    /// Turns blank optional text into null, so the request never carries empty or whitespace-only
    /// instructions or a blank schema.
    /// </summary>
    private static string? NullIfBlank(string? raw)
    {
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }

    /// <summary>
    /// Split a parameter line-block into its non-blank lines, normalising CRLF (a Windows
    /// browser saving a textarea) to LF first. "\r" is whitespace, so a CRLF block's lines
    /// would otherwise each ride a stray trailing carriage return into the values.
    /// </summary>
    private static List<string> SplitNonBlankLines(string text)
    {
        // Only "\r\n" pairs are normalised. The remaining lines keep any surrounding spaces, so
        // "NAME = v" gives the name "NAME " and the value " v".
        return text.Replace("\r\n", "\n")
            .Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
    }
}
