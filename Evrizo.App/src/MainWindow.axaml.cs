using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Evrizo.App.ViewModels;
using Evrizo.App.Views;
using Nodify;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;

namespace Evrizo.App;

public partial class MainWindow : Window
{
	private IDisposable? _handlers;
	private IDisposable? _wizardHandler;
	private bool _closeApproved;

	public MainWindow()
	{
		// The connector themes and the badge and output-connector templates are built in code; the
		// markup names them, so they are in place before it loads.
		Resources[typeof(NodeInput)] = CreateNodeInputTheme();
		Resources[typeof(NodeOutput)] = CreateNodeOutputTheme();
		Resources["OutputConnectorTemplate"] = new FuncDataTemplate<ConnectorViewModel>((_, _) => BuildConnectorOutput(this));
		Resources["BadgeTemplate"] = new FuncDataTemplate<ScopeBadgeViewModel>((_, _) => BuildScopeBadge());
		Resources["BadgePanel"] = new FuncTemplate<Panel?>(() => (Panel)BuildHorizontalStack());
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;
		Closing += OnClosing;
		// Tunnel routing with handledEventsToo lets the window see canvas presses before Nodify,
		// even ones Nodify has already marked handled.
		NodeCanvas.AddHandler(
			InputElement.PointerPressedEvent,
			OnCanvasPointerPressed,
			RoutingStrategies.Tunnel,
			handledEventsToo: true);
	}

	// Custom chrome: caption buttons (the traffic lights are hidden in XAML).
	private void OnMinimizeClick(object? sender, RoutedEventArgs e) =>
		WindowState = WindowState.Minimized;

	private void OnMaximizeClick(object? sender, RoutedEventArgs e) =>
		WindowState = WindowState == WindowState.Maximized
			? WindowState.Normal
			: WindowState.Maximized;

	private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

	// ---- Clipboard shortcuts --------------------------------------------
	// These live on the canvas (not behind the code pane), so we react to the
	// bubbling keydown rather than KeyBindings — that way a TextEditor caret
	// add/remove inside code mode keeps its own copy/paste/delete. Selection
	// copy/paste/delete is only meaningful in BlueGraph mode.
	private async void OnCanvasKeyDown(object? sender, KeyEventArgs e)
	{
		// Only acts when the active document is in graph mode; in code mode the keys fall through
		// so the text editor keeps its own clipboard and delete handling.
		if (DataContext is not ShellViewModel { ActiveDocument.IsCodeMode: false } shell)
			return;

		var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control)
			|| e.KeyModifiers.HasFlag(KeyModifiers.Meta);
		var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
		var editor = shell.Editor;

		// Ctrl+Shift+Z must be tested before plain Ctrl+Z, or the undo branch would also catch the
		// shifted chord and redo would never run from it.
		if (ctrl && shift && e.Key == Key.Z)
			editor.RedoCommand.Execute().Subscribe(_ => { }, _ => { });
		else if (ctrl && e.Key == Key.Z)
			editor.UndoCommand.Execute().Subscribe(_ => { }, _ => { });
		else if (ctrl && e.Key == Key.Y)
			editor.RedoCommand.Execute().Subscribe(_ => { }, _ => { });
		else if (ctrl && e.Key == Key.C)
		{
			// Handled is set before the await so the key is marked as consumed while routing is
			// still under way; setting it after the clipboard call would come too late.
			e.Handled = true;
			await CopySelectionAsync(editor);
		}
		else if (ctrl && e.Key == Key.X)
		{
			e.Handled = true;
			// Cut removes nodes only when the copy reached the clipboard, so a failed or empty
			// copy never deletes the selection.
			if (await CopySelectionAsync(editor))
				editor.RemoveSelectedNodesCommand.Execute().Subscribe(_ => { }, _ => { });
		}
		else if (ctrl && e.Key == Key.V)
		{
			e.Handled = true;
			await PasteSelectionAsync(editor);
		}
		else if (ctrl && e.Key == Key.A)
			editor.SelectAllCommand.Execute().Subscribe(_ => { }, _ => { });
		else if (!ctrl && e.KeyModifiers == KeyModifiers.None
			&& (e.Key == Key.Delete || e.Key == Key.Back))
			editor.RemoveSelectedNodesCommand.Execute().Subscribe(_ => { }, _ => { });
		else
			return;

