/*
 * Exception type with parameterless, message and inner-exception constructors forwarding to
 * Exception.
 */
using System;

namespace SolmeLix.Exceptions
{

    public class ComponentException : Exception
    {

        public ComponentException()
        { }

        public ComponentException(string message)
            : base(message)
        { }

        public ComponentException(string message, Exception inner)
            : base(message, inner)
        { }

    }

}
