/*
 * Exception type that also writes its message to ApiTrace when one is given. The parameterless
 * constructor logs nothing.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Exceptions
{

    public class TransformChainException : Exception
    {

        public TransformChainException()
        { }

        public TransformChainException(string message) 
            : base(message)
        {
            ApiTrace.Message(message);
        }

        /// <summary>
        /// Both messages are logged, so inner must be non-null here or reading its Message throws.
        /// </summary>
        public TransformChainException(string message, Exception inner)
            : base(message, inner)
        {
            ApiTrace.Message(message);
            ApiTrace.Message(inner.Message);
        }
    }

}
