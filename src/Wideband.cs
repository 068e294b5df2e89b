using System;
using System.Globalization;

namespace ZendeRio
{
    /// <summary>Opens a wideband source of a given kind, on its own serial port or on a shared tap.</summary>
    public static class Wideband
    {
        /// <summary>Open a <see cref="SerialAfrSource"/> on its own port. The source owns the port, gets a write
        /// function for the kinds that must ask for readings, and runs its own reader thread.</summary>
        public static SerialAfrSource Open(WidebandKind kind, string portName, int baud)
        {
            // A baud of zero or less falls back to the kind's own default.
            int b = baud > 0 ? baud : kind.Baud;
            ComPort port = new ComPort(portName, b, 1000);
            SerialAfrSource src;
            try
            {
                // The source is made without a thread so it can take the port and its baud before
                // reading starts. If making it throws, the port is closed here, since nothing else
                // holds it yet.
                src = kind.Make(port.ReadByte, port.Write, portName, false);
            }
            catch
            {
                port.Dispose();
                throw;
            }
            src.OwnPort(port);                  // disposing the source now closes the port too
            src.BaudUsed = b;
            // Started last, after the port is owned and the baud is set.
            src.StartThread();
            return src;
        }

        /// <summary>Open a source on a port that is shared through a tap: it reads its own subscription and
        /// gives it back when it is disposed.</summary>
        public static SerialAfrSource OnTap(WidebandKind kind, SerialTap tap)
        {
            // The same delegate must be handed back on dispose, so it is kept in a local for the
            // closure below.
            Func<byte> next = tap.Subscribe();
            var src = kind.Make(next, b => tap.Write(b), tap.PortName, false);
            src.OnDisposed = () => tap.Unsubscribe(next);
            src.BaudUsed = tap.Baud;
            src.StartThread();
            return src;
        }
    }

    /// <summary>The Innovate MTS family: 19200 8N1. An MTS packet starts with a two-byte header holding the number
    /// of 16-bit words that follow, and every byte inside a packet has its top bit clear. The older LM-1 sends its
    /// own 16-byte packet. Each wideband sample gives a function code, the AFR multiplier and a lambda value.</summary>
    public class InnovateAfrSource : SerialAfrSource
    {
        /// <summary>
        /// 147 is 14.7, the ratio the logged AFR is always worked from.
        /// </summary>
        public const int GasolineAf = 147;          // stoichiometric AFR x 10

        private long _mtsNoWideband;                        // MTS packets with no wideband sample in them
        private int _sensors;                               // wideband samples in the last packet
        private volatile int _otherFuel;                    // the meter's AFR multiplier x 10 when it is not gasoline (0 = gasoline)
        private int _torn;                                  // packets dropped with a byte that had its top bit set
        private static readonly WidebandKind TheKind = WidebandKind.Find("innovate");

        public InnovateAfrSource(Func<byte> next, string portName, bool runThread) : base(next, null, portName)
        {
            if (runThread) StartThread();
        }

        private volatile string _name = "Innovate";
        public override string Name => _sensors > 1 ? _name + " x" + _sensors : _name;
        public override WidebandKind Kind => TheKind;

        public override string Describe()
        {
            // The volatile field is read once so the test and the note use the same value.
            int fuel = _otherFuel;
            return "Innovate wideband on " + Port + " @ " + Speed + " 8N1 (the LM-1's packet, or any MTS box's)" +
                (fuel == 0 ? "" : " - " + FuelNote(fuel));
        }

        /// <summary>MTS packets seen on this cable with no wideband in them.</summary>
        public long MtsPackets => _mtsNoWideband;

        /// <summary>Packets that parsed, minus those that carried no wideband sample.</summary>
        public override int OwnFrames => Frames - (int)Math.Min(Frames, _mtsNoWideband);

        private static bool Ones(byte b, int mask) => (b & mask) == mask;
        private static bool Zeroes(byte b, int mask) => (b & mask) == 0;

