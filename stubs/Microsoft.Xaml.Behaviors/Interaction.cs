// Stand-in for Microsoft.Xaml.Behaviors.Wpf (package not served here): event triggers that run a
// bound command, which is all the views use (Interaction.Triggers, EventTrigger, InvokeCommandAction).
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
{
    public static class Interaction
    {
        private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
            "ShadowTriggers", typeof(TriggerCollection), typeof(Interaction), new PropertyMetadata(null));

        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            if (obj.GetValue(TriggersProperty) is not TriggerCollection triggers)
            {
                triggers = new TriggerCollection(obj);
                obj.SetValue(TriggersProperty, triggers);
            }
            return triggers;
        }
    }

    public sealed class TriggerCollection : FreezableCollection<TriggerBase>
    {
        private readonly DependencyObject? _host;

        internal TriggerCollection(DependencyObject host)
        {
            _host = host;
            ((System.Collections.Specialized.INotifyCollectionChanged)this).CollectionChanged += (_, e) =>
            {
                // Triggers are attached only when they are added, and a removed trigger stays
                // attached here, whereas the library's trigger collection detaches removed
                // triggers.
                foreach (var trigger in e.NewItems?.OfType<TriggerBase>() ?? [])
                    trigger.Attach(_host);
            };
        }

        public TriggerCollection() { }

        protected override Freezable CreateInstanceCore() => new TriggerCollection();
    }

    [ContentProperty(nameof(Actions))]
    public abstract class TriggerBase : Animatable
    {
        public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
            nameof(Actions), typeof(FreezableCollection<TriggerAction>), typeof(TriggerBase));

        protected TriggerBase() => SetValue(ActionsProperty, new FreezableCollection<TriggerAction>());

        public FreezableCollection<TriggerAction> Actions => (FreezableCollection<TriggerAction>)GetValue(ActionsProperty);

        protected DependencyObject? AssociatedObject { get; private set; }

        internal void Attach(DependencyObject? host)
        {
            AssociatedObject = host;
            if (host != null) OnAttached();
        }

        protected abstract void OnAttached();

        protected void InvokeActions(object? parameter)
        {
            foreach (var action in Actions)
                action.Invoke(parameter);
        }
    }

    public class EventTrigger : TriggerBase
    {
        public string EventName { get; set; } = "Loaded";

        protected override void OnAttached()
        {
            // Only events of the associated object itself are found here; the library's
            // EventTrigger can also listen on another object through SourceObject or SourceName.
            var eventInfo = AssociatedObject!.GetType().GetEvent(EventName, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new ArgumentException($"Event '{EventName}' not found on {AssociatedObject.GetType().Name}.");
            var method = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!;
            eventInfo.AddEventHandler(AssociatedObject, Delegate.CreateDelegate(eventInfo.EventHandlerType!, this, method));
        }

        private void OnEvent(object? sender, EventArgs e) => InvokeActions(e);

        protected override Freezable CreateInstanceCore() => new EventTrigger();
    }

    public abstract class TriggerAction : Animatable
    {
        protected internal abstract void Invoke(object? parameter);
    }

    public sealed class InvokeCommandAction : TriggerAction
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            nameof(Command), typeof(ICommand), typeof(InvokeCommandAction));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            nameof(CommandParameter), typeof(object), typeof(InvokeCommandAction));

        public ICommand? Command
        {
            get => (ICommand?)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public bool PassEventArgsToCommand { get; set; }

        /// <summary>
        /// Event arguments are passed unchanged here; the library's InvokeCommandAction can also
        /// convert them through EventArgsConverter or EventArgsParameterPath.
        /// </summary>
        protected internal override void Invoke(object? parameter)
        {
            var argument = CommandParameter ?? (PassEventArgsToCommand ? parameter : null);
            if (Command?.CanExecute(argument) == true)
                Command.Execute(argument);
        }

        protected override Freezable CreateInstanceCore() => new InvokeCommandAction();
    }
}
