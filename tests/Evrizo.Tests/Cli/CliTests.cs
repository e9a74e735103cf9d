/*
 * Drives the command-line application end to end. Each test writes a flow document into a
 * temporary directory owned by the test instance, then calls CliApplication.RunAsync with captured
 * output and error writers, and checks the exit code and the printed text. The two YAML constants
 * are fixtures; some tests edit them by string replacement or concatenation to get failing or
 * extended variants. The assertions show exit code 0 for success, 1 for a failed assert node or an
 * unknown node type, 2 for bad input, YAML or references, and 3 for a missing file or project. The
 * last test skips RunAsync and calls AdeFlowProxy against a fake host on a Unix socket.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Evrizo.Cli;
using Evrizo.Cli.Commands;
using Evrizo.Infrastructure.Local;
using Serilog;
using Xunit;

namespace Evrizo.Tests.Cli;

/// <summary>
/// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its own
/// temporary directory.
/// </summary>
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// Defines a GREETING variable, a manual input and a value node whose template joins the two;
    /// it has 2 nodes and no connections. With --input Ada it renders "Hello, Ada!".
    /// </summary>
    private const string Legacy = """
        schemaVersion: "0.1"
        id: greet
        description: Greets someone.
        variables:
          GREETING: Hello
        nodes:
          - id: name
            typeId: input.manual
          - id: message
            typeId: input.value
            parameters:
              value: "{{var.GREETING}}, {{name.value}}!"
        """;

    /// <summary>
    /// Declares a Text artifact 'who' on the entry node and wires it straight to a result field of
    /// the same name, so result.who echoes the input given as who=value.
    /// </summary>
    private const string Artifact = """
        schemaVersion: "0.1"
        id: echo
        nodes:
          - id: entry
            typeId: flow.input
            parameters:
              artifacts: "who:Text"
          - id: out
            typeId: flow.result
            parameters:
              fields: "who:Text"
        connections:
          - id: c1
            fromNode: entry
            fromPort: who
            toNode: out
            toPort: who
        """;

    private readonly string dir = Directory.CreateTempSubdirectory("evrizo-cli-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The name may include a subfolder, but that folder must already exist before
    /// File.WriteAllText runs, which is why the project test creates sub/bin first.
    /// </summary>
    private string Flow(string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Standard input is an empty StringReader, so any read from it sees end of input. The xUnit
    /// test token cancels the command if the test run is aborted.
    /// </summary>
    private static async Task<(int Code, string Out, string Err)> Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var code = await CliApplication.RunAsync(args, output, error, new StringReader(""), TestContext.Current.CancellationToken);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public async Task RunsALegacyFlowWithInputAndVariables()
    {
        var flow = Flow("greet.knodrflow", Legacy);

        // The 'is var r' pattern always matches, so default is never taken; it only lets the
        // result be cut down to code and stdout inside one expression.
        Assert.Equal((0, "Hello, Ada!\n"), (await Run("run", flow, "--input", "Ada")) is var r ? (r.Code, r.Out) : default);
        var json = await Run("run", flow, "--input", "Ada", "--var", "GREETING=Hi", "--output-format", "json");
        // The first entry of the JSON results array must name the message node and hold "Hi,
        // Ada!", which shows that --var overrides the variable's default.
        var item = JsonDocument.Parse(json.Out).RootElement.GetProperty("results")[0];
        Assert.Equal(("message", "Hi, Ada!"), (item.GetProperty("nodeId").GetString(), item.GetProperty("value").GetString()));
    }

    [Fact]
    public async Task RunsAnArtifactFlowAndPrintsItsResult()
    {
        var flow = Flow("echo.knodrflow", Artifact);

        var (code, output, _) = await Run("run", flow, "--input", "who=Ada", "--output-format", "json");

        Assert.Equal(0, code);
        Assert.Equal("Ada", JsonDocument.Parse(output).RootElement.GetProperty("result").GetProperty("who").GetString());
        // This input names something the entry node does not declare and leaves 'who' unset, so
        // the run exits 2.
        Assert.Equal(2, (await Run("run", flow, "--input", "nobody=x")).Code);
    }

    /// <summary>
    /// Each row gives the expected code, the flow text (null means no file is written), extra
    /// arguments split on spaces, and a substring expected on stderr.
    /// </summary>
    [Theory]
    [InlineData(3, null, "", "file not found")]
    [InlineData(2, "nodes: [a", "", "malformed YAML")]
    [InlineData(2, Legacy, "--var GREETING", "invalid --var value 'GREETING'")]
    [InlineData(1, Legacy + "\n  - id: check\n    typeId: logic.assert\n    parameters:\n      message: stopped at {value}\n" +
        "connections:\n  - id: c1\n    fromNode: message\n    fromPort: value\n    toNode: check\n    toPort: in", "", "✗ check: stopped at Hello, x!")]
    public async Task RunReportsErrorsWithTheirExitCodes(int expected, string? text, string extra, string message)
    {
        var path = text is null ? Path.Combine(dir, "missing.knodrflow") : Flow("flow.knodrflow", text);

        // RemoveEmptyEntries turns an empty extra string into no arguments at all.
        var (code, _, error) = await Run(["run", path, "--input", "x", .. extra.Split(' ', StringSplitOptions.RemoveEmptyEntries)]);

        Assert.Equal(expected, code);
        Assert.Contains(message, error);
    }

    [Fact]
    public async Task ValidatesAFlowAndReportsItsErrors()
    {
        Assert.Equal((0, "valid: 2 nodes, 0 connections\n"), (await Run("validate", Flow("greet.knodrflow", Legacy))) is var r ? (r.Code, r.Out) : default);

        // Pointing the template at a node id 'ghost' that does not exist makes validate exit 2 and
        // name the id on stderr.
        var (code, _, error) = await Run("validate", Flow("ghost.knodrflow", Legacy.Replace("name.value", "ghost.value")));
        Assert.Equal(2, code);
        Assert.Contains("ghost", error);
    }

    [Fact]
    public async Task ConvertsYamlToJsonAndBack()
    {
        var flow = Flow("greet.knodrflow", Legacy);

        // convert rewrites the file in place, so the same path starts with '{' after --to json.
        // Converting back and running again checks that the round trip keeps the flow's behaviour.
        Assert.Equal("converted: yaml -> json\n", (await Run("convert", flow, "--to", "json")).Out);
        Assert.StartsWith("{", File.ReadAllText(flow));
        Assert.Equal("converted: json -> yaml\n", (await Run("convert", flow, "--to", "yaml")).Out);
        Assert.Equal("Hello, Ada!\n", (await Run("run", flow, "--input", "Ada")).Out);
    }

    [Fact]
    public async Task ListsAndDescribesNodeTypes()
    {
        // 'INPUT' here and 'triggers' below must both match categories shown as [Input] and
        // [Triggers], so the filter ignores case. Each line starts with the type id followed by a
        // space.
        var list = (await Run("list-nodes", "--category", "INPUT")).Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["flow.input", "input.manual", "input.value"], list.Select(l => l.Split(' ')[0]));

        Assert.StartsWith("input.manual — Manual Input [Input]", (await Run("describe-node", "input.manual")).Out);
        Assert.Contains("  - port (Text, optional, default=8080)", (await Run("describe-node", "trigger.http")).Out);
        // This check also fixes systemPrompt as the last input before the Outputs heading. It
        // joins them with Environment.NewLine, while the other outputs are compared with '\n'.
        Assert.Contains("  - systemPrompt (Text, optional)" + Environment.NewLine + "Outputs:", (await Run("describe-node", "ai.llm")).Out);
        Assert.Contains("trigger.timer  Timer  [Triggers]", (await Run("list-nodes", "--category", "triggers")).Out);
        var unknown = await Run("describe-node", "no.such");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Unknown node type 'no.such'", unknown.Err);
    }

    [Fact]
    public async Task ListsProjectFlowsAndDescribesOneContract()
    {
        // The flow under sub/bin is expected to be left out of the listing.
        Flow("greet.knodrflow", Legacy);
        Directory.CreateDirectory(Path.Combine(dir, "sub", "bin"));
        Flow("sub/echo.knodrflow", Artifact);
        Flow("sub/bin/skipped.knodrflow", Artifact);

        // Paths are relative and use '/'. A flow with a description shows it after a dash; an
        // artifact flow lists its inputs instead.
        Assert.Equal("greet.knodrflow — Greets someone.\nsub/echo.knodrflow (inputs: who)\n", (await Run("flows", "--project", dir)).Out);
        // Naming one flow prints its contract: each input with its type and whether it is
        // required, plus a ready-to-run command with a placeholder for each input.
        var contract = (await Run("flows", "sub/echo.knodrflow", "--project", dir)).Out;
        Assert.Contains("  - who (text, required)", contract);
        Assert.Contains("Run: evrizo run sub/echo.knodrflow --input who=<who>", contract);
        Assert.StartsWith("# Canonical .knodrflow YAML envelope", (await Run("flows", "--schema")).Out);
        // A project directory that does not exist exits 3, the same code as a missing flow file.
        Assert.Equal(3, (await Run("flows", "--project", Path.Combine(dir, "none"))).Code);
    }

    [Fact]
    public async Task OrganizesNodePositionsInPlace()
    {
        var flow = Flow("greet.knodrflow", Legacy);

        Assert.Equal((0, "organized: 2 nodes\n"), (await Run("organize", flow)) is var r ? (r.Code, r.Out) : default);
        // Positions are written back into the file, adding a ui section that Legacy lacks.
        Assert.Contains("ui:", File.ReadAllText(flow));
    }

    [Fact]
    public async Task DoctorChecksTheVariablesAndCredentialsAFlowNeeds()
    {
        // WHO is not among the defined variables, and the appended git.remote node refers to a
        // credential expected to be absent. Once the shared indentation is stripped, the raw
        // string starts with a newline and a two-space list item.
        var flow = Flow("needs.knodrflow", Legacy.Replace("GREETING}}", "WHO}}") + """

              - id: push
                typeId: git.remote
                parameters:
                  credentialRef: evrizo-test-missing
            """);

        var (code, output, error) = await Run("doctor", flow);
        // The summary goes to stdout, with exit 2 when checks fail. Each failure goes to stderr
        // with its kind, its name and the node id in brackets.
        Assert.Equal((2, "doctor: 1 ok, 0 warning, 2 failed\n"), (code, output));
        Assert.Contains("FAIL variable WHO [message]: not defined", error);
        Assert.Contains("FAIL credential evrizo-test-missing [push]: not found", error);
        Assert.Equal(0, (await Run("doctor", Flow("greet.knodrflow", Legacy))).Code);
    }

    [Fact]
    public async Task RunGoesThroughTheAdeHostTheEnvironmentNames()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "The test host listens on a Unix socket.");
        var flow = Flow("greet.knodrflow", Legacy);
        var socketPath = Path.Combine(dir, "h.sock");
        // The instance file records this process's id and start time, the socket path and a bearer
        // token, so the recorded host matches a live process.
        AtomicJsonFile.Write(Path.Combine(dir, HostInstance.FileName),
            new HostInstance(Environment.ProcessId, SystemProcessLiveness.CurrentProcessStartUnixMs(), socketPath, "tok"));
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        listener.Listen();
        var request = Task.Run(async () =>
        {
            using var client = await listener.AcceptAsync();
            var (text, buffer, read) = ("", new byte[8192], 0);
            // Reading stops at a closing '}' (a body sent with a length), at the chunked
            // terminator "0\r\n\r\n", or when the client closes. The reply must not wait for more
            // than that, or both sides would block.
            while (!text.EndsWith('}') && !text.EndsWith("0\r\n\r\n") && (read = await client.ReceiveAsync(buffer)) > 0)
                text += Encoding.UTF8.GetString(buffer, 0, read);
            // resultJson is itself JSON text, a quoted "hi", and that text is what the proxy is
            // expected to print.
            var body = """{"flowRun":{"runId":"r1","project":"p","flowPath":"greet.knodrflow","state":"succeeded","resultJson":"\"hi\""}}""";
            await client.SendAsync(Encoding.UTF8.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            return text;
        });
        var output = new StringWriter();
        var io = new CliIo(output, new StringWriter(), null, new LoggerConfiguration().CreateLogger());
        // Environment lookups read this dictionary instead of the process environment. Because the
        // project is the temp dir, the flow path in the request becomes "greet.knodrflow".
        var env = new Dictionary<string, string?> { ["EVRIZO_ADE_STATE_DIR"] = dir, ["EVRIZO_ADE_PROJECT"] = dir };

        var code = await AdeFlowProxy.TryExecuteAsync(new RunOptions(flow, null, null, OutputFormat.Human, null, [], null, null, null, ["who=Ada"]),
            io, env.GetValueOrDefault, TestContext.Current.CancellationToken);

        Assert.Equal((0, "\"hi\"\n"), (code, output.ToString()));
        var sent = await request;
        // The raw request must carry the instance token, a localhost Host header, the flow-run
        // action, the relative flow path and the inputs parsed from who=Ada.
        Assert.Contains("Authorization: Bearer tok", sent);
        Assert.Contains("Host: localhost", sent);
        Assert.Contains("\"action\":\"flow-run\"", sent);
        Assert.Contains("\"flowPath\":\"greet.knodrflow\"", sent);
        Assert.Contains("\"inputs\":{\"who\":\"Ada\"}", sent);
    }
}
