/*
 * Checks the built-in node types that NodeRegistration.RegisterBuiltIns adds when given real
 * system services: process runner, file system, HTTP client and LLM client, plus a credential
 * store defined in the test. Tests build graphs from compact text specs, run them through
 * GraphExecutor under a thirty-second limit, and check the status, port values, flow result or
 * failure message. Several tests reach outside the process through temporary files, a loopback
 * HTTP server, shell commands and a git repository; files and folders are deleted in finally
 * blocks and the server is disposed.
 */
using System.Diagnostics;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Graph;
using Evrizo.Core.Registry;
using Evrizo.Infrastructure.FileSystem;
using Evrizo.Infrastructure.Http;
using Evrizo.Infrastructure.Llm;
using Evrizo.Infrastructure.Process;
using Evrizo.Nodes;
using Evrizo.Nodes.Triggers;
using Evrizo.Tests.Infrastructure;
using Xunit;

namespace Evrizo.Tests.Nodes;

public class BuiltInNodeTests
{
    /// <summary>
    /// The exact set of type ids the registry must contain. The first test compares it regardless
    /// of order, so adding or removing a built-in means changing this list.
    /// </summary>
    private static readonly string[] NodeTypes =
    [
        "flow.input", "flow.result", "flow.run", "flow.split", "merge.join", "control.if", "control.gate", "control.loop",
        "logic.assert", "logic.coalesce", "delay", "input.value", "input.manual", "output.preview", "json.text",
        "file.read", "file.write", "http.request", "api.query", "ai.llm", "ai.llm.custom", "agent.cli", "agent.run",
        "script.run", "shell.run", "git.op", "git.remote", "container.run", "container.service.start",
        "process.start", "process.kill",
    ];

    /// <summary>
    /// The trigger factories in the registration test reuse this runner and these credentials, so
    /// nodes and trigger sources share the same instances.
    /// </summary>
    private readonly SystemProcessRunner runner = new();
    private readonly ApiCredential credentials = new();
    private readonly NodeRegistry registry = new();

    public BuiltInNodeTests() => NodeRegistration.RegisterBuiltIns(
        registry, runner, new SystemFileSystem(), new SystemHttpClient(), credentials, new SystemLlmClient());

    /// <summary>Holds one credential, "api".</summary>
    private sealed class ApiCredential : ICredentialStore
    {
        /// <summary>
        /// Only the name "api" resolves; any other name throws CredentialNotFoundException.
        /// </summary>
        public string Resolve(string name) => name == "api" ? "s3cret-token" : throw new CredentialNotFoundException(name);
    }

    /// <summary>Nodes as "id type name=value|name=value", connections as "from.port>to.port".</summary>
    private GraphModel Graph(string[] nodes, params string[] connections)
    {
        var graph = new GraphModel(registry);
        // Split(' ', 3) keeps everything after the second space as parameter text, so values may
        // contain spaces. '|' separates parameters and only the first '=' splits name from value,
        // so "name:Text = $.user.name" keeps its inner '='. Literal newlines inside a value write
        // multi-line parameters such as fields or args.
        foreach (var spec in nodes.Select(n => n.Split(' ', 3)))
        {
            var node = graph.AddNode(spec[1], 0, 0, spec[0]);
            foreach (var p in spec.Length > 2 ? spec[2].Split('|') : [])
                node.SetParameter(p[..p.IndexOf('=')], p[(p.IndexOf('=') + 1)..]);
            // Reconciling after the parameters are set creates ports named by them, such as the
            // name port from artifacts=name:Text, before Connect refers to them.
            graph.ReconcileInputs(node.Id);
            graph.ReconcileOutputs(node.Id);
        }
        foreach (var c in connections.Select(c => c.Split('>', '.')))
            Assert.NotNull(graph.Connect(c[0], c[1], c[2], c[3]));
        return graph;
    }

    /// <summary>
    /// The invocation feeds flow.input nodes. Both the xUnit token and the 30-second wait bound the
    /// run.
    /// </summary>
    private Task<ExecutionResult> Run(GraphModel graph, FlowInvocation? invocation = null) =>
        new GraphExecutor(registry).ExecuteAsync(graph, invocation, ExecutionOptions.Default, TestContext.Current.CancellationToken)
            .WaitAsync(TimeSpan.FromSeconds(30), TestContext.Current.CancellationToken);

