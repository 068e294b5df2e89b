/*
 * Wraps a PassThru driver library loaded at run time. Registered lists the installed drivers from
 * the registry. Open loads the chosen library, binds each export to a delegate and opens the
 * device, and channels are then connected on it. Requests go out through Write on the ISO 15765
 * channel and replies come back through Read, which filters by id and status. Listen-only CAN
 * channels are read through ReadRaw. Every connected channel id is recorded so Disconnect and
 * Dispose can release it; all driver calls, the open flag and the library handle share the _call
 * lock. Open must come first: any other call before it throws through Live.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace ZendeRio
{
    /// <summary>
    /// One J2534 04.04 adapter (the Openport 2.0) through its vendor's PassThru DLL: an ISO 15765
    /// channel for the ECU's requests and replies, and raw CAN channels that only listen. Every
    /// call into the DLL is made under one lock, so Dispose never frees the library under a call.
    /// </summary>
    public sealed class J2534Device : ISsm2Port, IDisposable
    {
        // SAE J2534-1 04.04 values.
        internal const uint CAN = 5, ISO15765 = 6;
        internal const uint PASS_FILTER = 1, FLOW_CONTROL_FILTER = 3;
        internal const uint READ_VBATT = 3, CLEAR_TX_BUFFER = 7, CLEAR_RX_BUFFER = 8;
        internal const uint ISO15765_FRAME_PAD = 0x40, CAN_29BIT_ID = 0x100, CAN_ID_BOTH = 0x800;
        internal const uint TX_MSG_TYPE = 0x01, START_OF_MESSAGE = 0x02, TX_DONE = 0x08;
        /// <summary>
        /// Read statuses that mean nothing was received rather than a failure; ReadRaw reports a
        /// buffer overflow and keeps reading.
        /// </summary>
        internal const int ERR_TIMEOUT = 9, ERR_BUFFER_EMPTY = 0x10, ERR_BUFFER_OVERFLOW = 0x12;
        /// <summary>
        /// The registry key under the local machine where 04.04 drivers list themselves, one subkey
        /// per driver.
        /// </summary>
        private const string RegistryRoot = @"SOFTWARE\PassThruSupport.04.04";

        /// <summary>
        /// Laid out field by field, with Data as a fixed inline array of 4128 bytes, so it can be
        /// passed by reference straight to the driver.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PassThruMsg
        {
            public uint ProtocolID;
            public uint RxStatus;
            public uint TxFlags;
            public uint Timestamp;
            /// <summary>
            /// Counts the four id bytes plus the payload.
            /// </summary>
            public uint DataSize;
            public uint ExtraDataIndex;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
            public byte[] Data;

            /// <summary>
            /// Puts the id big-endian in the first four bytes and the payload after it; example: id
            /// 0x12345678 gives 12 34 56 78, and a 3-byte payload gives DataSize 7.
            /// </summary>
            public static PassThruMsg Make(uint protocol, uint txFlags, uint id, byte[] payload)
            {
                var m = new PassThruMsg { ProtocolID = protocol, TxFlags = txFlags, Data = new byte[4128] };
                m.Data[0] = (byte)(id >> 24); m.Data[1] = (byte)(id >> 16); m.Data[2] = (byte)(id >> 8); m.Data[3] = (byte)id;
                int n = payload == null ? 0 : payload.Length;
                if (n > 0) Array.Copy(payload, 0, m.Data, 4, n);
                m.DataSize = (uint)(4 + n);
                return m;
            }

            /// <summary>
            /// Reads the id back big-endian from the first four bytes.
            /// </summary>
            public uint Id { get { return (uint)(Data[0] << 24 | Data[1] << 16 | Data[2] << 8 | Data[3]); } }

            public byte[] Payload()
            {
                // A DataSize under 4 gives an empty payload instead of a negative length.
                var p = new byte[Math.Max(0, (int)DataSize - 4)];
                Array.Copy(Data, 4, p, 0, p.Length);
                return p;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SConfigList { public uint NumOfParams; public IntPtr ConfigPtr; }

        /// <summary>
        /// Each export's signature as a stdcall delegate, bound at run time in Open.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int OpenFn(IntPtr name, out uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CloseFn(uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ConnectFn(uint deviceId, uint protocolId, uint flags, uint baud, out uint channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DisconnectFn(uint channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReadMsgsFn(uint channelId, ref PassThruMsg msg, ref uint numMsgs, uint timeout);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int WriteMsgsFn(uint channelId, ref PassThruMsg msg, ref uint numMsgs, uint timeout);
        /// <summary>
        /// The filter export has two signatures: this one passes a null flow-control pointer for
        /// pass filters, the next passes a flow-control message by reference.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int StartFilterFn(uint channelId, uint filterType, ref PassThruMsg mask, ref PassThruMsg pattern, IntPtr flowControl, out uint filterId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int StartFcFilterFn(uint channelId, uint filterType, ref PassThruMsg mask, ref PassThruMsg pattern, ref PassThruMsg flowControl, out uint filterId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int StopFilterFn(uint channelId, uint filterId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int IoctlFn(uint channelId, uint ioctlId, IntPtr input, IntPtr output);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReadVersionFn(uint deviceId, StringBuilder firmware, StringBuilder dll, StringBuilder api);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetLastErrorFn(StringBuilder description);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)] private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32")] private static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// Guards every driver call and the fields below, so Dispose cannot free the library while
        /// a call is in flight.
        /// </summary>
        private readonly object _call = new object();
        /// <summary>
        /// Every connected channel id, used by Disconnect and Dispose for teardown.
        /// </summary>
        private readonly List<uint> _channels = new List<uint>();
        private IntPtr _lib;
        private bool _open, _disposed;
        /// <summary>
        /// _iso and _listen hold valid channel ids only while the matching _have flag is set.
        /// </summary>
        private uint _deviceId, _iso, _listen;
        private bool _haveIso, _haveListen;
        private OpenFn _openFn; private CloseFn _close; private ConnectFn _connect; private DisconnectFn _disconnect;
        private ReadMsgsFn _read; private WriteMsgsFn _write; private StartFilterFn _filter; private StartFcFilterFn _fcFilter;
        private StopFilterFn _stopFilter; private IoctlFn _ioctl; private ReadVersionFn _version; private GetLastErrorFn _lastError;

        public J2534Device(string dllPath, string name)
        {
            DllPath = dllPath;
            VendorName = name;
        }

        public string VendorName { get; private set; }
        public string DllPath { get; private set; }

        /// <summary>Every registered 04.04 driver as (Name, FunctionLibrary).</summary>
        public static List<KeyValuePair<string, string>> Registered()
        {
            var list = new List<KeyValuePair<string, string>>();
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(RegistryRoot))
            {
                // With no root key, no driver is registered and the list is empty.
                if (root == null) return list;
                foreach (string sub in root.GetSubKeyNames())
                {
                    using (RegistryKey k = root.OpenSubKey(sub))
                    {
                        if (k == null) continue;
                        string lib = k.GetValue("FunctionLibrary") as string;
                        // Subkeys without a library path are skipped; a missing Name falls back to
                        // the subkey's own name.
                        if (string.IsNullOrEmpty(lib)) continue;
                        list.Add(new KeyValuePair<string, string>(k.GetValue("Name") as string ?? sub, lib));
                    }
                }
            }
            return list;
        }

        private T Fn<T>(string name) where T : class
        {
            // A missing export throws with its name, so Open fails on the first export the library
            // lacks.
            IntPtr p = GetProcAddress(_lib, name);
            if (p == IntPtr.Zero) throw new J2534Exception(1, VendorName + ": the driver has no " + name);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        public void Open()
        {
            lock (_call)
            {
                if (_disposed) throw new ObjectDisposedException(VendorName);
                _lib = LoadLibrary(DllPath);
                if (_lib == IntPtr.Zero) throw new J2534Exception(7, "the driver " + DllPath + " could not be loaded");
                _openFn = Fn<OpenFn>("PassThruOpen"); _close = Fn<CloseFn>("PassThruClose");
                _connect = Fn<ConnectFn>("PassThruConnect"); _disconnect = Fn<DisconnectFn>("PassThruDisconnect");
                _read = Fn<ReadMsgsFn>("PassThruReadMsgs"); _write = Fn<WriteMsgsFn>("PassThruWriteMsgs");
                // The same export is bound twice, once per filter signature.
                _filter = Fn<StartFilterFn>("PassThruStartMsgFilter"); _fcFilter = Fn<StartFcFilterFn>("PassThruStartMsgFilter");
                _stopFilter = Fn<StopFilterFn>("PassThruStopMsgFilter"); _ioctl = Fn<IoctlFn>("PassThruIoctl");
                _version = Fn<ReadVersionFn>("PassThruReadVersion"); _lastError = Fn<GetLastErrorFn>("PassThruGetLastError");
                // A null name pointer is passed to PassThruOpen; _open is set only once it
                // succeeds.
                Check(_openFn(IntPtr.Zero, out _deviceId), "PassThruOpen");
                _open = true;
            }
        }

        /// <summary>Throws with the driver's own description of the failure.</summary>
        private void Check(int status, string what)
        {
            // Zero means success; any other status throws.
            if (status == 0) return;
            var text = new StringBuilder(256);
            string said = null;
            // A failure in GetLastError itself is swallowed, so the original status is still
            // thrown; example: status 9 with no text gives "PassThruReadMsgs failed: J2534 error
            // 9".
            try { if (_lastError != null && _lastError(text) == 0) said = text.ToString(); } catch { }
            throw new J2534Exception(status, what + " failed: " + (string.IsNullOrEmpty(said) ? "J2534 error " + status : said));
        }

        private void Live()
        {
            // Every public call except BatteryVolts and ReadFrames starts here, so using the
            // device before Open or after Dispose throws.
            if (_disposed || !_open) throw new J2534Exception(26, VendorName + " is not open");
        }

        public string[] ReadVersion()
        {
            lock (_call)
            {
                Live();
                StringBuilder fw = new StringBuilder(80), dll = new StringBuilder(80), api = new StringBuilder(80);
                Check(_version(_deviceId, fw, dll, api), "PassThruReadVersion");
                return new[] { fw.ToString(), dll.ToString(), api.ToString() };
            }
        }

        /// <summary>Pin 16 in volts, NaN when it cannot be read.</summary>
        public double BatteryVolts()
        {
            lock (_call)
            {
                // Returns NaN instead of throwing when the device is not open.
                if (_disposed || !_open) return double.NaN;
                // A 4-byte unmanaged buffer the driver fills with the reading in millivolts.
                IntPtr mv = Marshal.AllocHGlobal(4);
                try
                {
                    if (_ioctl(_deviceId, READ_VBATT, IntPtr.Zero, mv) != 0) return double.NaN;
                    // Read as unsigned millivolts and divided by 1000; example: 12600 gives 12.6
                    // V.
                    return (uint)Marshal.ReadInt32(mv) / 1000.0;
                }
                catch { return double.NaN; }
                finally { Marshal.FreeHGlobal(mv); }
            }
        }

        private uint Connect(uint protocol, uint flags, uint baud)
        {
            uint ch;
            Check(_connect(_deviceId, protocol, flags, baud, out ch), "PassThruConnect");
            // Recorded so the channel is disconnected on teardown.
            _channels.Add(ch);
            return ch;
        }

        /// <summary>ISO 15765 with one flow-control filter: replies from rxId, flow control to txId.</summary>
        public void ConnectIso15765(uint txId, uint rxId, uint baud)
        {
            lock (_call)
            {
                Live();
                _iso = Connect(ISO15765, 0, baud);
                _haveIso = true;
                // An all-ones mask compares the whole 32-bit id, so only rxId passes; flow-control
                // frames go out on txId.
                PassThruMsg mask = PassThruMsg.Make(ISO15765, ISO15765_FRAME_PAD, 0xFFFFFFFF, null);
                PassThruMsg pattern = PassThruMsg.Make(ISO15765, ISO15765_FRAME_PAD, rxId, null);
                PassThruMsg flow = PassThruMsg.Make(ISO15765, ISO15765_FRAME_PAD, txId, null);
                uint filter;
                Check(_fcFilter(_iso, FLOW_CONTROL_FILTER, ref mask, ref pattern, ref flow, out filter), "PassThruStartMsgFilter");
            }
        }

        public void ClearBuffers()
        {
            lock (_call)
            {
                Live();
                // Without an ISO channel there is nothing to clear, and no error.
                if (!_haveIso) return;
                Check(_ioctl(_iso, CLEAR_TX_BUFFER, IntPtr.Zero, IntPtr.Zero), "CLEAR_TX_BUFFER");
                Check(_ioctl(_iso, CLEAR_RX_BUFFER, IntPtr.Zero, IntPtr.Zero), "CLEAR_RX_BUFFER");
            }
        }

        public void Write(uint txId, byte[] payload, uint timeoutMs)
        {
            lock (_call)
            {
                Live();
                if (!_haveIso) throw new J2534Exception(2, "no ISO 15765 channel: connect first");
                PassThruMsg m = PassThruMsg.Make(ISO15765, ISO15765_FRAME_PAD, txId, payload);
                // One message per call.
                uint n = 1;
                Check(_write(_iso, ref m, ref n, timeoutMs), "PassThruWriteMsgs");
            }
        }

        /// <summary>
        /// The payload of the next message from rxId, without its id; echoes of our own frames,
        /// first-frame and TX-done indications and other ids are skipped. Null on a timeout.
        /// </summary>
        public byte[] Read(uint rxId, uint timeoutMs)
        {
            // One deadline covers every read, including reads of messages that are skipped.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // Recomputed on each pass, so skipped messages do not extend the wait; example:
                // with a 100 ms timeout and 70 ms spent, the next read waits at most 30 ms.
                long left = timeoutMs - sw.ElapsedMilliseconds;
                if (left < 0) return null;
                PassThruMsg m = new PassThruMsg { Data = new byte[4128] };
                uint n = 1;
                int st;
                // The lock is held only for one read call, so Write and other calls can run
                // between reads.
                lock (_call)
                {
                    Live();
                    if (!_haveIso) throw new J2534Exception(2, "no ISO 15765 channel: connect first");
                    st = _read(_iso, ref m, ref n, (uint)left);
                }
                // Nothing received is not an error: it reads again until the deadline passes.
                if (st == ERR_TIMEOUT || st == ERR_BUFFER_EMPTY || (st == 0 && n == 0))
                {
                    if (sw.ElapsedMilliseconds >= timeoutMs) return null;
                    continue;
                }
                // Check runs under the lock because it calls the driver's GetLastError.
                if (st != 0) lock (_call) Check(st, "PassThruReadMsgs");
                // Skips echoes of sent frames, first-frame indications and transmit-done
                // indications.
                if ((m.RxStatus & (TX_MSG_TYPE | START_OF_MESSAGE | TX_DONE)) != 0) continue;
                // Messages too short to carry an id, or with another id, are skipped without
                // resetting the deadline.
                if (m.DataSize < 4 || m.Id != rxId) continue;
                return m.Payload();
            }
        }

        /// <summary>A raw CAN channel that only listens: pass filters for ids (none: every id).</summary>
        public void ConnectListenOnlyCan(uint baud, uint[] ids)
        {
            lock (_call)
            {
                Live();
                // CAN_ID_BOTH lets the channel receive both standard and extended ids.
                _listen = Connect(CAN, CAN_ID_BOTH, baud);
                _haveListen = true;
                PassFilters(_listen, ids);
            }
        }

        private void PassFilters(uint channel, uint[] ids)
        {
            uint filter;
            if (ids == null || ids.Length == 0)
            {
                // With no ids, one filter whose mask and pattern are both zero passes every id.
                PassThruMsg all = PassThruMsg.Make(CAN, 0, 0, null);
                PassThruMsg any = PassThruMsg.Make(CAN, 0, 0, null);
                Check(_filter(channel, PASS_FILTER, ref all, ref any, IntPtr.Zero, out filter), "PassThruStartMsgFilter");
                return;
            }
            foreach (uint id in ids)
            {
                // Otherwise one exact-match pass filter is added per id.
                PassThruMsg mask = PassThruMsg.Make(CAN, 0, 0xFFFFFFFF, null);
                PassThruMsg pattern = PassThruMsg.Make(CAN, 0, id, null);
                Check(_filter(channel, PASS_FILTER, ref mask, ref pattern, IntPtr.Zero, out filter), "PassThruStartMsgFilter");
            }
        }

        /// <summary>Up to max frames from the listening channel: take(id, data, timestamp).</summary>
        public int ReadFrames(int max, uint timeoutMs, Action<uint, byte[], uint> take)
        {
            if (!_haveListen) throw new J2534Exception(2, "no CAN channel: listen first");
            // Adapts to the three-argument callback by dropping the extended-id flag; overflows
            // are ignored.
            return ReadRaw(_listen, max, timeoutMs, (id, ext, data, ts) => take(id, data, ts), null);
        }

        internal int ReadRaw(uint channel, int max, uint timeoutMs, Action<uint, bool, byte[], uint> take, Action overflow)
        {
            int got = 0;
            while (got < max)
            {
                PassThruMsg m = new PassThruMsg { Data = new byte[4128] };
                uint n = 1;
                int st;
                lock (_call)
                {
                    Live();
                    // Only the first read waits; the rest use a zero timeout and return only what
                    // is already buffered. Example: with max 10 and 3 frames buffered, it returns
                    // 3.
                    st = _read(channel, ref m, ref n, got == 0 ? timeoutMs : 0);
                }
                // A read that returns no message ends the batch, whatever its status.
                if (st == ERR_TIMEOUT || st == ERR_BUFFER_EMPTY || n == 0) break;
                // An overflow is reported and reading goes on; it does not count toward got.
                if (st == ERR_BUFFER_OVERFLOW) { if (overflow != null) overflow(); continue; }
                if (st != 0) lock (_call) Check(st, "PassThruReadMsgs");
                // Own transmissions and messages too short for an id are skipped and not counted.
                if ((m.RxStatus & TX_MSG_TYPE) != 0 || m.DataSize < 4) continue;
                // The extended-id flag comes from the RxStatus bit.
                take(m.Id, (m.RxStatus & CAN_29BIT_ID) != 0, m.Payload(), m.Timestamp);
                got++;
            }
            return got;
        }

        /// <summary>A second raw CAN channel on this device, for LISTEN.</summary>
        public ZendeRio.Tune.J2534RawCanChannel OpenListenOnlyCan(uint bitrate)
        {
            lock (_call)
            {
                Live();
                // A separate channel that is not stored in _listen; it passes every id.
                uint ch = Connect(CAN, CAN_ID_BOTH, bitrate);
                // If the filter fails the channel is disconnected before rethrowing, so it is not
                // left connected.
                try { PassFilters(ch, null); }
                catch { Disconnect(ch); throw; }
                // The returned object holds this device and the channel id.
                return new ZendeRio.Tune.J2534RawCanChannel(this, ch);
            }
        }

        internal void Disconnect(uint channel)
        {
            lock (_call)
            {
                // Only channels still recorded are disconnected, so a second call, or a call after
                // Dispose, does nothing.
                if (!_channels.Remove(channel) || _disposed) return;
                try { _disconnect(channel); } catch { }
            }
        }

        public void Dispose()
        {
            lock (_call)
            {
                // Calling it a second time does nothing.
                if (_disposed) return;
                // Set first, so any caller waiting on the lock fails in Live instead of using the
                // library.
                _disposed = true;
                try
                {
                    if (_open)
                    {
                        // Every channel is disconnected before the device is closed, each failure
                        // swallowed so the rest still runs.
                        foreach (uint ch in _channels) try { _disconnect(ch); } catch { }
                        _channels.Clear();
                        try { _close(_deviceId); } catch { }
                    }
                }
                finally
                {
                    _open = false;
                    // In finally, so the library is freed even if teardown throws; the lock
                    // ensures no call is still running into it.
                    if (_lib != IntPtr.Zero) try { FreeLibrary(_lib); } catch { }
                    _lib = IntPtr.Zero;
                }
            }
        }
    }
}
