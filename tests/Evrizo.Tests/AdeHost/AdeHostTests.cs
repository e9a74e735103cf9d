using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Evrizo.Shared.Ade;
using Evrizo.Tests.LlmNodes;
using Xunit;

namespace Evrizo.Tests.AdeHost;

/// <summary>
/// Starts the host from its build output (the agent stand-in lies beside it) on a temporary state
/// root and talks to it as a client does: HTTP over its Unix socket with the token from host.json.
/// </summary>
public sealed class AdeHostTests : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string root = Directory.CreateTempSubdirectory("ade-host-").FullName;
    private readonly string project = Directory.CreateTempSubdirectory("ade-project-").FullName;
    /// <summary>
    /// Every request and stream read below uses this token, so a host that stops answering fails
    /// the test after 90 seconds instead of hanging it.
    /// </summary>
    private readonly CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
    private AdeHostProcess host = null!;
    private readonly LlmServerFixture ollama = new();

    public AdeHostTests() => timeout.CancelAfter(TimeSpan.FromSeconds(90));

    public async ValueTask DisposeAsync()
    {
        // host stays null until StartAsync runs, so a test that fails before starting has nothing
        // to dispose.
        if (host is not null) await host.DisposeAsync();
        ollama.Dispose();
        // The host is disposed first because it was started on this state root.
        Directory.Delete(root, true);
        Directory.Delete(project, true);
    }

    private async Task StartAsync()
    {
        host = new AdeHostProcess(root);
        await host.ConnectAsync(timeout.Token);
    }

    private Task<HttpResponseMessage> PostAsync(string path, object body, bool withToken = true)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Json) };
        if (withToken) request.Headers.Authorization = new("Bearer", host.Token);
        return host.Http.SendAsync(request, timeout.Token);
    }

    private async Task<CommandReply> CommandAsync(AdeCommand command)
    {
        using var response = await PostAsync("command", command);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<CommandReply>(Json, timeout.Token))!;
    }

    /// <summary>Connects the stand-in's ollama preset and opens a new session in the project.</summary>
    private async Task<string> NewSessionAsync()
    {
        Assert.Null((await CommandAsync(new(project, "provider-check") { Access = new("ollama") { Address = ollama.Url + "/v1" } })).Error);
        return (await CommandAsync(new(project, "new"))).Id!;
    }

    /// <summary>Follows the project's event stream until the session's view satisfies <paramref name="done"/>.</summary>
    private async Task<SessionView> UntilAsync(string session, Func<SessionView, bool> done)
    {
        // Each line of the stream is one whole ProjectView snapshot, so a line can be parsed on
        // its own.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"events?project={Uri.EscapeDataString(project)}&client=test");
        request.Headers.Authorization = new("Bearer", host.Token);
        // ResponseHeadersRead returns as soon as the headers arrive, so lines can be read as they
        // come. Without it, SendAsync would wait for a body that only ends when the host closes
        // it.
        using var response = await host.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(timeout.Token));
        // Snapshots without the session, or not yet done, are skipped, and the first matching one
        // is returned.
        while (await reader.ReadLineAsync(timeout.Token) is { } line)
            if (JsonSerializer.Deserialize<ProjectView>(line, Json)!.Sessions.FirstOrDefault(s => s.Id == session) is { } view && done(view))
                return view;
        // The host closed the stream before the condition held.
        throw new EndOfStreamException();
    }

    [Fact]
    public async Task RequestsWithoutTheTokenOrFromABrowserAreRefused()
    {
        await StartAsync();

        // No token gives 401.
        using var anonymous = await PostAsync("command", new AdeCommand(project, "new"), withToken: false);
        var browser = new HttpRequestMessage(HttpMethod.Post, "command") { Content = JsonContent.Create(new AdeCommand(project, "new"), options: Json) };
        browser.Headers.Authorization = new("Bearer", host.Token);
        // A correct token with an Origin header is still refused with 403, so a browser page
        // cannot use a leaked token.
        browser.Headers.Add("Origin", "http://localhost");
        using var forged = await host.Http.SendAsync(browser, timeout.Token);

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, forged.StatusCode);
        // No session directory shows that neither refused request created a session.
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "sessions")));
    }

    [Fact]
    public async Task APromptIsAnsweredByTheAgentKeptInHistoryAndArchived()
    {
        await StartAsync();
        var session = await NewSessionAsync();

        Assert.True((await CommandAsync(new(project, "send") { Session = session, Text = "hello host", Key = "k1" })).Accepted);

        // The view comes from the event stream because send is accepted before the turn finishes.
        Assert.Equal("end_turn", (await UntilAsync(session, s => s.Finished is not null)).Finished!.Reason);
        var rows = (await CommandAsync(new(project, "page") { Session = session })).Rows!;
        Assert.Equal("[llama3.2] you said: hello host", rows.Single(r => r.Kind == "agent").Text);
        Assert.Equal(session, (await CommandAsync(new(project, "history") { Text = "hello" })).History!.Single().Id);
        // Archiving removes the session from the project view, and restoring brings it back.
        Assert.DoesNotContain((await CommandAsync(new(project, "archive") { Session = session })).View!.Sessions, s => s.Id == session);
        Assert.Contains((await CommandAsync(new(project, "restore") { Session = session })).View!.Sessions, s => s.Id == session);
    }

    [Fact]
    public async Task TheCodexPresetIsRefusedSignedOutAndConnectsAfterItsLogin()
    {
        await StartAsync();

        var signedOut = await CommandAsync(new(project, "provider-check") { Access = new("codex") });
        var login = await CommandAsync(new(project, "provider-login") { Access = new("codex") });

        // Before its login the codex preset is rejected.
        Assert.Equal("key-rejected", signedOut.Outcome);
        Assert.Null(login.Error);
        // After login there is exactly one connection, and its models come in this order.
        Assert.Equal(["gpt-5-codex", "gpt-5"], login.Connections!.Connections.Single().Models.Select(m => m.Id));
    }

    [Fact]
    public async Task AnOllamaAddressWhereNothingListensConnectsNoModels()
    {
        await StartAsync();
        // Port 0 lets the OS pick a free port. Stopping the listener releases it, so nothing
        // listens at the address.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        var reply = await CommandAsync(new(project, "provider-check") { Access = new("ollama") { Address = $"http://127.0.0.1:{port}/v1" } });

        Assert.Equal("unreachable", reply.Outcome);
        // The message is read from AdeText, so the test follows the host's own text.
        Assert.Equal(AdeText.Get("TheServerIsNotResponding"), reply.Error);
    }

    [Fact]
    public async Task CancelEndsTheRoundAndOnlyAnIdleHostStops()
    {
        await StartAsync();
        var session = await NewSessionAsync();
        // 500 numbers make a long reply, so the turn is still running when stop and cancel arrive.
        await CommandAsync(new(project, "send") { Session = session, Text = string.Join(' ', Enumerable.Range(0, 500)), Key = "k1" });
        await UntilAsync(session, s => s.State == "running");

        // An OnlyIdle stop during a running turn is refused with 409, and the host keeps serving.
        using var busy = await PostAsync("stop", new { OnlyIdle = true, Project = project });
        await CommandAsync(new(project, "cancel") { Session = session });
        var ended = await UntilAsync(session, s => s.Finished is not null);
        // Once the turn is cancelled, the same stop is accepted with 202 and the host exits.
        using var idle = await PostAsync("stop", new { OnlyIdle = true, Project = project });
        // ExitCode can only be read after the process has exited.
        await host.Process.WaitForExitAsync(timeout.Token);

        Assert.Equal(HttpStatusCode.Conflict, busy.StatusCode);
        Assert.Equal("cancelled", ended.Finished!.Reason);
        Assert.Equal(HttpStatusCode.Accepted, idle.StatusCode);
        Assert.Equal(0, host.Process.ExitCode);
        // A clean exit removes host.json, the file clients read the token from.
        Assert.False(File.Exists(Path.Combine(root, "host.json")));
    }
}
