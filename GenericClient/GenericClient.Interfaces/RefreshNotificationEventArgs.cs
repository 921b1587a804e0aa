/*
 * Event data with a single settable string property named SomeProperty.
 */
using System;
using DynORM.Interfaces;

namespace GenericClient.Interfaces
{
    public class RefreshNotificationEventArgs : EventArgs
    {
        public string SomeProperty { get; set; }

    }
}
