/*
 * Exception type offering parameterless, message and message-plus-inner constructors, all
 * forwarded to Exception unchanged.
 */
using System;

namespace SolmeLix.Exceptions
{

    public class BTSensorDoesNotExistException : Exception
    {

        public BTSensorDoesNotExistException()
        { }

        public BTSensorDoesNotExistException(string message)
            : base(message)
        { }

        public BTSensorDoesNotExistException(string message, Exception inner)
            : base(message, inner)
        { }

    }

}
