using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Evrizo.Shared.Ade;
using Evrizo.Tests.LlmNodes;
using Xunit;

namespace Evrizo.Tests.AdeHost;

/// <summary>
/// One host on a temporary state root, with the agent stand-in's ollama preset connected (at the LLM
/// stand-in's address), shared by the flow tests; each test works in its own project.
/// </summary>
public sealed class AdeHostFlowFixture : IAsyncLifetime
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive matching, for both the commands and the
    /// replies.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public readonly string Root = Directory.CreateTempSubdirectory("ade-host-").FullName;
    private AdeHostProcess host = null!;
    private readonly LlmServerFixture ollama = new();
    public HttpClient Http => host.Http;

    public async ValueTask InitializeAsync()
    {
        // Set before the host process is created, so a child that inherits the environment gets
        // it. The variable is process-wide, so it stays set for every test in this run.
        Environment.SetEnvironmentVariable("EVRIZO_CREDENTIAL_LLM", "test-key");
        host = new AdeHostProcess(Root);
        // One 30 s budget covers starting the host and the provider check.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await host.ConnectAsync(timeout.Token);
        // Every later request on the shared client carries the host's token.
        Http.DefaultRequestHeaders.Authorization = new("Bearer", host.Token);
        using var response = await Http.PostAsJsonAsync("command", new AdeCommand(Root, "provider-check") { Access = new("ollama") { Address = ollama.Url + "/v1" } }, Json, timeout.Token);
        Assert.Null((await response.Content.ReadFromJsonAsync<CommandReply>(Json, timeout.Token))!.Error);
    }

    public async ValueTask DisposeAsync()
    {
        // host is still null if InitializeAsync failed before creating it.
        if (host is not null) await host.DisposeAsync();
        ollama.Dispose();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Flows, triggers, the coordinator and the command line's <c>session</c> and <c>run</c> through a
/// running host, in a project holding the example flows.
/// </summary>
public sealed class AdeHostFlowTests : IClassFixture<AdeHostFlowFixture>, IDisposable
{
    private readonly AdeHostFlowFixture host;
    private readonly string project = Directory.CreateTempSubdirectory("ade-project-").FullName;
    /// <summary>
    /// Every command, event read and CLI run in a test shares this token. It ends after 60 s or
    /// when xUnit cancels the test.
    /// </summary>
    private readonly CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);

    public AdeHostFlowTests(AdeHostFlowFixture host)
    {
        this.host = host;
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        var flows = Directory.CreateDirectory(Path.Combine(project, "flows")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "LlmNodes", "examples")))
            File.Copy(file, Path.Combine(flows, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(project, true);

    private async Task<CommandReply> CommandAsync(AdeCommand command)
    {
        using var response = await host.Http.PostAsJsonAsync("command", command, AdeHostFlowFixture.Json, timeout.Token);
        return (await response.Content.ReadFromJsonAsync<CommandReply>(AdeHostFlowFixture.Json, timeout.Token))!;
    }

    /// <summary>Follows the project's event stream until its view satisfies <paramref name="done"/>.</summary>
    private async Task<ProjectView> UntilAsync(Func<ProjectView, bool> done)
    {
        // ResponseHeadersRead lets lines be read while the stream stays open. Each line is one
        // whole ProjectView, and a line that is not JSON throws. A stream that closes first ends
        // in EndOfStreamException; one that never satisfies done ends when the token is cancelled.
        using var response = await host.Http.GetAsync($"events?project={Uri.EscapeDataString(project)}&client=test", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(timeout.Token));
        while (await reader.ReadLineAsync(timeout.Token) is { } line)
            if (JsonSerializer.Deserialize<ProjectView>(line, AdeHostFlowFixture.Json) is { } view && done(view))
                return view;
        throw new EndOfStreamException();
    }

    /// <summary>Runs the CLI laid out beside the host with the environment the host gives its agents.</summary>
    private async Task<(int Exit, string Out)> EvrizoAsync(string source, params string[] args)
    {
        // The CLI is expected in cli/ beside the host's own folder, with ".exe" on Windows.
        var start = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(AdeHostProcess.Program)!, "..", "cli", OperatingSystem.IsWindows() ? "evrizo.exe" : "evrizo"), args)
        { WorkingDirectory = project, RedirectStandardOutput = true, RedirectStandardError = true };
        // The test gives the CLI these variables itself. Tests pass "coordinator" or "agent" as
        // the source.
        start.Environment["EVRIZO_ADE_STATE_DIR"] = host.Root;
        start.Environment["EVRIZO_ADE_PROJECT"] = project;
        start.Environment["EVRIZO_ADE_SOURCE"] = source;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
        // Both pipes are drained while the process runs, so a full pipe cannot stall it before it
        // exits.
        _ = process.StandardError.ReadToEndAsync(timeout.Token);
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output);
    }

    [Fact]
    public async Task AFlowIsCreatedAndRunAndItsLogsAndNodeOutputAreKept()
    {
        // "daily report" becomes flows/dailyreport.knodrflow, as the assertion below checks.
        var created = (await CommandAsync(new(project, "flow-create") { Text = "daily report" })).FlowPath;

        var run = (await CommandAsync(new(project, "flow-run")
        {
            FlowPath = "flows/ticket.knodrflow", Wait = true,
            Inputs = new() { ["ticket"] = """{"title":"Login fails","priority":"high"}""" },
        })).FlowRun!;
        var logs = (await CommandAsync(new(project, "flow-logs") { RunId = run.RunId, Limit = 100 })).FlowLogs!;
        var output = (await CommandAsync(new(project, "flow-node-output") { RunId = run.RunId, NodeId = "headline" })).NodeOutput!;

        Assert.Equal(Path.Combine(project, "flows", "dailyreport.knodrflow"), created);
        Assert.True(File.Exists(created));
        Assert.Equal("succeeded", run.State);
        Assert.Equal("""{"headline":"[high] Login fails","priority":"high"}""", run.ResultJson);
        Assert.Contains(logs, l => l.NodeId == "split" && l.Message.StartsWith("node split completed"));
        Assert.Equal("[high] Login fails", output.Ports.Single(p => p.Port == "value").Value);
        Assert.Equal(run.RunId, (await CommandAsync(new(project, "flow-recent") { Limit = 5 })).FlowRuns!.Single().RunId);
    }

    [Fact]
    public async Task ABreakpointPausesTheRunAndContinueFinishesIt()
    {
        var run = (await CommandAsync(new(project, "flow-run") { FlowPath = "flows/greet.knodrflow", Breakpoints = ["message"] })).FlowRun!;

        // The view reads the attentions before the runs, so one view can show the pause without its attention.
        var paused = await UntilAsync(v => v.Flows.Any(f => f.RunId == run.RunId && f.State == "paused") && v.Waiting.Any(a => a.Reason == "flow_paused"));
        await CommandAsync(new(project, "flow-debug-continue") { RunId = run.RunId });
        // Any state other than paused or running ends the wait, so a failed run reaches the
        // assertion instead of timing out.
        var finished = await UntilAsync(v => v.Flows.Any(f => f.RunId == run.RunId && f.State != "paused" && f.State != "running"));

        Assert.Equal("message", paused.Flows.Single().PausedNodeId);
        Assert.Equal("succeeded", finished.Flows.Single().State);
        Assert.Contains("Hello, world!", finished.Flows.Single().ResultJson);
    }

    [Fact]
    public async Task BreakpointsSetWhileATriggeredRunIsActiveDoNotPauseIt()
    {
        // The 2 s delay keeps the run going long enough for breakpoints to be set while it is
        // active.
        File.WriteAllText(Path.Combine(project, "flows", "slow.knodrflow"), """
            schemaVersion: "0.1"
            id: slow
            name: Slow
            nodes:
              - { id: note, typeId: input.value, parameters: { value: x } }
              - { id: wait, typeId: delay, parameters: { duration: 2s } }
              - { id: show, typeId: output.preview }
            connections:
              - { id: c1, fromNode: note, fromPort: value, toNode: wait, toPort: in }
              - { id: c2, fromNode: wait, fromPort: out, toNode: show, toPort: value }
            """);
        // "every 1h" keeps the timer from firing during the test; run-now starts the one run.
        var trigger = (await CommandAsync(new(project, "flow-trigger-save") { Trigger = new("", project, "flows/slow.knodrflow", "timer") { Spec = "every 1h" } })).Trigger!;
        await CommandAsync(new(project, "flow-trigger-run-now") { TriggerId = trigger.Id });

        // Single holds because this project has only the run-now run.
        var running = (await UntilAsync(v => v.Flows.Any(f => f.State == "running"))).Flows.Single();
        await CommandAsync(new(project, "flow-breakpoints") { FlowPath = "flows/slow.knodrflow", Breakpoints = ["show"] });
        // A pause would also end this wait and then fail the assertion.
        var finished = await UntilAsync(v => v.Flows.Any(f => f.RunId == running.RunId && f.State != "running"));

        Assert.Equal("succeeded", finished.Flows.Single().State);
    }

    [Fact]
    public async Task ATimerTriggerFiresOnScheduleAndAFileTriggerOnAWrite()
    {
        File.WriteAllText(Path.Combine(project, "flows", "changed.knodrflow"), """
            schemaVersion: "0.1"
            id: changed
            name: Changed
            nodes:
              - id: note
                typeId: input.value
                parameters:
                  value: "changed {{var.file}}"
            """);
        Directory.CreateDirectory(Path.Combine(project, "notes"));
        // A 5 s timer fires well inside the 60 s limit. The 50 ms debounce lets the single write
        // fire the file trigger soon.
        await CommandAsync(new(project, "flow-trigger-save") { Trigger = new("", project, "flows/greet.knodrflow", "timer") { Spec = "every 5s" } });
        await CommandAsync(new(project, "flow-trigger-save") { Trigger = new("", project, "flows/changed.knodrflow", "file") { Spec = "notes/*.txt", DebounceMs = 50 } });

        await File.WriteAllTextAsync(Path.Combine(project, "notes", "a.txt"), "hi", timeout.Token);
        // Two succeeded runs are expected: the timer's Greet run and the file trigger's Changed
        // run.
        var view = await UntilAsync(v => v.Flows.Count(f => f.State == "succeeded") == 2);

        Assert.Equal("timer", view.Flows.Single(f => f.FlowName == "Greet").TriggerSource);
        // {{var.file}} becomes the written file's path relative to the project: "notes/a.txt".
        Assert.Equal("""{"value":"changed notes/a.txt"}""", view.Flows.Single(f => f.FlowName == "Changed").ResultJson);
        Assert.Equal(2, view.Triggers.Length);
    }

    [Fact]
    public async Task TheCoordinatorReceivesAFlowResultAndItsSessionReplies()
    {
        await CommandAsync(new(project, "coordinator-update") { CoordinatorConfig = new(project, true) { Instructions = "Report results." } });
        // With watch policy "always", the greet result is handed to the coordinator enabled just
        // above.
        await CommandAsync(new(project, "flow-watch-set") { FlowPath = "flows/greet.knodrflow", WatchPolicy = "always" });

        await CommandAsync(new(project, "flow-run") { FlowPath = "flows/greet.knodrflow", Wait = true });
        // Finished is set once the coordinator's turn is over. Its first user row carries the flow
        // result.
        var coordinator = (await UntilAsync(v => v.Sessions.Any(s => s.Role == "coordinator" && s.Finished is not null))).Sessions.Single();
        var rows = (await CommandAsync(new(project, "page") { Session = coordinator.Id })).Rows!;

        Assert.Equal("end_turn", coordinator.Finished!.Reason);
        Assert.Contains("(flow_result)", rows.Single(r => r.Kind == "user").Text);
        Assert.Contains("Hello, world!", rows.Single(r => r.Kind == "agent").Text);
    }

    [Fact]
    public async Task SessionStartWithWaitReturnsTheManagedSessionsReply()
    {
        var (exit, output) = await EvrizoAsync("coordinator", "session", "start", "--title", "Check", "--prompt", "hello worker", "--wait");
        // The same CLI with source "agent" is refused "session list" with exit code 1.
        var (refused, _) = await EvrizoAsync("agent", "session", "list");

        Assert.Equal(0, exit);
        Assert.Contains("managed: yes", output);
        Assert.Contains("[llama3.2] you said: hello worker", output);
        Assert.Equal(1, refused);
    }

    [Fact]
    public async Task RunThroughTheHostReturnsTheRunsResult()
    {
        // --input takes name=JSON; the output is the run's result JSON alone.
        var (exit, output) = await EvrizoAsync("agent", "run", "flows/ticket.knodrflow", "--input", """ticket={"title":"Disk full","priority":"low"}""");

        Assert.Equal(0, exit);
        Assert.Equal("""{"headline":"[low] Disk full","priority":"low"}""", output.Trim());
        // A run started through the CLI is recorded with the source passed in EVRIZO_ADE_SOURCE.
        Assert.Equal("agent", (await CommandAsync(new(project, "flow-recent"))).FlowRuns!.Single().TriggerSource);
    }

    [Fact]
    public async Task RelativeFilePathsInAFlowResolveAgainstTheProject()
    {
        File.WriteAllText(Path.Combine(project, "todo.txt"), "buy milk");
        File.WriteAllText(Path.Combine(project, "flows", "copy.knodrflow"), """
            schemaVersion: "0.1"
            id: copy
            nodes:
              - id: read
                typeId: file.read
                parameters: { path: todo.txt }
              - id: write
                typeId: file.write
                parameters: { path: notes/out.txt, createDirectories: "true" }
            connections:
              - { id: c1, fromNode: read, fromPort: content, toNode: write, toPort: content }
            """);

        var run = (await CommandAsync(new(project, "flow-run") { FlowPath = "flows/copy.knodrflow", Wait = true })).FlowRun!;

        Assert.Equal("succeeded", run.State);
        Assert.Equal("buy milk", File.ReadAllText(Path.Combine(project, "notes", "out.txt")));
    }

    [Fact]
    public async Task AnAgentRunInAHostFlowReturnsTheModelsAnswer()
    {
        using var server = new LlmServerFixture();
        var flow = Path.Combine(project, "flows", "agent-run.knodrflow");
        // Gives the example's manual input a fixed value. Replace changes nothing if the text is
        // absent, and the indent assumes the example's YAML nesting.
        File.WriteAllText(flow, File.ReadAllText(flow).Replace("typeId: input.manual", "typeId: input.manual\n    parameters: { value: Say hi }"));

        var run = (await CommandAsync(new(project, "flow-run")
        { FlowPath = "flows/agent-run.knodrflow", Wait = true, Variables = new() { ["BASE_URL"] = server.Url + "/v1" } })).FlowRun!;

        Assert.Equal("succeeded", run.State);
        Assert.Contains("[gpt-5.4-mini] you said: Say hi", run.ResultJson);
    }

    [Fact]
    public async Task APathOutsideTheProjectIsRefused()
    {
        // A relative path that climbs out and an absolute path are both refused with the same
        // message. No run is recorded.
        var run = await CommandAsync(new(project, "flow-run") { FlowPath = "../outside.knodrflow" });
        var trigger = await CommandAsync(new(project, "flow-trigger-save") { Trigger = new("", project, "/etc/passwd", "file") { Spec = "*" } });

        Assert.Equal("The file is outside the project.", run.Error);
        Assert.Equal("The file is outside the project.", trigger.Error);
        Assert.Empty((await CommandAsync(new(project, "flow-recent"))).FlowRuns!);
    }
}
