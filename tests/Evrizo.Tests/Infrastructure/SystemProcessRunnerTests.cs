using System.Diagnostics;
using Evrizo.Core.Abstractions;
using Evrizo.Infrastructure.Process;
using Xunit;

namespace Evrizo.Tests.Infrastructure;

public class SystemProcessRunnerTests
{
    private readonly SystemProcessRunner runner = new();

    private static ProcessRequest Shell(string script, string? stdin = null, int timeoutMs = 0, int maxBytes = 0)
    {
        // Skips before building the request, because every script here needs /bin/sh.
        Assert.SkipWhen(OperatingSystem.IsWindows(), "The scripts are POSIX shell.");
        // GREETING is read by the first script, proving the environment is passed.
        return new ProcessRequest("/bin/sh", ["-c", script], Environment: new Dictionary<string, string> { ["GREETING"] = "hi" },
            StandardInput: stdin, TimeoutMilliseconds: timeoutMs, MaxOutputBytes: maxBytes);
    }

    [Fact]
    public async Task FeedsStdinAndCapturesBothStreamsAndANonZeroExit()
    {
        // "ada\n" satisfies read. Exit code 3 must come back as a result, not an exception.
        var result = await runner.RunAsync(Shell("read name; echo \"$GREETING $name\"; echo oops >&2; exit 3", "ada\n"),
            TestContext.Current.CancellationToken);

        Assert.Equal(("hi ada\n", "oops\n", 3, false), (result.StdOut, result.StdErr, result.ExitCode, result.TimedOut));
    }

    [Fact]
    public async Task KillsAProgramThatOutlivesItsTimeout()
    {
        var clock = Stopwatch.StartNew();
        // sleep 20 against a 300 ms timeout. Output written before the kill is kept. The 10 s
        // bound shows the runner does not wait for sleep.
        var result = await runner.RunAsync(Shell("echo started; sleep 20", timeoutMs: 300), TestContext.Current.CancellationToken);

        Assert.True(result.TimedOut);
        Assert.Equal("started\n", result.StdOut);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task KeepsWholeLinesUpToTheOutputCap()
    {
        // Cap 7: "aaaa\n" is 5 bytes, and adding "bbbb\n" would make 10, so output stops at the
        // last whole line.
        var result = await runner.RunAsync(Shell("echo aaaa; echo bbbb; echo cc", maxBytes: 7), TestContext.Current.CancellationToken);

        Assert.Equal("aaaa\n", result.StdOut);
        Assert.True(result.StdOutTruncated);
    }

    [Fact]
    public async Task AMissingProgramIsAStartFailure()
    {
        // No shell skip, so this runs on every platform.
        var request = new ProcessRequest("/nonexistent/evrizo-test", []);
        var error = await Assert.ThrowsAsync<ProcessStartException>(() => runner.RunAsync(request, TestContext.Current.CancellationToken));
        Assert.Equal("/nonexistent/evrizo-test", error.FileName);
    }
}
