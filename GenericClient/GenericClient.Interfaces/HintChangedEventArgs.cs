/*
 * Event data holding a hint string, set by the constructor and writable afterwards.
 */
using System;

namespace GenericClient.Interfaces
{
    public class HintChangedEventArgs : EventArgs
    {
        public HintChangedEventArgs(string hint)
        {
            Hint = hint;
        }

        public string Hint { get; set; }
    }
}
