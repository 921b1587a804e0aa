using System;
using System.Collections.Generic;
using System.Linq;
using GenericClient.Interfaces;

namespace GenericClient
{
    /// <summary>
    /// Named events between modules and services. Handlers are called with the sender and the
    /// event's arguments; a handler's exception comes out wrapped in a TargetInvocationException.
    /// </summary>
    public class EventHub : IEventHub
    {
        private readonly Dictionary<string, List<Delegate>> handlers = new Dictionary<string, List<Delegate>>();

        public void RaiseEvent(string eventName, object sender, EventArgs e)
        {
            List<Delegate> subscribed;
            if (!handlers.TryGetValue(eventName, out subscribed))
                return;
            // A copy: handlers subscribe and unsubscribe while the event runs.
            foreach (Delegate handler in subscribed.ToList())
                handler.DynamicInvoke(sender, e);
        }

        public void Subscribe(string eventName, Delegate handler)
        {
            List<Delegate> subscribed;
            if (!handlers.TryGetValue(eventName, out subscribed))
                handlers.Add(eventName, subscribed = new List<Delegate>());
            subscribed.Add(handler);
        }

        public void Unsubscribe(string eventName, Delegate handler)
        {
            List<Delegate> subscribed;
            if (handlers.TryGetValue(eventName, out subscribed))
                subscribed.Remove(handler);
        }

        public IEnumerable<Type> DependedOn
        {
            get { return new List<Type>(); }
        }

        public void OnDependencySatisfied()
        {
        }
    }
}
