using System.Collections.Generic;
using System.Linq;

namespace Evrizo.Nodes.Agent;

/// <summary>
/// The built-in agent CLI invocation templates. Each tool has its own argv shape,
/// and each template follows its own tool rather than a shared shape.
/// </summary>
public static class AgentCliTemplates
{
    /// <summary>
    /// Order here sets the order of Keys, with custom appended last. Keys must be distinct: the
    /// dictionary below throws on a duplicate while the type initializes, which leaves the whole
    /// class unusable.
    /// </summary>
    private static readonly IReadOnlyList<AgentCliTemplate> All =
    [
        new AgentCliTemplate("codex",
            Executable: "codex", Subcommand: "exec",
            PromptMode: PromptMode.Stdin, PromptFlag: null, ModelFlag: "--model",
            NonInteractiveArgs: [], StdinArg: "-"),
        new AgentCliTemplate("claude",
            Executable: "claude", Subcommand: null,
            PromptMode: PromptMode.Flag, PromptFlag: "-p", ModelFlag: "--model",
            NonInteractiveArgs: []),
        new AgentCliTemplate("aider",
            Executable: "aider", Subcommand: null,
            PromptMode: PromptMode.Flag, PromptFlag: "--message", ModelFlag: "--model",
            NonInteractiveArgs: ["--yes-always"]),
        new AgentCliTemplate("opencode",
            Executable: "opencode", Subcommand: "run",
            PromptMode: PromptMode.Stdin, PromptFlag: null, ModelFlag: "--model",
            NonInteractiveArgs: []),
        new AgentCliTemplate("gemini",
            Executable: "gemini", Subcommand: null,
            PromptMode: PromptMode.Flag, PromptFlag: "-p", ModelFlag: "--model",
            NonInteractiveArgs: []),
    ];

    /// <summary>
    /// Built with the default string comparer, so lookup is case-sensitive and "Claude" finds
    /// nothing. "custom" is never in this table.
    /// </summary>
    private static readonly Dictionary<string, AgentCliTemplate> Table =
        All.ToDictionary(t => t.Key);

    /// <summary>The default tool names, plus <c>custom</c>.</summary>
    public static IReadOnlyList<string> Keys { get; } =
        [.. All.Select(t => t.Key), "custom"];

    /// <summary>
    /// The tools whose credentials live in a store under a fixed user directory that is
    /// not relocated along with a per-run worktree, so they share state with the user's
    /// real store.
    /// </summary>
    public static readonly IReadOnlySet<string> SharedStateTools =
        new HashSet<string>(System.StringComparer.Ordinal) { "opencode" };

    /// <summary>
    /// Look up a default tool template. Returns <c>false</c> for an unknown
    /// tool — including <c>"custom"</c>, which is built through
    /// <see cref="Custom"/>.
    /// </summary>
    public static bool TryGet(string key, out AgentCliTemplate template) =>
        Table.TryGetValue(key, out template!);

    /// <summary>Build the <c>custom</c> template from a project-declared command.</summary>
    public static AgentCliTemplate Custom(string customCommand, PromptMode promptMode) =>
        new("custom", Executable: customCommand, Subcommand: null,
            PromptMode: promptMode, PromptFlag: null, ModelFlag: null,
            NonInteractiveArgs: []);
}
