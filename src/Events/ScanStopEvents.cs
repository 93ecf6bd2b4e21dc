/*
 * Three event-argument types, for collection complete, collection started and scan completed; each
 * carries only a message string.
 */
using System;

namespace SolmeLix.Events
{

    public class CollectionCompleteEvent : EventArgs
    {
        public string msg;
    }

    public class CollectionStartedEvent : EventArgs
    {
        public string msg;
    }

    public class ScanCompletedEvent : EventArgs
    {
        public string msg;
    }

}
