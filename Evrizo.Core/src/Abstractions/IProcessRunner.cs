namespace Evrizo.Core.Abstractions;

/// <summary>Runs a program to its end and captures its output.</summary>
public interface IProcessRunner
{
    /// <summary>Throws <see cref="ProcessStartException"/> when the program cannot start.</summary>
    Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken ct);
}
