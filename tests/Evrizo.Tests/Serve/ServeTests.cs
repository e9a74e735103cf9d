using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Evrizo.Cli;
using Xunit;

namespace Evrizo.Tests.Serve;

/// <summary><c>evrizo serve</c> through the CLI: each flow logs one line a run to LOG.</summary>
public sealed class ServeTests : IDisposable
{
    /// <summary>
    /// One bound for polling, child processes and waiting for serve to exit.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);
    private readonly string dir = Directory.CreateTempSubdirectory("evrizo-serve-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Log => Path.Combine(dir, "runs.log");

    /// <summary>A flow of <paramref name="trigger"/> (id <c>src</c>) whose every run appends the value of its <paramref name="output"/> to LOG.</summary>
    private string Flow(string trigger, string output, string parameters) => Write("serve.knodrflow", $$"""
        schemaVersion: "0.1"
        id: served
        variables:
          LOG: "{{Log}}"
        nodes:
          - id: src
            typeId: {{trigger}}
            parameters: { {{parameters}} }
          - id: line
            typeId: input.value
            parameters:
              value: "{{"{{"}}src.{{output}}{{"}}"}}\n"
          - id: log
            typeId: file.write
            parameters: { path: "{{"{{"}}var.LOG{{"}}"}}", append: "true" }
        connections:
          - { id: c1, fromNode: line, fromPort: value, toNode: log, toPort: content }
        """);

    private string Write(string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Before the first run LOG does not exist, which counts as no lines.
    /// </summary>
    private string[] Lines() => File.Exists(Log) ? File.ReadAllLines(Log) : [];

    private static async Task Until(Func<Task<bool>> done)
    {
        var watch = Stopwatch.StartNew();
        while (!await done())
        {
            Assert.True(watch.Elapsed < Bound, "timed out");
            await Task.Delay(50, TestContext.Current.CancellationToken);
        }
    }

    /// <summary>Serves <paramref name="args"/>, runs <paramref name="drive"/>, then stops it as Ctrl-C does;
    /// without one it waits for serve to end by itself.</summary>
    private static async Task<(int Code, string Out, string Err)> Serve(Func<Task>? drive, params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        // Serve writes from other threads, so both writers are wrapped. The final read at the
        // return locks the same wrappers.
        var (syncOut, syncErr) = (TextWriter.Synchronized(output), TextWriter.Synchronized(error));
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        // Task.Run starts serve away from the test's thread, so drive can begin while serve is
        // still starting.
        var serve = Task.Run(() => CliApplication.RunAsync(["serve", .. args], syncOut, syncErr, null, stop.Token));
        if (drive is not null)
        {
            try { await drive(); }
            finally { stop.Cancel(); }
        }
        var code = await serve.WaitAsync(Bound, TestContext.Current.CancellationToken);
        lock (syncOut) lock (syncErr) return (code, output.ToString(), error.ToString());
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the system choose a free port. The probe is disposed on return so serve can
        // bind it.
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    [Fact]
    public async Task TimerFiresRepeatedlyAndPrintsJsonEvents()
    {
        var flow = Flow("trigger.timer", "tick", "interval: 100ms, payload: beat");

        // Serve is stopped once two runs have logged.
        var (code, output, _) = await Serve(() => Until(() => Task.FromResult(Lines().Length >= 2)), flow, "--output-format", "json");

        Assert.Equal(0, code);
        Assert.All(Lines(), l => Assert.Equal("beat", l));
        // JSON output is one event object per line.
        var events = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement.GetProperty("event").GetString()).ToList();
        Assert.True(events.Count(e => e == "graphCompleted") >= 2);
        Assert.Contains("nodeCompleted", events);
    }

    [Fact]
    public async Task HttpTriggerRunsOncePerPostAndAnswersTheCaller()
    {
        var port = FreePort();
        var flow = Flow("trigger.http", "request", $"port: \"{port}\", path: /hook");
        using var http = new HttpClient();
        var answers = new List<HttpStatusCode>();

        async Task<bool> Post(string body)
        {
            try { answers.Add((await http.PostAsync($"http://127.0.0.1:{port}/hook", new StringContent(body))).StatusCode); }
            catch (HttpRequestException) { return false; } // not listening yet
            return true;
        }

        var (code, _, err) = await Serve(async () =>
        {
            // Only successful posts add to answers, so the retries before serve listens leave
            // exactly three entries.
            await Until(() => Post("a"));
            await Post("b");
            await Post("c");
            await Until(() => Task.FromResult(Lines().Length == 3));
        }, flow);

        Assert.Equal(0, code);
        Assert.Equal([HttpStatusCode.Accepted, HttpStatusCode.Accepted, HttpStatusCode.Accepted], answers);
        Assert.Equal(["a", "b", "c"], Lines());
        // Without the json format, per-node progress goes to stderr.
        Assert.Contains("✓ src", err);
    }

    [Fact]
    public async Task FileWatchFiresWhenAFileChanges()
    {
        var watched = Directory.CreateDirectory(Path.Combine(dir, "watched")).FullName;
        var changed = Path.Combine(watched, "a.txt");
        var flow = Flow("trigger.file", "path", $"path: \"{watched}\", debounce: 50ms");

        // The watcher starts with the session, so the file is written until a run shows it.
        var (code, _, _) = await Serve(() => Until(async () =>
        {
            await File.WriteAllTextAsync(changed, Guid.NewGuid().ToString(), TestContext.Current.CancellationToken);
            await Task.Delay(200, TestContext.Current.CancellationToken);
            // The trigger's path output equals the written file's full path.
            return Lines().Contains(changed);
        }), flow);

        Assert.Equal(0, code);
    }

    [Fact]
    public async Task GitTriggerFiresOnACommit()
    {
        var repo = Directory.CreateDirectory(Path.Combine(dir, "repo")).FullName;
        Git(repo, "init", "-q");
        // This variable supplies the credential named serve-test-git in the flow below.
        Environment.SetEnvironmentVariable("EVRIZO_CREDENTIAL_SERVE_TEST_GIT", Guid.NewGuid().ToString("N"));
        var flow = Flow("git.trigger", "context", $"repository: \"{repo}\", credentialRef: serve-test-git");
        var hook = Path.Combine(repo, ".git", "hooks", "post-commit");

        var (code, _, err) = await Serve(async () =>
        {
            // Committing before serve has installed its post-commit hook would produce no run.
            await Until(() => Task.FromResult(File.Exists(hook)));
            File.WriteAllText(Path.Combine(repo, "f.txt"), "x");
            Git(repo, "add", "f.txt");
            Git(repo, "-c", "user.name=t", "-c", "user.email=t@example.com", "commit", "-q", "-m", "one");
            await Until(() => Task.FromResult(Lines().Length == 1));
        }, flow);

        Assert.Equal(0, code);
        Assert.Contains("post-commit", Lines()[0]);
        Assert.Contains("f.txt", Lines()[0]);
        // The hook must be gone once serve has stopped. err is shown if it is not.
        Assert.False(File.Exists(hook), err);
    }

    private static void Git(string repo, params string[] args)
    {
        using var git = Process.Start("git", ["-C", repo, .. args]);
        // WaitForExit returns false on timeout, which fails the assertion.
        Assert.True(git.WaitForExit(Bound) && git.ExitCode == 0);
    }

    [Theory]
    [InlineData("input.value", 0, "no trigger sources — nothing to keep the session alive")]
    [InlineData("flow.input\n  - id: r\n    typeId: flow.result", 1, "Flow input 'n' cannot be served: a served flow starts from its trigger sources.")]
    public async Task AFlowWithoutATriggerIsRefused(string nodes, int expected, string message)
    {
        var flow = Write("plain.knodrflow", $"schemaVersion: \"0.1\"\nid: plain\nnodes:\n  - id: n\n    typeId: {nodes}\n");

        var (code, _, err) = await Serve(null, flow);

        Assert.Equal(expected, code);
        Assert.Contains(message, err);
    }
}
