using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Evrizo.Core.Execution;
using Evrizo.Core.Runs;
using Evrizo.Core.Serialization;
using Evrizo.Infrastructure.FileSystem;
using Evrizo.Infrastructure.Runs;
using Evrizo.Mcp;
using Evrizo.Mcp.Shared;
using Evrizo.Tests.Execution;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Evrizo.Tests.Mcp;

public sealed class McpServerTests : IDisposable
{
    private const string FlowPath = "flows/upper.knodrflow";
    /// <summary>
    /// Test registry providing t.const and t.upper, used by the flow below.
    /// </summary>
    private readonly Evrizo.Core.Registry.NodeRegistry registry = ExecutionTestNodes.Registry();
    private readonly string project = Directory.CreateTempSubdirectory("evrizo-mcp-").FullName;
    private readonly string state = Directory.CreateTempSubdirectory("evrizo-mcp-state-").FullName;
    /// <summary>
    /// Probed free up front. Another process could still take it before the server binds.
    /// </summary>
    private readonly int port = FreePort();
    private Task<int>? server;

    public McpServerTests()
    {
        Directory.CreateDirectory(Path.Combine(project, "flows"));
        // "a" emits "hi", and "b" upper-cases whatever reaches "in".
        File.WriteAllText(Path.Combine(project, FlowPath), """
            schemaVersion: "0.1"
            id: upper
            nodes:
              - id: a
                typeId: t.const
                parameters:
                  value: hi
              - id: b
                typeId: t.upper
            connections:
              - id: c1
                fromNode: a
                fromPort: out
                toNode: b
                toPort: in
            """);
    }

    public void Dispose()
    {
        // The server may be this process's or a detached 'evrizo mcp --http'; both stop on /shutdown.
        if (McpInstanceFile.TryRead(McpStatePaths.InstanceFile(state, port)) is { } left)
            HttpSharedServerStopper.TryRequestStopAsync(left, CancellationToken.None).Wait();
        // Returns at once if the instance file is already gone, e.g. when no server started.
        StoppedAsync().Wait();
        Directory.Delete(project, recursive: true);
        Directory.Delete(state, recursive: true);
    }

