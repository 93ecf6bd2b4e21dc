/*
 * Exception type with the three usual constructors, which forward to Exception; it adds no
 * members.
 */
using System;

namespace SolmeLix.Exceptions
{
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException()
        { }

        public InvalidConfigurationException(string message)
            : base(message)
        { }

        public InvalidConfigurationException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
