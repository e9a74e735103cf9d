using System.Diagnostics;
using System.Text.Json;
using Evrizo.Cli;
using Xunit;

namespace Evrizo.Tests.LlmNodes;

/// <summary>The LLM stand-in (built beside the tests), started on a free port on 127.0.0.1.</summary>
public sealed class LlmServerFixture : IDisposable
{
    private readonly Process process;

    public LlmServerFixture()
    {
        // Supplies the credential "llm" the example flows reference. It is process-wide and set
        // before any test in the class runs.
        Environment.SetEnvironmentVariable("EVRIZO_CREDENTIAL_LLM", "test-key");
        var program = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "LlmServer.exe" : "LlmServer");
        process = Process.Start(new ProcessStartInfo(program, "--port 0") { RedirectStandardOutput = true })!;
        Url = process.StandardOutput.ReadLine()?.Replace("listening on ", "") ?? throw new InvalidOperationException("LlmServer did not start");
    }

    public string Url { get; }

    public void Dispose()
    {
        // Kills the whole process tree, not only the top process.
        process.Kill(true);
        process.Dispose();
    }
}

/// <summary>Runs the example flows of the LLM and agent nodes with <c>evrizo run</c> against the stand-ins.</summary>
public sealed class LlmNodeTests(LlmServerFixture server) : IClassFixture<LlmServerFixture>, IDisposable
{
    /// <summary>
    /// Per-test directory for edited flows and the agent's working directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("evrizo-llm-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private static string Example(string name) => Path.Combine(AppContext.BaseDirectory, "LlmNodes", "examples", name + ".knodrflow");

    /// <summary>A copy of an example flow with one text replaced.</summary>
    private string Edited(string name, string text, string replacement)
    {
        var path = Path.Combine(dir, name + ".knodrflow");
        // Plain text replace. If the text is absent, the flow is copied unchanged without error.
        File.WriteAllText(path, File.ReadAllText(Example(name)).Replace(text, replacement));
        return path;
    }

    private static async Task<(int Code, string Out, string Err)> Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        // Runs the CLI in-process with empty stdin and captured output and error.
        var code = await CliApplication.RunAsync(args, output, error, new StringReader(""), TestContext.Current.CancellationToken);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>
    /// Value of the one result on the named port. Throws if there is none or several.
    /// </summary>
    private static string Port(string json, string port) => JsonDocument.Parse(json).RootElement.GetProperty("results")
        .EnumerateArray().Single(r => r.GetProperty("port").GetString() == port).GetProperty("value").GetString()!;

    [Theory]
    [InlineData("openai", "/v1")]
    [InlineData("anthropic", "/v1")]
    [InlineData("ollama", "")]
    public async Task AnLlmNodeGetsTheComputedReplyInEachProtocol(string provider, string path)
    {
        var run = await Run("run", Example("llm"), "--input", "What is a flow?",
            "--var", "PROVIDER=" + provider, "--var", "MODEL=m1", "--var", "BASE_URL=" + server.Url + path);

        Assert.Equal((0, "[m1] you said: What is a flow?\n"), (run.Code, run.Out));
    }

    [Fact]
    public async Task ACustomLlmAnswersInJsonAndFailsOnABadBaseUrlWithItsMessage()
    {
        var good = await Run("run", Example("custom-llm"), "--input", "a b c", "--var", $"BASE_URL={server.Url}/v1", "--output-format", "json");
        // An ftp scheme is rejected before any request, with exit code 1.
        var bad = await Run("run", Example("custom-llm"), "--input", "a b c", "--var", "BASE_URL=ftp://127.0.0.1/v1");

        // The model comes from the example itself. "a b c" counts 3 words.
        Assert.Equal("""{"summary":"[deepseek-chat] you said: a b c","words":3}""", Port(good.Out, "json"));
        Assert.Equal(1, bad.Code);
        Assert.Contains("baseUrl must be an absolute http/https URL, got 'ftp://127.0.0.1/v1'", bad.Err);
    }

    [Theory]
    [InlineData("openai", "/v1")]
    [InlineData("anthropic", "")]
    public async Task AnAgentRunReturnsTheAgentsTextAndSteps(string provider, string path)
    {
        var run = await Run("run", Example("agent-run"), "--input", "Check todos_get_all", "--output-format", "json",
            "--var", "PROVIDER=" + provider, "--var", "MODEL=m1", "--var", "BASE_URL=" + server.Url + path);

        Assert.Equal("[m1] you said: Check todos_get_all [todos_get_all: []]", Port(run.Out, "text"));
        var steps = JsonDocument.Parse(Port(run.Out, "transcript")).RootElement.GetProperty("Steps").EnumerateArray();
        // Steps without a Detail get no ": " suffix.
        Assert.Equal(["tool-call todos_get_all", "tool-result todos_get_all: []"],
            steps.Select(s => $"{s.GetProperty("Kind")} {s.GetProperty("Name")}" + (s.GetProperty("Detail").GetString() is { } d ? ": " + d : "")));
    }

    [Fact]
    public async Task AnAgentRunWithAPersistentShellRunsTheCommandInPowerShell()
    {
        // The inserted keys keep the 6-space indentation, so they land in the same block as
        // fileAccess.
        var flow = Edited("agent-run", "fileAccess: none",
            $"fileAccess: none\n      allowShell: true\n      shellMode: persistent\n      workingDirectory: {dir}");

        var run = await Run("run", flow, "--input", "Use run_shell", "--output-format", "json",
            "--var", "MODEL=m1", "--var", $"BASE_URL={server.Url}/v1");

        // The stand-in's command is its sentence "[m1] you said: Use run_shell", which PowerShell's parser refuses.
        var result = JsonDocument.Parse(Port(run.Out, "transcript")).RootElement.GetProperty("Steps")[1].GetProperty("Detail").GetString();
        Assert.Equal("exit code: 1\nstdout:\n\nstderr:\nInvoke-Expression: Unexpected token 'you' in expression or statement.\n",
            JsonSerializer.Deserialize<string>(result!));
    }

    [Fact]
    public async Task AnAgentCliRunsTheStandInProgramAndReturnsItsOutput()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "the codex stand-in is a POSIX shell script");
        var codex = Path.Combine(AppContext.BaseDirectory, "LlmNodes", "codex");
        var flow = Edited("agent-cli", "tool: codex", "tool: codex\n      executablePath: " + codex);

        var run = await Run("run", flow, "--input", "Fix the login bug", "--output-format", "json");

        // The model name comes from the example flow, not from a --var.
        Assert.Equal("[gpt-5.4-mini] you said: Fix the login bug", Port(run.Out, "stdout"));
    }

    [Theory]
    [InlineData("llm")]
    [InlineData("agent-run")]
    public async Task AMissingKeyFailsAsTheNodeSays(string example)
    {
        // "llm-absent" maps to EVRIZO_CREDENTIAL_LLM_ABSENT, which is never set. The fixture sets
        // only ..._LLM.
        var run = await Run("run", Edited(example, "credentialRef: llm", "credentialRef: llm-absent"), "--input", "hi",
            "--var", $"BASE_URL={server.Url}/v1");

        Assert.Equal(1, run.Code);
        Assert.Contains("Credential 'llm-absent' not found. Store it, or set EVRIZO_CREDENTIAL_LLM_ABSENT.", run.Err);
    }
}
