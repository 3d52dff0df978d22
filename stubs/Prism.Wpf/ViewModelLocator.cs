// Stand-in for Prism.Wpf's ViewModelLocator (package not served here): AutoWireViewModel="True" on a
// view X.Views.Y sets its DataContext to X.ViewModels.YViewModel (YView -> YViewModel) of the same
// assembly, resolved from the application's container.
using System.Windows;
using Prism.Ioc;

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty =
            DependencyProperty.RegisterAttached("AutoWireViewModel", typeof(bool), typeof(ViewModelLocator),
                new PropertyMetadata(false, OnAutoWireViewModelChanged));

        public static bool GetAutoWireViewModel(DependencyObject obj) => (bool)obj.GetValue(AutoWireViewModelProperty);

        public static void SetAutoWireViewModel(DependencyObject obj, bool value) => obj.SetValue(AutoWireViewModelProperty, value);

        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not true || d is not FrameworkElement view)
                return;

            Type? viewModelType = GetViewModelType(view.GetType());
            IContainerExtension? container = ContainerLocator.Current;
            if (viewModelType is null || container is null)
                return;

            view.DataContext = container.Resolve(viewModelType);
        }

        private static Type? GetViewModelType(Type viewType)
        {
            string? ns = viewType.Namespace;
            const string views = ".Views";
            // A view must sit directly in a namespace ending in .Views, so X.Views.Sub.AView finds
            // nothing, whereas Prism replaces .Views. anywhere in the full type name.
            if (ns is null || !ns.EndsWith(views, StringComparison.Ordinal))
                return null;

            string name = viewType.Name.EndsWith("View", StringComparison.Ordinal) ? viewType.Name + "Model" : viewType.Name + "ViewModel";
            return viewType.Assembly.GetType(ns[..^views.Length] + ".ViewModels." + name);
        }
    }
}
