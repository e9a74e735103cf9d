using System.Reactive.Linq;
using Avalonia;
using Avalonia.Headless.XUnit;
using Evrizo.Ade;
using Evrizo.Ade.Coordinator;
using Evrizo.Ade.Flows;
using Xunit;

namespace Evrizo.Tests.AdeDesktop;

/// <summary>The flow and coordinator tabs of the desktop, on example flows in a temporary project.</summary>
public sealed class FlowTabTests : DesktopShell
{
    /// <summary>Puts the example flow in the project, opens the project and then the flow from the rail.</summary>
    private async Task<FlowTabViewModel> OpenFlowAsync(string name)
    {
        // The flow goes under the project's flows/ folder before the project opens. The rail is
        // matched by the file's full path.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(project, "flows")).FullName, name + ".knodrflow");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "LlmNodes", "examples", name + ".knodrflow"), path);
        await OpenProjectAsync();
        await UntilAsync(() => shell.Rail.Flows.Any(item => item.Tab.Id == path));
        await shell.Rail.OpenItem.Execute(shell.Rail.Flows.Single(item => item.Tab.Id == path));
        var tab = Assert.IsType<FlowTabViewModel>(shell.ActiveTab);
        // The canvas fills after the tab is active, so the node list is awaited.
        await UntilAsync(() => tab.Canvas.Nodes.Count > 0);
        return tab;
    }

    [AvaloniaFact]
    public async Task AFlowOpensOnTheCanvasAndAConnectionIsSaved()
    {
        var tab = await OpenFlowAsync("ticket");
        // Node ids come in the order the example file lists them.
        Assert.Equal(["entry", "split", "headline", "out"], tab.Canvas.Nodes.Select(node => node.Id));
        Assert.Equal(3, tab.Canvas.Connections.Count);

        // AddNode gives null for an unknown type, hence the "!".
        var delay = tab.Canvas.AddNode("delay", new Point(300, 300))!;
        var title = tab.Canvas.Nodes.Single(node => node.Id == "split").Output.Single(port => port.PortName == "title");
        await tab.Canvas.ConnectCommand.Execute((title, delay.Input.Single()));
        await tab.SaveCommand.Execute();

        Assert.Equal(4, tab.Canvas.Connections.Count);
        // Line endings are normalised so the YAML check holds with CRLF files as well.
        Assert.Contains($"fromPort: title\n    toNode: {delay.Id}", File.ReadAllText(tab.FlowPath).ReplaceLineEndings("\n"));
    }

    [AvaloniaFact]
    public async Task AFlowFileDeletedOnDiskShowsAFaultAndSaveWritesTheFlowBack()
    {
        var tab = await OpenFlowAsync("greet");

        File.Delete(tab.FlowPath);
        // The deletion shows up as a fault only after a while. Saving then writes the in-memory
        // flow back to the same path.
        await UntilAsync(() => tab.Fault.Length > 0);
        await tab.SaveCommand.Execute();

        Assert.Contains("id: greet", File.ReadAllText(tab.FlowPath));
    }

    [AvaloniaFact]
    public async Task ARunFromTheFlowTabFinishesWithTheNodesOutput()
    {
        var tab = await OpenFlowAsync("greet");

        await tab.RunCommand.Execute();
        // Run is null until the run starts.
        await UntilAsync(() => tab.Run?.State == "succeeded");
        await tab.SelectNodeByIdCommand.Execute("message");

        await UntilAsync(() => tab.Inspector.Ports.Any(port => port.Value == "Hello, world!"));
        Assert.All(tab.Canvas.Nodes, node => Assert.Equal("completed", node.Status));
    }

    [AvaloniaFact]
    public async Task TheCoordinatorTabOpensTheCoordinatorSession()
    {
        await OpenProjectAsync();

        await shell.OpenCoordinator.Execute();

        var coordinator = Assert.IsType<CoordinatorTabViewModel>(shell.ActiveTab);
        // Snapshot and its coordinator may still be null at first; the wait ends only when the
        // tab's session id matches the snapshot's.
        await UntilAsync(() => coordinator.AgentSession is { } session && session.Key.Id == shell.Snapshot?.Coordinator?.SessionId);
    }
}