        private static string FuelNote(int af) =>
            "the meter is set to " + L(af / 10d, "0.0") + "; the log's AFR is lambda x 14.7";

        private bool ReadBody(byte[] buf)
        {
            for (int i = 0; i < buf.Length; i++)
            {
                byte b = Next();
                if ((b & 0x80) != 0)            // a header's top bit inside: we are out of step, drop it
                {
                    // The byte goes back so it can start the next packet.
                    Unread(b);
                    Note("a packet was dropped: a byte inside it had its top bit set (" + ++_torn + " so far)");
                    return false;
                }
                buf[i] = b;
            }
            return true;
        }

        /// <summary>One wideband sample's four bytes, if this is one: the first word holds the function code and
        /// the AFR multiplier, the second the 13-bit lambda value. Also used by other sources with the same sample.</summary>
        internal static bool WidebandWords(byte[] body, int i, out int func, out int af, out int lam)
        {
            func = af = lam = 0;
            // A sample needs four bytes from i; fewer left means no sample.
            if (i < 0 || i + 3 >= body.Length) return false;
            int w = (body[i] << 8) | body[i + 1], l = (body[i + 2] << 8) | body[i + 3];
            // The first word must have bits 15-13 equal to 010, bit 9 set and bit 7 clear. The
            // second word must have its top two bits and bit 7 clear. Example: 0x4313 passes the
            // first test.
            if ((w & 0b1110_0010_1000_0000) != 0b0100_0010_0000_0000) return false;
            if ((l & 0b1100_0000_1000_0000) != 0) return false;
            // The multiplier's top bit is bit 8 of the word: 0x4313 gives 128 + 0x13 = 147, i.e.
            // 14.7, and a function code of (0x4313 >> 10) & 7 = 0.
            af = (((w >> 8) & 1) << 7) | (w & 0x7F);
            // Multipliers below 50 are taken as no sample.
            if (af < 50) return false;
            func = (w >> 10) & 7;
            // The lambda value is 6 + 7 bits: 0x0374 gives 3 x 128 + 0x74 = 500, which Decode
            // turns into lambda 1.0.
            lam = (((l >> 8) & 0x3F) << 7) | (l & 0x7F);
            if (func == 1 || func == 4)
            {
                if (lam > 1000) return false;   // an O2 or warm-up percentage over 100 % is a misread
            }
            return true;
        }

