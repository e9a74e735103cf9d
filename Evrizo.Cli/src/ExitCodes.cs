namespace Evrizo.Cli;

/// <summary>The process exit codes every command shares.</summary>
internal static class ExitCodes
{
    public const int Success = 0;

    /// <summary>An I/O or permission error, a node failure, a timeout or an abort.</summary>
    public const int RuntimeError = 1;

    /// <summary>A malformed or invalid flow, a bad command line, or bad variables or input.</summary>
    public const int Invalid = 2;

    /// <summary>A flow, vars, input file or project directory that does not exist.</summary>
    public const int UnknownFile = 3;
}
