using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace ZendeRio
{
    // Windows Bluetooth LE, reached through the WinRT projection. Everything here is async in WinRT;
    // this file turns it into the plain blocking calls the rest of the tool is written in, and keeps
    // every wait bounded - a radio call that never returns must cost one scan, never the session.
    public static class Ble
    {
        /// <summary>
        /// KindOther is what Scan compares against to decide whether a kind change is news, so a
        /// device that falls back to it never fires onFound a second time.
        /// </summary>
        public const string KindOther = "";
        public const string KindDragyMeter = "Dragy GPS meter";
        public const string KindDragyObd = "Dragy OBD2 dongle";
        public const string KindObd = "OBD2 adapter (BLE serial)";

        // Service UUID shortcuts (the 16-bit form inside the standard base UUID).
        public const int SvcDragy = 0xFD00;
        public const int SvcObdFFF0 = 0xFFF0;
        public const int SvcObdFFE0 = 0xFFE0;
        public const int SvcObdE7810A71 = 0;

        /// <summary>
        /// One advertiser, keyed by its Bluetooth address. Scan fills it in under its lock from the
        /// watcher's callback thread. Name and services build up over the window, so a later
        /// advertisement can change Kind.
        /// </summary>
        public class Device
        {
            public ulong Address;
            public string Mac { get { return DragyBleSource.Mac(Address); } }
            public string Name = "";
            public short Rssi;
            public DateTime LastSeen;
            public int Seen;
            /// <summary>
            /// Only grows during a scan. A uuid repeated across advertisements is stored once.
            /// </summary>
            public readonly List<Guid> Services = new List<Guid>();
            public string Kind = "";
            public string Probe;
        }

        public const string NotProbed = "  not connected to: a link dropped in a Dragy's first seconds wedges the meter. Its advertisement is enough to use it as the GPS.";

        // The advertisement names it. That is enough to use it as a GPS - which is the whole point of the feature.
        public static string Classify(string name, List<Guid> services)
        {
            // Order is the rule: the DRGOBD prefix, then the meter name test, then the Dragy
            // service, then brand words, then the generic serial services. A dongle that also
            // advertises FD00 stays a dongle. A null name counts as empty.
            string n = (name ?? "").ToUpperInvariant();
            if (n.StartsWith("DRGOBD")) return KindDragyObd;   // name wins over the advertised services
            if (Ubx.LooksLikeAMeter(name)) return KindDragyMeter;
            foreach (Guid g in services)
                if (Ubx.ShortId(g) == SvcDragy) return KindDragyMeter;
            string[] words = { "OBD", "ELM", "VGATE", "ICAR", "VEEPEAK", "VLINK", "LELINK", "KONNWEI", "OBDLINK", "CARISTA" };
            // Substring match on the upper-cased name, so a name like "MyVLink" matches VLINK.
            foreach (string w in words) if (n.Contains(w)) return KindObd;
            foreach (Guid g in services)
            {
                int s = Ubx.ShortId(g);
                if (s == SvcObdFFF0 || s == SvcObdFFE0) return KindObd;
            }
            return KindOther;
        }

        public static string ShortName(Guid g)
        {
            int s = Ubx.ShortId(g);
            // A negative ShortId means the uuid has no 16-bit form, and the full uuid is printed.
            // 0xFD00 prints as "FD00".
            return s >= 0 ? s.ToString("X4") : g.ToString();
        }

        // One pass of BLE discovery. Read-only: nothing is connected to, nothing is written.
        public static List<Device> Scan(int seconds, Action<Device> onFound, Action<string> log)
        {
            Dictionary<ulong, Device> seen = new Dictionary<ulong, Device>();
            BluetoothLEAdvertisementWatcher w = new BluetoothLEAdvertisementWatcher();
            w.ScanningMode = BluetoothLEScanningMode.Active;   // active = scan responses carry the device name

            w.Received += delegate(BluetoothLEAdvertisementWatcher s, BluetoothLEAdvertisementReceivedEventArgs e)
            {
                // Received runs on a WinRT thread. The lock keeps it apart from Stopped, the
                // polling loop and the final copy.
                lock (seen)
                {
                    Device d;
                    bool fresh = !seen.TryGetValue(e.BluetoothAddress, out d);
                    if (fresh) { d = new Device(); d.Address = e.BluetoothAddress; seen[e.BluetoothAddress] = d; }
                    d.Seen++;
                    d.LastSeen = DateTime.UtcNow;
                    d.Rssi = e.RawSignalStrengthInDBm;
                    // An advertisement without a name leaves the last name heard in place.
                    if (!String.IsNullOrEmpty(e.Advertisement.LocalName)) d.Name = e.Advertisement.LocalName;
                    foreach (Guid g in e.Advertisement.ServiceUuids)
                        if (!d.Services.Contains(g)) d.Services.Add(g);
                    string kind = Classify(d.Name, d.Services);
                    // onFound fires when a device first appears and again each time it becomes a
                    // recognised kind different from before. It runs inside the lock, so it must
                    // not wait on this scan.
                    bool newKind = kind != "" && d.Kind != kind;
                    d.Kind = kind;
                    if ((fresh || newKind) && onFound != null) onFound(d);
                }
            };

            string stoppedWhy = null;
            bool listening = true;
            w.Stopped += delegate(BluetoothLEAdvertisementWatcher s, BluetoothLEAdvertisementWatcherStoppedEventArgs e)
            {
                lock (seen)
                {
                    if (!listening) return;   // our own Stop() after the window closed
                    string why;
                    // Reading the error is guarded so that a failed read still counts as a stop,
                    // reported as "stopped".
                    try { why = e.Error.ToString(); } catch { why = "stopped"; }
                    stoppedWhy = why;
                }
            };

            w.Start();
            // The window is counted in 100 ms ticks: Scan(5) waits at most 50 ticks. Zero or
            // negative seconds starts and stops the watcher at once.
            for (int i = 0; i < seconds * 10; i++)
            {
                Thread.Sleep(100);
                lock (seen) { if (stoppedWhy != null) break; }   // an answer, not a wait
            }
            // Cleared before Stop() so that the Stopped event raised by our own call is not taken
            // for Windows giving up.
            lock (seen) { listening = false; }
            w.Stop();

            List<Device> found;
            lock (seen) { found = new List<Device>(seen.Values); }
            // Strongest signal first: -40 dBm sorts ahead of -80 dBm.
            found.Sort(delegate(Device a, Device b) { return b.Rssi.CompareTo(a.Rssi); });
            if (log != null) log(ScanSummary(found.Count, seconds, stoppedWhy));
            return found;
        }

        // A scan that heard nothing is two different answers depending on why: a window the radio served has nothing to report, and a radio that stopped commonly has. They read alike under the one flat line "0 devices heard in N s" - which is an answer about the devices, not about BLE. Pure, so the two sentences are checkable without a radio to fail on.
        public static string ScanSummary(int heard, int seconds, string stoppedWhy)
        {
            // A stop outranks the count, even when devices were heard before it.
            if (stoppedWhy != null) return string.Format("Windows stopped the scan ({0}) with {1} devices heard - {2}",
                stoppedWhy, heard, "Bluetooth is off or unavailable on this PC");
            if (heard == 0) return string.Format("0 devices heard in {0} s - none of any kind: is Bluetooth switched on in Windows?", seconds);
            return string.Format("{0} devices heard in {1} s", heard, seconds);
        }

        // ---- one-shot inspection: connect, read the attribute tree, disconnect ----

        // WinRT async -> blocking. Asks for cancellation before giving up, so an abandoned
        // operation stops consuming the radio instead of being answered into the void later.
        internal static T Wait<T>(IAsyncOperation<T> op, int timeoutMs)
        {
            // Polls the status every 10 ms instead of awaiting, because callers are plain threads.
            // A 10000 ms limit costs at most about 10 s plus one poll.
            Stopwatch sw = Stopwatch.StartNew();
            while (op.Status == AsyncStatus.Started)
            {
                if (sw.ElapsedMilliseconds >= timeoutMs)
                {
                    try { op.Cancel(); } catch { }
                    throw new TimeoutException("Bluetooth operation timed out");
                }
                Thread.Sleep(10);
            }
            // ErrorCode is the operation's own exception, rethrown as it is.
            if (op.Status == AsyncStatus.Error) throw op.ErrorCode;
            if (op.Status == AsyncStatus.Canceled) throw new OperationCanceledException();
            return op.GetResults();
        }

        /// <summary>
        /// Gate for Probe. Null and recognised meters are refused, and every other kind, KindOther
        /// included, may be connected to. NotProbed gives the reason.
        /// </summary>
        public static bool MayProbe(Device d)
        {
            // Never, for a recognised Dragy meter.
            return d != null && d.Kind != KindDragyMeter;
        }

        /// <summary>
        /// Connects and lists each service and its characteristics with their properties. No
        /// characteristic is read or written. Failures come back as lines of the returned text, not
        /// as exceptions.
        /// </summary>
        public static string Probe(ulong address, Action<string> log)
        {
            StringBuilder sb = new StringBuilder();
            BluetoothLEDevice dev = null;
            List<GattDeviceService> services = new List<GattDeviceService>();
            try
            {
                dev = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(address), 10000);
                if (dev == null) return "  could not open the device (out of range, or already connected elsewhere)";
                // Uncached so the listing shows the device as it is now, not a tree Windows
                // remembered.
                GattDeviceServicesResult sr = Wait(dev.GetGattServicesAsync(BluetoothCacheMode.Uncached), 15000);
                if (sr.Status != GattCommunicationStatus.Success) return "  services: " + sr.Status;
                // Copied into a list first so that finally disposes every service handed out, even
                // when a later step throws.
                foreach (GattDeviceService s in sr.Services) services.Add(s);
                foreach (GattDeviceService s in services)
                {
                    sb.Append("  service ").Append(ShortName(s.Uuid)).Append(Note(s.Uuid)).Append("\r\n");
                    GattCharacteristicsResult cr;
                    // A service whose characteristics can't be fetched is noted and skipped, and
                    // the rest of the tree is still listed.
                    try { cr = Wait(s.GetCharacteristicsAsync(BluetoothCacheMode.Uncached), 10000); }
                    catch (Exception ex) { sb.Append("    (characteristics unavailable: ").Append(ex.Message).Append(")\r\n"); continue; }
                    if (cr.Status != GattCommunicationStatus.Success) { sb.Append("    (").Append(cr.Status).Append(")\r\n"); continue; }
                    foreach (GattCharacteristic c in cr.Characteristics)
                        sb.Append("    char ").Append(ShortName(c.Uuid)).Append(" [").Append(Props(c)).Append("]\r\n");
                }
            }
            catch (Exception ex)
            {
                sb.Append("  probe failed: ").Append(ex.Message).Append("\r\n");
                if (log != null) log("probe " + DragyBleSource.Mac(address) + ": " + ex.Message);
            }
            finally
            {
                // Services go before the device, each in its own try, so one failing dispose does
                // not stop the rest.
                foreach (GattDeviceService s in services) try { s.Dispose(); } catch { }
                try { if (dev != null) dev.Dispose(); } catch { }
            }
            return sb.ToString().TrimEnd();
        }

        private static string Note(Guid uuid)
        {
            int s = Ubx.ShortId(uuid);
            switch (s)
            {
                case SvcDragy:    return "   (Dragy: FD01 write, FD02 notify, FD03 handshake)";
                case SvcObdFFF0:  return "   (BLE serial - the usual OBD2 profile)";
                case SvcObdFFE0:  return "   (BLE serial - HM-10 style)";
                case 0x1800:      return "   (generic access)";
                case 0x1801:      return "   (generic attribute)";
                case 0x180A:      return "   (device information)";
                case 0x180F:      return "   (battery)";
            }
            // Upper-cased so the prefix match does not depend on the letter case Guid formatting
            // uses.
            string u = uuid.ToString().ToUpperInvariant();
            // Realtek's firmware-update service, by its long-form id.
            if (u.StartsWith("0000D0FF") || u.StartsWith("00006287")) return "   (Realtek firmware update - never write here)";
            return "";
        }

        private static string Props(GattCharacteristic c)
        {
            List<string> p = new List<string>();
            GattCharacteristicProperties f = c.CharacteristicProperties;
            // The flag order fixes the text order. Verdict searches this text for "write" and
            // "notify".
            if ((f & GattCharacteristicProperties.Read) != 0) p.Add("read");
            if ((f & GattCharacteristicProperties.Write) != 0) p.Add("write");
            if ((f & GattCharacteristicProperties.WriteWithoutResponse) != 0) p.Add("write-no-resp");
            if ((f & GattCharacteristicProperties.Notify) != 0) p.Add("notify");
            if ((f & GattCharacteristicProperties.Indicate) != 0) p.Add("indicate");
            return string.Join(",", p.ToArray());
        }

        // The verdict a probe text supports. Pure.
        public static string Verdict(string probe)
        {
            if (String.IsNullOrEmpty(probe)) return "nothing to go on";
            bool w = probe.Contains("write"), n = probe.Contains("notify");
            // Checked first because a meter also has write and notify characteristics and would
            // otherwise read as an adapter. The whole probe text is searched, so the words can
            // come from any line.
            if (probe.Contains("FD02") && probe.Contains("FD03")) return "a Dragy meter - GPS, not OBD2";
            if (w && n) return "has a write and a notify characteristic: the shape a BLE serial OBD2 adapter needs";
            if (!w) return "nothing writable: cannot carry commands";
            return "writable but nothing notifies: replies would have no way back";
        }
    }
}
