// STAND-IN, not the real thing: the few WinRT Bluetooth LE types (Windows.Foundation,
// Windows.Devices.Bluetooth.*) that src/ble.cs, src/DragyTest.cs and src/DragyBleSource.cs call,
// for builds off Windows where WinRT does not exist. The radio is a text file named by the
// environment variable ZENDERIO_BLE_AIR (no variable or no file: no radio, as a PC with Bluetooth
// off). The file's lines (# starts a comment; MAC as AA:BB:CC:DD:EE:FF; ids as 16-bit hex):
//   device MAC NAME RSSI [SERVICE ...]       an advertiser (NAME "-" for none)
//   char MAC SERVICE CHAR PROP[,PROP...]      a GATT characteristic (read write write-no-resp notify indicate)
//   challenge MAC HEX                         what reading the handshake characteristic (FD03) gives
//   notify MAC HEX[,HEX...]                   one fix the meter streams on FD02 as notifications
//                                             (its pieces, back to back), one line each 100 ms in
//                                             order, round and round, only after the right
//                                             handshake reply (Ubx.Handshake of the challenge) is
//                                             written to FD03 and FD02's notifications are on
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncInfo
    {
        uint Id { get; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        void Close();
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    /// <summary>An operation the stand-in radio has already answered.</summary>
    internal sealed class Done<T> : IAsyncOperation<T>
    {
        private readonly T _result;
        private readonly Exception _error;
        public Done(T result) { _result = result; }
        public Done(Exception error) { _error = error; }
        /// <summary>
        /// Setting Completed only stores the handler and never calls it, unlike WinRT, where a
        /// handler assigned to an operation that has already finished runs at once.
        /// </summary>
        public AsyncOperationCompletedHandler<T> Completed { get; set; }
        public T GetResults() { if (_error != null) throw _error; return _result; }
        /// <summary>
        /// Every operation in this stub reports Id 1, where WinRT gives each asynchronous operation
        /// its own id.
        /// </summary>
        public uint Id { get { return 1; } }
        public AsyncStatus Status { get { return _error != null ? AsyncStatus.Error : AsyncStatus.Completed; } }
        public Exception ErrorCode { get { return _error; } }
        public void Cancel() { }
        public void Close() { }
    }
}

namespace Windows.Foundation.Collections { }
namespace Windows.Devices.Enumeration { }
namespace Windows.Devices.SerialCommunication { }

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    internal sealed class Bytes : IBuffer
    {
        public readonly byte[] Data;
        public Bytes(byte[] data) { Data = data; }
        public uint Capacity { get { return (uint)Data.Length; } }
        /// <summary>
        /// The setter ignores its value, so Length always equals the array's size, unlike a WinRT
        /// buffer, whose Length can be set up to Capacity.
        /// </summary>
        public uint Length { get { return (uint)Data.Length; } set { } }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Copies the array, unlike the real AsBuffer, which wraps it so that later changes to the
        /// array show through the buffer.
        /// </summary>
        public static IBuffer AsBuffer(this byte[] source) { return new Bytes((byte[])source.Clone()); }
        public static byte[] ToArray(this IBuffer source) { return (byte[])((Bytes)source).Data.Clone(); }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached = 0, Uncached = 1 }
    public enum BluetoothError { Success = 0, RadioNotAvailable = 1, ResourceInUse = 2, DeviceNotConnected = 3, OtherError = 4, DisabledByPolicy = 5, NotSupported = 6, DisabledByUser = 7 }
    public enum BluetoothConnectionStatus { Disconnected = 0, Connected = 1 }

    /// <summary>The stand-in's air: what the file says is in range.</summary>
    internal sealed class Air
    {
        internal sealed class Peer
        {
            public ulong Address;
            public string Name = "";
            public short Rssi;
            public readonly List<Guid> Services = new List<Guid>();
            public readonly List<KeyValuePair<Guid, GattCharacteristic>> Chars = new List<KeyValuePair<Guid, GattCharacteristic>>();
            public byte[] Challenge;
            public readonly List<byte[][]> Stream = new List<byte[][]>();
        }

        public readonly Dictionary<ulong, Peer> Peers = new Dictionary<ulong, Peer>();

        /// <summary>Null when no radio: no variable, or no file at its path.</summary>
        public static Air Load()
        {
            string path = Environment.GetEnvironmentVariable("ZENDERIO_BLE_AIR");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var air = new Air();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 3) throw new FormatException("air file: " + raw);
                Peer p = air.Get(ParseMac(f[1]));
                switch (f[0])
                {
                    case "device":
                        p.Name = f[2] == "-" ? "" : f[2];
                        p.Rssi = f.Length > 3 ? short.Parse(f[3], CultureInfo.InvariantCulture) : (short)-60;
                        for (int i = 4; i < f.Length; i++) p.Services.Add(Uuid(f[i]));
                        break;
                    case "char":
                        var c = new GattCharacteristic(p, Uuid(f[3]), Props(f[4]));
                        p.Chars.Add(new KeyValuePair<Guid, GattCharacteristic>(Uuid(f[2]), c));
                        break;
                    case "challenge": p.Challenge = Hex(f[2]); break;
                    case "notify": p.Stream.Add(Array.ConvertAll(f[2].Split(','), Hex)); break;
                    default: throw new FormatException("air file: " + raw);
                }
            }
            return air;
        }

        private Peer Get(ulong a)
        {
            Peer p;
            if (!Peers.TryGetValue(a, out p)) { p = new Peer { Address = a }; Peers[a] = p; }
            return p;
        }

        private static ulong ParseMac(string s) { return ulong.Parse(s.Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture); }

        public static Guid Uuid(string shortHex)
        {
            int id = int.Parse(shortHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Guid(id.ToString("X8") + "-0000-1000-8000-00805F9B34FB");
        }

        private static byte[] Hex(string s)
        {
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return b;
        }

        private static GattCharacteristicProperties Props(string s)
        {
            GattCharacteristicProperties p = GattCharacteristicProperties.None;
            foreach (string w in s.Split(','))
            {
                if (w == "read") p |= GattCharacteristicProperties.Read;
                else if (w == "write") p |= GattCharacteristicProperties.Write;
                else if (w == "write-no-resp") p |= GattCharacteristicProperties.WriteWithoutResponse;
                else if (w == "notify") p |= GattCharacteristicProperties.Notify;
                else if (w == "indicate") p |= GattCharacteristicProperties.Indicate;
            }
            return p;
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly Air.Peer Peer;
        internal volatile bool Closed;
        internal volatile bool Shaken;
        private BluetoothLEDevice(Air.Peer p) { Peer = p; }

        public ulong BluetoothAddress { get { return Peer.Address; } }
        public string Name { get { return Peer.Name; } }
        public BluetoothConnectionStatus ConnectionStatus { get { return Closed ? BluetoothConnectionStatus.Disconnected : BluetoothConnectionStatus.Connected; } }

        /// <summary>Null when the address is not on the air, as WinRT answers for a device out of range.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            Air air = Air.Load();
            if (air == null) return new Done<BluetoothLEDevice>(new InvalidOperationException("Bluetooth is off or unavailable on this PC"));
            Air.Peer p;
            return new Done<BluetoothLEDevice>(air.Peers.TryGetValue(bluetoothAddress, out p) ? new BluetoothLEDevice(p) : null);
        }

        /// <summary>
        /// cacheMode is ignored and the services come from the air file every time, whereas in
        /// WinRT Uncached asks the device itself.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            var seen = new List<Guid>();
            var list = new List<GattDeviceService>();
            foreach (var kv in Peer.Chars)
                if (!seen.Contains(kv.Key)) { seen.Add(kv.Key); list.Add(new GattDeviceService(this, kv.Key)); }
            return new Done<GattDeviceServicesResult>(new GattDeviceServicesResult(Closed ? GattCommunicationStatus.Unreachable : GattCommunicationStatus.Success, list));
        }

        public void Dispose()
        {
            Closed = true;
            foreach (var kv in Peer.Chars) kv.Value.Stop(this);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive = 0, Active = 1 }
    public enum BluetoothLEAdvertisementWatcherStatus { Created = 0, Started = 1, Stopping = 2, Stopped = 3, Aborted = 4 }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
        public IList<Guid> ServiceUuids { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        public BluetoothError Error { get; internal set; }
    }

    /// <summary>Hears each advertiser on the air every 200 ms until stopped.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private Thread _thread;
        private volatile bool _stop;
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            Air air = Air.Load();
            if (air == null) throw new InvalidOperationException("no Bluetooth radio (Bluetooth is off or unavailable on this PC)");
            _stop = false;
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            _thread = new Thread(() =>
            {
                while (!_stop)
                {
                    foreach (Air.Peer p in air.Peers.Values)
                    {
                        var h = Received;
                        if (h == null || _stop || p.Services.Count == 0 && p.Name.Length == 0 && p.Rssi == 0) continue;
                        h(this, new BluetoothLEAdvertisementReceivedEventArgs
                        {
                            BluetoothAddress = p.Address,
                            RawSignalStrengthInDBm = p.Rssi,
                            Advertisement = new BluetoothLEAdvertisement { LocalName = ScanningMode == BluetoothLEScanningMode.Active ? p.Name : "", ServiceUuids = new List<Guid>(p.Services) }
                        });
                    }
                    Thread.Sleep(200);
                }
            }) { IsBackground = true, Name = "ble air" };
            _thread.Start();
        }

        public void Stop()
        {
            _stop = true;
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(1000);
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            var h = Stopped;
            if (h != null) h(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs { Error = BluetoothError.Success });
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success = 0, Unreachable = 1, ProtocolError = 2, AccessDenied = 3 }
    public enum GattClientCharacteristicConfigurationDescriptorValue { None = 0, Notify = 1, Indicate = 2 }
    public enum GattWriteOption { WriteWithResponse = 0, WriteWithoutResponse = 1 }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0, Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus s, IReadOnlyList<GattDeviceService> l) { Status = s; Services = l; }
        public GattCommunicationStatus Status { get; private set; }
        public IReadOnlyList<GattDeviceService> Services { get; private set; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus s, IReadOnlyList<GattCharacteristic> l) { Status = s; Characteristics = l; }
        public GattCommunicationStatus Status { get; private set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus s, IBuffer v) { Status = s; Value = v; }
        public GattCommunicationStatus Status { get; private set; }
        public IBuffer Value { get; private set; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer v) { CharacteristicValue = v; }
        public IBuffer CharacteristicValue { get; private set; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice _dev;
        internal GattDeviceService(BluetoothLEDevice dev, Guid uuid) { _dev = dev; Uuid = uuid; }
        public Guid Uuid { get; private set; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            var list = new List<GattCharacteristic>();
            foreach (var kv in _dev.Peer.Chars)
                if (kv.Key == Uuid) { kv.Value.Device = _dev; list.Add(kv.Value); }
            return new Done<GattCharacteristicsResult>(new GattCharacteristicsResult(_dev.Closed ? GattCommunicationStatus.Unreachable : GattCommunicationStatus.Success, list));
        }

        public void Dispose() { }
    }

    /// <summary>
    /// One characteristic of a peer on the air. The Dragy's behaviour lives here: FD03 reads the
    /// challenge and takes the reply, FD02 streams once the reply was right and notify is on.
    /// </summary>
    public sealed class GattCharacteristic
    {
        private readonly Windows.Devices.Bluetooth.Air.Peer _peer;
        internal BluetoothLEDevice Device;
        private Thread _stream;
        private volatile bool _notifying;

        internal GattCharacteristic(Windows.Devices.Bluetooth.Air.Peer peer, Guid uuid, GattCharacteristicProperties props)
        {
            _peer = peer; Uuid = uuid; CharacteristicProperties = props;
        }

        public Guid Uuid { get; private set; }
        public GattCharacteristicProperties CharacteristicProperties { get; private set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        private bool Is(int shortId) { return Uuid == Windows.Devices.Bluetooth.Air.Uuid(shortId.ToString("X4")); }
        private bool Up { get { return Device != null && !Device.Closed; } }

        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            if (!Up || (CharacteristicProperties & GattCharacteristicProperties.Read) == 0)
                return new Done<GattReadResult>(new GattReadResult(Up ? GattCommunicationStatus.ProtocolError : GattCommunicationStatus.Unreachable, null));
            byte[] v = Is(0xFD03) && _peer.Challenge != null ? _peer.Challenge : new byte[0];
            return new Done<GattReadResult>(new GattReadResult(GattCommunicationStatus.Success, new Bytes((byte[])v.Clone())));
        }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            return WriteValueAsync(value, GattWriteOption.WriteWithResponse);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (!Up) return new Done<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
            if ((CharacteristicProperties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) == 0)
                return new Done<GattCommunicationStatus>(GattCommunicationStatus.ProtocolError);
            byte[] v = ((Bytes)value).Data;
            if (Is(0xFD03) && _peer.Challenge != null && _peer.Challenge.Length >= 2 && v.Length == 4)
            {
                byte a = _peer.Challenge[0], b = _peer.Challenge[1];
                Device.Shaken = v[0] == a && v[1] == b && v[2] == (byte)(a ^ b) && v[3] == (byte)(a & b);
            }
            return new Done<GattCommunicationStatus>(GattCommunicationStatus.Success);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (!Up) return new Done<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
            if ((CharacteristicProperties & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) == 0)
                return new Done<GattCommunicationStatus>(GattCommunicationStatus.ProtocolError);
            _notifying = clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None;
            if (_notifying && _stream == null && Is(0xFD02))
            {
                BluetoothLEDevice dev = Device;
                _stream = new Thread(() =>
                {
                    int i = 0;
                    while (!dev.Closed && _notifying)
                    {
                        var h = ValueChanged;
                        if (dev.Shaken && h != null && _peer.Stream.Count > 0)
                            foreach (byte[] piece in _peer.Stream[i++ % _peer.Stream.Count])
                                h(this, new GattValueChangedEventArgs(new Bytes((byte[])piece.Clone())));
                        Thread.Sleep(100);
                    }
                }) { IsBackground = true, Name = "ble notify" };
                _stream.Start();
            }
            return new Done<GattCommunicationStatus>(GattCommunicationStatus.Success);
        }

        internal void Stop(BluetoothLEDevice dev)
        {
            if (Device != dev) return;
            _notifying = false;
            _stream = null;
            ValueChanged = null;
        }
    }
}
