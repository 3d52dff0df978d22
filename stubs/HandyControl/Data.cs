// Stand-in for HandyControl's data types (package not served): the event argument and the
// balloon-tip kind that src names.
using System.Windows;

namespace HandyControl.Data
{
    public enum NotifyIconInfoType
    {
        None,
        Info,
        Warning,
        Error
    }

    public class FunctionEventArgs<T> : RoutedEventArgs
    {
        public FunctionEventArgs(T info)
        {
            Info = info;
        }

        public FunctionEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }

        public T Info { get; set; } = default!;
    }
}
