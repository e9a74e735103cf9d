/*
 * Drives the editor shell headlessly through opening example flows, adding and connecting nodes
 * with undo, saving as YAML, running with inputs, and pausing at a breakpoint. Each test opens an
 * example through the shell and works on its Editor view model. Dialogs such as the node wizard,
 * the save path and the run inputs are answered by handlers registered on the matching interaction
 * before the command runs. After a run, the tests pump the UI dispatcher's queued jobs before they
 * check state on the view models.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Autofac;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Evrizo.App.ViewModels;
using Evrizo.Core.Execution;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Serialization;
using ReactiveUI;
using Xunit;

namespace Evrizo.Tests.App;

public sealed class EditorTests : AppTestBase
{
    public EditorTests() : base("evrizo-app-") { }

    /// <summary>
    /// Returns the shell's editor once the example has opened, so it holds that example's graph.
    /// </summary>
    private async Task<GraphEditorViewModel> OpenAsync(string name)
    {
        await _shell.OpenByPathAsync(Example(name));
        return _shell.Editor;
    }

    [AvaloniaFact]
    public async Task Opening_an_example_shows_its_nodes_and_connections()
    {
        var editor = await OpenAsync("ticket.knodrflow");

        // One open leaves two documents, so the shell keeps another beside the example.
        Assert.Equal(2, _shell.Documents.Count);
        Assert.Equal("Ticket headline", _shell.ActiveDocument!.TabHeader);
        _shell.ActiveDocument = null; // what the tab strip writes on a Ctrl+click of the selected tab
        // Writing null must leave the selected document in place, so the header reads the same.
        Assert.Equal("Ticket headline", _shell.ActiveDocument?.TabHeader);
        Assert.Equal(["entry", "split", "headline", "out"], editor.Nodes.Select(n => n.Id));
        // Connection view models mirror the graph's connections one for one and in the same order.
        Assert.Equal(editor.Graph.Connections.Select(c => c.Id), editor.Connections.Select(c => c.Id));
        Assert.Contains(editor.Connections, c => c.Source.Owner.Id == "entry" && c.Target.Owner.Id == "split");
    }

    [AvaloniaFact]
    public async Task Adding_and_connecting_a_node_is_undone_step_by_step()
    {
        var editor = await OpenAsync("greet.knodrflow");
        // Accepting the wizard lets the preview node be added without a dialog.
        editor.ShowWizard.RegisterHandler(ctx => ctx.SetOutput(true));
        var preview = editor.Palette.Categories.SelectMany(c => c.Nodes).Single(d => d.TypeId == "output.preview");

        await editor.AddNodeCommand.Execute(preview);
        // The added node's id is generated, so it is found as the one that is neither of greet's
        // two nodes.
        var added = editor.Nodes.Single(n => n.Id is not ("name" or "message"));
        await editor.ConnectCommand.Execute((editor.Nodes[1].Output[0], added.Input[0]));

        Assert.True(_shell.IsDirty);
        Assert.Single(editor.Graph.Connections, c => c.FromNode == "message" && c.ToNode == added.Id);
        // Undo goes back one step at a time: first the connection, then the added node, and after
        // that nothing is left to undo.
        await editor.UndoCommand.Execute();
        Assert.Empty(editor.Graph.Connections);
        Assert.Equal(3, editor.Nodes.Count);
        await editor.UndoCommand.Execute();
        Assert.Equal(["name", "message"], editor.Graph.Nodes.Select(n => n.Id));
        Assert.False(editor.CanUndo);
    }

    [AvaloniaFact]
    public async Task Save_as_writes_yaml_that_loads_back_equal()
    {
        var editor = await OpenAsync("greet.knodrflow");
        var path = Path.Combine(_dir, "copy.knodrflow");
        // The handler supplies the target path in place of a save dialog.
        _shell.SaveFlowAs.RegisterHandler(ctx => ctx.SetOutput(path));

        Assert.True(await _shell.SaveAsAsync());

        Assert.Equal(FlowFormat.Yaml, FlowFormatDetector.Detect(await File.ReadAllTextAsync(path)));
        var loaded = new GraphSerializer().Deserialize(await File.ReadAllTextAsync(path), _container.Resolve<INodeDefinitionProvider>());
        // Parameters are joined into one string so that the tuples compare by value.
        Assert.Equal(editor.Graph.Nodes.Select(n => (n.Id, n.TypeId, n.X, n.Y, string.Join(";", n.Parameters))),
            loaded.Graph.Nodes.Select(n => (n.Id, n.TypeId, n.X, n.Y, string.Join(";", n.Parameters))));
        Assert.Equal("Hello", loaded.Variables["GREETING"]);
        Assert.False(_shell.IsDirty);
        Assert.Equal(path, _shell.CurrentPath);
    }

    [AvaloniaFact]
    public async Task Run_asks_for_the_flow_inputs_and_shows_the_result()
    {
        var editor = await OpenAsync("ticket.knodrflow");
        // The run-inputs dialog has a single row, which gets the ticket as JSON.
        editor.ShowFlowRunInputs.RegisterHandler(ctx =>
        {
            ctx.Input.Rows.Single().Value = """{"title":"Printer on fire","priority":"high"}""";
            ctx.SetOutput(true);
        });

        var result = await editor.RunCommand.Execute();
        // Runs the queued UI jobs so that the result, status text and node states show the
        // finished run.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(ExecutionStatus.Success, result.Status);
        Assert.Contains("[high] Printer on fire", editor.OfficialResultJson);
        Assert.StartsWith("Succeeded in", editor.RunStatus);
        Assert.All(editor.Nodes, n => Assert.Equal(NodeExecutionState.Success, n.Status));
    }

    [AvaloniaFact]
    public async Task A_breakpoint_pauses_the_run_and_continue_finishes_it()
    {
        var editor = await OpenAsync("greet.knodrflow");
        var message = editor.Nodes.Single(n => n.Id == "message");
        await editor.ToggleBreakpointCommand.Execute(message);

        // The run starts without being awaited, and the loop polls up to 200 × 25 ms (about five
        // seconds) for it to pause.
        var run = editor.RunCommand.Execute().ToTask();
        for (var i = 0; i < 200 && !editor.IsPaused; i++) await Task.Delay(25);

        Assert.True(editor.IsPaused);
        Assert.Same(message, editor.PausedNode);
        await editor.ContinueCommand.Execute();
        Assert.Equal(ExecutionStatus.Success, (await run).Status);
        Dispatcher.UIThread.RunJobs();
        Assert.False(editor.IsPaused);
        Assert.Equal(NodeExecutionState.Success, message.Status);
    }
}
