/*
 * Exception type with the usual three constructors, all forwarding to Exception with no added
 * state.
 */
using System;

namespace SolmeLix.Exceptions
{

    public class BaseUSBBusyException : Exception
    {

        public BaseUSBBusyException()
        { }

        public BaseUSBBusyException(string message)
            : base(message)
        { }

        public BaseUSBBusyException(string message, Exception inner)
            : base(message, inner)
        { }

    }

}
