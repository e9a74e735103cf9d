/*
 * Edits a newline-separated list of flow port variables as rows of name, kind and an optional
 * flag. LoadRows rebuilds Rows from Value, and any row edit, add or remove rewrites Value through
 * SyncValue, with _synchronizing stopping that rewrite from rebuilding the rows. The allowOptional
 * setting decides whether rows may be optional at all.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.App.ViewModels.Wizard;

/// <summary>One editable variable definition row.</summary>
public sealed class VariableRowViewModel : ReactiveObject
{
    private string _name;
    private PortKind _kind;
    private bool _isOptional;

    public IReadOnlyList<PortKind> Kinds { get; } = Enum.GetValues<PortKind>();

    /// <summary>
    /// remove receives this row when its Remove command runs.
    /// </summary>
    public VariableRowViewModel(string name, PortKind kind, bool isOptional, bool allowOptional, Action<VariableRowViewModel> remove)
    {
        _name = name;
        _kind = kind;
        _isOptional = isOptional;
        AllowOptional = allowOptional;
        Remove = ReactiveCommand.Create(() => remove(this));
    }

    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }
    public PortKind Kind { get => _kind; set => this.RaiseAndSetIfChanged(ref _kind, value); }
    public bool IsOptional { get => _isOptional; set => this.RaiseAndSetIfChanged(ref _isOptional, value); }
    public ReactiveCommand<Unit, Unit> Remove { get; }
    /// <summary>When <c>false</c> the optional toggle is locked.</summary>
    public bool AllowOptional { get; }
}

/// <summary>Editable list of dynamic node ports.</summary>
public sealed class VariableListFieldViewModel : WizardFieldViewModel
{
    private bool _synchronizing;
    private readonly bool _allowOptional;

    public ObservableCollection<VariableRowViewModel> Rows { get; } = [];
    public ReactiveCommand<Unit, Unit> Add { get; }
    public bool AllowOptional => _allowOptional;

    public VariableListFieldViewModel(string name, string label, string description, bool required, string? value, bool allowOptional = true)
        : base(name, label, description, required, value)
    {
        _allowOptional = allowOptional;
        Add = ReactiveCommand.Create(AddRow);
        LoadRows(value);
        this.WhenAnyValue(field => field.Value).Skip(1)
            .Subscribe(updated => { if (!_synchronizing) LoadRows(updated); });
    }

    public override bool IsValid
    {
        get
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Each row must parse back after its name is trimmed and use a name not seen earlier
            // under ordinal comparison; two rows both named var1 fail.
            return Rows.All(row => FlowPortVariable.TryParse(Serialize(row), out var parsed) && seen.Add(parsed.Name));
        }
    }

    private void AddRow()
    {
        var taken = Rows.Select(row => row.Name).ToHashSet(StringComparer.Ordinal);
        var number = 1;
        while (taken.Contains($"var{number}")) number++;
        // New rows use the lowest unused varN and the Data kind, with true in the slot that
        // Serialize fills from !IsOptional, so they start as not optional.
        AddRow(new FlowPortVariable($"var{number}", PortKind.Data, true));
        SyncValue();
    }

    private void AddRow(FlowPortVariable variable)
    {
        // A row is optional only when the field allows it and the variable is not required; with
        // allowOptional false every row loads as required and Serialize writes it back that way.
        var row = new VariableRowViewModel(variable.Name, variable.Kind, _allowOptional && !variable.Required, _allowOptional, RemoveRow);
        // Skip(1) ignores the values emitted on subscribe, so building a row does not rewrite
        // Value.
        row.WhenAnyValue(item => item.Name, item => item.Kind, item => item.IsOptional).Skip(1).Subscribe(_ => SyncValue());
        Rows.Add(row);
    }

    private void RemoveRow(VariableRowViewModel row)
    {
        Rows.Remove(row);
        SyncValue();
    }

    private void LoadRows(string? value)
    {
        _synchronizing = true;
        Rows.Clear();
        foreach (var line in Lines(value))
        {
            if (FlowPortVariable.TryParse(line, out var variable)) AddRow(variable);
        }
        _synchronizing = false;
        this.RaisePropertyChanged(nameof(IsValid));
    }

    private void SyncValue()
    {
        if (_synchronizing) return;
        _synchronizing = true;
        Value = string.Join('\n', Rows.Select(Serialize));
        _synchronizing = false;
        this.RaisePropertyChanged(nameof(IsValid));
    }

    private static string Serialize(VariableRowViewModel row) =>
        new FlowPortVariable(row.Name.Trim(), row.Kind, !row.IsOptional).Serialize();

    /// <summary>
    /// Splits on both \r and \n, so a \r\n line end leaves an empty piece that is removed;
    /// whitespace-only lines are dropped after trimming.
    /// </summary>
    private static IEnumerable<string> Lines(string? value) =>
        (value ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0);
}
