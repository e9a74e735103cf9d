/*
 * Holds one node parameter for display, exposing masked or placeholder text that stays in step
 * with the editable value.
 */
using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>A node parameter row: its name, label and current value, masked for display when secret.</summary>
public sealed class ParameterViewModel : ReactiveObject
{
    private string _value;

    public ParameterViewModel(string name, string value, string? label = null, bool isSecret = false)
    {
        Name = name;
        Label = string.IsNullOrWhiteSpace(label) ? name : label;
        IsSecret = isSecret;
        _value = value;
    }

    public string Name { get; }
    public string Label { get; }
    public bool IsSecret { get; }
    public string Value
    {
        get => _value;
        // DisplayValue is computed from _value, so it is raised here too, or bound views would
        // keep showing stale text.
        set { this.RaiseAndSetIfChanged(ref _value, value); this.RaisePropertyChanged(nameof(DisplayValue)); }
    }
    public string DisplayValue => IsSecret && !string.IsNullOrEmpty(_value) ? "••••••" : string.IsNullOrEmpty(_value) ? "—" : _value;
}
