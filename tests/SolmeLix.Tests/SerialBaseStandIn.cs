/*
 * Starts serialbase.py from the test output folder under python3 with the given kind, and takes
 * the port name from the first line the script prints. Use publishes one or more such ports
 * through SerialPortStream.PortsVariable, joined with semicolons. Dispose closes the script's
 * standard input and waits a bounded time for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RJCP.IO.Ports;

namespace SolmeLix.Tests
{
    /// <summary>The serial base stand-in (stubs/serialbase), started on a pseudo-terminal.</summary>
    internal sealed class SerialBaseStandIn : IDisposable
    {
        private readonly Process mProcess;

        public SerialBaseStandIn(string kind)
        {
            var script = Path.Combine(AppContext.BaseDirectory, "serialbase.py");
            mProcess = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {kind}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            // ReadLine blocks until the script prints its first line, so the constructor returns
            // only once a port name is known.
            Port = mProcess.StandardOutput.ReadLine();
        }

        public string Port { get; }

        /// <summary>Points the serial port listing at the given stand-ins.</summary>
        public static void Use(params SerialBaseStandIn[] bases)
        {
            // The environment variable is process-wide, so it affects every port listing until Use
            // is called again.
            Environment.SetEnvironmentVariable(SerialPortStream.PortsVariable, string.Join(";", bases.Select(b => b.Port)));
        }

        public void Dispose()
        {
            mProcess.StandardInput.Close();
            // The wait is bounded at 5000 ms; Dispose then releases the Process object whether or
            // not the script has exited.
            mProcess.WaitForExit(5000);
            mProcess.Dispose();
        }
    }
}
