/*
 * Exception type with the three standard constructors passed straight through to Exception.
 */
using System;

namespace SolmeLix.Exceptions
{

    public class PipelineException : Exception
    {

        public PipelineException()
        { }

        public PipelineException(string message) 
            : base(message)
        { }

        public PipelineException(string message, Exception inner)
            : base(message, inner)
        { }
    }

}
