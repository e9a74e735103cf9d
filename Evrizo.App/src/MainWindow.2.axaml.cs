/*
 * Builds the main window's graph-editor resources in code, hooks tunnel-routed pointer handlers
 * onto the tab strip, and connects the shell view model's editor to dialogs and focus changes. The
 * constructor registers converters, the connection template and two control themes before
 * InitializeComponent, so they are already in the window's resources when the markup loads. Once
 * the window is loaded, editor interactions are answered with modal windows owned by this window.
 * Those windows take the interaction input as their data context and return a bool. Save prompts
 * and selection-delete confirmations are exposed as awaitable methods.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Evrizo.App.Converters;
using Evrizo.App.ViewModels;
using Evrizo.App.Views;
using Nodify;
using ReactiveUI;

namespace Evrizo.App
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            AddGraphResources();
            InitializeComponent();
            // Tunnel routing runs these handlers on the way down from the window, so the strip
            // sees presses, moves and releases before the tab items inside it can handle them.
            TabStrip.AddHandler(PointerPressedEvent, OnTabStripPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            TabStrip.AddHandler(PointerMovedEvent, OnTabStripPointerMoved, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            TabStrip.AddHandler(PointerReleasedEvent, OnTabStripPointerReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            DataContextChanged += OnShellDataContextChanged;
        }

        private void AddGraphResources()
        {
            Resources["NodeStatusToBrushConverter"] = new NodeStatusToBrushConverter();
            Resources["IconKeyToGeometryConverter"] = new IconKeyToGeometryConverter();
            // Each ConnectionViewModel gets a fresh CircuitConnection; the template ignores its
            // arguments and relies on the bindings resolving against the data context it is
            // applied to.
            Resources["ConnectionTemplate"] = new FuncDataTemplate<ConnectionViewModel>((_, _) => BuildConnection());
            Resources["ContextMenuItemTheme"] = BuildContextMenuItemTheme();
            Resources["NodeContainerTheme"] = BuildNodeContainerTheme();
        }

        private Control BuildConnection()
        {
            var connection = new CircuitConnection();
            // Binding to the anchors of the view model's Source and Target makes the wire follow
            // its endpoints when they move.
            connection.Bind(BaseConnection.SourceProperty, new Binding("Source.Anchor"));
            connection.Bind(BaseConnection.TargetProperty, new Binding("Target.Anchor"));
            connection.Stroke = this.FindResource("EvrizoAccentBrush") as IBrush;
            connection.Fill = this.FindResource("EvrizoAccentBrush") as IBrush;
            connection.StrokeThickness = 2;

            var menu = new ContextMenu();
            menu.Bind(ItemsControl.ItemsSourceProperty, new Binding("ContextMenuItems"));
            // The theme registered under this key by AddGraphResources is looked up when the
            // template runs, which is after registration.
            menu.ItemContainerTheme = this.FindResource("ContextMenuItemTheme") as ControlTheme;
            connection.ContextMenu = menu;
            return connection;
        }

        /// <summary>
        /// Based on the default MenuItem theme, so only the bindings change; binding Items lets an
        /// item view model supply nested submenu items.
        /// </summary>
        private ControlTheme BuildContextMenuItemTheme() => new ControlTheme(typeof(MenuItem))
        {
            BasedOn = this.FindResource(typeof(MenuItem)) as ControlTheme,
            Setters =
            {
                new Setter(HeaderedSelectingItemsControl.HeaderProperty, new Binding("Header")),
                new Setter(MenuItem.CommandProperty, new Binding("Command")),
                new Setter(MenuItem.CommandParameterProperty, new Binding("CommandParameter")),
                new Setter(ItemsControl.ItemsSourceProperty, new Binding("Items")),
            },
        };

        /// <summary>
        /// Binds each node container's position and selection to its node view model and gives it a
        /// border brush whose alpha byte is zero, so the outline shows only through the
        /// accent-coloured selected border.
        /// </summary>
        private ControlTheme BuildNodeContainerTheme() => new ControlTheme(typeof(ItemContainer))
        {
            BasedOn = this.FindResource(typeof(ItemContainer)) as ControlTheme,
            Setters =
            {
                new Setter(ItemContainer.LocationProperty, new Binding("Location")),
                new Setter(ItemContainer.IsSelectedProperty, new Binding("IsSelected")),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(ItemContainer.SelectedBrushProperty, this.FindResource("EvrizoAccentBrush")),
                new Setter(ItemContainer.SelectedBorderThicknessProperty, new Avalonia.Thickness(2, 2, 2, 2)),
            },
        };

        /// <summary>
        /// Runs on every data context change; the posted check drops a request if the window has
        /// since switched to a shell with a different editor. A null active document still focuses
        /// the canvas here.
        /// </summary>
        private void OnShellDataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is ShellViewModel shell)
            {
                shell.Editor.NodeSurfaceFocusRequested.Subscribe(_ =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (DataContext is ShellViewModel s && s.Editor == shell.Editor)
                        {
                            if (s.ActiveDocument?.IsCodeMode != true)
                                NodeCanvas.Focus();
                        }
                    }));
            }
        }

        private void OnScopeSummaryNodeClicked(object? sender, RoutedEventArgs e) => (DataContext as ShellViewModel)?.Editor.HandleScopeSummaryClicked();

        /// <summary>
        /// One snapshot is recorded before any removal, so it holds the graph as it was before the
        /// batch.
        /// </summary>
        private void OnViewportDropDelete(object? sender, RoutedEventArgs e)
        {
            var editor = (DataContext as ShellViewModel)?.Editor;
            if (editor?.SelectedGraph == null) return;
            editor.RecordUndoSnapshot();
            // ToList copies the selection first, so removing nodes does not change the sequence
            // being enumerated.
            foreach (var n in editor.SelectedGraph.Nodes.Where(x => x.IsSelected).ToList())
                editor.RemoveNode(n);
        }

        /// <summary>
        /// The Scope tab handler passes false and the Flow tab handler below passes true.
        /// </summary>
        private void OnParamsTabScopeClick(object? sender, RoutedEventArgs e) =>
            (DataContext as ShellViewModel)?.Properties.SelectInspectorTab(false);

        private void OnParamsTabFlowClick(object? sender, RoutedEventArgs e) =>
            (DataContext as ShellViewModel)?.Properties.SelectInspectorTab(true);

        private void OnSearchResultClicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is ShellViewModel s && s.Outputs.Search.CurrentItem is SearchResult r)
            {
                // ReactiveCommand.Execute returns a cold observable, so the Subscribe call is what
                // actually runs the command.
                s.Outputs.GoToSearchResultCommand.Execute(r).Subscribe();
                if (this is Avalonia.Controls.Window { } win)
                    win.Activate();
            }
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            if (DataContext is not ShellViewModel shell) return;

            // Each dialog returns false from ShowDialog<bool> when it is closed without a result,
            // and that false becomes the interaction output.
            shell.Editor.RunNodeWizardInteraction.RegisterHandler(async ctx =>
            {
                var win = new NodeWizardWindow();
                win.DataContext = ctx.Input;
                ctx.SetOutput(await win.ShowDialog<bool>(this));
            });
            shell.Editor.RunNodeInputsInteraction.RegisterHandler(async ctx =>
            {
                var win = new NodeRunInputsWindow();
                win.DataContext = ctx.Input;
                ctx.SetOutput(await win.ShowDialog<bool>(this));
            });
            shell.Editor.RunFlowInputsInteraction.RegisterHandler(async ctx =>
            {
                var win = new FlowRunInputsWindow();
                win.DataContext = ctx.Input;
                ctx.SetOutput(await win.ShowDialog<bool>(this));
            });
            shell.Editor.ConfirmScopeDeleteInteraction.RegisterHandler(async ctx =>
            {
                // The interaction input's Message becomes the prompt text, and the user's answer
                // is handed back as the output.
                var confirmed = await ConfirmAsync("Delete scope pair", ctx.Input.Message);
                ctx.SetOutput(confirmed);
            });
            shell.Editor.ConfirmFlowContractDeleteInteraction.RegisterHandler(async ctx =>
            {
                var confirmed = await ConfirmAsync("Delete flow contract", ctx.Input.Message);
                ctx.SetOutput(confirmed);
            });
            var editor = shell.Editor;
            // Unlike the subscription in OnShellDataContextChanged, this one requires IsCodeMode
            // to be exactly false, so the canvas is not focused when there is no active document.
            editor.NodeSurfaceFocusRequested.Subscribe(_ =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (DataContext is ShellViewModel s && s.Editor == editor)
                    {
                        if (s.ActiveDocument?.IsCodeMode == false)
                            NodeCanvas.Focus();
                    }
                }));
        }

        /// <summary>
        /// Three-button dirty prompt: Save / Don't Save / Cancel.
        /// </summary>
        internal Task<SaveDiscardCancel> PromptSaveDiscardCancelAsync(string title, string message)
        {
            // The task completes from a button click or from the dialog closing; the dialog itself
            // is shown without awaiting it.
            var tcs = new TaskCompletionSource<SaveDiscardCancel>();
            var dialog = new Window
            {
                Title = title,
                Width = 360,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
            };
            Button Btn(string text, SaveDiscardCancel result)
            {
                var button = new Button
                {
                    Content = text,
                    MinWidth = 90,
                    Margin = new Avalonia.Thickness(4),
                };
                // The result is set before Close, so the Closed handler's later TrySetResult does
                // nothing and the chosen button wins.
                button.Click += (_, _) => { tcs.TrySetResult(result); dialog.Close(); };
                return button;
            }
            var stack = new StackPanel { Spacing = 12, Margin = new Avalonia.Thickness(16) };
            stack.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            stack.Children.Add(new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 8,
                Children =
                {
                    Btn("Save", SaveDiscardCancel.Save),
                    Btn("Don't Save", SaveDiscardCancel.DiscardChanges),
                    Btn("Cancel", SaveDiscardCancel.Cancel),
                },
            });
            dialog.Content = stack;
            // Closing the window any other way, such as from the title bar, resolves the prompt as
            // Cancel.
            dialog.Closed += (_, _) => tcs.TrySetResult(SaveDiscardCancel.Cancel);
            dialog.ShowDialog(this);
            return tcs.Task;
        }

        /// <summary>
        /// Returns null when the dialog yields false, which includes closing it without a result.
        /// </summary>
        public async Task<(bool ok, int nodeDeletes, int edgeDeletes)?> ConfirmSelectionDeleteAsync(string name, int nodeCount, int edgeCount)
        {
            var vm = new ConfirmSelectionDeleteViewModel(name, nodeCount, edgeCount);
            var win = new ConfirmSelectionDeleteWindow { DataContext = vm };
            var ok = await win.ShowDialog<bool>(this);
            // The delete counts come from the view model after the dialog closes, not from the
            // nodeCount and edgeCount arguments.
            return ok ? (true, vm.NodeDeletes, vm.EdgeDeletes) : null;
        }
    }
}
