/*
 * Exception type with parameterless, message and inner-exception constructors that simply forward
 * to Exception.
 */
using System;

namespace SolmeLix.Exceptions
{
    public class SensorFirmwareOutOfDateException : Exception
    {
        public SensorFirmwareOutOfDateException()
        { }

        public SensorFirmwareOutOfDateException(string message)
            : base(message)
        { }

        public SensorFirmwareOutOfDateException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
