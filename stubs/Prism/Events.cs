// Stand-in for Prism (Prism.Events): written for this project from its callers, not Prism's code.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out EventBase existing))
                {
                    existing = new TEventType();
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
    }

    public class SubscriptionToken
    {
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscriptions = new List<Action<TPayload>>();

        /// <summary>
        /// Subscribers are kept by strong reference and the empty token is tied to nothing, so only
        /// Unsubscribe removes them; Prism's default Subscribe holds a weak reference and its token
        /// can unsubscribe.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            lock (_subscriptions)
            {
                _subscriptions.Add(action);
            }
            return new SubscriptionToken();
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (_subscriptions)
            {
                int index = _subscriptions.FindIndex(s => s.Equals(subscriber));
                if (index >= 0)
                {
                    _subscriptions.RemoveAt(index);
                }
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] snapshot;
            lock (_subscriptions)
            {
                snapshot = _subscriptions.ToArray();
            }
            foreach (Action<TPayload> subscription in snapshot)
            {
                subscription(payload);
            }
        }
    }
}
