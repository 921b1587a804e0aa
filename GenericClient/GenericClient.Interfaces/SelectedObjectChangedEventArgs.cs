/*
 * Event data carrying the selected object untyped; set by the constructor and still writable
 * afterwards.
 */
using System;

namespace GenericClient.Interfaces
{
    public class SelectedObjectChangedEventArgs :EventArgs
    {
        public SelectedObjectChangedEventArgs(Object selectedObject)
        {
            SelectedObject = selectedObject;
        }

        public Object SelectedObject { get; set; }
    }

}
