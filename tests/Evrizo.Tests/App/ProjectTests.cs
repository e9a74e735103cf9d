/*
 * Exercises the project-level parts of the editor against files in the temporary folder: the
 * explorer tree, renaming and deleting through IProjectOperations, scaffolding a new project, the
 * node wizard, the secrets sheet and switching between code and canvas. Services are resolved from
 * the same container the shell uses. State that changes asynchronously is awaited with Until.
 * WriteProjectAsync creates a main flow that calls one existing flow and one missing flow, which
 * gives the explorer and rename tests a reference to follow and one that is broken.
 */
using System.Reactive.Linq;
using Autofac;
using Avalonia.Headless.XUnit;
using Evrizo.App.ViewModels;
using Evrizo.App.ViewModels.Wizard;
using Evrizo.Core.Project;
using Evrizo.Secrets;
using ReactiveUI;
using Xunit;

namespace Evrizo.Tests.App;

/// <summary>The editor's project explorer, new project, node wizard, secrets sheet and code view.</summary>
public sealed class ProjectTests : AppTestBase
{
    public ProjectTests() : base("evrizo-project-") { }

    /// <summary>
    /// Polls up to 200 times at 25 ms, about five seconds, then asserts once more so that a timeout
    /// fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>main.knodrflow runs greet.knodrflow and the missing archive.knodrflow.</summary>
    private async Task WriteProjectAsync()
    {
        // Greet is copied so that main's first reference resolves, while archive.knodrflow is
        // never written.
        File.Copy(Example("greet.knodrflow"), Path.Combine(_dir, "greet.knodrflow"));
        await File.WriteAllTextAsync(Path.Combine(_dir, "main.knodrflow"), """
            schemaVersion: "0.1"
            id: main
            nodes:
              - id: greet
                typeId: flow.run
                parameters: { flow: greet.knodrflow }
              - id: archive
                typeId: flow.run
                parameters: { flow: archive.knodrflow }
            """);
    }

    [AvaloniaFact]
    public async Task The_explorer_nests_a_called_flow_and_badges_a_missing_one()
    {
        await WriteProjectAsync();
        var explorer = _shell.ProjectExplorer!;

        await explorer.OpenAsync(_dir);

        // Greet sits under main as a called flow, so main is the only top-level entry in the flow
        // section.
        var main = Assert.Single(explorer.Sections.Single(s => s.KindId == "flow").Children);
        Assert.Equal(["Greet", "archive"], main.Children.Select(c => c.Name));
        // Only the missing archive carries a badge.
        Assert.Equal([null, "missing"], main.Children.Select(c => c.Badge));
        // Selecting a child opens it, and opening finishes asynchronously, hence the wait.
        explorer.SelectedItem = main.Children[0];
        await Until(() => _shell.ActiveDocument?.TabHeader == "Greet");
    }

    [AvaloniaFact]
    public async Task Renaming_a_called_flow_rewrites_its_caller_and_deleting_it_needs_force()
    {
        await WriteProjectAsync();
        var operations = _container.Resolve<IProjectOperations>();
        var greet = Path.Combine(_dir, "greet.knodrflow");

        // Deleting without force throws while main still calls greet.
        await Assert.ThrowsAsync<InvalidOperationException>(() => operations.DeleteFlowAsync(_dir, greet, false, default));
        // Renaming rewrites the reference in main, which is the only file that names greet.
        var renamed = await operations.RenameFlowAsync(_dir, greet, "hello", default);

        Assert.Equal([Path.Combine(_dir, "main.knodrflow")], renamed.RewrittenFiles);
        var snapshot = await _container.Resolve<ProjectScanner>().ScanAsync(_dir, default);
        // A fresh scan shows main's reference now pointing to the renamed file.
        Assert.Contains(snapshot.References, r => r.ToPath == renamed.NewPath);
        // Force deletes the flow despite the reference to it.
        await operations.DeleteFlowAsync(_dir, renamed.NewPath, true, default);
        Assert.False(File.Exists(renamed.NewPath));
    }

    [AvaloniaFact]
    public async Task A_new_project_scans_clean_and_an_unconfirmed_one_is_refused()
    {
        var scaffold = _container.Resolve<ProjectScaffold>();

        var made = await scaffold.ScaffoldAsync(_dir, "demo", "A demo", ProjectTemplate.Starter, safetyConfirmed: true);
        // The second call is unconfirmed, so it must fail and create no folder.
        var refused = await scaffold.ScaffoldAsync(_dir, "other", "", ProjectTemplate.Empty, safetyConfirmed: false);

        Assert.Null(made.Error);
        var snapshot = await _container.Resolve<ProjectScanner>().ScanAsync(made.ProjectFolder!, default);
        Assert.Equal("demo", snapshot.Manifest?.Name);
        Assert.True(snapshot.ReferenceDiscoveryComplete);
        // The starter template yields exactly one artifact, a flow named main that loads without
        // error.
        var flow = Assert.Single(snapshot.Sections.SelectMany(s => s.Artifacts));
        Assert.Equal("main", flow.Name);
        Assert.Null(flow.Error);
        Assert.NotNull(refused.Error);
        Assert.False(Directory.Exists(Path.Combine(_dir, "other")));
    }

