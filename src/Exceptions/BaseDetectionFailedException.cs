/*
 * Exception type with the three usual constructors, passing the message and inner exception
 * straight to Exception.
 */
using System;

namespace SolmeLix.Exceptions
{
    public class BaseDetectionFailedException : Exception
    {
        public BaseDetectionFailedException()
        { }

        public BaseDetectionFailedException(string message)
            : base(message)
        { }

        public BaseDetectionFailedException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
