namespace Evrizo.Core.Abstractions;

/// <summary>The wall clock.</summary>
public sealed class SystemClock : IClock
{
    public static SystemClock Instance { get; } = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>Completes once <see cref="UtcNow"/> has reached the time it was asked to wait for;
    /// Task.Delay runs on another clock and can end a few milliseconds early.</summary>
    public async Task Delay(TimeSpan duration, CancellationToken ct)
    {
        var due = UtcNow + duration;
        await Task.Delay(duration, ct);
        while (UtcNow < due) await Task.Delay(1, ct);
    }
}
