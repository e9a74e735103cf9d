using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evrizo.Mcp.Http;

/// <summary>
/// Shuts a shared server down once nothing has called it for its idle timeout, so
/// an abandoned server does not outlive every session. Stopping the host both ends
/// the process and closes the listening port; the next 'evrizo mcp connect' starts
/// a fresh one.
/// </summary>
internal sealed class IdleShutdownService(
    McpActivityTracker tracker,
    Runs.RunManager runs,
    McpHttpOptions http,
    IHostApplicationLifetime lifetime,
    TimeProvider time,
    ILogger<IdleShutdownService> log) : BackgroundService
{
    // No run polls for progress, and a run can last hours, so a server with one in flight
    // is not idle however long it is quiet; its result may be collected long after it ends.
    private static readonly TimeSpan MinCheck = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// A check interval of a quarter of the idle timeout, clamped to 50 ms..30 s; a 10-minute
    /// timeout gives 30 s, a 100 ms one gives 50 ms.
    /// </summary>
    private static readonly TimeSpan MaxCheck = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // No idle timeout configured means the server never stops itself.
        if (http.IdleTimeout is not { } idle)
            return;

        // Frequent enough to notice promptly, sparse enough to stay off the hot
        // path; the execution stays correct regardless, since it re-reads the clock.
        var check = TimeSpan.FromTicks(Math.Clamp(idle.Ticks / 4, MinCheck.Ticks, MaxCheck.Ticks));
        using var timer = new PeriodicTimer(check, time);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // The check and the drain flag change under one lock, so a request
                // can never slip in between and be lost by the shutdown.
                if (tracker.TryBeginDrain(idle, () => runs.RunningCount > 0))
                {
                    log.LogInformation("No MCP activity for {Idle}; shutting down", idle);
                    // The drain flag is already set, so requests arriving before the host stops
                    // get 503 rather than being started and cut off.
                    lifetime.StopApplication();
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Host stopping; nothing left to watch.
        }
    }
}
