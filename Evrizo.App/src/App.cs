/*
 * Avalonia application that loads its XAML markup in Initialize and, once the framework is ready
 * on a classic desktop lifetime, opens a main window bound to a ShellViewModel resolved from the
 * Autofac container passed in.
 */
using System.Reactive.Linq;
using Autofac;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform;
using ReactiveUI;
using Evrizo.App.ViewModels;
#pragma warning disable CS0169

namespace Evrizo.App
{
    public class App : Avalonia.Application
    {
        private readonly IContainer _container;

        /// <summary>
        /// With this constructor the container stays null, so no main window is created at startup.
        /// </summary>
        public App() { _container = null!; }

        public App(IContainer container) => _container = container;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && _container is not null)
            {
                desktop.MainWindow = new MainWindow
                {
                    DataContext = _container.Resolve<ShellViewModel>()
                };
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
