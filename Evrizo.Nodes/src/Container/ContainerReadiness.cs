/*
 * Waits for a started container to become ready by looping until a probe succeeds, a fatal result
 * appears or the deadline passes. WaitAsync picks the probe: "none" returns at once, "tcp" parses
 * its target up front and connects by socket, and every other mode goes through
 * DispatchProbeAsync, where an unknown mode fails on the first attempt. Each PollAsync round asks
 * the runtime for the container's state first, so an exited or dead container ends the wait before
 * the probe runs. It then runs the probe with the remaining budget and sleeps one interval. Probes
 * return (Success, FatalUnsupported, FatalDetail): a fatal result stops polling with its detail,
 * and any other failure is retried.
 */
using System.Net.Sockets;
using Evrizo.Core.Abstractions;

namespace Evrizo.Nodes.Container;

/// <summary>
/// Polls a running container until the box answers, using the configured readiness probe.
///
/// One deadline bounds all issued probe work: each probe attempt is capped at the smaller of
/// intervalSeconds and the remaining readiness budget.
/// </summary>
internal sealed class ContainerReadiness
{
    /// <summary>
    /// Runs the runtime CLI for the state check and for the healthcheck and command probes.
    /// </summary>
    private readonly IProcessRunner runner;
    /// <summary>
    /// Used only by the http probe.
    /// </summary>
    private readonly IHttpClient http;

    public ContainerReadiness(IProcessRunner runner, IHttpClient http)
    {
        this.runner = runner;
        this.http = http;
    }

    /// <returns>(Ok, Error). Error is null on success.</returns>
    public async Task<(bool Ok, string Error)> WaitAsync(ContainerReadinessRequest req, CancellationToken ct)
    {
        // Modes are compared case-sensitively, so "TCP" falls through to dispatch and fails as an
        // unknown probe mode.
        if (req.Probe == "none")
        {
            return (true, null);
        }

        if (req.Probe == "tcp")
        {
            // A malformed tcp target fails before any polling or container inspection.
            if (!TryParseTcpTarget(req.Target, out string host, out int port, out string error))
            {
                return (false, error);
            }

            return await PollAsync(req, ct, remainingMs =>
            {
                // Per-attempt cap example: with a 5 s interval and 3200 ms left, the connect
                // attempt gets 3200 ms.
                int timeoutMs = Math.Min(req.IntervalSeconds * 1000, remainingMs);
                return TcpProbeAsync(host, port, timeoutMs, ct);
            });
        }

        return await PollAsync(req, ct, remainingMs => DispatchProbeAsync(req, ct, remainingMs));
    }

    private async Task<(bool Ok, string Error)> PollAsync(ContainerReadinessRequest req, CancellationToken ct,
        Func<int, Task<(bool Success, bool FatalUnsupported, string FatalDetail)>> probe)
    {
        // The deadline is fixed once; with TimeoutSeconds 0 the first remaining check is already
        // 0, so no probe runs and the timeout message is returned.
        DateTime deadline = DateTime.UtcNow.AddSeconds(req.TimeoutSeconds);
        do
        {
            ct.ThrowIfCancellationRequested();

            int remaining = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
            if (remaining == 0)
            {
                break;
            }

            (bool Ok, string Error)? dead = await InspectStateAsync(req, ct, remaining);
            // InspectStateAsync returns either null (keep polling) or a failure, so any non-null
            // value ends the wait with its message.
            if (dead is { Ok: false } died)
            {
                return died;
            }

            var (ok, fatalUnsupported, fatalDetail) = await probe(remaining);
            // A success returns at once, so no round sleeps after a successful probe.
            if (ok)
            {
                return (true, null);
            }

            if (fatalUnsupported)
            {
                return (false, fatalDetail);
            }

            // Re-check the remaining budget before the inter-probe delay.
            remaining = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
            if (remaining == 0)
            {
                break;
            }

            // Passing ct makes cancellation during the sleep throw instead of falling through to
            // the timeout message.
            await Task.Delay(Math.Min(req.IntervalSeconds * 1000, remaining), ct).ConfigureAwait(false);
        }
        while (DateTime.UtcNow < deadline);

        // Reached when the budget runs out at either check or at the loop condition; the message
        // names the configured seconds, not the time actually spent.
        return (false, $"readiness timed out after {req.TimeoutSeconds}s ({req.Probe} probe)");
    }

    /// <summary>
    /// Returns null for any state other than exited or dead, such as running or created, so those
    /// states keep the poll going.
    /// </summary>
    private async Task<(bool Ok, string Error)?> InspectStateAsync(ContainerReadinessRequest req, CancellationToken ct, int remainingMs)
    {
        ProcessResult insp;
        try
        {
            int timeoutMs = Math.Min(req.IntervalSeconds * 1000, remainingMs);
            insp = await runner.RunAsync(
                new ProcessRequest(
                    req.Runtime,
                    new[]
                    {
                        "inspect",
                        "-f",
                        "{{.State.Status}}",
                        req.Cid,
                    },
                    TimeoutMilliseconds: timeoutMs),
                ct).ConfigureAwait(false);
        }
        catch (ProcessStartException)
        {
            return (false, "container exited before ready: (inspect failed)");
        }

        // A failed or timed-out inspect is reported the same way as an exit, which ends the wait
        // instead of retrying.
        if (insp.ExitCode != 0 || insp.TimedOut)
        {
            return (false, "container exited before ready: (inspect failed)");
        }

        string status = insp.StdOut.Trim();
        if (status is "exited" or "dead")
        {
            return (false, "container exited before ready: " + status);
        }

        return null;
    }