    /// <summary>
    /// The run's error text becomes the failure message, so a failed check shows why the node
    /// failed.
    /// </summary>
    private static void AssertSucceeded(ExecutionResult result) =>
        Assert.True(result.Status == ExecutionStatus.Success, result.Error);

    [Fact]
    public void RegistersEveryBuiltInTypeAndTriggerSource()
    {
        // Both sides are sorted, so only the ids and their counts are compared, not registration
        // order.
        Assert.Equal(NodeTypes.Order(), registry.AvailableNodes.Select(d => d.TypeId).Order());
        Assert.All(registry.AvailableNodes, d => Assert.False(string.IsNullOrWhiteSpace(d.Descriptor.DisplayName)));
        Assert.True(registry.IsFlowEntry("flow.input") && registry.IsFlowResult("flow.result"));

        var sources = new TriggerSourceRegistry();
        ITriggerSourceFactory[] factories = [new TimerSourceFactory(), new ManualTriggerSourceFactory(), new FileWatchSourceFactory(),
            new HttpTriggerSourceFactory(credentials), new GitTriggerSourceFactory(credentials, runner)];
        foreach (var factory in factories) sources.Register(factory);
        Assert.Equal(["git.trigger", "trigger.file", "trigger.http", "trigger.manual", "trigger.timer"],
            sources.AvailableSources.Select(d => d.TypeId).Order());
    }

    [Theory]
    [InlineData("ada", "yes")]
    [InlineData("bob", "no")]
    public async Task FlowInputIsRoutedByIfIntoTheResult(string name, string field)
    {
        // The if node compares its input with "ada" and routes it to true or false. The result
        // fields yes and no are two lines of one parameter, and with policy=any the result
        // completes with only one of them set. For "bob" the result is {no: bob}.
        var graph = Graph(["in flow.input artifacts=name:Text", "if control.if operator=equals|compareTo=ada",
            "out flow.result policy=any|fields=yes\nno"], "in.name>if.in", "if.true>out.yes", "if.false>out.no");

        var result = await Run(graph, FlowInvocation.FromValues(new Dictionary<string, object?> { ["name"] = name }));

        AssertSucceeded(result);
        Assert.Equal(new Dictionary<string, object?> { [field] = name }, result.Result);
    }

