/*
 * Edits a newline-separated list of JSON path port mappings as rows of name, path and kind.
 * LoadRows rebuilds Rows from Value, and any row edit, add or remove writes all rows back to Value
 * through SyncValue. The _synchronizing flag keeps the two directions from feeding each other, so
 * writing Value from the rows does not rebuild the rows being edited.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.App.ViewModels.Wizard;

public sealed class JsonPathRowViewModel : ReactiveObject
{
    private string _name;
    private string _path;
    private PortKind _kind;

    public IReadOnlyList<PortKind> Kinds { get; } = Enum.GetValues<PortKind>();

    public JsonPathRowViewModel(JsonPathPort mapping, Action<JsonPathRowViewModel> remove)
    {
        _name = mapping.Name;
        _path = mapping.Path;
        _kind = mapping.Kind;
        Remove = ReactiveCommand.Create(() => remove(this));
    }

    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }
    public string Path
    {
        get => _path;
        set => this.RaiseAndSetIfChanged(ref _path, value);
    }
    public PortKind Kind { get => _kind; set => this.RaiseAndSetIfChanged(ref _kind, value); }
    public ReactiveCommand<Unit, Unit> Remove { get; }
}

public sealed class JsonPathListFieldViewModel : WizardFieldViewModel
{
    /// <summary>
    /// True while rows are loaded from Value or Value is written from rows; both directions check
    /// it before acting.
    /// </summary>
    private bool _synchronizing;

    public ObservableCollection<JsonPathRowViewModel> Rows { get; } = [];
    public ReactiveCommand<Unit, Unit> Add { get; }

    public JsonPathListFieldViewModel(string name, string label, string description, bool required, string? value)
        : base(name, label, description, required, value)
    {
        Add = ReactiveCommand.Create(AddRow);
        LoadRows(value);
        // Skip(1) drops the current value that WhenAnyValue emits on subscribe, because LoadRows
        // has already run for it.
        this.WhenAnyValue(field => field.Value).Skip(1).Subscribe(updated =>
        {
            if (!_synchronizing)
            {
                LoadRows(updated);
            }
        });
    }

    public override bool IsValid
    {
        get
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Each row must round-trip through JsonPathPort.TryParse after trimming, have a path
            // starting with '$', and use a name not seen earlier under ordinal comparison; an
            // empty list is valid. For example, two rows both named a fail on the second.
            return Rows.All(row =>
                JsonPathPort.TryParse(Serialize(row), out var parsed) &&
                parsed.Path.StartsWith('$') &&
                seen.Add(parsed.Name));
        }
    }

    private void AddRow()
    {
        // Picks the lowest unused varN: with rows var1 and var3 the new row is var2.
        var taken = Rows.Select(row => row.Name).ToHashSet(StringComparer.Ordinal);
        var number = 1;
        while (taken.Contains($"var{number}")) number++;
        AddRow(new JsonPathPort($"var{number}", "$", PortKind.Data));
        SyncValue();
    }

    private void AddRow(JsonPathPort mapping)
    {
        var row = new JsonPathRowViewModel(mapping, RemoveRow);
        row.WhenAnyValue(item => item.Name, item => item.Path, item => item.Kind).Skip(1).Subscribe(_ => SyncValue());
        Rows.Add(row);
    }

    private void RemoveRow(JsonPathRowViewModel row)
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
            // A line that fails to parse gets no row, so the next SyncValue writes Value without
            // it.
            if (JsonPathPort.TryParse(line, out var mapping)) AddRow(mapping);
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

    private static string Serialize(JsonPathRowViewModel row) =>
        new JsonPathPort(row.Name.Trim(), row.Path.Trim(), row.Kind).Serialize();

    private static IEnumerable<string> Lines(string? value) =>
        (value ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0);
}
