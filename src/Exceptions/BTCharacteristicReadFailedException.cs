/*
 * Exception type with the three standard constructors, which pass the message and inner exception
 * through to Exception; it adds no state.
 */
using System;

namespace SolmeLix.Exceptions
{

    public class BTCharacteristicReadFailedException : Exception
    {

        public BTCharacteristicReadFailedException()
        { }

        public BTCharacteristicReadFailedException(string message)
            : base(message)
        { }

        public BTCharacteristicReadFailedException(string message, Exception inner)
            : base(message, inner)
        { }

    }

}
