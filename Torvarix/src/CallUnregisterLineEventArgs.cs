/*
 * Event data holding a line name, fixed when the object is constructed.
 */
using System;

namespace Torvarix
{
    public class CallUnregisterLineEventArgs : EventArgs
    {
        public string LineName { get; private set; }

        public CallUnregisterLineEventArgs(string line)
        {
            // Stored as given, so null or empty names pass through unchanged.
            LineName = line;
        }

    }


}
