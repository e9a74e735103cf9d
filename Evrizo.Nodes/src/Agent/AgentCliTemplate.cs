using System.Collections.Generic;
using System.Linq;

namespace Evrizo.Nodes.Agent;

/// <summary>
/// How a tool's argv is laid out: the executable's fixed leading arguments, the
/// tool's own non-interactive flags, an optional model flag, then the prompt.
/// </summary>
public sealed record AgentCliTemplate(
    string Key,
    string Executable,
    string? Subcommand,
    PromptMode PromptMode,
    string? PromptFlag,
    string? ModelFlag,
    IReadOnlyList<string> NonInteractiveArgs,
    string? StdinArg = null)
{
    /// <summary>
    /// Compose the argv. Returns the argument list (the executable excluded)
    /// and the text to feed on stdin (empty for the other modes). The order is:
    /// subcommand, non-interactive flags, model flag, extra args, then the
    /// prompt in whichever form <see cref="PromptMode"/> names.
    /// </summary>
    public (IReadOnlyList<string> Args, string Stdin) BuildArgs(
        string task, string? model, IReadOnlyList<string> extraArgs)
    {
        var args = new List<string>();
        if (Subcommand is not null) args.Add(Subcommand);
        args.AddRange(NonInteractiveArgs);
        // The model is skipped when it is blank or when the template has no model flag, as with
        // custom.
        if (ModelFlag is not null && !string.IsNullOrWhiteSpace(model))
        { args.Add(ModelFlag); args.Add(model!); }
        // Blank extra arguments are dropped rather than passed as empty tokens.
        args.AddRange(extraArgs.Where(a => !string.IsNullOrWhiteSpace(a)));

        switch (PromptMode)
        {
            case PromptMode.Arg:
                args.Add(task);
                return (args, string.Empty);
            case PromptMode.Flag:
                args.Add(PromptFlag!);
                args.Add(task);
                return (args, string.Empty);
            // The stdin marker goes last, after any extra args. For codex with model "m" this
            // gives exec --model m -, and the task is returned for stdin.
            case PromptMode.Stdin:
                if (StdinArg is not null) args.Add(StdinArg);
                return (args, task);
            default:
                return (args, string.Empty);
        }
    }
}
