namespace Evrizo.Core.Abstractions;

/// <summary>The wall clock.</summary>
public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public Task Delay(TimeSpan duration, CancellationToken ct) => Task.Delay(duration, ct);
}