    private async Task StoppedAsync()
    {
        // Polls up to 200 × 50 ms = 10 s for the instance file to vanish.
        for (var i = 0; i < 200 && File.Exists(McpStatePaths.InstanceFile(state, port)); i++)
            await Task.Delay(50);
        Assert.False(File.Exists(McpStatePaths.InstanceFile(state, port)));
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task<McpInstance> StartAsync()
    {
        // Started with CancellationToken.None, so only /shutdown stops it. The task is kept for
        // its exit code.
        server = McpServerHost.RunAsync(new McpServerSettings(project, state, port), registry, CancellationToken.None);
        var file = McpStatePaths.InstanceFile(state, port);
        // Stops early if the server task ends, so a failed start doesn't wait out the 10 s.
        for (var i = 0; i < 200 && !server.IsCompleted; i++)
        {
            // The instance record carries the bearer token that every request needs.
            if (McpInstanceFile.TryRead(file) is { } instance) return instance;
            await Task.Delay(50, TestContext.Current.CancellationToken);
        }
        throw new TimeoutException("the MCP server did not publish its instance record");
    }

    /// <summary>
    /// Structured content is serialized compactly so it can be compared as a JSON string.
    /// </summary>
    private static string Text(CallToolResult result) =>
        JsonSerializer.Serialize(result.StructuredContent);

    [Fact]
    public async Task RunsAndReplaysANodeThroughTheTools()
    {
        var ct = TestContext.Current.CancellationToken;
        var instance = await StartAsync();
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri($"http://127.0.0.1:{port}/"),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + instance.Token },
        }), cancellationToken: ct);

        // Sorted, because the server's tool order is not fixed.
        Assert.Equal(["replay_node", "run_node"], (await client.ListToolsAsync(cancellationToken: ct)).Select(t => t.Name).Order());

        // An explicit "in" value replaces the upstream "hi", giving "ABC".
        var run = await client.CallToolAsync("run_node",
            new Dictionary<string, object?> { ["path"] = FlowPath, ["nodeId"] = "b", ["inputs"] = new Dictionary<string, string> { ["in"] = "abc" } },
            cancellationToken: ct);
        Assert.Equal("""{"status":"success","outputs":[{"port":"out","values":["ABC"]}]}""", Text(run));

        var doc = new GraphSerializer().Deserialize(File.ReadAllText(Path.Combine(project, FlowPath)), registry);
        var store = new FileRunSnapshotStore(new SystemFileSystem(), new RunRecordSerializer(), McpServerHost.RunsDirectory(state));
        // Records a full run into the server's runs directory. Replay then uses the recorded input
        // "hi".
        await new RunRecorder().RecordAsync(new GraphExecutor(registry), doc.Graph, ExecutionOptions.Default,
            new RunInfo("run1", "upper", "Upper", FlowPath), store, ct);
        var replay = await client.CallToolAsync("replay_node", new Dictionary<string, object?> { ["runId"] = "run1", ["nodeId"] = "b" }, cancellationToken: ct);
        Assert.Equal("""{"status":"success","outputs":[{"port":"out","values":["HI"]}]}""", Text(replay));

        // An unknown run id comes back as a tool error, not a thrown exception.
        var unknown = await client.CallToolAsync("replay_node", new Dictionary<string, object?> { ["runId"] = "run2", ["nodeId"] = "b" }, cancellationToken: ct);
        Assert.True(unknown.IsError);
        // An absolute path inside the project is reported relative to it.
        var missing = await client.CallToolAsync("run_node", new Dictionary<string, object?> { ["path"] = Path.Combine(project, "none.knodrflow"), ["nodeId"] = "b" }, cancellationToken: ct);
        Assert.Contains("flow file not found: 'none.knodrflow'", Assert.IsType<TextContentBlock>(missing.Content[0]).Text);
    }

    /// <summary>
    /// Project paths become relative and the root itself becomes ".". A sibling sharing the prefix
    /// ("{0}2") is left unchanged.
    /// </summary>
    [Theory]
    [InlineData("cannot read {0}/flows/a.knodrflow", "cannot read flows/a.knodrflow")]
    [InlineData("cwd is {0}", "cwd is .")]
    [InlineData("cannot read {0}2/a", "cannot read {0}2/a")]
    public void ErrorsNameProjectPathsRelatively(string message, string expected) =>
        Assert.Equal(string.Format(expected, project), McpErrors.Sanitize(string.Format(message, project), new PathResolver(project)));

    [Fact]
    public async Task RefusesRequestsWithoutTheTokenAndShutsDownWithIt()
    {
        var ct = TestContext.Current.CancellationToken;
        var instance = await StartAsync();
        using var http = new HttpClient();
        var shutdown = $"http://127.0.0.1:{port}/shutdown";

        // Without the token, 401. With it, 202, after which the server exits 0 and removes its
        // instance file.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync(shutdown, null, ct)).StatusCode);
        using var request = new HttpRequestMessage(HttpMethod.Post, shutdown);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", instance.Token);
        Assert.Equal(HttpStatusCode.Accepted, (await http.SendAsync(request, ct)).StatusCode);

        Assert.Equal(0, await server!.WaitAsync(TimeSpan.FromSeconds(10), ct));
        Assert.False(File.Exists(McpStatePaths.InstanceFile(state, port)));
    }

    [Fact]
    public async Task ConnectStartsTheSharedServerOnceAndRelaysToIt()
    {
        var ct = TestContext.Current.CancellationToken;
        // flow.split maps JSON fields of its input onto the named output ports.
        File.WriteAllText(Path.Combine(project, "ticket.knodrflow"), """
            schemaVersion: "0.1"
            id: ticket
            nodes:
              - id: split
                typeId: flow.split
                parameters:
                  mappings: |
                    title:Text = $.title
                    priority:Text = $.priority
            """);

        async Task<int> ConnectAndRunAsync()
        {
            // Each connect is a separate evrizo process talking stdio and relaying to the shared
            // HTTP server.
            await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
            {
                Command = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "evrizo.exe" : "evrizo"),
                Arguments = ["mcp", "connect", "--port", port.ToString(), "--project", project, "--state-dir", state],
            }), cancellationToken: ct);
            var run = await client.CallToolAsync("run_node", new Dictionary<string, object?>
            {
                ["path"] = "ticket.knodrflow",
                ["nodeId"] = "split",
                ["inputs"] = new Dictionary<string, string> { ["in"] = """{"title":"Disk full","priority":"P1"}""" },
            }, cancellationToken: ct);
            Assert.Equal("""{"status":"success","outputs":[{"port":"title","values":["Disk full"]},{"port":"priority","values":["P1"]}]}""", Text(run));
            // The shared server's pid, read from its instance record.
            return McpInstanceFile.TryRead(McpStatePaths.InstanceFile(state, port))!.Pid;
        }

        var pid = await ConnectAndRunAsync();
        // A pid other than this process's shows connect started a detached server. The second
        // connect finding the same pid shows it was reused.
        Assert.NotEqual(Environment.ProcessId, pid);
        Assert.Equal(pid, await ConnectAndRunAsync());
    }
}
