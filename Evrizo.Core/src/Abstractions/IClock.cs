namespace Evrizo.Core.Abstractions;

/// <summary>Time source for timers, triggers and run records, replaceable in tests.</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }

    Task Delay(TimeSpan duration, CancellationToken ct);
}
