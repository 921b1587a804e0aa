/*
 * Event data holding one settable IConnection, the connection now current.
 */
using System;

namespace GenericClient.Interfaces
{
    public class CurrentConnectionChangedEventArgs : EventArgs
    {
        public IConnection Connection { get; set; }
    }
}
