using System;

namespace ZendeRio
{
    /// <summary>
    /// One kind of serial wideband meter: its settings key, its name and the meters it covers,
    /// its serial speed, whether a listen-only scan can recognise it, whether it answers only when
    /// asked, and how to make its decoder. The table holds factories only, so reading it never
    /// runs a decoder class's static initialiser (each of those asks this table for its kind).
    /// </summary>
    public sealed class WidebandKind
    {
        private delegate SerialAfrSource Factory(Func<byte> next, Action<byte[]> send, string portName, bool runThread);

        public static readonly WidebandKind[] All =
        {
            new WidebandKind("innovate", "Innovate", "LC-1, LC-2, LM-1, LM-2, MTX-L and any MTS chain", 19200, true, false,
                (n, s, p, t) => new InnovateAfrSource(n, p, t)),
            new WidebandKind("aem", "AEM", "UEGO 30-4110 / 30-0300 serial gauges (ASCII lines)", 9600, true, false,
                (n, s, p, t) => new AemAsciiAfrSource(n, p, t)),
            new WidebandKind("plx", "PLX", "SM-AFR and the iMFD sensor chain", 19200, true, false,
                (n, s, p, t) => new PlxAfrSource(n, p, t)),
            new WidebandKind("zeitronix", "Zeitronix", "ZT-2 and ZT-3 serial output", 9600, true, false,
                (n, s, p, t) => new ZeitronixAfrSource(n, p, t)),
            new WidebandKind("techedge", "Tech Edge", "DIY-WB and WBo2 2.0 frames", 19200, true, false,
                (n, s, p, t) => new TechEdgeAfrSource(n, p, t)),
            new WidebandKind("ecotrons", "Ecotrons", "ALM wideband, asked for each reading", 19200, false, true,
                (n, s, p, t) => new EcotronsAfrSource(n, s, p, t)),
            new WidebandKind("14point7", "14Point7", "SLC Pure Plus 2 and DIY2 over USB, polled", 115200, false, true,
                (n, s, p, t) => new FourteenPoint7AfrSource(n, s, p, t)),
            new WidebandKind("apsx", "APSX", "D1 wideband serial output (AFR x 10 bytes)", 9600, false, false,
                (n, s, p, t) => new ApsxAfrSource(n, p, t)),
        };

        private readonly Factory _make;

        private WidebandKind(string key, string name, string meters, int baud, bool scannable, bool polled, Factory make)
        {
            Key = key; Name = name; Meters = meters; Baud = baud; Scannable = scannable; Polled = polled; _make = make;
        }

        public string Key { get; private set; }
        public string Name { get; private set; }
        public string Meters { get; private set; }
        public int Baud { get; private set; }
        public bool Scannable { get; private set; }
        public bool Polled { get; private set; }

        public static string KeyList
        {
            get
            {
                var keys = new string[All.Length];
                for (int i = 0; i < All.Length; i++) keys[i] = All[i].Key;
                return string.Join(", ", keys);
            }
        }

        /// <summary>Null for null, an unknown key and "can" (a CAN meter is not a serial kind).</summary>
        public static WidebandKind Find(string key)
        {
            if (key == null) return null;
            string k = key.Trim().ToLowerInvariant();
            foreach (WidebandKind w in All) if (w.Key == k) return w;
            return null;
        }

        public SerialAfrSource Make(Func<byte> next, Action<byte[]> send, string portName, bool runThread)
        {
            return _make(next, send, portName, runThread);
        }
    }
}