    private async Task<(bool Success, bool FatalUnsupported, string FatalDetail)> DispatchProbeAsync(
        ContainerReadinessRequest req, CancellationToken ct, int remainingMs)
    {
        return req.Probe switch
        {
            "healthcheck" => await HealthcheckProbeAsync(req, ct, remainingMs),
            "http" => await HttpProbeAsync(req, ct, remainingMs),
            "command" => await CommandProbeAsync(req, ct, remainingMs),
            _ => (false, true, "unknown probe mode: " + req.Probe),
        };
    }

    /// <summary>
    /// Unlike the state check, a failure to run inspect here is retried; only the health status
    /// text can produce a fatal result.
    /// </summary>
    private async Task<(bool Success, bool FatalUnsupported, string FatalDetail)> HealthcheckProbeAsync(
        ContainerReadinessRequest req, CancellationToken ct, int remainingMs)
    {
        ProcessResult insp;
        try
        {
            int timeoutMs = Math.Min(req.IntervalSeconds * 1000, remainingMs);
            insp = await runner.RunAsync(
                new ProcessRequest(
                    req.Runtime,
                    new[]
                    {
                        "inspect",
                        "-f",
                        "{{.State.Health.Status}}",
                        req.Cid,
                    },
                    TimeoutMilliseconds: timeoutMs),
                ct).ConfigureAwait(false);
        }
        catch (ProcessStartException)
        {
            return (false, false, null);
        }

        // A non-zero exit with empty output is retried; a non-zero exit that still printed text
        // falls through and is judged by that text.
        if (insp.TimedOut || (insp.ExitCode != 0 && insp.StdOut.Trim().Length == 0))
        {
            return (false, false, null);
        }

        string result = insp.StdOut.Trim();
        // "starting" or any other text is retried; empty output after a zero exit, or the
        // template's "<no value>" output, is fatal because there is no health status to wait for.
        return result switch
        {
            "healthy" => (true, false, null),
            "unhealthy" => (false, true, "container is unhealthy"),
            "" or "<no value>" => (false, true, "image defines no HEALTHCHECK"),
            _ => (false, false, null),
        };
    }

    private async Task<(bool Success, bool FatalUnsupported, string FatalDetail)> HttpProbeAsync(
        ContainerReadinessRequest req, CancellationToken ct, int remainingMs)
    {
        // Cap is [1..intervalSeconds*1000]; never exceeds remaining budget.
        int perAttemptMs = Math.Min(req.IntervalSeconds * 1000, remainingMs);
        // A GET with no headers and a null body, bounded by the per-attempt time.
        var httpReq = new HttpRequest(
            "GET",
            req.Target,
            Array.Empty<(string Name, string Value)>(),
            null,
            perAttemptMs,
            1024 * 1024);

        try
        {
            HttpResponse resp = await http.SendAsync(httpReq, ct).ConfigureAwait(false);
            if (resp.TimedOut)
            {
                return (false, false, null);
            }

            // Semantics: 2xx = success; any other HTTP status (including 404) = retry.
            int status = resp.StatusCode;
            return status is >= 200 and < 300
                ? (true, false, null)
                : (false, false, null);
        }
        catch (HttpTransportException)
        {
            return (false, false, null);
        }
    }

    private async Task<(bool Success, bool FatalUnsupported, string FatalDetail)> CommandProbeAsync(
        ContainerReadinessRequest req, CancellationToken ct, int remainingMs)
    {
        ProcessResult exec;
        try
        {
            int timeoutMs = Math.Min(req.IntervalSeconds * 1000, remainingMs);
            // The target runs through sh -c inside the container, so it must be a shell command
            // line and the image must provide sh; exit code 0 within the cap means ready.
            exec = await runner.RunAsync(
                new ProcessRequest(
                    req.Runtime,
                    new[]
                    {
                        "exec",
                        req.Cid,
                        "sh",
                        "-c",
                        req.Target,
                    },
                    TimeoutMilliseconds: timeoutMs),
                ct).ConfigureAwait(false);
        }
        catch (ProcessStartException)
        {
            return (false, false, null);
        }

        return exec is { ExitCode: 0, TimedOut: false }
            ? (true, false, null)
            : (false, false, null);
    }

    private async Task<(bool Success, bool FatalUnsupported, string FatalDetail)> TcpProbeAsync(
        string host, int port, int timeoutMs, CancellationToken ct)
    {
        // The linked source fires on either the caller's token or the per-attempt timer; the
        // when-filter below tells them apart so caller cancellation still propagates.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeoutMs);

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, timeoutCts.Token).ConfigureAwait(false);
            return (true, false, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Per-attempt timeout (not caller cancellation) → retry.
            return (false, false, null);
        }
        catch (SocketException)
        {
            return (false, false, null);
        }
    }

    /// <summary>
    /// Splits on the last colon: "db:5432" gives host "db" and port 5432, "5432" alone uses
    /// loopback, and "db:" fails because its empty port text does not parse.
    /// </summary>
    private static bool TryParseTcpTarget(string target, out string host, out int port, out string error)
    {
        host = null;
        port = 0;
        error = null;

        if (string.IsNullOrWhiteSpace(target))
        {
            error = "tcp target must be [host:]port";
            return false;
        }

        int lastColon = target.LastIndexOf(':');
        string portText;
        if (lastColon >= 0)
        {
            // Bare ":8080" (lastColon == 0) defaults the host to loopback.
            host = lastColon == 0 ? "127.0.0.1" : target[..lastColon];
            portText = target[(lastColon + 1)..];
        }
        else
        {
            host = "127.0.0.1";
            portText = target;
        }

        // Port 0 and values such as 70000 are rejected, and host is reset to null on failure.
        if (!int.TryParse(portText, out port) || port is < 1 or > 65535)
        {
            error = "tcp target port must be 1–65535, got '" + portText + "'";
            host = null;
            return false;
        }

        return true;
    }
}
