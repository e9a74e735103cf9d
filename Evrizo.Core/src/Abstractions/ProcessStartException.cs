namespace Evrizo.Core.Abstractions;

/// <summary>The program could not be started at all (not found, not executable, bad directory).</summary>
public sealed class ProcessStartException : Exception
{
    public ProcessStartException(string fileName, Exception innerException)
        : base($"Could not start '{fileName}': {innerException.Message}", innerException)
    {
        FileName = fileName;
    }

    public string FileName { get; }
}