        public override void Step()
        {
            byte h = Next();
            // An MTS header has bits 7, 5 and 1 set and bit 2 clear. The LM-1 test below needs
            // bits 5 and 1 clear, so no byte passes both.
            if (Ones(h, 0b1010_0010) && Zeroes(h, 0b0000_0100))                      // MTS packet header
            {
                byte n = Next();
                // The second header byte must have its top bit set; otherwise both bytes are
                // dropped.
                if (!Ones(n, 0b1000_0000)) return;
                // Example: 0xB2 0x82 gives (0 << 7) | 2 = 2 words, a 4-byte body.
                int words = ((h & 1) << 7) | (n & 0x7F);
                // Zero words is no packet; at most 64 keeps a body at 128 bytes or less.
                if (words == 0 || words > 64) return;
                var body = new byte[words * 2];
                // With bit 4 clear the body is read only to stay in step, without the top-bit
                // check, and is not counted.
                if (Zeroes(h, 0b0001_0000)) { ReadExactly(body); return; }              // not a data packet: skip it
                if (!ReadBody(body)) return;
                Seen();
                int good = 0;
                // Each step is one word. WidebandWords needs four bytes, so a lone last word never
                // matches.
                for (int i = 0; i + 1 < body.Length; i += 2)
                    if (WidebandWords(body, i, out int func, out int af, out int lam))
                    {
                        good++;
                        // The name is reset because an earlier LM-1 packet may have set it.
                        if (good == 1) { _name = "Innovate"; Decode(func, af, lam); }   // the first wideband is the one logged
                        // Together with the loop's own step, this moves past all four bytes of the
                        // sample.
                        i += 2;                                                         // skip the sample's second word
                    }
                // Zero here also drops the " x" count from the name.
                _sensors = good;
                if (good == 0)
                {
                    // Seen has counted these in Frames too; OwnFrames and the scan take them back
                    // out.
                    _mtsNoWideband++;
                    NoReading("MTS packets on this cable - no wideband in them (the MTX-D?)");
                }
            }
            else if (Ones(h, 0b1000_0000) && Zeroes(h, 0b0010_0010))                 // LM-1 packet header
            {
                byte c = Next();
                // A second byte with its top bit set goes back: it may be the next header.
                if (!Zeroes(c, 0b1000_0000)) { Unread(c); return; }
                // h, c and these 14 bytes make the 16-byte packet.
                byte[] body = new byte[14];
                if (!ReadBody(body)) return;
                // This value goes to Decode as the AFR multiplier. It is built like the MTS one:
                // bit 0 of h on top of c's seven bits.
                int lam = ((h & 1) << 7) | c;
                // The same floor of 50 as WidebandWords applies, and a body whose first byte has
                // bit 6 set is refused.
                if (lam < 50 || (body[0] & 0b0100_0000) != 0) return;               // not an LM-1 packet
                Seen();
                _name = "LM-1"; _sensors = 1;
                // The function code is bits 2-4 of the header. Lambda takes six bits from body[0]
                // and seven from body[1].
                Decode((h >> 2) & 7, lam, ((body[0] & 0b0011_1111) << 7) | (body[1] & 0x7F));
            }
            // anything else: the outer loop resyncs on the next header
        }

        private void Decode(int func, int af, int l)
        {
            switch (func)
            {
                case 0:                                         // a lambda reading
                    // l runs 0 to 8191, so lambda runs 0.5 to 8.691. l = 500 gives 1.000 and 14.7
                    // AFR.
                    double lam = (l + 500) / 1000.0;
                    // The AFR always uses 14.7, whatever multiplier the meter is set to; the
                    // multiplier only adds a note.
                    double afr = (l + 500) * GasolineAf / 10000.0;
                    // Volatile because Describe reads it.
                    _otherFuel = af == GasolineAf ? 0 : af;     // the log is lambda x 14.7 - a meter set to something else needs saying
                    if (af == GasolineAf) Reading(lam, afr);
                    else Reading(lam, afr, FuelNote(af));
                    break;
                // l is in tenths of a percent here: 209 shows 20.9 %.
                case 1: NoReading("reading O2: " + L(l / 10.0, "0.0") + " %"); break;
                case 2: NoReading("free-air calibration running"); break;
                case 3: NoReading("needs a free-air calibration"); break;
                // This is integer division: 457 shows 45 %.
                case 4: NoReading("warming up, " + (l / 10) + " %"); break;
                case 5: NoReading("heater calibration, " + l); break;
                case 6: NoReading("error code " + l); break;
                default: NoReading("status " + func); break;
            }
        }
    }

    /// <summary>AEM's ASCII output: one line per reading, its fields split by tabs, spaces, commas or
    /// semicolons. The first field is the reading - lambda when it is between 0.3 and 3.0, AFR when it is
    /// between 5 and 30 - and any word after it is the gauge's status. "----" means no reading. The first
    /// line after a silence is skipped: it can be cut in half. A change of unit is believed only after
    /// three lines in a row in the new unit.</summary>
    public class AemAsciiAfrSource : SerialAfrSource
    {
        private const int UnitChangeLines = 3;                      // consecutive lines in the new unit to believe it
        private static readonly char[] Separators = { '\t', ' ', ',', ';' };
        private int _otherUnit;             // consecutive lines in the other unit
        private volatile string _unit = ""; // "AFR", "lambda", or unknown - for the name
        private static readonly WidebandKind TheKind = WidebandKind.Find("aem");

