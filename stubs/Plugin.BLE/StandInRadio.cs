// Stand-in for the host's Bluetooth radio behind Plugin.BLE (no registry serves the package here).
// CrossBluetoothLE.Current.Adapter is a plain radio whose peripherals are stand-in sensors. Which sensors are
// in range comes from the environment variable SOLMELIX_BT_SENSORS, a comma-separated list of hardware
// revision strings (e.g. "30,14"); without it no sensor is found. Each sensor offers the device information
// service and the sensor service with the characteristics that TrignoBtDataSource reads and writes.
// Writes to the requested frame interval (04) and supervision timeout (14) are taken over into the current
// ones (03, 13). Mode 0x01 or 0x02 written to 02 starts streaming, mode 0x00 or 0xFE stops it. While it
// streams, the sensor notifies on 01 one packet per frame interval in the layout FrameBuilder parses:
// [length, frame number (16-bit big-endian, from 1), flags, payload, checksum]. The payload follows the
// configuration written to 05-08, 09, 0F, 10 and 15: one block per analog channel, then accelerometer,
// gyroscope, magnetometer (x, y, z per sample) and orientation (w, x, y, z per sample, then a 16-bit
// accuracy). Each block holds its samples' bits packed from the least significant bit up, rounded up to
// whole bytes. The n-th sample of each channel (n from 0) is (2^(bits-1) + n) mod 2^bits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public sealed class CrossBluetoothLE
    {
        private static readonly Lazy<CrossBluetoothLE> mCurrent = new Lazy<CrossBluetoothLE>(() => new CrossBluetoothLE());

        public static CrossBluetoothLE Current => mCurrent.Value;

        public IAdapter Adapter { get; } = new StandInAdapter();
    }
}

namespace Plugin.BLE.Abstractions
{
    public class StandInAdapter : IAdapter
    {
        public const string SensorsSetting = "SOLMELIX_BT_SENSORS";

        private readonly object mLock = new object();
        private readonly Dictionary<string, StandInSensor> mSensors = new Dictionary<string, StandInSensor>();
        private readonly List<IDevice> mConnected = new List<IDevice>();
        private CancellationTokenSource mScan;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        /// <summary>
        /// This stub never raises this event, whereas the real adapter raises it when an
        /// established link drops.
        /// </summary>
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        public event EventHandler ScanTimeoutElapsed;

        public int ScanTimeout { get; set; } = 10000;

        public bool IsScanning { get; private set; }

        public IReadOnlyList<IDevice> ConnectedDevices
        {
            get { lock (mLock) return mConnected.ToArray(); }
        }

        public async Task StartScanningForDevicesAsync()
        {
            var scan = new CancellationTokenSource();
            mScan = scan;
            IsScanning = true;
            // Unlike a real scan, which reports devices as their advertisements arrive, this stub
            // reports every listed sensor that is not connected at once, before the wait starts.
            foreach (var sensor in SensorsInRange().Where(s => !ConnectedDevices.Contains(s)))
            {
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = sensor });
            }
            try
            {
                await Task.Delay(ScanTimeout, scan.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                IsScanning = false;
            }
            ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
        }

