/*
 * Exception type with the three standard constructors, which pass the message and inner exception
 * to Exception.
 */
using System;

namespace SolmeLix.Exceptions
{
    public class ChannelBindingException : Exception
    {
        public ChannelBindingException()
        { }

        public ChannelBindingException(string message)
            : base(message)
        { }

        public ChannelBindingException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
