using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace ZendeRio
{
    /// <summary>Finds wideband boxes on this PC's serial ports by listening at <see cref="ScanBauds"/> and
    /// running every scannable kind's decoder over the bytes heard.</summary>
    public static class WidebandScan
    {
        public sealed class Finding
        {
            public string Port;
            public int Baud;
            public WidebandKind Kind;       // null when only the note applies
            public int Frames;              // packets this kind decoded
            public bool Confident;          // at least one good reading was decoded
            public double Afr = double.NaN; // the last plausible reading
            public string Status;
            public string Note;             // what it is really saying, if it is not a box we read

            public override string ToString()
            {
                // Findings from Identify have no port yet and print without this prefix.
                string port = Port == null ? "" : Port + " @ " + Baud + ": ";
                if (Kind == null) return port + Note;
                return port + (Confident ? "" : "possibly ") + Kind.Name + ", " + Frames + " packet(s)" +
                       (double.IsNaN(Afr) ? "" : ", " + Afr.ToString("0.0", CultureInfo.InvariantCulture) + " AFR") +
                       (string.IsNullOrEmpty(Status) || Status == "ok" ? "" : " (" + Status + ")") +
                       (Note == null ? "" : " - " + Note);
            }
        }

        /// <summary>
        /// Each port is tried at 19200 first, then at 9600.
        /// </summary>
        public static readonly int[] ScanBauds = { 19200, 9600 };

        /// <summary>How many packets a kind must decode from a sample to count as found.</summary>
        public static int Need(WidebandKind k) => k != null && k.Key == "aem" ? 3 : 2;

        /// <summary>Every scannable kind whose decoder finds enough packets in a sample of bytes. An Innovate chain
        /// with no wideband in it is reported with a note.</summary>
        public static List<Finding> Identify(byte[] bytes)
        {
            var found = new List<Finding>();
            foreach (WidebandKind k in WidebandKind.All)
            {
                if (!k.Scannable) continue;
                int pos = 0;
                // Running past the end of the sample throws TimeoutException, which ends the loop
                // below. With no write function, polled kinds cannot ask for anything.
                var src = k.Make(() => { if (pos >= bytes.Length) throw new TimeoutException(); return bytes[pos++]; }, null, "scan", false);
                try { while (true) src.Step(); }        // the end of the sample ends the decoding
                catch (TimeoutException) { }
                int need = Need(k);
                var ina = src as InnovateAfrSource;
                // An Innovate source whose every packet lacked a wideband is kept out here and may
                // get the note below instead.
                if (src.Frames >= need && (ina == null || ina.MtsPackets != src.Frames))   // packets with a wideband in them
                {
                    // Enough packets with no good reading still gives a finding, marked
                    // "possibly".
                    bool good = src.GoodFrames >= 1;
                    found.Add(new Finding
                    {
                        Kind = k, Frames = src.Frames, Confident = good,
                        Afr = good ? src.Afr : double.NaN, Status = src.Status,
                    });
                }
                else if (ina != null && ina.MtsPackets >= 2)     // a chain with no wideband in it - it is working, it just has no reading for us
                    found.Add(new Finding { Kind = k, Frames = 0, Confident = true, Status = src.Status,
                                            Note = "an Innovate chain with no wideband in it (the MTX-D?)" });
                src.Dispose();
            }
            return found;
        }

        /// <summary>Listen at each of <see cref="ScanBauds"/> on every port, for listenMs per baud, and report what
        /// was found through say. inUse names what holds a port already, or returns null; such ports are skipped.</summary>
        public static List<Finding> ScanPorts(Func<string, string> inUse, int listenMs, Action<string> say)
        {
            var found = new List<Finding>();
            string[] ports = SerialPort.GetPortNames();
            // The numbers after the COM prefix compare as numbers, so COM3 comes before COM10.
            // Names that are not COM plus a number fall back to ordinal order.
            Array.Sort(ports, (a, b) =>
            {
                bool na = int.TryParse(a.TrimStart('C', 'O', 'M', 'c', 'o', 'm'), out int x);
                bool nb = int.TryParse(b.TrimStart('C', 'O', 'M', 'c', 'o', 'm'), out int y);
                return na && nb ? x.CompareTo(y) : string.CompareOrdinal(a, b);
            });
            if (ports.Length == 0) { say("no COM ports on this PC"); return found; }
            foreach (string port in ports)
            {
                // With no inUse function, every port is tried.
                string taken = inUse == null ? null : inUse(port);
                if (taken != null) { say(port + ": in use by this app (" + taken + ")"); continue; }
                foreach (int baud in ScanBauds)
                {
                    byte[] got;
                    try { got = Listen(port, baud, listenMs); }
                    catch (Exception ex) { say(port + ": would not open (" + ex.Message + ")"); break; }
                    // A port silent at one baud is still tried at the next.
                    if (got.Length == 0) { say(port + " @ " + baud + ": silent"); continue; }
                    var hits = Identify(got);
                    if (hits.Count == 0) { say(port + " @ " + baud + ": " + got.Length + " bytes, not a wideband this app knows"); continue; }
                    foreach (var f in hits)
                    {
                        f.Port = port;
                        f.Baud = baud;
                        found.Add(f);
                        say(f.ToString());
                    }
                }
            }
            return found;
        }

        private static byte[] Listen(string port, int baud, int ms)
        {
            var sb = new List<byte>();
            using (var sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One))
            {
                sp.Handshake = Handshake.None;
                // The timeout lets the loop see the deadline, so a listen can run up to 250 ms
                // past ms.
                sp.ReadTimeout = 250;
                sp.Open();
                var buf = new byte[512];
                var until = DateTime.UtcNow.AddMilliseconds(ms);
                // The cap is checked before each read, so one listen can end up to 511 bytes past
                // 65536.
                while (DateTime.UtcNow < until && sb.Count < 65536)
                {
                    try
                    {
                        int n = sp.Read(buf, 0, buf.Length);
                        for (int i = 0; i < n; i++) sb.Add(buf[i]);
                    }
                    catch (TimeoutException) { }
                }
            }
            return sb.ToArray();
        }

        /// <summary>The baud to save for a finding when it differs from its kind's default, else 0.</summary>
        public static int BaudToSave(Finding f) =>
            (f != null && f.Kind != null && f.Baud > 0 && f.Baud != f.Kind.Baud) ? f.Baud : 0;
    }
}