        public Task StopScanningForDevicesAsync()
        {
            mScan?.Cancel();
            IsScanning = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only records the device in the connected list: no link is made, and connecting never
        /// fails or throws DeviceConnectionException as the real adapter can.
        /// </summary>
        public Task ConnectToDeviceAsync(IDevice device)
        {
            lock (mLock)
            {
                if (mConnected.Contains(device))
                {
                    return Task.CompletedTask;
                }
                mConnected.Add(device);
            }
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            lock (mLock)
            {
                if (!mConnected.Remove(device))
                {
                    return Task.CompletedTask;
                }
            }
            (device as StandInSensor)?.StopStreaming();
            DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        private List<StandInSensor> SensorsInRange()
        {
            var revisions = (Environment.GetEnvironmentVariable(SensorsSetting) ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).ToList();
            lock (mLock)
            {
                var inRange = new List<StandInSensor>();
                for (int i = 0; i < revisions.Count; i++)
                {
                    var key = i + ":" + revisions[i];
                    if (!mSensors.ContainsKey(key))
                    {
                        mSensors[key] = new StandInSensor(i, revisions[i]);
                    }
                    inRange.Add(mSensors[key]);
                }
                return inRange;
            }
        }
    }

    /// <summary>A stand-in sensor: its GATT services and its data stream.</summary>
    public class StandInSensor : IDevice
    {
        private static readonly Guid InfoService = Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb");
        private static readonly Guid SensorService = Guid.Parse("13e1de00-662d-4219-be0c-7b1b71c12082");

        private readonly Dictionary<Guid, StandInService> mServices = new Dictionary<Guid, StandInService>();
        private readonly Dictionary<int, StandInCharacteristic> mSensorChars = new Dictionary<int, StandInCharacteristic>();
        private readonly Dictionary<int, long> mSampleCounts = new Dictionary<int, long>();
        private CancellationTokenSource mStream;

        public StandInSensor(int index, string hardwareRevision)
        {
            Id = Guid.Parse($"5eb70000-0000-0000-0000-{index + 1:D12}");
            Name = $"Trigno stand-in {index + 1}";
            var info = new StandInService();
            info.Add(Info(0x2a29), Encoding.UTF8.GetBytes("Stand-in"), null);
            info.Add(Info(0x2a24), Encoding.UTF8.GetBytes("Trigno stand-in"), null);
            info.Add(Info(0x2a25), Encoding.UTF8.GetBytes($"SI{index + 1:D5}"), null);
            info.Add(Info(0x2a27), Encoding.UTF8.GetBytes(hardwareRevision), null);
            info.Add(Info(0x2a26), Encoding.UTF8.GetBytes("1.0.0"), null);
            mServices[InfoService] = info;

            var sensor = new StandInService();
            for (int c = 0x01; c <= 0x17; c++)
            {
                mSensorChars[c] = sensor.Add(Guid.Parse($"13e1de{c:x2}-662d-4219-be0c-7b1b71c12082"), new byte[0], OnWrite);
            }
            mSensorChars[0x03].Value = new byte[] { 0x98, 0x3A, 0x00, 0x00 };
            mSensorChars[0x0c].Value = BitConverter.GetBytes((ushort)3900);
            mSensorChars[0x13].Value = BitConverter.GetBytes((ushort)4000);
            mServices[SensorService] = sensor;
        }

        public Guid Id { get; }

        public string Name { get; }

        public Task<IService> GetServiceAsync(Guid id)
        {
            return Task.FromResult<IService>(mServices.TryGetValue(id, out var service) ? service : null);
        }

        internal void StopStreaming()
        {
            mStream?.Cancel();
            mStream = null;
        }

        private static Guid Info(int uuid16) => Guid.Parse($"0000{uuid16:x4}-0000-1000-8000-00805f9b34fb");

        private void OnWrite(StandInCharacteristic c)
        {
            int number = mSensorChars.First(x => x.Value == c).Key;
            if (number == 0x04 || number == 0x14)
            {
                mSensorChars[number - 1].Value = c.Value;
            }
            else if (number == 0x02 && c.Value.Length > 0)
            {
                if ((c.Value[0] == 0x01 || c.Value[0] == 0x02) && mStream == null)
                {
                    mStream = new CancellationTokenSource();
                    var token = mStream.Token;
                    Task.Run(() => Stream(token));
                }
                else if (c.Value[0] == 0x00 || c.Value[0] == 0xFE)
                {
                    StopStreaming();
                }
            }
        }

        private async Task Stream(CancellationToken token)
        {
            mSampleCounts.Clear();
            var clock = Stopwatch.StartNew();
            uint frame = 0;
            while (!token.IsCancellationRequested)
            {
                var current = mSensorChars[0x03].Value;
                double interval = current.Length == 4 ? BitConverter.ToInt32(current, 0) / 1e6 : 0.0075;
                while (!token.IsCancellationRequested && frame < clock.Elapsed.TotalSeconds / interval)
                {
                    frame++;
                    mSensorChars[0x01].Notify(Packet(frame));
                }
                try
                {
                    await Task.Delay(5, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        private byte[] Packet(uint frame)
        {
            var payload = Payload();
            var packet = new byte[payload.Length + 5];
            packet[0] = (byte)packet.Length;
            packet[1] = (byte)(frame >> 8);
            packet[2] = (byte)frame;
            packet[3] = 0;
            Array.Copy(payload, 0, packet, 4, payload.Length);
            int sum = 0;
            for (int i = 0; i < packet.Length - 1; i++)
            {
                sum += packet[i];
            }
            sum = (sum >> 8) + (sum & 255);
            sum = (sum >> 8) + (sum & 255);
            sum = (sum >> 8) + (sum & 255);
            packet[packet.Length - 1] = (byte)(sum ^ 0xFF);
            return packet;
        }

        private byte[] Payload()
        {
            var bytes = new List<byte>();
            int channel = 0;
            for (int a = 0; a < 4; a++, channel++)
            {
                var c = mSensorChars[0x05 + a].Value;
                if (c.Length == 9)
                {
                    int rate = c[0] | c[1] << 8, update = c[7] | c[8] << 8;
                    Block(bytes, (c[4] != 0 ? update : rate) * c[3], 1, c[2], channel, 0);
                }
            }
            foreach (var imu in new[] { 0x09, 0x0F, 0x10 })
            {
                var c = mSensorChars[imu].Value;
                if (c.Length >= 4)
                {
                    Block(bytes, c[0] | c[1] << 8, 3, c[2], channel, 0);
                }
                channel += 3;
            }
            var o = mSensorChars[0x15].Value;
            if (o.Length == 4 && (o[0] | o[1] << 8) > 0)
            {
                Block(bytes, o[0] | o[1] << 8, 4, o[2], channel, 16);
            }
            return bytes.ToArray();
        }

        /// <summary>Appends one block: samples x axes values of size bits, then (if any) a tail value.</summary>
        private void Block(List<byte> bytes, int samples, int axes, int size, int firstChannel, int tailSize)
        {
            var bits = new List<bool>();
            for (int s = 0; s < samples; s++)
            {
                for (int x = 0; x < axes; x++)
                {
                    Put(bits, firstChannel + x, size);
                }
            }
            if (tailSize > 0)
            {
                Put(bits, firstChannel + axes, tailSize);
            }
            for (int i = 0; i < bits.Count; i += 8)
            {
                byte b = 0;
                for (int j = 0; j < 8 && i + j < bits.Count; j++)
                {
                    b |= (byte)(bits[i + j] ? 1 << j : 0);
                }
                bytes.Add(b);
            }
        }

        private void Put(List<bool> bits, int channel, int size)
        {
            mSampleCounts.TryGetValue(channel, out long n);
            mSampleCounts[channel] = n + 1;
            long value = ((1L << (size - 1)) + n) & ((1L << size) - 1);
            for (int i = 0; i < size; i++)
            {
                bits.Add(((value >> i) & 1) != 0);
            }
        }
    }

    public class StandInService : IService
    {
        private readonly Dictionary<Guid, StandInCharacteristic> mCharacteristics = new Dictionary<Guid, StandInCharacteristic>();

        internal StandInCharacteristic Add(Guid id, byte[] value, Action<StandInCharacteristic> onWrite)
        {
            return mCharacteristics[id] = new StandInCharacteristic(value, onWrite);
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(mCharacteristics.TryGetValue(id, out var c) ? c : null);
        }
    }

    public class StandInCharacteristic : ICharacteristic
    {
        private readonly Action<StandInCharacteristic> mOnWrite;
        private bool mNotifying;

        internal StandInCharacteristic(byte[] value, Action<StandInCharacteristic> onWrite)
        {
            Value = value;
            mOnWrite = onWrite;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        /// <summary>
        /// Always true in this stub, whereas Plugin.BLE derives it from the characteristic's
        /// declared properties.
        /// </summary>
        public bool CanRead => true;

        /// <summary>
        /// True whenever a write handler was given, rather than taken from the characteristic's
        /// declared properties as in Plugin.BLE.
        /// </summary>
        public bool CanWrite => mOnWrite != null;

        public byte[] Value { get; internal set; }

        /// <summary>
        /// Returns a copy of the stored value with no radio read, unlike Plugin.BLE, which reads
        /// from the peripheral.
        /// </summary>
        public Task<byte[]> ReadAsync() => Task.FromResult(Value.ToArray());

        public Task<bool> WriteAsync(byte[] data)
        {
            Value = data.ToArray();
            mOnWrite(this);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Only sets a flag that Notify checks, whereas Plugin.BLE enables notifications on the
        /// peripheral itself.
        /// </summary>
        public Task StartUpdatesAsync()
        {
            mNotifying = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            mNotifying = false;
            return Task.CompletedTask;
        }

        internal void Notify(byte[] value)
        {
            Value = value;
            if (mNotifying)
            {
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }
    }
}
