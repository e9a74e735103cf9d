/*
 * Keeps the editor's variable map and an ordered observable list of rows in step. Adding reads
 * NewName and NewValue, asks ConfirmOverwrite only when the name already exists, writes through
 * the editor, clears the inputs and rebuilds the list. Deleting removes the name and rebuilds.
 * Errors thrown by either command are shown through ErrorMessage.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Evrizo.Core.Execution;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

// The project's named Variables (name + value), with add (gated on a valid name,
// confirming overwrite via the ConfirmOverwrite interaction) and delete.
public sealed class ProjectConfigViewModel : ReactiveObject
{
    private readonly GraphEditorViewModel _editor;

    public ProjectConfigViewModel(GraphEditorViewModel editor)
    {
        _editor = editor;
        // Add stays disabled until VariableName.IsValid accepts the current NewName, and this is
        // checked again on every change.
        var canAdd = this.WhenAnyValue(x => x.NewName, VariableName.IsValid);
        AddCommand = ReactiveCommand.CreateFromTask(AddAsync, canAdd);
        DeleteCommand = ReactiveCommand.Create<string>(Delete);
        AddCommand.ThrownExceptions.Subscribe(ex => ErrorMessage = ex.Message);
        DeleteCommand.ThrownExceptions.Subscribe(ex => ErrorMessage = ex.Message);
        Refresh();
    }

    public ObservableCollection<VariableRowViewModel> Variables { get; } = new();
    public ReactiveCommand<Unit, Unit> AddCommand { get; }
    public ReactiveCommand<string, Unit> DeleteCommand { get; }

    // Asked before overwriting an existing name.
    public Interaction<string, bool> ConfirmOverwrite { get; } = new();

    private string _newName = "";
    public string NewName
    {
        get => _newName;
        set => this.RaiseAndSetIfChanged(ref _newName, value);
    }

    private string _newValue = "";
    public string NewValue
    {
        get => _newValue;
        set => this.RaiseAndSetIfChanged(ref _newValue, value);
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    private async Task AddAsync()
    {
        // Both inputs are read before the await, so edits made while the confirmation is open do
        // not change what gets saved.
        var name = NewName;
        var value = NewValue;
        // A declined overwrite returns without changing anything, so the typed name and value stay
        // in place.
        if (_editor.Variables.ContainsKey(name) && !await ConfirmOverwrite.Handle(name))
        {
            return;
        }

        _editor.SetVariable(name, value);
        ErrorMessage = null;
        NewName = "";
        NewValue = "";
        Refresh();
    }

    private void Delete(string name)
    {
        _editor.RemoveVariable(name);
        Refresh();
    }

    private void Refresh()
    {
        Variables.Clear();
        // The ordinal sort does not depend on culture, so "B" comes before "a".
        foreach (var kv in _editor.Variables.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var (name, value) = kv;
            // Edits made in a row write straight to the editor without calling Refresh, so the
            // list is not rebuilt.
            Variables.Add(new VariableRowViewModel(name, value, (n, v) => _editor.SetVariable(n, v)));
        }
    }
}
