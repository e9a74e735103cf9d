using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>The shell's life in the process: it starts the shell on the launch's project, keeps the
/// window alive behind a close (hidden while a tray icon can bring it back, minimised otherwise),
/// reports the window's visibility, shows forwarded launches, and ends the process on Exit or when
/// the workspace must move to a paired desktop.</summary>
internal sealed class DesktopLifetime(MainWindow window, ShellViewModel view, IClassicDesktopStyleApplicationLifetime desktop)
{
    private TrayIcon? icon;

    private TrayPresenter? presenter;

    private IDisposable? trayMonitor;

    private bool exiting;

    public void Start(DesktopInstance instance, LaunchOptions options, IAutostart autostart)
    {
        view.ExitRequested += Shutdown;
        view.PairedDesktopRequired += desktopPath =>
        {
            options.PairedDesktop = desktopPath;
            Shutdown();
        };
        window.Closing += OnClosing;
        window.PropertyChanged += (_, change) =>
        {
            if (change.Property == Visual.IsVisibleProperty || change.Property == Window.WindowStateProperty)
                _ = view.Show(window.IsVisible && window.WindowState != WindowState.Minimized);
        };
        view.PropertyChanged += OnViewChanged;
        instance.Forwarded += project => Dispatcher.UIThread.Post(() => Reveal(project));
        desktop.Exit += (_, _) => trayMonitor?.Dispose();

        // The registration is written again so it names the bundle this process runs from.
        if (view.Workspace.Autostart)
        {
            try { autostart.Set(true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { view.Rail.Fault = error.Message; }
        }

        view.Start(options.Project ?? view.Root);
        _ = view.Show(window.IsVisible && window.WindowState != WindowState.Minimized);
        _ = CheckTrayAsync();
        trayMonitor = TrayAvailability.Monitor(() => Dispatcher.UIThread.Post(() => _ = CheckTrayAsync()));
    }

    private void Shutdown()
    {
        exiting = true;
        desktop.Shutdown();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs args)
    {
        if (exiting) return;
        args.Cancel = true;
        if (view.Policy.OnClose(icon is not null) == CloseAction.Hide) window.Hide();
        else window.WindowState = WindowState.Minimized;
    }

    private void Reveal(string? project)
    {
        if (project is { Length: > 0 }) view.SelectProject(project);
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void OnViewChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ShellViewModel.Snapshot)) presenter?.Update(view.Snapshot);
    }

    /// <summary>Shows the tray icon while the desktop has a tray to show it in, and drops it
    /// when the tray goes away.</summary>
    private async Task CheckTrayAsync()
    {
        var available = await TrayAvailability.CheckAsync();
        if (available == icon is not null) return;
        if (!available)
        {
            TrayIcon.SetIcons(Application.Current!, []);
            icon!.Dispose();
            icon = null;
            presenter = null;
            // Without a tray a hidden window could not be brought back.
            if (!window.IsVisible && !exiting) window.Show();
            return;
        }

        var open = new NativeMenuItem();
        open.Click += async (_, _) =>
        {
            Reveal(null);
            if (presenter?.Target is { } target) await view.OpenAttention(target);
        };
        var close = new NativeMenuItem(AdeText.Get("Close"));
        close.Click += (_, _) => view.Exit.Execute().Subscribe();
        var menu = new NativeMenu();
        menu.Items.Add(open);
        menu.Items.Add(close);
        using var image = AssetLoader.Open(new Uri("avares://Evrizo.Ade/Assets/evrizo.png"));
        icon = new TrayIcon { Icon = new WindowIcon(new Bitmap(image)), Menu = menu };
        icon.Clicked += (_, _) => Reveal(null);
        TrayIcon.SetIcons(Application.Current!, [icon]);
        presenter = new TrayPresenter(new NativeTrayPresentation(icon, open));
        presenter.Update(view.Snapshot);
    }
}
