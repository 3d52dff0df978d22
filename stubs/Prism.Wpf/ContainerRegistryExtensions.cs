// Stand-in for Prism.Wpf's registration extensions (package not served here): a view registered for
// navigation, or a dialog view with its view model, under the view's type name.
using Prism.Services.Dialogs;

namespace Prism.Ioc
{
    public static class ContainerRegistryWpfExtensions
    {
        /// <summary>Navigation to the name typeof(TView).Name resolves a new TView from the container.</summary>
        public static void RegisterForNavigation<TView>(this IContainerRegistry containerRegistry)
        {
            containerRegistry.Register(typeof(object), typeof(TView), typeof(TView).Name);
        }

        /// <summary>ShowDialog(typeof(TView).Name, ...) shows a TView whose DataContext is a TViewModel.</summary>
        public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry containerRegistry)
            where TViewModel : IDialogAware
        {
            containerRegistry.Register(typeof(object), typeof(TView), typeof(TView).Name);
            containerRegistry.Register(typeof(IDialogAware), typeof(TViewModel), typeof(TView).Name);
        }
    }
}
