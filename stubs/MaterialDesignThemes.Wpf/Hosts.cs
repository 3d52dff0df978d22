// Stand-in for MaterialDesignThemes' DialogHost and DrawerHost (package not served): plain content
// controls. DrawerHost shows its right drawer beside the content while IsRightDrawerOpen is true.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Empty in this stub: no IsOpen, dialog content or overlay, unlike MaterialDesignThemes'
    /// DialogHost, which shows a dialog over its content.
    /// </summary>
    public class DialogHost : ContentControl
    {
    }

    /// <summary>
    /// Only a right drawer here, docked beside the content; MaterialDesignThemes' DrawerHost also
    /// has left, top and bottom drawers that open over the content.
    /// </summary>
    public class DrawerHost : ContentControl
    {
        public static readonly DependencyProperty RightDrawerContentProperty = DependencyProperty.Register(
            nameof(RightDrawerContent), typeof(object), typeof(DrawerHost), new PropertyMetadata(null));

        public static readonly DependencyProperty IsRightDrawerOpenProperty = DependencyProperty.Register(
            nameof(IsRightDrawerOpen), typeof(bool), typeof(DrawerHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private static readonly ControlTemplate DrawerTemplate = CreateTemplate();

        public DrawerHost()
        {
            Template = DrawerTemplate;
        }

        public object? RightDrawerContent
        {
            get => GetValue(RightDrawerContentProperty);
            set => SetValue(RightDrawerContentProperty, value);
        }

        public bool IsRightDrawerOpen
        {
            get => (bool)GetValue(IsRightDrawerOpenProperty);
            set => SetValue(IsRightDrawerOpenProperty, value);
        }

        /// <summary>
        /// A dock panel: the right drawer docked right (collapsed while closed), the content filling
        /// the rest.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            var right = new FrameworkElementFactory(typeof(ContentPresenter));
            right.SetValue(DockPanel.DockProperty, Dock.Right);
            right.SetBinding(ContentPresenter.ContentProperty,
                new Binding(nameof(RightDrawerContent)) { RelativeSource = RelativeSource.TemplatedParent });
            right.SetBinding(VisibilityProperty,
                new Binding(nameof(IsRightDrawerOpen)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            dock.AppendChild(right);
            dock.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var template = new ControlTemplate(typeof(DrawerHost)) { VisualTree = dock };
            template.Seal();
            return template;
        }
    }
}
