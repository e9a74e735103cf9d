using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Nodify;
using Xunit;

namespace Evrizo.Tests.Nodify;

public sealed class NodifyEditorTests
{
    /// <summary>
    /// Anchor raises PropertyChanged, so a wire bound to Source.Anchor or Target.Anchor follows
    /// when a connector writes its position.
    /// </summary>
    private sealed class Port(string title) : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public string Title => title;
        public Point Anchor
        {
            get;
            set { field = value; PropertyChanged?.Invoke(this, new(nameof(Anchor))); }
        }
    }

    private sealed class Item(double x, double y, Port[] input, Port[] output)
    {
        public string Title => "node";
        public Point Location { get; set; } = new(x, y);
        public Port[] Input => input;
        public Port[] Output => output;
    }

    private sealed record Wire(Port Source, Port Target);

    private sealed class Recorder : ICommand
    {
        public List<object?> Calls { get; } = [];
        /// <summary>
        /// CanExecute is always true, so the event never needs to fire.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => Calls.Add(parameter);
    }

    private readonly Port _out = new("out"), _in = new("in");
    private readonly Item _a, _b;
    private readonly ObservableCollection<object> _selected = [];
    private readonly Recorder _connect = new(), _dragged = new();
    private readonly Window _window;
    private readonly NodifyEditor _editor;

    public NodifyEditorTests()
    {
        _a = new Item(20, 20, [], [_out]);
        _b = new Item(260, 120, [_in], []);
        _editor = new NodifyEditor
        {
            ItemsSource = new[] { _a, _b },
            Connections = new[] { new Wire(_out, _in) },
            SelectedItems = _selected,
            ConnectionCompletedCommand = _connect,
            ItemsDragCompletedCommand = _dragged,
            ItemTemplate = new FuncDataTemplate<Item>((_, _) => new Node
            {
                [!Node.HeaderProperty] = new Binding("Title"),
                [!Node.InputProperty] = new Binding("Input"),
                [!Node.OutputProperty] = new Binding("Output"),
                InputConnectorTemplate = PortTemplate<NodeInput>(),
                OutputConnectorTemplate = PortTemplate<NodeOutput>(),
            }),
            ConnectionTemplate = new FuncDataTemplate<Wire>((_, _) => new CircuitConnection
            {
                [!BaseConnection.SourceProperty] = new Binding("Source.Anchor"),
                [!BaseConnection.TargetProperty] = new Binding("Target.Anchor"),
            }),
        };
        _window = new Window { Width = 600, Height = 400 };
        // Nodify's default theme has to be merged before FindResource below can find the
        // ItemContainer theme to base on.
        _window.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://Nodify/")) { Source = new Uri("avares://Nodify/Themes/Generic.axaml") });
        // Based on the default container theme, adding only the Location binding. Placement
        // therefore comes from Item.Location, and the drag test reads the moved position from
        // there.
        _editor.ItemContainerTheme = new ControlTheme(typeof(ItemContainer))
        {
            BasedOn = (ControlTheme?)_window.FindResource(typeof(ItemContainer)),
            Setters = { new Setter(ItemContainer.LocationProperty, new Binding("Location")) },
        };
        _window.Content = _editor;
        _window.Show();
        Settle();
    }

    private static FuncDataTemplate<Port> PortTemplate<T>() where T : Connector, new() =>
        new((_, _) => new T
        {
            [!NodeInput.HeaderProperty] = new Binding("Title"),
            [!Connector.AnchorProperty] = new Binding("Anchor") { Mode = BindingMode.OneWayToSource },
        });

    private void Settle()
    {
        // Several passes are needed because anchors are only known after a layout, and the wire
        // then needs another layout and dispatcher run to pick them up.
        for (var i = 0; i < 3; i++)
        {
            _window.UpdateLayout();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
    }

    private Point Centre(Control control) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), _window)!.Value;

    /// <summary>A point on the node's header, away from its connectors.</summary>
    private Point HeaderOf(Item item) => ContainerOf(item).TranslatePoint(new Point(12, 8), _window)!.Value;

    private T Find<T>() where T : Control => _editor.GetVisualDescendants().OfType<T>().Single();

    private ItemContainer ContainerOf(Item item) => (ItemContainer)_editor.ContainerFromItem(item)!;

    [AvaloniaFact]
    public void Editor_shows_both_nodes_their_connectors_and_the_wire_between_them()
    {
        Assert.Equal(2, _editor.GetVisualDescendants().OfType<Node>().Count());
        Assert.Equal("out", Find<NodeOutput>().Header);
        Assert.Equal("in", Find<NodeInput>().Header);
        Assert.True(ContainerOf(_a).Bounds.Contains(_out.Anchor));
        Assert.True(ContainerOf(_b).Bounds.Contains(_in.Anchor));
        var wire = Find<CircuitConnection>();
        Assert.Equal((_out.Anchor, _in.Anchor), (wire.Source, wire.Target));
    }

    [AvaloniaFact]
    public void Dragging_from_an_output_to_an_input_runs_the_connection_command_with_both_connectors()
    {
        _window.MouseDown(Centre(Find<NodeOutput>()), MouseButton.Left);
        _window.MouseMove(Centre(Find<NodeInput>()));
        _window.MouseUp(Centre(Find<NodeInput>()), MouseButton.Left);

        // The command parameter is the pair (source, target) as the connectors' data items.
        Assert.Equal<object?>(((object?)_out, (object?)_in), Assert.Single(_connect.Calls));
    }

    [AvaloniaFact]
    public void Clicking_nodes_updates_the_bound_selection()
    {
        _window.MouseDown(HeaderOf(_b), MouseButton.Left);
        _window.MouseUp(HeaderOf(_b), MouseButton.Left);
        Assert.Equal([_b], _selected);

        // With Control held, the click adds to the selection instead of replacing it, and the
        // earlier item stays first.
        _window.MouseDown(HeaderOf(_a), MouseButton.Left, RawInputModifiers.Control);
        _window.MouseUp(HeaderOf(_a), MouseButton.Left, RawInputModifiers.Control);
        Assert.Equal([_b, _a], _selected);
    }

    [AvaloniaFact]
    public void Dragging_a_node_moves_it_and_runs_the_drag_command()
    {
        var from = HeaderOf(_a);
        _window.MouseDown(from, MouseButton.Left);
        _window.MouseMove(from + new Point(30, 10));
        _window.MouseUp(from + new Point(30, 10), MouseButton.Left);

        // 20+30 and 20+10: the node moves by exactly the mouse offset.
        Assert.Equal(new Point(50, 30), _a.Location);
        Assert.Single(_dragged.Calls);
    }
}
