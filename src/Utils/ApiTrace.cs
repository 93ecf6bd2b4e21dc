using System;

namespace SolmeLix.Utils
{
    /// <summary>
    /// OFFLOAD API TRACE TO SDK ABSTRACTION LAYER
    /// </summary>
    internal static class ApiTrace
    {
        /// <summary>
        /// SDK INJECTION METHOD
        /// </summary>
        public static Action<string, object[]> TraceImplementation { get; set; }

        /// <summary>
        /// WRAPPED API TRACE CALL TO SDK METHOD
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Message(string format, params object[] args)
        {
            // When no implementation has been injected, messages are silently dropped.
            TraceImplementation?.Invoke(format, args);

        }
    }
}
