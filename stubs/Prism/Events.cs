// Stand-in for Prism.Events (package not served here): an event aggregator whose PubSubEvent
// delivers a payload to subscribers on the publisher's thread, the UI thread or a pool thread,
// through an optional filter, holding the subscriber weakly unless asked to keep it alive.
using System.Reflection;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();

        // UIThread subscriptions are posted to the context of the thread that made the aggregator;
        // without one they run on the publisher's thread.
        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { SynchronizationContext = _uiContext };
                    _events.Add(typeof(TEventType), existing);
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        internal SynchronizationContext? SynchronizationContext { get; set; }
    }

    /// <summary>
    /// Prism's token is IDisposable, unsubscribes on Dispose and can be passed to Unsubscribe; this
    /// one has no members, so only Unsubscribe(action) removes a subscription.
    /// </summary>
    public sealed class SubscriptionToken
    {
        internal SubscriptionToken()
        {
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Subscription> _subscriptions = new();

        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, Predicate<TPayload> filter)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false, filter);
        }

        /// <summary>
        /// Prism throws InvalidOperationException here for ThreadOption.UIThread when the
        /// aggregator was made without a synchronization context, while this stub accepts such a
        /// subscription.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload>? filter)
        {
            ArgumentNullException.ThrowIfNull(action);
            var subscription = new Subscription(
                new DelegateReference(action, keepSubscriberReferenceAlive),
                filter is null ? null : new DelegateReference(filter, keepSubscriberReferenceAlive),
                threadOption);
            lock (_subscriptions)
            {
                _subscriptions.Add(subscription);
            }
            return subscription.Token;
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (_subscriptions)
            {
                // Every subscription that matches the delegate is removed here, whereas Prism
                // removes only the first match.
                _subscriptions.RemoveAll(s => s.Action.Matches(subscriber));
            }
        }

        public bool Contains(Action<TPayload> subscriber)
        {
            lock (_subscriptions)
            {
                return _subscriptions.Any(s => s.Action.Matches(subscriber));
            }
        }

        public void Publish(TPayload payload)
        {
            List<(Action<TPayload> Action, Predicate<TPayload>? Filter, ThreadOption Option)> targets = new();
            lock (_subscriptions)
            {
                // Subscriptions whose subscriber (or filter owner) was collected are dropped here.
                for (int i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    var s = _subscriptions[i];
                    var action = (Action<TPayload>?)s.Action.Target;
                    var filter = (Predicate<TPayload>?)s.Filter?.Target;
                    if (action is null || (s.Filter is not null && filter is null))
                    {
                        _subscriptions.RemoveAt(i);
                        continue;
                    }
                    targets.Add((action, filter, s.ThreadOption));
                }
                targets.Reverse();
            }

            foreach (var (action, filter, option) in targets)
            {
                if (filter is null || filter(payload))
                    Dispatch(action, option, payload);
            }
        }

        private void Dispatch(Action<TPayload> action, ThreadOption option, TPayload payload)
        {
            switch (option)
            {
                case ThreadOption.UIThread when SynchronizationContext is not null:
                    SynchronizationContext.Post(_ => action(payload), null);
                    break;
                case ThreadOption.BackgroundThread:
                    Task.Run(() => action(payload));
                    break;
                default:
                    action(payload);
                    break;
            }
        }

        private sealed class Subscription
        {
            public Subscription(DelegateReference action, DelegateReference? filter, ThreadOption threadOption)
            {
                Action = action;
                Filter = filter;
                ThreadOption = threadOption;
            }

            public DelegateReference Action { get; }
            public DelegateReference? Filter { get; }
            public ThreadOption ThreadOption { get; }
            public SubscriptionToken Token { get; } = new();
        }
    }

    /// <summary>
    /// A delegate held strongly, or through a weak reference to its target so that subscribing does
    /// not keep the subscriber alive. Static methods have no target and are always held.
    /// </summary>
    internal sealed class DelegateReference
    {
        private readonly Delegate? _strong;
        private readonly WeakReference? _weakTarget;
        private readonly MethodInfo _method;
        private readonly Type _delegateType;

        public DelegateReference(Delegate @delegate, bool keepReferenceAlive)
        {
            _method = @delegate.Method;
            _delegateType = @delegate.GetType();
            if (keepReferenceAlive || @delegate.Target is null)
                _strong = @delegate;
            else
                _weakTarget = new WeakReference(@delegate.Target);
        }

        public Delegate? Target
        {
            get
            {
                if (_strong is not null)
                    return _strong;
                object? target = _weakTarget!.Target;
                return target is null ? null : Delegate.CreateDelegate(_delegateType, target, _method);
            }
        }

        public bool Matches(Delegate other)
        {
            if (other.Method != _method)
                return false;
            object? target = _strong is not null ? _strong.Target : _weakTarget!.Target;
            return ReferenceEquals(target, other.Target);
        }
    }
}
