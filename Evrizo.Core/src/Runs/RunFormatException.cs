namespace Evrizo.Core.Runs;

/// <summary>
/// A run record or run id that cannot be read or stored.
/// </summary>
public sealed class RunFormatException : Exception
{
    public RunFormatException(string message) : base(message) { }

    public RunFormatException(string message, Exception inner) : base(message, inner) { }
}