		e.Handled = true;
	}

	private async void OnCopyClick(object? sender, RoutedEventArgs e)
	{
		if (DataContext is ShellViewModel shell)
			await CopySelectionAsync(shell.Editor);
	}

	private async void OnCutClick(object? sender, RoutedEventArgs e)
	{
		if (DataContext is ShellViewModel shell
			&& await CopySelectionAsync(shell.Editor))
			shell.Editor.RemoveSelectedNodesCommand.Execute().Subscribe(_ => { }, _ => { });
	}

	private async void OnPasteClick(object? sender, RoutedEventArgs e)
	{
		if (DataContext is ShellViewModel shell)
			await PasteSelectionAsync(shell.Editor);
	}

	private async System.Threading.Tasks.Task<bool> CopySelectionAsync(GraphEditorViewModel editor)
	{
		var text = editor.CopySelection();
		// Returns false when nothing is selected or no clipboard exists, which keeps cut from
		// removing anything.
		if (text is null || Clipboard is null)
			return false;
		try
		{
			await Clipboard.SetTextAsync(text);
			return true;
		}
		catch
		{
			return false; // no clipboard available (e.g. headless)
		}
	}

	private async System.Threading.Tasks.Task PasteSelectionAsync(GraphEditorViewModel editor)
	{
		// Paste is skipped while the editor is busy, and any clipboard failure is swallowed so a
		// paste can never crash the window.
		if (editor.IsBusy || Clipboard is null)
			return;
		try
		{
			editor.PasteSelection(await Clipboard.TryGetTextAsync());
		}
		catch { }
	}

	// The title strip is custom chrome: drag to move, double-click the empty strip
	// to maximise/restore. Interactive children (the caption buttons) keep their clicks.
	private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
			|| IsInteractiveTitleBarSource(e.Source))
			return;

		if (e.ClickCount == 2)
		{
			OnMaximizeClick(sender, e);
			e.Handled = true;
			return;
		}

		BeginMoveDrag(e);
	}

	internal static bool IsInteractiveTitleBarSource(object? source)
	{
		// Walks from the press source up through its visual ancestors, so a press on text inside a
		// button still counts as a press on the button.
		return source is Visual visual
			&& visual.GetSelfAndVisualAncestors()
				.Any(element => element is Button or MenuItem);
	}

	private void OnDataContextChanged(object? sender, EventArgs e)
	{
		// Handlers from the previous shell are disposed before the new one is wired, so
		// interactions never reach a window state that has been replaced.
		_handlers?.Dispose();
		_handlers = null;
		_wizardHandler?.Dispose();
		_wizardHandler = null;

		if (DataContext is not ShellViewModel shell)
			return;

		_handlers = new CompositeDisposable
		{
			shell.OpenFlow.RegisterHandler(async ctx =>
			{
				var files = await StorageProvider.OpenFilePickerAsync(new()
				{
					Title = "Open Flow",
					AllowMultiple = false,
					FileTypeFilter = new[]
					{
						new Avalonia.Platform.Storage.FilePickerFileType("Evrizo Flow")
						{
							Patterns = new[] { "*.knodrflow" },
						},
					},
				});
				// Cancelling the picker gives null, and a file with no local path also gives null
				// through TryGetLocalPath.
				ctx.SetOutput(files.Count > 0 ? files[0].TryGetLocalPath() : null);
			}),
			shell.OpenProjectFolder.RegisterHandler(async ctx =>
			{
				var folders = await StorageProvider.OpenFolderPickerAsync(new()
				{
					Title = "Open Evrizo Project",
					AllowMultiple = false,
				});
				ctx.SetOutput(folders.Count > 0 ? folders[0].TryGetLocalPath() : null);
			}),
			// New Project: the dialog collects folder + starter; the folder pick itself
			// is the dialog's own Browse button.
			shell.ShowNewProject.RegisterHandler(async ctx =>
			{
				var window = new NewProjectWindow();
				ctx.SetOutput(await window.ShowDialog<NewProjectRequest?>(this));
			}),
			shell.SaveFlowAs.RegisterHandler(async ctx =>
			{
				var file = await StorageProvider.SaveFilePickerAsync(new()
				{
					Title = "Save Flow As",
					SuggestedFileName = ctx.Input,
					DefaultExtension = "knodrflow",
					FileTypeChoices = new[]
					{
						new Avalonia.Platform.Storage.FilePickerFileType("Evrizo Flow")
						{
							Patterns = new[] { "*.knodrflow" },
						},
					},
				});
				ctx.SetOutput(file?.TryGetLocalPath());
			}),
			// The Save & Continue / Discard / Cancel prompt when closing or
			// switching flows with unsaved changes.
			shell.ConfirmUnsaved.RegisterHandler(async ctx =>
				ctx.SetOutput(await PromptUnsavedAsync())),
			shell.ShowError.RegisterHandler(async ctx =>
			{
				await ShowMessageAsync("Error", ctx.Input);
				ctx.SetOutput(Unit.Default);
			}),
			shell.ShowSettings.RegisterHandler(async ctx =>
			{
				var window = new SettingsWindow { DataContext = ctx.Input };
				await window.ShowDialog(this);
				ctx.SetOutput(Unit.Default);
			}),
			shell.ShowProjectConfig.RegisterHandler(async ctx =>
			{
				var window = new ProjectConfigWindow { DataContext = ctx.Input };
				await window.ShowDialog(this);
				ctx.SetOutput(Unit.Default);
			}),
			// Wire the editor's wizard interactions whenever the
			// editor changes (switching BlueGraph <-> Code mode rebuilds it).
			shell.WhenAnyValue(s => s.Editor)
				.Subscribe(WireEditorWizard),
		};
	}

	/// <summary>
	/// Wires <see cref="GraphEditorViewModel.ShowWizard"/> — the Node Wizard is a
	/// modal dialog, shown here and resolved with whether a node was added.
	/// Also wires ShowRunInputs / ShowFlowRunInputs for the run-input dialogs
	/// and CanvasFocusRequested for auto-focus after Add Flow Contract.
	/// </summary>
	private void WireEditorWizard(GraphEditorViewModel? editor)
	{
		// Handlers on the old editor are removed first, so two editors never both answer the same
		// dialog interactions.
		_wizardHandler?.Dispose();
		_wizardHandler = null;
		// A null editor leaves every wizard and dialog interaction unwired.
		if (editor is null)
			return;

		var wizardHandler = editor.ShowWizard.RegisterHandler(async ctx =>
		{
			var window = new NodeWizardWindow { DataContext = ctx.Input };
			ctx.SetOutput(await window.ShowDialog<bool>(this));
		});

		var runInputsHandler = editor.ShowRunInputs.RegisterHandler(async ctx =>
		{
			var window = new NodeRunInputsWindow { DataContext = ctx.Input };
			ctx.SetOutput(await window.ShowDialog<bool>(this));
		});

		var flowRunInputsHandler = editor.ShowFlowRunInputs.RegisterHandler(async ctx =>
		{
			var window = new FlowRunInputsWindow { DataContext = ctx.Input };
			ctx.SetOutput(await window.ShowDialog<bool>(this));
		});

		var scopeDeleteHandler = editor.ConfirmScopeDelete.RegisterHandler(async ctx =>
		{
			var window = new ScopeDeleteConfirmWindow { DataContext = ctx.Input };
			ctx.SetOutput(await window.ShowDialog<bool>(this));
		});

		var flowContractDeleteHandler = editor.ConfirmFlowContractDelete.RegisterHandler(async ctx =>
		{
			var window = new FlowContractDeleteConfirmWindow { DataContext = ctx.Input };
			ctx.SetOutput(await window.ShowDialog<bool>(this));
		});

		// After Add Flow Contract, the canvas should be focusable so
		// the user can select the new contract nodes immediately.
		var canvasFocusSubscription = editor.CanvasFocusRequested.Subscribe(_ => NodeCanvas.Focus());

		_wizardHandler = new CompositeDisposable(
			wizardHandler, runInputsHandler, flowRunInputsHandler,
			scopeDeleteHandler, flowContractDeleteHandler, canvasFocusSubscription);
	}

	/// <summary>
	/// Double-click a node body to open its editor window. The first click of the
	/// pair selects the node (tunnelled before Nodify handles it), so by the second
	/// click of a double-click the selection is already correct.
	/// </summary>
	private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (DataContext is not ShellViewModel shell)
			return;

		if (e.ClickCount == 2 && e.GetCurrentPoint(NodeCanvas).Properties.IsLeftButtonPressed)
		{
			var node = ResolveNode(e);
			if (node is not null)
			{
				var editor = shell.Editor;
				// Posted to the dispatcher so the edit window opens after Nodify has finished with
				// this press, not in the middle of handling it.
				Dispatcher.UIThread.Post(
					() => editor.EditNodeCommand.Execute(node).Subscribe(_ => { }, _ => { }));
			}
			// A double-click never goes on to the breakpoint test, even when no node is found.
			return;
		}

		// A single click on the breakpoint gutter toggles the breakpoint and
		// stops the press reaching Nodify (which would start a marquee selection).
		if (e.ClickCount == 1
			&& e.GetCurrentPoint(NodeCanvas).Properties.IsLeftButtonPressed
			&& ((e.Source as Visual)?.GetSelfAndVisualAncestors()
				.OfType<Control>()
				.Any(c => c.Tag as string == "BreakpointGutter") ?? false))
		{
			var node = ResolveNode(e);
			if (node is not null)
			{
				shell.Editor.ToggleBreakpointCommand.Execute(node)
					.Subscribe(_ => { }, _ => { });
				// Handled only when a node was found, so a gutter press outside any node still
				// reaches Nodify.
				e.Handled = true;
			}
		}
	}

	// A port's menu with no items is not opened: no empty right-click menu.
	private void OnConnectorContextMenuOpening(object? sender, CancelEventArgs e)
	{
		if ((sender as ContextMenu)?.DataContext is ConnectorViewModel
			{
				ContextMenuItems: { Count: 0 },
			})
			e.Cancel = true;
	}

	/// <summary>
	/// The Nodify item wrapper doesn't expose the node's DataContext, so find the
	/// NodeViewModel in the press's visual ancestry instead.
	/// </summary>
	private static NodeViewModel? ResolveNode(PointerPressedEventArgs e) =>
		(e.Source as Visual)?.GetSelfAndVisualAncestors()
			.OfType<Control>()
			.Select(c => c.DataContext)
			.OfType<NodeViewModel>()
			.FirstOrDefault();

	// ---- Close confirmation ------------------------------------------

	private async void OnClosing(object? sender, WindowClosingEventArgs e)
	{
		// A second Close() from inside this handler re-enters OnClosing; the flag lets that pass
		// through instead of cancelling again and prompting forever.
		if (_closeApproved || DataContext is not ShellViewModel shell)
			return;

		// Closing is cancelled up front because the handler is async and the event cannot wait for
		// the prompt; the window closes later only through the Close() call below.
		e.Cancel = true;
		try
		{
			if (await shell.TryCloseAsync())
			{
				_closeApproved = true;
				Close();
			}
		}
		catch { }
	}

	/// <summary>
	/// Save &amp; Continue / Discard / Cancel. Save acts on the active flow.
	/// </summary>
	private System.Threading.Tasks.Task<SaveDiscardCancel> PromptUnsavedAsync()
	{
		var tcs = new System.Threading.Tasks.TaskCompletionSource<SaveDiscardCancel>();
		var dialog = new Window
		{
			Title = "Unsaved changes",
			SizeToContent = SizeToContent.WidthAndHeight,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			CanResize = false,
		};

		// Starts as Cancel, so closing the dialog without pressing a button gives Cancel.
		SaveDiscardCancel result = SaveDiscardCancel.Cancel;
		var buttons = new StackPanel
		{
			Orientation = Avalonia.Layout.Orientation.Horizontal,
			Children =
			{
				MakeChoice("Save", SaveDiscardCancel.Save),
				MakeChoice("Discard", SaveDiscardCancel.Discard),
				MakeChoice("Cancel", SaveDiscardCancel.Cancel),
			},
		};
		dialog.Content = new StackPanel
		{
			Margin = new Thickness(16),
			Spacing = 12,
			Children =
			{
				new TextBlock { Text = "Save changes to the current flow before continuing?" },
				buttons,
			},
		};
		// The user closing the window counts as Cancel.
		dialog.Closed += (_, _) => tcs.TrySetResult(result);
		// ShowDialog is not awaited here; the returned task completes through the Closed handler
		// instead.
		dialog.ShowDialog(this);
		return tcs.Task;

		Button MakeChoice(string label, SaveDiscardCancel choice)
		{
			var button = new Button { Content = label, MinWidth = 90 };
			button.Click += (_, _) =>
			{
				// The result is stored before Close so the Closed handler reports the chosen
				// button.
				result = choice;
				dialog.Close();
			};
			return button;
		}
	}

	/// <summary>Shows a small modal message dialog.</summary>
	private System.Threading.Tasks.Task ShowMessageAsync(string title, string message)
	{
		var dialog = new Window
		{
			Title = title,
			SizeToContent = SizeToContent.WidthAndHeight,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			CanResize = false,
		};
		var ok = new Button
		{
			Content = "OK",
			MinWidth = 90,
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
		};
		ok.Click += (_, _) => dialog.Close();
		dialog.Content = new StackPanel
		{
			Margin = new Thickness(16),
			Spacing = 12,
			MaxWidth = 480,
			Children =
			{
				new TextBlock
				{
					Text = message,
					TextWrapping = Avalonia.Media.TextWrapping.Wrap,
				},
				ok,
			},
		};
		return dialog.ShowDialog(this);
	}
}
