using System.Collections.Immutable;
using System.Globalization;
using System.Reactive;
using ReactiveUI;

namespace Evrizo.App.ViewModels.Wizard;

/// <summary>Adds and removes numbered input ports.
/// Hides the port name as a field — ports are always <c>in1, in2, …</c> in order.</summary>
public sealed class PortListFieldViewModel : WizardFieldViewModel
{
    /// <summary>Minimum port count.</summary>
    public const int MinCount = 2;

    private readonly IReadOnlySet<string> _wiredPorts;

    /// <param name="wiredPorts">Port names that currently have an edge attached.
    /// A wired port cannot be removed — the graph would be left dangling.</param>
    public PortListFieldViewModel(string name, string label, string description,
                                   bool required, string? value,
                                   IReadOnlySet<string>? wiredPorts = null)
        : base(name, label, description, required, Normalize(value))
    {
        // Without a wired set every port past the minimum may be removed.
        _wiredPorts = wiredPorts ?? new HashSet<string>();

        Add = ReactiveCommand.Create(() => { Count += 1; });
        // The command ignores the call when CanRemove is false.
        Remove = ReactiveCommand.Create(() => { if (CanRemove) Count -= 1; });

        // Count, Rows and CanRemove are all derived from Value, so any change to Value refreshes
        // all three.
        this.WhenAnyValue(f => f.Value).Subscribe(_ =>
        {
            this.RaisePropertyChanged(nameof(Count));
            this.RaisePropertyChanged(nameof(Rows));
            this.RaisePropertyChanged(nameof(CanRemove));
        });
    }

    /// <summary>The number of ports. Writing it updates <see cref="WizardFieldViewModel.Value"/>.</summary>
    public int Count
    {
        get => Parse(Value);
        // Values below MinCount are raised to MinCount, so Count never drops below 2.
        set => Value = Math.Max(MinCount, value).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Port names in order — <c>in1, in2, …</c>. Displayed read-only.</summary>
    public IReadOnlyList<string> Rows => Enumerable.Range(1, Count).Select(i => $"in{i}").ToList();

    /// <summary>Whether a port can be removed. Always keeps at least <see cref="MinCount"/>,
    /// and never removes a port that has an edge attached.</summary>
    public bool CanRemove =>
        Count > MinCount && !_wiredPorts.Contains($"in{Count}");

    public ReactiveCommand<Unit, Unit> Add { get; }
    public ReactiveCommand<Unit, Unit> Remove { get; }

    public override bool IsValid => true;

    /// <summary>
    /// Missing, malformed or too small values all read as MinCount.
    /// </summary>
    private static int Parse(string? value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= MinCount
            ? n : MinCount;

    /// <summary>
    /// The base value is stored in its normalized form, so a null or "1" becomes "2".
    /// </summary>
    private static string Normalize(string? value) => Parse(value).ToString(CultureInfo.InvariantCulture);
}
