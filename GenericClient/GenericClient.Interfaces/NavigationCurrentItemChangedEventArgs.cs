/*
 * Event data with one settable untyped object, BLLref.
 */
using System;

namespace GenericClient.Interfaces
{
    public class NavigationCurrentItemChangedEventArgs : EventArgs
    {
        public Object BLLref { get; set; }
    }
}
