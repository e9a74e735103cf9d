using System.Runtime.CompilerServices;
using Autofac;
using Avalonia.Threading;
using Evrizo.App;
using Evrizo.App.ViewModels;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;

namespace Evrizo.Tests.App;

/// <summary>The editor's container and shell, as the app builds them, beside a temporary folder.</summary>
public abstract class AppTestBase : IDisposable
{
    // The app's updater needs Velopack's start-up step, as Program.Main runs it.
    static AppTestBase() => Velopack.VelopackApp.Build().Run();

    protected readonly IContainer _container = Bootstrapper.BuildContainer();
    protected readonly ShellViewModel _shell;
    protected readonly string _dir;

    protected AppTestBase(string prefix)
    {
        _dir = Directory.CreateTempSubdirectory(prefix).FullName;
        // Each test has a UI dispatcher of its own, while ReactiveUI keeps the scheduler it was
        // first set up with.
        RxSchedulers.MainThreadScheduler = AvaloniaScheduler.For(Dispatcher.UIThread);
        _shell = _container.Resolve<ShellViewModel>();
    }

    public void Dispose()
    {
        _container.Dispose();
        Directory.Delete(_dir, true);
    }

    protected static string Example(string name, [CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../../examples", name));
}
