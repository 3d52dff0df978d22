/*
 * A Freezable wrapper exposing one bindable Data property; CreateInstanceCore returns a fresh
 * instance, as Freezable cloning requires.
 */
using System.Windows;

namespace DalroTia.Resources.Helper;

public class BindingProxy : Freezable
{
    protected override Freezable CreateInstanceCore() => new BindingProxy();
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }
}
