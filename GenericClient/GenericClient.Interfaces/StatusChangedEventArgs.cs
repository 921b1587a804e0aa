/*
 * Event data holding the previous and new status strings, both set by the constructor and writable
 * afterwards.
 */
using System;

namespace GenericClient.Interfaces
{
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(string oldStatus, string newStatus)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public string OldStatus { get; set; }

        public string NewStatus { get; set; }
    }
}