        public AemAsciiAfrSource(Func<byte> next, string portName, bool runThread) : base(next, null, portName)
        {
            if (runThread) StartThread();
        }

        protected override void OnSilence() => _skipLine = true;    // a line cut off by a gap is not good - the next one is
        /// <summary>
        /// The flag starts true, so the first line after opening is skipped as well.
        /// </summary>
        private bool _skipLine = true;

        public override string Name => _unit.Length > 0 ? "AEM (" + _unit + ")" : "AEM";
        public override WidebandKind Kind => TheKind;

        public override void Step()
        {
            var sb = new System.Text.StringBuilder();
            bool clean = true;
            for (;;)
            {
                byte b = Next();
                if (b == '\r' || b == '\n') break;
                // Control bytes other than tab, and bytes above 126, spoil the line. The line is
                // still read to its end so the next one starts clean.
                if ((b < 32 && b != '\t') || b > 126) clean = false;
                // A line longer than 80 characters is spoiled the same way.
                if (sb.Length < 80) sb.Append((char)b); else clean = false;
            }
            // A CR LF pair ends here with an empty line.
            if (sb.Length == 0) return;                     // a blank line - just the end of one
            if (!clean) return;
            // Spoiled lines return above without clearing the flag, so the skip falls on the next
            // clean line.
            if (_skipLine) { _skipLine = false; return; }   // possibly cut off by the gap
            string line = sb.ToString().Trim();
            var f = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0) return;
            // A decimal point is required, so a bare integer such as "14" is never taken as a
            // reading.
            bool number = double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && f[0].IndexOf('.') >= 0;
            if (!number)
            {
                // Dashes count only when the first field is no number.
                if (line == "----" || line.StartsWith("--"))
                {
                    Seen();     // the gauge is talking, but has no reading
                    NoReading("gauge shows " + line + " (full lean or no sensor)");
                }
                return;
            }
            Seen();
            // a status word after the number means the number is not a valid reading
            for (int i = 1; i < f.Length; i++)
            {
                string w = f[i].ToLowerInvariant();
                if (w.StartsWith("warm") || w.StartsWith("err") || w.StartsWith("fault")
                    || w.StartsWith("no-sensor") || w.StartsWith("nosensor"))
                { NoReading("gauge says " + f[i]); return; }
            }
            // The unit is told by the range the number falls in.
            bool lambda = v >= 0.3 && v < 3.0;
            // Values from 3.0 up to 5.0 fall in neither range and are refused.
            if (!lambda && !(v >= 5.0 && v <= 30.0)) { NoReading(f[0] + " is no air/fuel reading"); return; }
            string unit = lambda ? "lambda" : "AFR";
            // The first two lines in the other unit are refused and the third is believed. Any
            // believed line resets the count.
            if (_unit.Length > 0 && unit != _unit && ++_otherUnit < UnitChangeLines)
            { NoReading(f[0] + " is not " + (_unit == "AFR" ? "an AFR" : "a lambda") + ", which is what this gauge sends - a torn line?"); return; }
            _otherUnit = 0;
            _unit = unit;
            // Lambda becomes AFR through GasolineAfr. An AFR is divided by GasolineStoich for its
            // lambda.
            if (lambda) Reading(v, GasolineAfr(v));
            else Reading(v / GasolineStoich, v);
        }
    }

    /// <summary>PLX's sensor chain: a frame starts with 0x80 and ends with 0x40, and each module in between
    /// sends five bytes below 0x40 - a two-byte address, an instance byte and a two-byte value, six bits each.
    /// The wideband is address 0; its value is converted to lambda.</summary>
    public class PlxAfrSource : SerialAfrSource
    {
        private static readonly WidebandKind TheKind = WidebandKind.Find("plx");
        public PlxAfrSource(Func<byte> next, string portName, bool runThread) : base(next, null, portName)
        {
            if (runThread) StartThread();
        }
        public override string Name => "PLX";
        public override WidebandKind Kind => TheKind;

        public override void Step()
        {
            // Bytes before a 0x80 are dropped one per call.
            if (Next() != 0x80) return;                 // wait for the start of a frame
            int channels = 0;
            bool seen = false;
            double afr = double.NaN;
            for (;;)
            {
                byte b = Next();
                if (b == 0x40) break;                   // the end of the frame
                // A repeated lead-in starts the count over. afr is kept, but it is only used once
                // a new address-0 module sets seen.
                if (b == 0x80) { channels = 0; seen = false; continue; }            // a new frame starts
                // Any other byte of 0x40 or above breaks the frame, and nothing is reported.
                if (b >= 0x40) return;
                byte lo1 = Next(), hi2 = Next(), lo2 = Next(), hi3 = Next();
                // Each of the four must also be below 0x40.
                if (lo1 >= 0x40 || hi2 >= 0x40 || lo2 >= 0x40 || hi3 >= 0x40) return;
                // Address and value are 12 bits each; hi2 is not used.
                int ch = (b << 6) | lo1;
                int val = (lo2 << 6) | hi3;
                if (++channels > 32) return;            // not a PLX chain - it would not be this long
                if (ch == 0)
                {
                    if (!seen)
                    {
                        seen = true;                    // only the first wideband is read
                        // val 120 gives (32 + 68) / 100 = 1.00; val 0 gives 0.68.
                        afr = (val / 3.75 + 68.0) / 100.0;
                    }
                }
            }
            // This is 0x80 followed straight by 0x40.
            if (channels == 0) return;                  // an empty frame - the byte was no lead-in
            Seen();
            if (!seen) NoReading("PLX chain without a wideband (" + channels + " module(s))");
            else if (Plausible(afr)) Reading(afr, GasolineAfr(afr));
            else NoReading("lambda " + L(afr, "0.00") + ": free air or no sensor");
        }
    }

    /// <summary>Zeitronix: a packet starts 0x00 0x01 0x02 and has 11 bytes after that. Byte 0 is AFR x 10;
    /// outside 9.5 - 21.0 is no reading.</summary>
    public class ZeitronixAfrSource : SerialAfrSource
    {
        private static readonly WidebandKind TheKind = WidebandKind.Find("zeitronix");
        public ZeitronixAfrSource(Func<byte> next, string portName, bool runThread) : base(next, null, portName)
        {
            if (runThread) StartThread();
        }
        public override string Name => "Zeitronix";
        public override WidebandKind Kind => TheKind;

        public override void Step()
        {
            if (Next() != 0x00) return;
            byte h = Next();
            // A second 0x00 may be the real start of the lead-in, so it goes back.
            if (h != 0x01) { Unread(h); return; }             // another 0x00 is no lead-in, anything else was junk
            h = Next();
            // The byte goes back for the same reason.
            if (h != 0x02) { Unread(h); return; }
            var body = new byte[11];
            // Only byte 0 is used; the other ten are read to stay in step.
            ReadExactly(body);
            Seen();
            int afr = body[0];
            // 147 gives 14.7 AFR. A 0 is reported as still warming up.
            if (afr >= 95 && afr <= 210)
                Reading(afr / 10.0 / GasolineStoich, afr / 10.0);
            else
                NoReading(afr == 0 ? "no reading yet (warming up?)" : "AFR byte " + afr + " outside the meter's 9.5-21.0");
        }
    }

    /// <summary>Tech Edge wideband: a 28-byte packet starting 0x5A 0xA5 whose bytes sum to 0xFF (mod 256).
    /// Bytes 5-6 are the lambda word, bytes 25 and 26 the sensor and heater states.</summary>
    public class TechEdgeAfrSource : SerialAfrSource
    {
        private static readonly WidebandKind TheKind = WidebandKind.Find("techedge");
        public TechEdgeAfrSource(Func<byte> next, string portName, bool runThread) : base(next, null, portName)
        {
            if (runThread) StartThread();
        }
        public override string Name => "Tech Edge";
        public override WidebandKind Kind => TheKind;

        /// <summary>Lambda from the 16-bit word: 8192 counts per lambda above 0.5 up to 5.0, 128 counts per
        /// lambda beyond that.</summary>
        public static double LambdaOf(int l16)
        {
            // 36864 is 4.5 x 8192, where the first slope reaches 5.0, so both pieces meet. 36864 +
            // 128 gives 6.0, and 4096 gives 1.0.
            if (l16 >= 36864) return 5.0 + (l16 - 36864) / 128.0;
            return l16 / 8192.0 + 0.5;
        }

        public override void Step()
        {
            if (Next() != 0x5A) return;     // 'Z'
            byte b = Next();
            if (b != 0xA5) { Unread(b); return; }
            var pkt = new byte[28];
            pkt[0] = 0x5A; pkt[1] = 0xA5;
            ReadExactly(pkt, 2, 26);
            int sum = 0;
            // 0x5A + 0xA5 is already 0xFF, so the other 26 bytes must sum to 0 mod 256.
            for (int i = 0; i < 28; i++) sum += pkt[i];
            if ((sum & 0xFF) != 0xFF) { Unread(pkt, 2, 26); return; }    // bad sum: rescan from just after 5A A5
            Seen();
            // The lambda word is big-endian: byte 5 is the high byte.
            double lam = LambdaOf((pkt[5] << 8) | pkt[6]);
            int sensor = pkt[25] & 0b111, heater = pkt[26] & 0b111;
            // Heater faults are checked before sensor states. Sensor states 3 and 5-7 go on to the
            // lambda test.
            if (heater == 4) NoReading("heater open circuit: no sensor");
            else if (heater == 3) NoReading("heater shorted");
            else if (heater == 5) NoReading("heater FET failure");
            else if (sensor == 0) NoReading("sensor off");
            else if (sensor == 1) NoReading("looking for the sensor");
            else if (sensor == 2) NoReading("sensor heating up");
            else if (sensor == 4) NoReading("configuring");
            else if (!Plausible(lam)) NoReading("lambda " + L(lam, "0.00") + ": free air");
            else Reading(lam, GasolineAfr(lam));
        }
    }

    /// <summary>ECOTRONS ALM: nothing is sent until the PC asks with <see cref="StartMeasuring"/>. A reply starts
    /// 0x80 0x8F 0xEA, then a length, the body and a byte-sum checksum over everything before it. The body holds
    /// lambda x 1000 and, in longer replies, the sensor temperature. With no reply for 2 seconds it asks again.</summary>
    public class EcotronsAfrSource : SerialAfrSource
    {
        private static readonly WidebandKind TheKind = WidebandKind.Find("ecotrons");
        private DateTime _asked = DateTime.MinValue;
        public EcotronsAfrSource(Func<byte> next, Action<byte[]> send, string portName, bool runThread) : base(next, send, portName)
        {
            Ask();                                  // nothing comes until it is asked
            if (runThread) StartThread();
        }
        public override string Name => "Ecotrons";
        public override WidebandKind Kind => TheKind;

        private void Ask()
        {
            // The time is stamped even when nothing can be sent or the send fails, so asks stay 2
            // seconds apart.
            _asked = DateTime.UtcNow;
            if (Send == null) return;
            try { Send(StartMeasuring); }
            catch (Exception ex) { NoReading("could not ask the ALM: " + ex.Message); }
        }

        protected override void OnSilence()
        {
            if ((DateTime.UtcNow - _asked).TotalSeconds >= 2.0) Ask();  // no reply for a while: ask again
        }

        /// <summary>
        /// Its last byte, 0xA5, is the low byte of the sum of the seven before it (677 = 0x2A5),
        /// the same checksum rule the replies follow.
        /// </summary>
        public static readonly byte[] StartMeasuring = { 0x80, 0x8F, 0xEA, 0x03, 0x9C, 0x0D, 0x00, 0xA5 };

        public override void Step()
        {
            if (Next() != 0x80) return;
            byte h = Next();
            if (h != 0x8F) { Unread(h); return; }
            h = Next();
            if (h != 0xEA) { Unread(h); return; }
            int len = Next();
            // A length outside 2..64 goes back to be scanned as a possible header.
            if (len < 2 || len > 64) { Unread((byte)len); return; }
            var body = new byte[len];
            ReadExactly(body);
            int trailer = Next();
            int sum = 0x80 + 0x8F + 0xEA + len;
            foreach (byte b in body) sum += b;
            // On a bad sum, everything after the three header bytes goes back, so a header inside
            // them can still be found.
            if ((sum & 0xFF) != trailer) { Unread((byte)trailer); Unread(body, 0, len); Unread((byte)len); return; }
            // A refusal counts as a packet heard.
            if (body[0] != 0xE5) { Seen(); NoReading("the ALM refused the request (" + body[0].ToString("X2") + ")"); return; }
            // Replies of other types, or too short to hold lambda, are dropped without being
            // counted.
            if (body[1] != 0x0D || len < 6) return;     // not a measurement reply
            Seen();
            // Lambda is a big-endian value x 1000: 1000 gives 1.000.
            double lam = ((body[2] << 8) | body[3]) / 1000.0;
            // Only replies of 16 bytes or more carry the temperature. A raw 50000 gives 50000 x
            // 0.023438 - 273, about 899 C.
            string hs = len >= 16 ? "sensor " + L(((body[12] << 8) | body[13]) * 0.023438 - 273.0, "0") + " C" : null;
            if (Plausible(lam)) Reading(lam, GasolineAfr(lam), hs);
            else NoReading("lambda " + L(lam, "0.000") + (hs == null ? "" : ", " + hs) + ": no reading");
        }
    }

    /// <summary>14Point7's SLC Pure Plus 2 / DIY2, polled over USB: '1' asks for the device id (7, 6 or 5 =
    /// PP2.1, PP2 or DIY2) with hardware and firmware bytes, then '7' asks for a 21-byte data packet whose
    /// first four bytes are the pump current Ip as a float and byte 8 the sensor temperature code.</summary>
    public class FourteenPoint7AfrSource : SerialAfrSource
    {
        /// <summary>Milliseconds to wait after each poll; 0 for none.</summary>
        public static int PollDelayMs = 100;
        private static readonly WidebandKind TheKind = WidebandKind.Find("14point7");
        private int _model;                                 // 0 = unknown, else the device id the box answered with
        private volatile string _name = "14Point7";
        public FourteenPoint7AfrSource(Func<byte> next, Action<byte[]> send, string portName, bool runThread) : base(next, send, portName)
        {
            if (runThread) StartThread();
        }
        public override string Name => _name;
        public override WidebandKind Kind => TheKind;
        public override string Describe() => _name + " on " + Port + " (USB, polled)";

        protected override void OnSilence() => Drain();

        /// <summary>Lambda from the pump current Ip: a fit for positive Ip with a free-air cap, and a second-order
        /// fit for Ip at or below 0 (down to -57). The constants differ between the PP2.1 (model 7) and the others.</summary>
        public static double LambdaOf(double ip, int model)
        {
            // An Ip below -57 is held at -57.
            if (ip < -57.0) ip = -57.0;
            bool pp2 = model == 7;
            if (ip > 0.0)
            {
                double os = pp2 ? -4.011e-06 * ip * ip + 0.003013 * ip + 1.028e-06 : -3.59e-06 * ip * ip + 0.002976 * ip - 0.0001117;
                double cap = pp2 ? 0.2095 : 0.209;
                // The cap keeps 1 - 4.77 x os above zero. At the PP2.1 cap it is 0.000685, for a
                // lambda of about 1562; at 0.209 the other models give about 207.
                if (os > cap) os = cap;
                return ((os / 3.0 + 1.0) / (1.0 - (pp2 ? 4.77 : 4.76) * os));
            }
            // An Ip of 0 gives 1.013 for the PP2.1 and 0.9966 for the others.
            return pp2
                ? 3.087e-05 * ip * ip + 0.007405 * ip + 1.013
                : 2.692e-05 * ip * ip + 0.006872 * ip + 0.9966;
        }

        private void Write(char c)
        {
            if (Send == null) return;
            try { Send(new byte[] { (byte)c }); }
            catch (Exception ex) { NoReading("could not ask the SLC: " + ex.Message); }
        }

        public override void Step()
        {
            // Until a known id comes back, each call asks with '1' again and reads three bytes.
            if (_model == 0)
            {
                Write('1');
                byte id = Next(), hw = Next(), fw = Next();
                if (id == 7 || id == 6 || id == 5)
                {
                    _model = id;
                    _name = id == 7 ? "SLC PP2.1" : id == 6 ? "SLC PP2" : "SLC DIY2";
                    // The model is shown as a status, not counted as a packet.
                    NoReading(_name + " (hw " + hw + ", fw " + fw + "): reading");
                }
                else
                {
                    NoReading("not an SLC Pure Plus 2 / DIY2 (device id " + id + ")");
                    Drain();                                // another device on the line, or noise: drain before asking again
                }
                if (PollDelayMs > 0) System.Threading.Thread.Sleep(PollDelayMs);
                return;
            }
            Write('7');                 // the device is known: ask for data
            var pkt = new byte[21];
            ReadExactly(pkt);
            // BitConverter reads the float in this machine's byte order.
            double ip = BitConverter.ToSingle(pkt, 0);
            // A packet out of range keeps the model, so the next call polls '7' again. Such a
            // packet is not counted.
            if (double.IsNaN(ip) || double.IsInfinity(ip) || ip < -60.0 || ip > 80.0) { NoReading("not an SLC data packet (Ip " + L(ip, "0.##") + ")"); Drain(); return; }
            Seen();
            // The packet is counted even when the temperature refuses the reading; only codes 113
            // to 187 give one.
            if (pkt[8] < 113) { NoReading("sensor too cold (code " + pkt[8] + ")"); return; }
            if (pkt[8] > 187) { NoReading("sensor too hot (code " + pkt[8] + ")"); return; }
            double lam = LambdaOf(ip, _model);
            if (Plausible(lam)) Reading(lam, GasolineAfr(lam), "Ip " + L(ip, "0.00"));
            else NoReading("lambda " + L(lam, "0.000") + " from Ip " + L(ip, "0.00") + ": no reading");
            if (PollDelayMs > 0) System.Threading.Thread.Sleep(PollDelayMs);
        }
    }

    /// <summary>APSX: every byte is AFR x 10; 9.0 - 20.0 is a reading, anything else is reported.</summary>
    public class ApsxAfrSource : SerialAfrSource
    {
        private static readonly WidebandKind TheKind = WidebandKind.Find("apsx");
        public ApsxAfrSource(Func<byte> next, string portName, bool runThread) : base(next, null, portName)
        {
            if (runThread) StartThread();
        }
        public override string Name => "APSX";
        public override WidebandKind Kind => TheKind;

        public override void Step()
        {
            int b = Next();
            // 147 gives 14.7 AFR. Every other byte gives a status and is not counted.
            if (b >= 90 && b <= 200)                // 9.0 - 20.0 AFR
            {
                Seen();
                Reading((b / 10.0) / GasolineStoich, b / 10.0);
            }
            else NoReading("byte " + b + " outside 9.0-20.0 AFR");
        }
    }
}
