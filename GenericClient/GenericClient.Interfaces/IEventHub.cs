/*
 * Name-keyed publish and subscribe service contract; handlers are plain Delegates bound to an
 * event name string.
 */
using System;
using DynORM.Interfaces;

namespace GenericClient.Interfaces
{
    public interface IEventHub : IService 
    {
        void RaiseEvent(string eventName, object sender, EventArgs e);
        void Subscribe(string eventName, Delegate handler);
        void Unsubscribe(string eventName, Delegate handler);
    }
}
