using System.Diagnostics;
using System.Reactive.Linq;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Evrizo.Ade;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;
using Evrizo.Tests.LlmNodes;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;
using Serilog;
using Xunit;

namespace Evrizo.Tests.AdeDesktop;

/// <summary>
/// The desktop's shell view-model on a temporary state root: its link starts the host from a
/// bundle laid out like the desktop's own (host/, agent/, cli/), and it is driven as the views do.
/// </summary>
public abstract class DesktopShell : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("ade-desktop-").FullName;
    protected readonly string project = Directory.CreateTempSubdirectory("ade-project-").FullName;
    protected readonly ShellViewModel shell;

    protected DesktopShell()
    {
        // Each test has a UI dispatcher of its own.
        RxSchedulers.MainThreadScheduler = AvaloniaScheduler.For(Dispatcher.UIThread);
        // The host directory comes from the test assembly's "AdeHost" metadata. Single throws if
        // that entry is missing or appears twice. The bundle then links host/ and its sibling
        // agent/ under bundle/, which is the layout HostConnector is given.
        var host = Path.GetDirectoryName(typeof(DesktopTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "AdeHost").Value)!;
        var bundle = Directory.CreateDirectory(Path.Combine(root, "bundle")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(bundle, "host"), host);
        Directory.CreateSymbolicLink(Path.Combine(bundle, "agent"), Path.Combine(host, "..", "agent"));
        // The state root sits under root, so Dispose can find the host through HostInstance.Find
        // on the same path and delete everything afterwards.
        var paths = AdePaths.FromArgs(["--state-dir", Path.Combine(root, "state"), "--isolated"]);
        paths.Prepare();
        var log = new LoggerConfiguration().CreateLogger();
        shell = new ShellViewModel(paths, new ShellLink(new HostConnector(paths, bundle), log),
            new Autostart(bundle, paths), new WorkspaceStore(paths), log);
    }

    public void Dispose()
    {
        shell.Dispose();
        // Killing the whole tree also ends whatever the host started. Waiting for the exit keeps
        // the directory deletes below from running while the processes are still going.
        if (HostInstance.Find(Path.Combine(root, "state")) is { } host)
        {
            using var process = Process.GetProcessById(host.Pid);
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
        Directory.Delete(root, true);
        Directory.Delete(project, true);
    }

    protected static async Task UntilAsync(Func<bool> done)
    {
        // Polls every 50 ms and fails after 60 s of delays (1,200 polls). Time spent inside done()
        // is not counted.
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 60_000, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>Opens the project, whose first connection starts the host and a new session.</summary>
    protected async Task<SessionTabViewModel> OpenProjectAsync()
    {
        shell.Start(project);
        // Waits for both the active session tab and exactly one rail entry; the cast below relies
        // on the first.
        await UntilAsync(() => shell.ActiveTab is SessionTabViewModel && shell.Rail.Sessions.Count == 1);
        return (SessionTabViewModel)shell.ActiveTab;
    }
}

public sealed class DesktopTests : DesktopShell
{
    [AvaloniaFact]
    public async Task OpeningAProjectStartsTheHostAndListsItsSessions()
    {
        var session = await OpenProjectAsync();

        Assert.Equal(session.Key, shell.Rail.Sessions.Single().Tab);
        // An empty connection message is the connected state, as
        // AStoppedHostIsReportedAndStartedAgain also expects.
        Assert.Equal("", shell.ConnectionMessage);
        Assert.Contains(session.Key, shell.Workspace.Tabs);
    }

    [AvaloniaFact]
    public async Task APromptGetsTheAgentsReplyAndHistoryFindsTheSession()
    {
        var session = await OpenProjectAsync();
        using var ollama = new LlmServerFixture();
        var connect = new AdeCommand(project, "provider-check") { Access = new("ollama") { Address = ollama.Url + "/v1" } };
        Assert.Null((await shell.ProviderCommand(connect, CancellationToken.None)).Error);
        // The session only stops asking for a provider some time after the check succeeds, so the
        // draft waits for that.
        await UntilAsync(() => !session.NeedsProvider);

        session.Draft = "hello desktop";
        await session.Submit.Execute();
        await UntilAsync(() => session.Rows.Any(row => row.IsAgent && row.Value.Text == "[llama3.2] you said: hello desktop"));

        await shell.OpenHistory.Execute();
        var history = (HistoryViewModel)shell.ActiveTab;
        history.Query = "desktop";
        await UntilAsync(() => history.Results.Any(row => row.Session.Id == session.Key.Id));
        history.Selected = history.Results.Single();
        await history.OpenSelected();
        // Opening a session from history must give back the tab already open, not a second one.
        Assert.Same(session, shell.ActiveTab);
    }

    [AvaloniaFact]
    public async Task AStoppedHostIsReportedAndStartedAgain()
    {
        await OpenProjectAsync();

        await shell.StopHost.Execute();
        // After a stop the message is HostStopped and connecting is offered again; StartHost
        // clears the message once connected.
        Assert.Equal(AdeText.Get("HostStopped"), shell.ConnectionMessage);
        Assert.True(shell.CanConnectHost);

        await shell.StartHost.Execute();
        await UntilAsync(() => shell.ConnectionMessage.Length == 0);
    }
}
