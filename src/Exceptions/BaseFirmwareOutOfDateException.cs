/*
 * Exception type with parameterless, message and inner-exception constructors forwarded to
 * Exception; it holds no extra state.
 */
using System;

namespace SolmeLix.Exceptions
{
    public class BaseFirmwareOutOfDateException : Exception
    {
        public BaseFirmwareOutOfDateException()
        { }

        public BaseFirmwareOutOfDateException(string message)
            : base(message)
        { }

        public BaseFirmwareOutOfDateException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
