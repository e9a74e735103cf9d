/*
 * Turns a node's execution state into the brush for its status indicator. Convert sends any
 * NodeExecutionState through ForState to pick one of six fixed brushes, and any other value gets
 * the idle brush; the conversion is one-way.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Evrizo.App.ViewModels;

namespace Evrizo.App.Converters;

/// <summary>
/// Maps a <see cref="NodeExecutionState"/> to the indicator <see cref="IBrush"/>
/// for a node — the GoJS reference's per-node status square. Intended as a
/// <c>StaticResource</c> and bound via class-level <c>Binding ExecutionState,
/// Converter={StaticResource NodeStatusToBrushConverter}</c>.
/// </summary>
public sealed class NodeStatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// One shared instance serves every binding, since the converter keeps no per-instance state.
    /// </summary>
    public static readonly NodeStatusToBrushConverter Instance = new();

    /// <summary>
    /// Each brush is built once and reused, so a given state always yields the same brush object.
    /// </summary>
    private static readonly IBrush Idle    = new SolidColorBrush(Color.Parse("#30384A"));
    private static readonly IBrush Running = new SolidColorBrush(Color.Parse("#FFB300"));
    private static readonly IBrush Paused  = new SolidColorBrush(Color.Parse("#2196F3"));
    private static readonly IBrush Success = new SolidColorBrush(Color.Parse("#4CAF50"));
    private static readonly IBrush Failed  = new SolidColorBrush(Color.Parse("#E53935"));
    private static readonly IBrush Skipped = new SolidColorBrush(Color.Parse("#9E9E9E"));

    /// <summary>
    /// Null or a non-state value falls back to Idle rather than null, so the square still paints.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is NodeExecutionState state ? ForState(state) : Idle;

    /// <summary>
    /// Any binding that writes back through this converter throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// The discard arm sends an undefined enum value, such as a cast integer, to Idle.
    /// </summary>
    private static IBrush ForState(NodeExecutionState state) =>
        state switch
        {
            NodeExecutionState.Idle    => Idle,
            NodeExecutionState.Running => Running,
            NodeExecutionState.Paused  => Paused,
            NodeExecutionState.Success => Success,
            NodeExecutionState.Failed  => Failed,
            NodeExecutionState.Skipped => Skipped,
            _ => Idle
        };
}
