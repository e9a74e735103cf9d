/*
 * Entry point of the desktop process. It resolves folders from the arguments and exits early when
 * DesktopEntry declines to start. Otherwise it sets up logging, culture and an Autofac container,
 * then runs the Avalonia app until it closes. If a paired desktop path was set during the run,
 * another detached process starts with the same arguments. Unhandled exceptions are logged by type
 * as fatal and rethrown.
 */
using Autofac;
using Avalonia;
using Evrizo.Infrastructure.Local;
using ReactiveUI.Avalonia;
using ReactiveUI.Builder;

namespace Evrizo.Ade;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack's startup hook runs before anything touches the paths or the instance marker.
        Velopack.VelopackApp.Build().Run();

        var paths = AdePaths.FromArgs(args);
        paths.Prepare();
        LaunchOptions ParseArgs()
        {
            // A trailing --project with nothing after it yields null instead of throwing, and a
            // given value is made absolute against the current directory.
            var index = Array.IndexOf(args, "--project");
            var value = index >= 0 ? args.ElementAtOrDefault(index + 1) : null;
            return new LaunchOptions(value is null ? null : Path.GetFullPath(value), args.Contains("--background"));
        }

        using var instance = new DesktopInstance(paths.Root);
        var options = ParseArgs();
        // When DesktopEntry declines, the process returns 0 before any log is created; the using
        // still disposes the instance.
        if (!DesktopEntry.ShouldStart(instance, options.Project))
            return 0;

        using var logger = DesktopLog.Create(paths.Root);
        logger.Information("ADE desktop starting (background: {Background})", options.Background);
        try
        {
            var code = Run(args, paths, instance, options, logger);
            logger.Information("ADE desktop stopped with exit code {ExitCode}", code);
            return code;
        }
        catch (Exception error)
        {
            logger.Fatal("ADE desktop terminated unexpectedly ({ErrorType})", error.GetType().FullName!);
            throw;
        }
    }

    private static int Run(string[] args, AdePaths paths, DesktopInstance instance, LaunchOptions options, Serilog.ILogger log)
    {
        var workspace = new WorkspaceStore(paths);

        // The culture comes from the restored workspace language and becomes the default for
        // threads that set none, so it is in place before the UI starts.
        var culture = Shared.Ade.AdeLanguage.Resolve(workspace.Restore().Language).Culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        var builder = new Autofac.ContainerBuilder();
        builder.RegisterInstance(workspace).As<IWorkspaceStore>();
        // ExternallyOwned stops disposing the container from disposing the logger and the
        // instance, since Main's using statements own both.
        builder.RegisterInstance(log).As<Serilog.ILogger>().ExternallyOwned();

        // ReactiveUI runs on Splat's default resolver; nothing of the desktop is resolved through it.
        RxAppBuilder.CreateReactiveUIBuilder().WithAvalonia().BuildApp();
        builder.RegisterType<Infrastructure.Process.SystemProcessRunner>().As<Core.Abstractions.IProcessRunner>();
        builder.RegisterType<StartupMotion>();
        builder.RegisterInstance(paths);
        builder.RegisterInstance(instance).ExternallyOwned();
        builder.RegisterInstance(options);
        using var services = builder.Build();
        var exit = AppBuilder
            .Configure<App>(() => new App(services))
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
        // PairedDesktop is read only after the UI loop returns, so it must be set while the app is
        // running.
        if (options.PairedDesktop is { } desktopPath)
        {
            // Release this folder's single-instance marker before spawning the other
            // window of the pair, or it would find this process still running.
            instance.Dispose();
            Infrastructure.Process.DetachedProcessLauncher.Start(desktopPath, args, Environment.CurrentDirectory);
        }

        return exit;
    }
}
