// Stand-in for Prism.DryIoc's PrismApplication (package not served here): on startup it builds the
// container, registers the Prism services, lets the application register its types, then creates,
// sets and shows the shell window.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism.DryIoc
{
    public abstract class PrismApplication : Application
    {
        public IContainerProvider Container { get; private set; } = null!;

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var container = new Container();
            container.RegisterInstance(typeof(IContainerExtension), container);
            container.RegisterInstance(typeof(IContainerProvider), container);
            // Made here, on the UI thread, so its UIThread subscriptions are posted to this thread.
            container.RegisterInstance(typeof(IEventAggregator), new EventAggregator());
            container.RegisterSingleton(typeof(IRegionManager), typeof(RegionManagerService));
            container.RegisterSingleton(typeof(IDialogService), typeof(DialogService));
            ContainerLocator.Current = container;
            Container = container;

            RegisterTypes(container);

            Window shell = CreateShell();
            if (shell is null)
                return;
            RegionManager.SetRegionManager(shell, container.Resolve<IRegionManager>());
            MainWindow = shell;
            shell.Show();
        }
    }
}
