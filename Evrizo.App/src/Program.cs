/*
 * Entry point that first lets Velopack run its hooks, then builds the Autofac container and starts
 * the Avalonia desktop app with it. On exit or on an exception, it disposes the container and
 * flushes the Serilog log.
 */
using System;
using System.Runtime.InteropServices;
using Autofac;
using Avalonia;
using ReactiveUI.Avalonia;
using Velopack;

namespace Evrizo.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();

        var container = Bootstrapper.BuildContainer();
        try
        {
            return BuildAvaloniaApp(container).StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            container.Dispose();
            Serilog.Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp(Autofac.IContainer container)
        => AppBuilder.Configure(() => new App(container))
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// This overload creates App without a container and adds ReactiveUI, which the container
    /// overload does not.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .UseReactiveUI(_ => { })
            .LogToTrace();
}
