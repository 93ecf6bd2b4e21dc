/*
 * Exception type with the three standard constructors, which pass everything through to Exception
 * unchanged.
 */
using System;

namespace SolmeLix.Exceptions
{
    public class BaseMemoryCorruptException : Exception
    {
        public BaseMemoryCorruptException()
        { }

        public BaseMemoryCorruptException(string message)
            : base(message)
        { }

        public BaseMemoryCorruptException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
