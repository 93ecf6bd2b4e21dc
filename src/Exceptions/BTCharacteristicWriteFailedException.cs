/*
 * Exception type with the usual three constructors, which forward the message and inner exception
 * to Exception without adding state.
 */
using System;

namespace SolmeLix.Exceptions
{

    public class BTCharacteristicWriteFailedException : Exception
    {

        public BTCharacteristicWriteFailedException()
        { }

        public BTCharacteristicWriteFailedException(string message)
            : base(message)
        { }

        public BTCharacteristicWriteFailedException(string message, Exception inner)
            : base(message, inner)
        { }

    }

}
