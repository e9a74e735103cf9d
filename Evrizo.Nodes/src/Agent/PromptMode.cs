namespace Evrizo.Nodes.Agent;

/// <summary>
/// How a prompt is handed to an agent CLI.
/// </summary>
public enum PromptMode
{
    /// <summary>As a positional argument.</summary>
    Arg = 0,

    /// <summary>As the value of a flag.</summary>
    Flag = 1,

    /// <summary>On standard input.</summary>
    Stdin = 2,

    /// <summary>Not passed at all.</summary>
    None = 3
}