    [Fact]
    public async Task WritesAFileAndReadsItBack()
    {
        var path = Path.Combine(Path.GetTempPath(), $"evrizo-nodes-{Guid.NewGuid():N}.txt");
        try
        {
            // w passes its path on to r, so the read only runs after the write. The é checks that
            // UTF-8 survives in both directions.
            var result = await Run(Graph(["v input.value value=héllo", $"w file.write path={path}", "r file.read"],
                "v.value>w.content", "w.path>r.path"));

            AssertSucceeded(result);
            Assert.Equal("héllo", result.PortValues[("r", "content")]);
            Assert.Equal("héllo", File.ReadAllText(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task SplitsJsonAndRendersAPartAsText()
    {
        var result = await Run(Graph(
            ["v input.value value={\"user\":{\"name\":\"Ada\",\"age\":36,\"tags\":[\"x\", \"y\"]}}",
                "s flow.split mappings=name:Text = $.user.name\nage:I64 = $.user.age\ntags:Json = $.user.tags", "t json.text render=compact"],
            "v.value>s.in", "s.tags>t.in"));

        AssertSucceeded(result);
        Assert.Equal("Ada", result.PortValues[("s", "name")]);
        Assert.Equal(36L, result.PortValues[("s", "age")]);
        Assert.Equal("[\"x\",\"y\"]", result.PortValues[("t", "result")]);

        // A string value under an I64 mapping fails the run instead of producing a value.
        var notANumber = await Run(Graph(["v input.value value={\"age\":\"old\"}", "s flow.split mappings=age:I64 = $.age"], "v.value>s.in"));
        Assert.Equal(ExecutionStatus.Failed, notANumber.Status);
    }

    [Fact]
    public async Task ALoopOnTheBranchNotTakenIsSkippedAndTheRunEnds()
    {
        // v holds the JSON string "no", so the true side is skipped: the loop, its body and the
        // join fed by the loop's done port. The join is skipped even though other feeds its in2.
        var result = await Run(Graph(["v input.value value=\"no\"", "if control.if operator=equals|compareTo=yes", "l control.loop n=2",
                "body flow.split", "other flow.split", "m merge.join"],
            "v.value>if.in", "if.true>l.in", "l.loop>body.in", "body.value>l.feedback", "l.done>m.in1", "if.false>other.in", "other.value>m.in2"));

        AssertSucceeded(result);
        Assert.Equal(["body", "l", "m"], result.SkippedNodeIds!.Order());
    }

    [Fact]
    public async Task MergeJoinsTwoBranchesInPortOrder()
    {
        // The connections are listed in reverse, yet out gives in1 before in2, so joining follows
        // port order and not wiring order.
        var result = await Run(Graph(["a input.value value=first", "b input.value value=second", "m merge.join"],
            "b.value>m.in2", "a.value>m.in1"));

        AssertSucceeded(result);
        Assert.Equal(["first", "second"], (IEnumerable<object?>)result.PortValues[("m", "out")]!);
    }

    [Theory]
    [InlineData("{\"echo\":\"ping\"}", "ping")]
    [InlineData("plain text", null)]
    public async Task HttpRequestPostsToALocalServer(string reply, string? echoed)
    {
        // The server replaces "ping" with the method and body it received. A JSON reply shows the
        // echo on the json port as well; plain text appears only on body. Status comes back as the
        // text "200".
        using var server = new LoopbackServer((request, body) =>
            Task.FromResult((200, reply.Replace("ping", $"{request.HttpMethod} {body}"))));

        var result = await Run(Graph([$"h http.request url={server.Url}|method=POST|body=hello"]));

        AssertSucceeded(result);
        Assert.Equal("200", result.PortValues[("h", "status")]);
        Assert.Equal(reply.Replace("ping", "POST hello"), result.PortValues[("h", "body")]);
        if (echoed is not null) Assert.Contains("POST hello", result.PortValues[("h", "json")]!.ToString());
    }

    [Fact]
    public async Task ApiQueryKeepsTheCredentialOutOfAnErrorBody()
    {
        // The server copies the X-API-Key header into a 401 body, which the node must report with
        // the key replaced by ***. failOnError=false keeps the 401 from failing the run.
        using var server = new LoopbackServer((request, _) =>
            Task.FromResult((401, $"{{\"error\":\"bad key {request.Headers["X-API-Key"]}\"}}")));

        var result = await Run(Graph([$"q api.query url={server.Url}|query=q|bodyTemplate={{}}|authHeaderName=X-API-Key|credentialRef=api|failOnError=false"]));

        AssertSucceeded(result);
        Assert.Equal("401", result.PortValues[("q", "status")]);
        Assert.Equal("{\"error\":\"bad key ***\"}", result.PortValues[("q", "json")]);
    }

    [Fact]
    public async Task ShellRunsEcho()
    {
        // args holds one argument per line. stdout is expected without echo's trailing newline,
        // and exitCode is returned as text.
        var result = await Run(Graph(["s shell.run command=echo|args=hello\nworld"]));

        AssertSucceeded(result);
        Assert.Equal("hello world", result.PortValues[("s", "stdout")]);
        Assert.Equal("0", result.PortValues[("s", "exitCode")]);
    }

    [Fact]
    public async Task GitOpReportsStatusOfATempRepository()
    {
        var repo = Directory.CreateTempSubdirectory("evrizo-git-").FullName;
        try
        {
            // git status lists the untracked new.txt in the freshly created empty repository.
            Process.Start("git", ["init", "-q", repo]).WaitForExit();
            File.WriteAllText(Path.Combine(repo, "new.txt"), "x");

            var result = await Run(Graph([$"g git.op operation=status|repository={repo}"]));

            AssertSucceeded(result);
            Assert.Contains("new.txt", (string)result.PortValues[("g", "stdout")]!);
        }
        finally { Directory.Delete(repo, true); }
    }

    /// <summary>
    /// The rows cover a required parameter left empty, an unsupported encoding, and a command
    /// exiting 3, whose message carries the exit code and the tail of stderr.
    /// </summary>
    [Theory]
    [InlineData("shell.run command=", "command is required")]
    [InlineData("file.read path=/tmp|encoding=latin1", "encoding must be 'utf-8' or 'base64', got 'latin1'")]
    [InlineData("shell.run command=sh|args=-c\necho bad >&2; exit 3", "command exited with code 3\n--- stderr (tail) ---\nbad")]
    public async Task NodeFailuresFailTheRunWithTheirMessage(string node, string error)
    {
        var result = await Run(Graph([$"n {node}"]));

        Assert.Equal(ExecutionStatus.Failed, result.Status);
        Assert.Equal("n", result.FailedNodeId);
        Assert.Contains(error, result.Error);
    }
}
