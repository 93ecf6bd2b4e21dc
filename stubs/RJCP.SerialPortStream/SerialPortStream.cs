// Replacement for the outside package RJCP.SerialPortStream, which no registry serves here. Written from the
// project's one caller (src/Utils/Trigno/TrignoLiteSerialComm.cs) with only the members it calls; the port work is
// handed on to System.IO.Ports. GetPortDescriptions lists the machine's serial ports with the USB description Linux
// gives in sysfs, plus the ports named by the environment variable SOLMELIX_SERIAL_PORTS
// ("port[=description];..." with "USB Serial Device" as the default description), which is how a stand-in
// serial base on a pseudo-terminal is found.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RJCP.IO.Ports
{
    public enum Parity { None, Odd, Even, Mark, Space }

    public enum StopBits { One = 1, Two = 2, One5 = 3 }

    public enum Handshake { None, XOn, Rts, RtsXOn }

    public class PortDescription
    {
        public PortDescription(string port, string description)
        {
            Port = port;
            Description = description;
        }

        public string Port { get; }
        public string Description { get; }
    }

    public class SerialPortStream
    {
        public const string PortsVariable = "SOLMELIX_SERIAL_PORTS";

        private readonly System.IO.Ports.SerialPort mPort = new System.IO.Ports.SerialPort();
        private bool mRts, mDtr;
        public string PortName { get => mPort.PortName; set => mPort.PortName = value; }
        public int BaudRate { set => mPort.BaudRate = value; }
        public int DataBits { set => mPort.DataBits = value; }
        public Parity Parity { set => mPort.Parity = (System.IO.Ports.Parity)value; }
        public StopBits StopBits
        {
            set => mPort.StopBits = value == StopBits.One5 ? System.IO.Ports.StopBits.OnePointFive : (System.IO.Ports.StopBits)value;
        }
        public Handshake Handshake
        {
            set => mPort.Handshake = value == Handshake.XOn ? System.IO.Ports.Handshake.XOnXOff
                : value == Handshake.Rts ? System.IO.Ports.Handshake.RequestToSend
                : value == Handshake.RtsXOn ? System.IO.Ports.Handshake.RequestToSendXOnXOff : System.IO.Ports.Handshake.None;
        }
        public int ReadTimeout { set => mPort.ReadTimeout = value; }
        public int WriteTimeout { set => mPort.WriteTimeout = value; }
        public Encoding Encoding { set => mPort.Encoding = value; }
        public bool IsOpen => mPort.IsOpen;
        public int BytesToRead => mPort.BytesToRead;

        // Modem lines are applied after Open; a pseudo-terminal has none and refuses them.
        public bool RtsEnable { set { mRts = value; ApplyLines(); } }
        public bool DtrEnable { set { mDtr = value; ApplyLines(); } }

        public void Open()
        {
            mPort.Open();
            ApplyLines();
        }

        public void Close() => mPort.Close();

        public void Write(byte[] buffer, int offset, int count) => mPort.Write(buffer, offset, count);

        /// <summary>
        /// Waits for all of count bytes (or the read timeout), as the caller reads a whole packet in one call.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            var got = 0;
            while (got < count)
                got += mPort.Read(buffer, offset + got, count - got);
            return got;
        }

        public void DiscardInBuffer() => mPort.DiscardInBuffer();

        public void DiscardOutBuffer() => mPort.DiscardOutBuffer();

        public PortDescription[] GetPortDescriptions()
        {
            var ports = new List<PortDescription>();
            foreach (var name in System.IO.Ports.SerialPort.GetPortNames().Distinct())
                ports.Add(new PortDescription(name, UsbDescription(name)));
            var extra = Environment.GetEnvironmentVariable(PortsVariable) ?? "";
            foreach (var entry in extra.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(new[] { '=' }, 2);
                ports.Add(new PortDescription(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "USB Serial Device"));
            }
            return ports.ToArray();
        }

        private void ApplyLines()
        {
            if (!mPort.IsOpen)
                return;
            try
            {
                mPort.RtsEnable = mRts;
                mPort.DtrEnable = mDtr;
            }
            catch (IOException)
            {
            }
        }

        // The interface or product string of the USB device behind a tty (sysfs), or "" when Linux gives none.
        private static string UsbDescription(string port)
        {
            var link = realpath(Path.Combine("/sys/class/tty", Path.GetFileName(port), "device"), IntPtr.Zero);
            if (link == IntPtr.Zero)
                return "";
            var dir = Marshal.PtrToStringAnsi(link);
            free(link);
            try
            {
                for (var level = 0; level < 3 && dir != null; level++, dir = Path.GetDirectoryName(dir))
                {
                    foreach (var file in new[] { "interface", "product" })
                    {
                        var path = Path.Combine(dir, file);
                        if (File.Exists(path))
                            return File.ReadAllText(path).Trim();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
            return "";
        }

        [DllImport("libc")]
        private static extern IntPtr realpath(string path, IntPtr resolved);

        [DllImport("libc")]
        private static extern void free(IntPtr ptr);
    }
}
