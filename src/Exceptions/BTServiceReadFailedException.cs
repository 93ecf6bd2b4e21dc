/*
 * Exception type with the three standard constructors, which forward to Exception; it carries no
 * extra fields.
 */
using System;

namespace SolmeLix.Exceptions
{

    public class BTServiceReadFailedException : Exception
    {

        public BTServiceReadFailedException()
        { }

        public BTServiceReadFailedException(string message) 
            : base(message)
        { }

        public BTServiceReadFailedException(string message, Exception inner)
            : base(message, inner)
        { }

    }

}
