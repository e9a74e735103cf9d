using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>One editable input of a single-node run: the port's name and its value as text.</summary>
public sealed class NodeRunInputRow : ReactiveObject
{
    private string? _value;

    public NodeRunInputRow(string name, string? value)
    {
        Name = name;
        _value = value;
    }

    public string Name { get; }

    public string? Value
    {
        get => _value;
        set => this.RaiseAndSetIfChanged(ref _value, value);
    }
}
