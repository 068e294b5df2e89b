/*
 * Runs one background thread per reader, and that thread loops: it scans for the saved address,
 * checks the signal strength, links, answers the meter's challenge and sets its rate, then watches
 * the fix count until the meter goes silent, the link drops or a stop is asked for. Notifications
 * arrive on a Bluetooth thread and go to Take. Take assembles whole NAV-PVT frames, falls back to
 * salvaged heads, and updates the latest fix and the fix counter under _gate. The link loop reads
 * that counter to spot a silent link and to measure the rate. Links that end without both a
 * handshake and a fix count toward giving up. Every started reader stays in the static Open list
 * until its thread ends, so CloseAll can stop them all and wait for them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace ZendeRio
{
    /// <summary>
    /// The Dragy GPS meter over Bluetooth LE: finds the saved address on the air, connects,
    /// answers the meter's challenge, sets its rate and reads NAV-PVT from its notifications.
    /// A link is never dropped before its handshake or 4 s (a link dropped in the first seconds
    /// wedges the meter), and after three unanswered links in a row the meter is left alone.
    /// Time is kept in Stopwatch ticks only, so a wall-clock step cannot skip the hold.
    /// </summary>
    public sealed class DragyBleSource : IGpsSource
    {
        /// <summary>
        /// The shortest time a link is held before release, unless its handshake has already
        /// completed; used by StartupHoldMs.
        /// </summary>
        public const int HoldMs = 4000;
        /// <summary>
        /// A signal strength in dBm that TooFar compares against.
        /// </summary>
        public const int RssiFloor = -85;
        /// <summary>
        /// A link with no new fix for longer than this is released and linked again.
        /// </summary>
        private const int SilentLinkMs = 5000;
        /// <summary>
        /// Every reader whose thread has not yet ended; always locked on itself.
        /// </summary>
        private static readonly List<DragyBleSource> Open = new List<DragyBleSource>();

        private readonly ulong _address;
        private readonly int _rateHz;
        private readonly Action<string> _log;
        private readonly Thread _thread;
        private readonly UbxFramer _framer = new UbxFramer();
        private readonly HeadSalvager _salvager = new HeadSalvager();
        private readonly PositionSpeed _speed = new PositionSpeed();
        private readonly object _gate = new object();
        private volatile bool _stop;
        private volatile bool _connected;
        private volatile string _status = "starting";
        /// <summary>
        /// Read and written only under _gate.
        /// </summary>
        private NavPvt _latest = NavPvt.Empty();
        /// <summary>
        /// Incremented by Publish and read by the link loop, both through Interlocked, so the
        /// 64-bit count is never read half-written.
        /// </summary>
        private long _fixes;
        /// <summary>
        /// Written only by the link thread in MeasureRate and read through Hz.
        /// </summary>
        private double _hz;
        /// <summary>
        /// Start of the current rate window: its tick time and the fix count at that time.
        /// </summary>
        private long _rateStartTicks;
        private long _rateStartFixes;
        /// <summary>
        /// Tick time of the last whole frame; zero until the first one arrives.
        /// </summary>
        private long _lastWholeTicks;

        private DragyBleSource(ulong address, int rateHz, Action<string> log)
        {
            _address = address;
            _rateHz = rateHz;
            // A null log becomes a no-op, so Say can always call it.
            _log = log ?? delegate (string s) { };
            // Created here but started only by Create, after the reader has been added to Open.
            _thread = new Thread(Run) { IsBackground = true, Name = "dragy" };
        }

        /// <summary>Reads dragy_mac and dragy_hz; returns at once with the reader started.</summary>
        public static DragyBleSource Create(Settings s, Action<string> log)
        {
            ulong mac;
            // A null Settings gives a null text, which TryParseMac rejects, so the "no address"
            // message is thrown before s is used again.
            string text = s == null ? null : s.Get("dragy_mac", null);
            if (!TryParseMac(text, out mac))
                throw new ArgumentException(text == null ? "no Dragy address: set dragy_mac in settings.txt or start with --dragy AA:BB:CC:DD:EE:FF"
                                                         : "dragy_mac=" + text + " is not a Bluetooth address (AA:BB:CC:DD:EE:FF)");
            // Any rate other than 25 becomes 10; for example, a setting of 20 runs at 10 Hz.
            int hz = s.GetInt("dragy_hz", 10) == 25 ? 25 : 10;
            var src = new DragyBleSource(mac, hz, log);
            // Added to Open before the thread starts; otherwise a thread that ended at once could
            // remove itself before being added and leave a stale entry.
            lock (Open) Open.Add(src);
            src._thread.Start();
            return src;
        }

        public static string Mac(ulong address)
        {
            var parts = new string[6];
            // Takes the most significant of the six low bytes first: byte i comes from bits
            // 8*(5-i) upward, giving the usual colon-separated form in uppercase hex.
            for (int i = 0; i < 6; i++) parts[i] = ((address >> (8 * (5 - i))) & 0xFF).ToString("X2");
            return string.Join(":", parts);
        }

        public static bool TryParseMac(string text, out ulong address)
        {
            address = 0;
            if (text == null) return false;
            // Colons and dashes are both accepted as separators, even mixed in one address.
            string[] parts = text.Trim().Split(':', '-');
            if (parts.Length != 6) return false;
            foreach (string p in parts)
            {
                byte b;
                // Each part must be exactly two hex digits, so "A" or "0AB" makes the whole
                // address invalid.
                if (p.Length != 2 || !byte.TryParse(p, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b)) return false;
                // Shifting each byte in builds the 48-bit address in the low bits, in the same
                // order that Mac reads it back.
                address = (address << 8) | b;
            }
            return true;
        }

        /// <summary>Only a signal strictly below the floor is too far to connect to.</summary>
        public static bool TooFar(int rssi, int floor) { return rssi < floor; }

        /// <summary>How long a link must still be held before it may be dropped.</summary>
        public static int StartupHoldMs(long linkStartTicks, bool handshakeIn, long nowTicks)
        {
            // No hold when there has been no link yet (start still 0) or when the handshake is
            // already in.
            if (linkStartTicks == 0 || handshakeIn) return 0;
            // Elapsed milliseconds from Stopwatch ticks. Example: a link opened 1.5 s ago without
            // a handshake must be held 2500 ms more.
            long ms = (nowTicks - linkStartTicks) * 1000 / Stopwatch.Frequency;
            // A negative elapsed time gets the full hold instead of a shortened one.
            if (ms < 0) return HoldMs;
            return (int)Math.Max(0, HoldMs - ms);
        }

        /// <summary>
        /// Three unanswered links in a row end the reader's loop.
        /// </summary>
        public static bool GiveUp(int deadInARow) { return deadInARow >= 3; }

        /// <summary>
        /// A link counts as answered only when both the handshake and at least one fix came in.
        /// </summary>
        public static bool Answered(bool handshake, long fixes) { return handshake && fixes > 0; }

        public static string NotFound(int heard, string what)
        {
            // Zero devices heard at all points to Bluetooth itself rather than to the meter.
            if (heard == 0) return "no Bluetooth device heard at all: is Bluetooth switched on?";
            return what + " is not advertising (" + heard + " other devices heard): is it on, and not linked to a phone?";
        }

        /// <summary>A fix counts as live for 3.5 fix periods.</summary>
        public static double FreshFor(int hz) { return 3.5 / (hz > 0 ? hz : 10); }

        /// <summary>Stops every reader, waiting for them at most budgetMs in all.</summary>
        public static void CloseAll(int budgetMs)
        {
            List<DragyBleSource> all;
            // A snapshot is taken under the lock, because each Run removes itself from Open as it
            // ends.
            lock (Open) all = new List<DragyBleSource>(Open);
            var sw = Stopwatch.StartNew();
            // Every stop flag is set before any waiting starts, so all readers wind down at the
            // same time.
            foreach (DragyBleSource d in all) d._stop = true;
            foreach (DragyBleSource d in all)
            {
                // The budget is shared: if it is 3000 ms and the first join takes 2000, the second
                // waits at most 1000; once it is spent, the remaining joins do not wait.
                int left = (int)Math.Max(0, budgetMs - sw.ElapsedMilliseconds);
                if (d._thread.IsAlive) d._thread.Join(left);
            }
        }

        /// <summary>
        /// Read under _gate, the lock Take writes it under.
        /// </summary>
        public NavPvt Latest { get { lock (_gate) return _latest; } }
        public bool Connected { get { return _connected; } }
        /// <summary>
        /// Example: at 10 Hz a fix stays live for 0.35 s, at 25 Hz for 0.14 s.
        /// </summary>
        public double FreshSeconds { get { return FreshFor(_rateHz); } }
        public string Status { get { return _status; } }
        public double Hz { get { return _hz; } }

        public string Describe()
        {
            return "Dragy " + Mac(_address) + " over Bluetooth LE at " + _rateHz + " Hz (" + _status + ")";
        }

        /// <summary>Asks the reader to stop; CloseAll waits for it, since a link is let go slowly.</summary>
        public void Dispose()
        {
            // Only sets the flag; the thread notices it at its next check, which in Pause comes
            // within about 100 ms.
            _stop = true;
        }

        /// <summary>
        /// Sets the status shown to callers and writes the same text to the log.
        /// </summary>
        private void Say(string s) { _status = s; _log("dragy: " + s); }

        private void Run()
        {
            // Removal is in finally, so the reader leaves Open even when Links throws.
            try { Links(); }
            finally { lock (Open) Open.Remove(this); }
        }

        private void Links()
        {
            int dead = 0;
            while (!_stop)
            {
                if (GiveUp(dead))
                {
                    Say("three links in a row went unanswered: the meter is left alone (power it off and on, then restart)");
                    return;
                }
                int rssi;
                int heard = Listen(out rssi);
                // Checked again because a scan can last about 10 s.
                if (_stop) return;
                if (heard < 0)
                {
                    // Listen returns minus the count minus one, so -1 means no device heard and -8
                    // means seven were heard.
                    Say(NotFound(-heard - 1, "the Dragy " + Mac(_address)));
                    Pause(2000);
                    continue;
                }
                if (TooFar(rssi, RssiFloor))
                {
                    Say("the meter is too far (" + rssi + " dBm): waiting for it to come closer");
                    Pause(2000);
                    continue;
                }
                bool handshake; long fixes;
                try { Link(out handshake, out fixes); }
                catch (Exception ex) { Say("link failed: " + ex.Message); handshake = false; fixes = 0; }
                // Cleared after every link, whatever its outcome.
                _connected = false;
                // Any answered link resets the count; for example, two dead links followed by a
                // good one start again from zero.
                dead = Answered(handshake, fixes) ? 0 : dead + 1;
                Pause(1000);
            }
        }

        private void Pause(int ms)
        {
            // Sleeps in 100 ms steps so a stop is seen quickly; any remainder under 100 ms is not
            // slept.
            for (int i = 0; i < ms / 100 && !_stop; i++) Thread.Sleep(100);
        }

        /// <summary>The saved address's signal, or -(devices heard)-1 when it is not on the air.</summary>
        private int Listen(out int rssi)
        {
            // The set and found are shared with the watcher's event thread and are always accessed
            // under lock(heard).
            var heard = new HashSet<ulong>();
            // int.MinValue marks that the saved address has not been heard.
            int found = int.MinValue;
            var w = new BluetoothLEAdvertisementWatcher();
            w.ScanningMode = BluetoothLEScanningMode.Active;
            w.Received += delegate (BluetoothLEAdvertisementWatcher s, BluetoothLEAdvertisementReceivedEventArgs e)
            {
                lock (heard)
                {
                    heard.Add(e.BluetoothAddress);
                    // Each new advertisement from the address replaces the signal strength stored
                    // before.
                    if (e.BluetoothAddress == _address) found = e.RawSignalStrengthInDBm;
                }
            };
            Say("looking for " + Mac(_address));
            try { w.Start(); }
            catch (Exception ex) { Say("Bluetooth is off or unavailable on this PC (" + ex.Message + ")"); rssi = 0; Pause(5000); return -1; }
            // At most 100 steps of 100 ms, about 10 s, ending early as soon as the address is
            // heard.
            for (int i = 0; i < 100 && !_stop; i++)
            {
                Thread.Sleep(100);
                lock (heard) if (found != int.MinValue) break;
            }
            try { w.Stop(); } catch { }
            lock (heard)
            {
                rssi = found;
                // Example: the address heard among 7 devices returns 7; not heard, with 7 others
                // heard, returns -8.
                return found != int.MinValue ? heard.Count : -heard.Count - 1;
            }
        }

        private static GattCharacteristic Find(List<GattCharacteristic> chars, int id)
        {
            // Matches on the short id that Ubx.ShortId gives for each UUID; a missing one throws
            // with the id as four hex digits, which ends the link.
            foreach (GattCharacteristic c in chars) if (Ubx.ShortId(c.Uuid) == id) return c;
            throw new InvalidOperationException("the meter has no " + id.ToString("X4") + " characteristic");
        }

        private void Link(out bool handshake, out long fixes)
        {
            handshake = false;
            fixes = 0;
            // Stays 0 until the device object exists, so a link that fails to open is not held.
            long start = 0;
            BluetoothLEDevice dev = null;
            var services = new List<GattDeviceService>();
            GattCharacteristic data = null;
            Notifications handler = null;
            try
            {
                Say("connecting to " + Mac(_address));
                dev = Ble.Wait(BluetoothLEDevice.FromBluetoothAddressAsync(_address), 10000);
                if (dev == null) throw new InvalidOperationException("the meter could not be opened (out of range, or linked elsewhere)");
                start = Stopwatch.GetTimestamp();
                // Uncached, so the services are read from the meter instead of from a cached list.
                GattDeviceServicesResult sr = Ble.Wait(dev.GetGattServicesAsync(BluetoothCacheMode.Uncached), 15000);
                if (sr.Status != GattCommunicationStatus.Success) throw new InvalidOperationException("services: " + sr.Status);
                var chars = new List<GattCharacteristic>();
                foreach (GattDeviceService s in sr.Services)
                {
                    // Every service is kept so that finally can dispose all of them, including
                    // those not searched.
                    services.Add(s);
                    if (Ubx.ShortId(s.Uuid) != Ble.SvcDragy) continue;
                    GattCharacteristicsResult cr = Ble.Wait(s.GetCharacteristicsAsync(BluetoothCacheMode.Uncached), 10000);
                    if (cr.Status == GattCommunicationStatus.Success) chars.AddRange(cr.Characteristics);
                }
                GattCharacteristic write = Find(chars, 0xFD01), shake = Find(chars, 0xFD03);
                data = Find(chars, 0xFD02);
                // The decoders are reset under _gate before the handler is attached, so nothing
                // left from an earlier link mixes into this link's frames.
                lock (_gate) { _framer.Reset(); _salvager.Reset(); _speed.Reset(); }
                // Baseline of the fix counter, so this link's fixes are counted from here.
                long before = Interlocked.Read(ref _fixes);
                handler = new Notifications(this);
                // The handler is attached before notifications are switched on, so the first
                // notifications are not missed.
                data.ValueChanged += handler.Take;
                GattCommunicationStatus st = Ble.Wait(data.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify), 5000);
                if (st != GattCommunicationStatus.Success) throw new InvalidOperationException("notifications: " + st);
                GattReadResult challenge = Ble.Wait(shake.ReadValueAsync(BluetoothCacheMode.Uncached), 5000);
                if (challenge.Status != GattCommunicationStatus.Success) throw new InvalidOperationException("challenge: " + challenge.Status);
                // The challenge read from the handshake characteristic is answered by
                // Ubx.Handshake and written back; handshake becomes true only after that write
                // succeeds.
                byte[] reply = Ubx.Handshake(challenge.Value.ToArray());
                if (reply == null) throw new InvalidOperationException("the meter's challenge was too short");
                st = Ble.Wait(shake.WriteValueAsync(reply.AsBuffer()), 5000);
                if (st != GattCommunicationStatus.Success) throw new InvalidOperationException("handshake: " + st);
                handshake = true;
                byte[] rate = Ubx.FromHex(_rateHz == 25 ? Ubx.Rate25Hz : Ubx.Rate10Hz);
                // The rate command is written only when Ubx.IsAllowedReceiverCommand accepts it;
                // its status is not checked, so the link continues even when this write fails.
                if (Ubx.IsAllowedReceiverCommand(rate)) Ble.Wait(write.WriteValueAsync(rate.AsBuffer()), 5000);
                _connected = true;
                Say("linked at " + _rateHz + " Hz, waiting for fixes");
                // The silence timer starts at the handshake, so a meter that never sends a fix is
                // released after SilentLinkMs.
                long lastSeen = Stopwatch.GetTimestamp(), seen = before;
                while (!_stop)
                {
                    Thread.Sleep(100);
                    long now = Stopwatch.GetTimestamp(), n = Interlocked.Read(ref _fixes);
                    if (n != seen)
                    {
                        // The first new fix on this link changes the status without a log line.
                        if (seen == before) _status = "receiving fixes at " + _rateHz + " Hz";
                        seen = n; lastSeen = now;
                    }
                    else if ((now - lastSeen) * 1000 / Stopwatch.Frequency > SilentLinkMs) { Say("the meter went silent: linking again"); break; }
                    MeasureRate(now, n);
                    // The link also ends when the system reports the device as no longer
                    // connected, even while fixes are recent.
                    if (dev.ConnectionStatus != BluetoothConnectionStatus.Connected) { Say("the link dropped: linking again"); break; }
                }
                // Set only when the loop ends normally; an exception leaves fixes at 0.
                fixes = Interlocked.Read(ref _fixes) - before;
            }
            finally
            {
                // Held until the handshake is in or 4 s have passed: a link dropped sooner wedges the meter.
                int hold = StartupHoldMs(start, handshake, Stopwatch.GetTimestamp());
                // The hold comes before any teardown; after it, the handler is removed, then the
                // services are disposed, and the device last.
                if (hold > 0) Thread.Sleep(hold);
                // Removed through the same handler object that was attached.
                if (data != null && handler != null) try { data.ValueChanged -= handler.Take; } catch { }
                foreach (GattDeviceService s in services) try { s.Dispose(); } catch { }
                try { if (dev != null) dev.Dispose(); } catch { }
            }
        }

        private void MeasureRate(long now, long fixes)
        {
            // The first call only opens the window.
            if (_rateStartTicks == 0) { _rateStartTicks = now; _rateStartFixes = fixes; return; }
            double s = (double)(now - _rateStartTicks) / Stopwatch.Frequency;
            // The rate is measured only over windows of at least one second; example: 12 fixes
            // over 1.2 s gives 10 Hz, and the window then restarts.
            if (s < 1) return;
            _hz = (fixes - _rateStartFixes) / s;
            _rateStartTicks = now; _rateStartFixes = fixes;
        }

        /// <summary>One notification: whole NAV-PVT frames first, heads salvaged where none came whole.</summary>
        private void Take(byte[] bytes)
        {
            // Runs on a notification thread; _gate keeps it apart from the resets in Link and from
            // Latest.
            lock (_gate)
            {
                bool whole = false;
                // The framer keeps partial frames between notifications, so a frame split across
                // them is still completed.
                _framer.Append(bytes, bytes.Length);
                foreach (UbxFrame f in _framer.Drain())
                {
                    NavPvt fix;
                    if (Ubx.TryParseNavPvt(f, out fix)) { Publish(fix); whole = true; _lastWholeTicks = Stopwatch.GetTimestamp(); }
                }
                // A head is salvaged only while no whole frame has come for a second: else the
                // same fix would be published twice.
                NavPvt head;
                // True when more than one second, in Stopwatch ticks, has passed since the last
                // whole frame.
                bool heads = (Stopwatch.GetTimestamp() - _lastWholeTicks) > Stopwatch.Frequency;
                // Push is always called first, so the salvager follows every byte even when its
                // head is not used.
                if (_salvager.Push(bytes, out head) && !whole && heads)
                {
                    _speed.Fill(ref head);
                    Publish(head);
                }
            }
        }

        private void Publish(NavPvt fix)
        {
            // Stamped in Stopwatch ticks at the moment of publishing, the same clock that
            // FreshSeconds is compared against.
            fix.Stamp = Stopwatch.GetTimestamp();
            _latest = fix;
            Interlocked.Increment(ref _fixes);
        }

        /// <summary>The notification handler, kept so that it can be taken off again.</summary>
        private sealed class Notifications
        {
            private readonly DragyBleSource _o;
            public Notifications(DragyBleSource o) { _o = o; }
            public void Take(GattCharacteristic sender, GattValueChangedEventArgs args)
            {
                // Exceptions are swallowed so none reach the Bluetooth event thread.
                try { _o.Take(args.CharacteristicValue.ToArray()); } catch { }
            }
        }
    }
}
