/*
 * Runs the desktop start-up: a MainWindow first shows a PreparationViewModel, which stages a
 * bundle on the thread pool. It then builds a child Autofac scope holding the shell services and
 * swaps the window's DataContext to the ShellViewModel. A shared CancellationTokenSource links
 * window closing, preparation and shutdown. The closing handler is detached at handoff, so after
 * that DesktopLifetime governs the window.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Evrizo.Infrastructure.Local;
using Serilog;

namespace Evrizo.Ade
{
    /// <summary>
    /// services is the root container; a successful preparation opens a child scope from it for the
    /// shell.
    /// </summary>
    internal sealed class App(ILifetimeScope services) : Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // With explicit shutdown the process outlives a closed or never-shown window, so
                // each exit path here calls desktop.Shutdown itself.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Start(desktop);
            }
            base.OnFrameworkInitializationCompleted();
        }

        private void Start(IClassicDesktopStyleApplicationLifetime desktop)
        {
            var paths = services.Resolve<AdePaths>();
            var options = services.Resolve<LaunchOptions>();
            var window = new MainWindow();
            var closing = new CancellationTokenSource();

            // Background launches never resolve StartupMotion and pass an already-completed false.
            var motion = options.Background
                ? Task.FromResult(false)
                : services.Resolve<StartupMotion>().IsAllowedAsync(closing.Token);
            var prepare = new PreparationViewModel(
                services.Resolve<ILogger>(),
                motion,
                async () =>
                {
                    var bundle = await Task.Run(
                        () => Bundle.Stage(AppContext.BaseDirectory, paths, closing.Token));
                    // A close during staging has cancelled the token; returning here skips
                    // building the shell scope.
                    if (closing.IsCancellationRequested) return;
                    var scope = services.BeginLifetimeScope(builder =>
                    {
                        builder.RegisterInstance(new HostConnector(paths, bundle));
                        builder.RegisterInstance(new Autostart(bundle, paths)).As<IAutostart>();
                        builder.RegisterType<ShellLink>().As<IShellLink>().SingleInstance();
                        builder.RegisterType<ShellViewModel>();
                    });
                    var view = scope.Resolve<ShellViewModel>();
                    var link = scope.Resolve<IShellLink>();
                    // One-shot handler: it detaches on the first connection and then prunes
                    // bundles off the UI thread.
                    void connected()
                    {
                        link.Connected -= connected;
                        _ = Task.Run(() => Bundle.Prune(paths, bundle));
                    }
                    link.Connected += connected;

                    // The handoff: the preparation content is replaced outright.
                    window.Closing -= onWindowClosing;
                    window.DataContext = view;
                    new DesktopLifetime(window, view, desktop).Start(
                        services.Resolve<DesktopInstance>(), options,
                        scope.Resolve<IAutostart>());

                    // The scope owns the ViewModel for the rest of the process.
                    desktop.Exit += (_, _) => scope.Dispose();
                });
            // A cancelled run ends the process, and a failed background run shows the hidden
            // window so the failure is visible.
            prepare.Finished += () =>
            {
                if (closing.IsCancellationRequested)
                    desktop.Shutdown();
                else if (prepare.Failed && !window.IsVisible)
                    window.Show();
            };
            window.Closing += onWindowClosing;
            window.DataContext = prepare;
            desktop.Exit += (_, _) => closing.Dispose();

            // Window first, then its content.
            if (!options.Background) window.Show();
            // Background priority lets the shown window render before preparation starts.
            Dispatcher.UIThread.Post(async () => await prepare.Run(), DispatcherPriority.Background);

            // The first close cancels and keeps the window open, and shutdown waits for Finished
            // unless preparation already failed. A later close returns early and goes through.
            void onWindowClosing(object? _, WindowClosingEventArgs args)
            {
                if (closing.IsCancellationRequested) return;
                closing.Cancel();
                args.Cancel = true;
                if (window.DataContext is PreparationViewModel { Failed: true })
                    Dispatcher.UIThread.Post(() => desktop.Shutdown());
            }
        }
    }
}