    [AvaloniaFact]
    public async Task The_wizard_follows_the_descriptor_and_its_visibility_rule_and_saves_the_node()
    {
        var editor = _shell.Editor;
        // This handler accepts the wizard when the node is added.
        editor.ShowWizard.RegisterHandler(ctx => ctx.SetOutput(true));
        await editor.AddNodeCommand.Execute(editor.Palette.Categories.SelectMany(c => c.Nodes).Single(d => d.TypeId == "control.if"));
        NodeWizardViewModel? shown = null;
        // ReactiveUI tries the most recently registered handler first, so this one answers the
        // edit.
        editor.ShowWizard.RegisterHandler(ctx =>
        {
            shown = ctx.Input;
            var fields = ctx.Input.Fields.ToDictionary(f => f.Name);
            Assert.IsType<ChoiceFieldViewModel>(fields["operator"]);
            // compareTo stays hidden until an operator is chosen; choosing equals makes it
            // visible.
            Assert.False(fields["compareTo"].IsVisible);
            fields["operator"].Value = "equals";
            Assert.True(fields["compareTo"].IsVisible);
            fields["compareTo"].Value = "yes";
            ctx.SetOutput(true);
        });

        await editor.EditNodeCommand.Execute(editor.Nodes.Single());

        Assert.NotNull(shown);
        var node = editor.Graph.Nodes.Single();
        // The wizard's values end up in the node's parameters.
        Assert.Equal(("equals", "yes"), (node.Parameters["operator"], node.Parameters["compareTo"]));
    }

    [AvaloniaFact]
    public async Task The_secrets_sheet_stores_lists_and_deletes_and_keeps_a_declined_duplicate()
    {
        // Skips on every platform but Linux.
        Assert.SkipUnless(OperatingSystem.IsLinux(), "The secret service store is the Linux one.");
        var sheet = _container.Resolve<SecretsSettingsViewModel>();
        var store = _container.Resolve<IPlatformSecretStore>();
        // A unique name keeps runs apart in the platform's real secret store.
        var name = "evrizo-app-test-" + Guid.NewGuid().ToString("N");
        // Declining the overwrite prompt must keep the first value.
        sheet.ConfirmOverwrite.RegisterHandler(ctx => ctx.SetOutput(false));
        // Activation loads the stored names, which arrive asynchronously.
        sheet.Activator.Activate();
        await Until(() => sheet.IsLoaded);

        (sheet.NewName, sheet.NewValue) = (name, "first");
        await sheet.SaveCommand.Execute();
        await Until(() => sheet.Names.Contains(name));
        (sheet.NewName, sheet.NewValue) = (name, "second");
        await sheet.SaveCommand.Execute();
        Assert.Equal("first", await store.ResolveAsync(name, default));

        // Deleting removes the name from both the sheet and the store without setting an error.
        await sheet.DeleteCommand.Execute(name);
        await Until(() => !sheet.Names.Contains(name));
        Assert.Null(await store.ResolveAsync(name, default));
        Assert.Null(sheet.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task Code_edits_apply_to_the_canvas_and_malformed_yaml_is_refused_with_its_message()
    {
        await _shell.OpenByPathAsync(Example("greet.knodrflow"));
        var doc = _shell.ActiveDocument!;

        // Edited code is applied to the graph when the view switches back to the canvas.
        await _shell.ShowCodeCommand.Execute();
        doc.Code.Text = doc.Code.Text.Replace("value: world", "value: Ada");
        await _shell.ShowCanvasCommand.Execute();
        Assert.False(doc.IsCodeMode);
        Assert.Equal("Ada", _shell.Editor.Graph.Nodes.Single(n => n.Id == "name").Parameters["value"]);

        await _shell.ShowCodeCommand.Execute();
        // The malformed text is refused: the document stays in code mode, shows the parser's
        // message, and the graph keeps its two nodes.
        doc.Code.Text = "nodes: [";
        await _shell.ShowCanvasCommand.Execute();
        Assert.True(doc.IsCodeMode);
        Assert.StartsWith("malformed YAML", doc.Code.Error);
        Assert.Equal(2, _shell.Editor.Graph.Nodes.Count);

        await _shell.OpenByPathAsync(Example("ticket.knodrflow"));
        await _shell.ShowCodeCommand.Execute();
        // Reverting the code view leaves the canvas edit in place, so the document stays dirty.
        _shell.Editor.SetNodeParameter("headline", "value", "edited on the canvas");
        await _shell.RevertCodeCommand.Execute();
        Assert.True(_shell.ActiveDocument!.IsDirty);
    }
}
