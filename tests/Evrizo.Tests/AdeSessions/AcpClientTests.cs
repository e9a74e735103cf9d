using System.Text.Json.Nodes;
using Evrizo.Ade.Sessions;
using Evrizo.Shared.Ade;
using Xunit;

namespace Evrizo.Tests.AdeSessions;

/// <summary>Runs the agent stand-in (built beside the tests) through the launcher and the client.</summary>
public sealed class AcpClientTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("acp-").FullName;
    /// <summary>
    /// The launcher's callback and the test both use these lists, always under the lock on updates.
    /// </summary>
    private readonly List<FeedRow> rows = [];
    private readonly List<JsonObject> updates = [];
    private readonly AcpFeed feed;

    public AcpClientTests() => feed = new(new Rows(rows));

    public void Dispose() => Directory.Delete(root, true);

    private IAgentConnection Start(string preset = "ollama")
    {
        var launcher = new AgentLauncher(Path.Combine(AppContext.BaseDirectory, AdeBinary()), Path.Combine(root, "agent"),
            new NoDiagnostics(), Path.Combine(root, "sessions"), root);
        return launcher.Start(root, new AgentRun(new ProviderAccess(preset), "llama3.2"), message =>
        {
            // Only notifications that carry params.update are recorded; other messages are
            // ignored.
            if (message["params"]?["update"] is not JsonObject update) return;
            // Applying to the feed inside the same lock keeps rows and updates consistent with
            // each other.
            lock (updates) { updates.Add(update); feed.Apply(update); }
        });
    }

    private static string AdeBinary() => OperatingSystem.IsWindows() ? "evrizo-code.exe" : "evrizo-code";

    private async Task<string> NewSessionAsync(AcpClient client)
    {
        await client.InitializeAsync();
        return (string)(await client.Request("session/new", new() { ["cwd"] = root }).Reply)["sessionId"]!;
    }

    private static JsonObject Prompt(string session, string text) => new()
    {
        ["sessionId"] = session, ["idempotencyKey"] = "k1",
        ["prompt"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
    };

    private async Task<JsonObject> UpdateAsync(Func<JsonObject, bool> match)
    {
        // Up to 400 polls of 25 ms each, about 10 seconds, before giving up.
        for (var waited = 0; waited < 400; waited++)
        {
            // The lock is held only for the check, so the callback can add updates during the
            // delay.
            lock (updates)
                if (updates.FirstOrDefault(match) is { } found) return found;
            await Task.Delay(25, TestContext.Current.CancellationToken);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// The idle update carries the turn's stopReason.
    /// </summary>
    private static bool Idle(JsonObject update) => (string?)update["state"] == "idle";

    [Fact]
    public async Task PromptStreamsTheComputedReplyIntoTheFeed()
    {
        File.WriteAllText(Path.Combine(root, "notes.txt"), "alpha line\nbeta\n");
        await using var agent = Start();
        var session = await NewSessionAsync(agent.Client);

        // The prompt's reply comes back before the turn ends, so the end is awaited as an idle
        // update.
        var reply = await agent.Client.Request("session/prompt", Prompt(session, "read notes.txt")).Reply;

        Assert.Equal("end_turn", (string?)(await UpdateAsync(Idle))["stopReason"]);
        Assert.Equal(PromptIdentity.ForKey(session, "k1"), (string?)reply["messageId"]);
        lock (updates)
        {
            Assert.Equal(["user", "tool", "agent"], rows.Select(r => r.Kind));
            Assert.Equal((string?)reply["messageId"], rows[0].Key);
            Assert.Equal(("completed", "alpha line"), (rows[1].Status, rows[1].Output));
            Assert.Equal("[llama3.2] you said: read notes.txt\nnotes.txt begins with: alpha line", rows[2].Text);
        }
    }

    [Fact]
    public async Task CancelEndsTheRunningTurn()
    {
        await using var agent = Start();
        var session = await NewSessionAsync(agent.Client);
        await agent.Client.Request("session/prompt", Prompt(session, string.Join(' ', Enumerable.Range(0, 500)))).Reply;

        // Waiting for the first chunk makes the cancel land in the middle of the reply.
        await UpdateAsync(update => (string?)update["sessionUpdate"] == "agent_message_chunk");

        await agent.Client.NotifyAsync("session/cancel", new() { ["sessionId"] = session });

        Assert.Equal("cancelled", (string?)(await UpdateAsync(Idle))["stopReason"]);
        // 499 is the last number of the prompt, so its absence shows the reply was cut short.
        lock (updates) Assert.DoesNotContain("499", rows.Single(r => r.Kind == "agent").Text);
    }

    [Fact]
    public async Task AnErrorAnswerBecomesAnAcpException()
    {
        await using var agent = Start();
        await agent.Client.InitializeAsync();

        // A random session id is unknown to the agent, so resume fails with code -32002.
        var error = await Assert.ThrowsAsync<AcpException>(() => agent.Client.Request("session/resume",
            new() { ["cwd"] = root, ["sessionId"] = Guid.NewGuid().ToString("N") }).Reply);

        Assert.Equal(-32002, error.Code);
    }

    [Fact]
    public async Task AnAgentThatExitsFailsItsRequests()
    {
        // A custom connection without an address is refused by the agent at start.
        var agent = Start("custom");

        // The agent exits at start, so the pending initialize fails with IOException.
        await Assert.ThrowsAsync<IOException>(agent.Client.InitializeAsync);

        await agent.DisposeAsync();
        // Diagnostic is read after DisposeAsync and holds the agent's stderr.
        Assert.Contains("--base-url", agent.Diagnostic);
    }

    private sealed class Rows(List<FeedRow> rows) : IFeedWriter
    {
        public int Append(FeedRow row)
        {
            // Each row is stamped with its position, so Replace can overwrite it in place.
            rows.Add(row with { Index = rows.Count });
            return rows.Count - 1;
        }

        public void Replace(FeedRow row) => rows[row.Index] = row;
    }

    private sealed class NoDiagnostics : IAgentDiagnostics
    {
        public void Started(int pid) { }
        public void Exited(int pid, int code, string stderr) { }
        public void SessionBound(int pid, AgentBinding binding) { }
    }
}
