using System;
using System.Collections.Generic;
using System.Text;

namespace ZendeRio
{
    /// One decoded UBX frame: class/id and the payload between its length and checksum.
    public struct UbxFrame
    {
        public byte MessageClass;
        public byte Id;
        public byte[] Payload;
        /// <summary>
        /// Class in the high byte, id in the low: class 0x01 with id 0x07 gives 0x0107, the value
        /// of NavPvtKind.
        /// </summary>
        public int Kind { get { return (MessageClass << 8) | Id; } }
    }

    /// The receiver's own solution for one epoch - nothing computed from successive fixes.
    public struct NavPvt
    {
        public uint TimeOfWeekMs;       // GPS time of week, ms
        public double GroundSpeedMph;
        // The module's own estimate of how far off GroundSpeedMph is - the only confidence it gives.
        public double SpeedAccuracyMph;
        public int Satellites;
        public byte FixType;            // 0 none, 2 2D, 3 3D
        public bool FixOk;
        public double Latitude, Longitude;
        public double ElevationFeet;
        public double HeadingDegrees;   // NaN when the module doesn't know it
        public double HorizontalAccuracyFt; // the module's own estimate of its position error
        public DateTime Utc;            // MinValue unless the satellites actually broadcast time
        /// True when only the first 48 bytes of the payload were parsed, so speed,
        /// heading and speed accuracy were not read from the module.
        public bool HeadOnly;
        /// <summary>True when these were computed from positions rather than read from the module.</summary>
        public bool SpeedFromPosition;
        // Stopwatch stamp when it was parsed, so a reading seconds old is not shown as current.
        public long Stamp;
        public double AgeSeconds(long nowTicks)
        {
            // A zero stamp means it was never stamped, so it reads as infinitely old rather than
            // current.
            if (Stamp == 0) return double.PositiveInfinity;
            return (double)(nowTicks - Stamp) / System.Diagnostics.Stopwatch.Frequency;
        }
        public bool IsUsable
        {
            // Fix types 3 and 4 both count; a 2D fix never does, whatever its flag says.
            get { return (FixType == 3 || FixType == 4) && FixOk && !double.IsNaN(GroundSpeedMph); }
        }
        /// Enough lock to plot a latitude, where speed also wants the module's fix flag.
        public bool HasPosition
        {
            get
            {
                // A fix at exactly 0 lat, 0 lon is refused as a position.
                return FixType >= 2 && FixType <= (byte)4
                    && !double.IsNaN(Latitude) && !double.IsNaN(Longitude)
                    && !(Latitude == 0 && Longitude == 0);
            }
        }

        public static NavPvt Empty()
        {
            // NaN marks each quantity as not read and -1 marks satellites as unknown, so an
            // all-zero default struct is never taken for a reading.
            return new NavPvt
            {
                GroundSpeedMph = double.NaN, SpeedAccuracyMph = double.NaN, Latitude = double.NaN,
                Longitude = double.NaN, ElevationFeet = double.NaN, HeadingDegrees = double.NaN,
                HorizontalAccuracyFt = double.NaN, Satellites = -1,
            };
        }
    }

    /// Reassembles complete frames from a serial port that gives bytes in arbitrary pieces.
    public class UbxFramer
    {
        /// Frames whose checksum or length failed to add up.
        public long BadFrames;

        private readonly List<byte> _buffer = new List<byte>();

        public void Reset() { _buffer.Clear(); BadFrames = 0; }
        /// <summary>
        /// Only the first count bytes are taken, so a reused read buffer can be passed whole.
        /// </summary>
        public void Append(byte[] data, int count)
        {
            for (int i = 0; i < count; i++) _buffer.Add(data[i]);
            // A stream that never yields a frame must not grow without bound.
            if (_buffer.Count > 8192) _buffer.RemoveRange(0, _buffer.Count - 2048);
        }

        /// Pulls every whole frame, leaving any partial one for the next read.
        public List<UbxFrame> Drain()
        {
            List<UbxFrame> found = new List<UbxFrame>();
            int i = 0;
            while (true)
            {
                int start = i;
                while (start + 1 < _buffer.Count && !(_buffer[start] == 0xB5 && _buffer[start + 1] == 0x62)) start++;
                if (start + 1 >= _buffer.Count) break;                   // no header yet
                // Six bytes: two sync bytes, class, id and a little-endian length.
                if (start + 6 > _buffer.Count) { i = start; break; }    // length not here yet

                int len = _buffer[start + 4] | (_buffer[start + 5] << 8);
                // Six header bytes, the payload and two checksum bytes: a length of 92 gives 100
                // bytes.
                int total = 6 + len + 2;
                // Anything over a kilobyte is taken as noise rather than a frame waiting
                // for its tail.
                if (len > 1024) { BadFrames++; i = start + 2; continue; }
                if (start + total > _buffer.Count) { i = start; break; } // tail not here yet

                byte[] body = new byte[4 + len];
                for (int k = 0; k < body.Length; k++) body[k] = _buffer[start + 2 + k];
                byte a, b;
                Checksum(body, out a, out b);
                if (a == _buffer[start + 6 + len] && b == _buffer[start + 7 + len])
                {
                    UbxFrame f;
                    f.MessageClass = body[0];
                    f.Id = body[1];
                    f.Payload = new byte[len];
                    Array.Copy(body, 4, f.Payload, 0, len);
                    found.Add(f);
                    i = start + total;
                }
                else
                {
                    // Step past this header only, so a real frame inside the bad one
                    // can still be found.
                    BadFrames++;
                    i = start + 2;
                }
            }
            // Consumed bytes are removed once, at the end, so the indexes used in the loop stay
            // valid.
            if (i > 0) _buffer.RemoveRange(0, Math.Min(i, _buffer.Count));
            return found;
        }

        /// UBX's Fletcher sum over class, id, length and payload - nothing else.
        public static void Checksum(byte[] bytes, out byte a, out byte b)
        {
            byte ck1 = 0, ck2 = 0;
            // In the default unchecked context byte addition wraps at 256, which both running sums
            // rely on.
            for (int i = 0; i < bytes.Length; i++) { ck1 += bytes[i]; ck2 += ck1; }
            a = ck1; b = ck2;
        }
    }

    public static class Ubx
    {
        public const int NavPvtKind = 0x0107;
        public const int HeadPayloadBytes = 48;
        public const double FeetPerMetre = 3.28084;
        public const double MpsToMph = 2.23694;
        private const double MmPerSecondToMph = 0.00223694;
        private const double MmToFeet = 0.00328084;
        private const int MaxSpeedMmPerSecond = 150000;
        private const uint MaxSpeedAccMmPerSecond = 1000000u;
        private const int MaxSatellites = 50;
        private const long MaxGeoidMm = 120000L;

        /// A whole NAV-PVT: the head, then speed, heading and speed accuracy.
        public static bool TryParseNavPvt(UbxFrame frame, out NavPvt fix)
        {
            // fix starts as Empty, so a false return never carries values from a partial parse.
            fix = NavPvt.Empty();
            if (frame.Kind != NavPvtKind) return false;
            // 84 bytes reach offset 72, which covers speed at 60, heading at 64 and speed accuracy
            // at 68.
            if (frame.Payload == null || frame.Payload.Length < 84) return false;
            byte[] p = frame.Payload;
            // A payload that holds another NAV-PVT header is refused even when its checksum is
            // good.
            if (HeadSalvager.IndexOfHeader(p) >= 0) return false;

            NavPvt go;
            if (!TryParseNavPvtHead(p, out go)) return false;

            // Speed, heading and speed accuracy, each held to a plausible range.
            int iTowMs = I32(p, 60), headMotion = I32(p, 64);
            uint sAcc = U32(p, 68);
            // Speed at offset 60 is capped at 150000 mm/s (about 335 mph). Heading, in 1e-5
            // degrees, must lie in 0..36000000, which is 0..360 degrees. One value out of range
            // rejects the whole frame, head included.
            if (iTowMs < 0 || iTowMs > MaxSpeedMmPerSecond || headMotion < 0 || headMotion > 36000000 || sAcc > MaxSpeedAccMmPerSecond) return false;
            // The module flags its position invalid: keep the speed, drop the position.
            if (p.Length >= 80 && (p[78] & 0x1) != 0) go.Latitude = go.Longitude = go.ElevationFeet = double.NaN;
            // 26822 mm/s × 0.00223694 is about 60.0 mph.
            go.GroundSpeedMph = iTowMs * MmPerSecondToMph;

            // Trusted only while the module is moving fast enough to give a direction of
            // travel - below that the heading it settles on is noise.
            go.HeadingDegrees = iTowMs >= 1000 ? headMotion * 1e-5 : double.NaN;
            go.SpeedAccuracyMph = sAcc * MmPerSecondToMph;
            go.HeadOnly = false;
            fix = go;
            return true;
        }

        /// Just the first 48 bytes: everything a log line needs, for resynchronising on
        /// frames whose own checksum has gone but whose header has not.
        public static bool TryParseNavPvtHead(byte[] p, out NavPvt fix)
        {
            fix = NavPvt.Empty();
            if (p == null || p.Length < HeadPayloadBytes) return false;
            int year = U16(p, 4);
            int month = p[6], day = p[7], hour = p[8], minute = p[9], second = p[10];
            int nano = I32(p, 16);
            // A single field out of range rejects the head. Without a checksum, these ranges are
            // the test that the bytes are a fix at all.
            if (year < 2000 || year > 2200) return false;
            if (month < 1 || month > 12 || day < 1 || day > 31) return false;
            // A second of 60 is allowed for a leap second.
            if (hour > 23 || minute > 59 || second > 60) return false;
            // nano is signed and may be negative, within one second either way.
            if (nano < -1000000000 || nano > 1000000000) return false;
            if (p[20] > 5) return false;
            if (p[23] > MaxSatellites) return false;

            NavPvt f = ParseHead(p);
            if (Math.Abs(f.Latitude) > 90 || Math.Abs(f.Longitude) > 180) return false;
            // -1000 m to 20000 m, about -3281 ft to 65617 ft.
            if (f.ElevationFeet < -1000.0 * FeetPerMetre || f.ElevationFeet > 20000.0 * FeetPerMetre) return false;
            // A geoid separation larger than any on Earth means the bytes are not a real fix.
            if (Math.Abs(GeoidSeparationMm(p)) > MaxGeoidMm) return false;

            // A fix that claims a position must also claim a bounded error and must not
            // sit at 0 lat/0 lon.
            if (f.FixType >= 2 && f.FixType <= 4
                && (f.HorizontalAccuracyFt > 10000.0 * FeetPerMetre
                    || (f.Latitude == 0 && f.Longitude == 0))) return false;

            f.HeadOnly = true;
            fix = f;
            return true;
        }

        /// Height above the ellipsoid minus height above mean sea level, in mm.
        public static long GeoidSeparationMm(byte[] p) { return (long)I32(p, 32) - I32(p, 36); }

        /// Reads the first 48 bytes of a NAV-PVT payload. Enough for the log row.
        private static NavPvt ParseHead(byte[] p)
        {
            NavPvt go = NavPvt.Empty();
            go.TimeOfWeekMs = U32(p, 0);
            go.FixType = p[20];
            // Bit 0 of byte 21 is the module's fix-OK flag.
            go.FixOk = (p[21] & 0x1) != 0;
            go.Satellites = p[23];
            // Stored in 1e-7 degree units, so 515000000 is 51.5 degrees.
            go.Longitude = I32(p, 24) * 1e-7;
            go.Latitude = I32(p, 28) * 1e-7;
            // Offset 36 is height above mean sea level in mm: 1000 mm is 3.28 ft.
            go.ElevationFeet = I32(p, 36) * MmToFeet;
            go.HorizontalAccuracyFt = U32(p, 40) * MmToFeet;
            // Both low bits of byte 11 must be set. Otherwise Utc stays MinValue from Empty.
            if ((p[11] & 0x3) == 0x3) go.Utc = MakeUtc(U16(p, 4), p[6], p[7], p[8], p[9], p[10], I32(p, 16));
            return go;
        }

        private static DateTime MakeUtc(int year, int month, int day, int hour, int minute, int second, int nano)
        {
            // Unlike the head check, this uses DaysInMonth, so a day such as 31 February returns
            // MinValue instead of making the constructor throw.
            if (year < 2000 || year > 2200 || month < 1 || month > 12 || day < 1
                || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 60)
                return DateTime.MinValue;
            // A leap second of 60 is folded onto 59.
            DateTime t = new DateTime(year, month, day, hour, minute, Math.Min(second, 59), DateTimeKind.Utc);
            // A tick is 100 ns, so anything below 100 ns is truncated. -500000 ns moves the time
            // back 5000 ticks, which is 0.5 ms.
            return t.AddTicks(nano / 100);
        }

        /// <summary>
        /// Little-endian reads with no bounds check: callers must keep o+1, or o+3 for U32, inside
        /// p.
        /// </summary>
        private static int U16(byte[] p, int o) { return p[o] | (p[o + 1] << 8); }
        private static uint U32(byte[] p, int o) { return (uint)(p[o] | (p[o + 1] << 8) | (p[o + 2] << 16) | (p[o + 3] << 24)); }
        /// <summary>
        /// Reinterprets the bits: 0xFFFFFFFF becomes -1.
        /// </summary>
        private static int I32(byte[] p, int o) { return unchecked((int)U32(p, o)); }

        /// Answer to a two-byte challenge: the two bytes echoed back, then their XOR
        /// and their AND.
        public static byte[] Handshake(byte[] challenge)
        {
            // A missing or short challenge gives null; bytes after the second are ignored.
            if (challenge == null || challenge.Length < 2) return null;
            byte a = challenge[0], b = challenge[1];
            // 0x0F, 0x3C gives 0F 3C 33 0C.
            return new byte[] { a, b, (byte)(a ^ b), (byte)(a & b) };
        }

        /// The only receiver commands this end is allowed to push.
        public static bool IsAllowedReceiverCommand(byte[] command)
        {
            // Only an exact byte-for-byte match passes, so a null command or one with extra bytes
            // is refused.
            return Same(command, FromHex(Rate10Hz)) || Same(command, FromHex(Rate25Hz)) || Same(command, FromHex(HotStart));
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// CFG-VALSET measurement rate: 10 Hz and 25 Hz.
        public const string Rate10Hz = "B562068A0A000003000001002130640053CB";
        public const string Rate25Hz = "B562068A0A00000300000100213028001753";
        /// CFG-RST hot start: the module keeps its stored navigation data.
        public const string HotStart = "B56206040400000002001068";
        // CFG-RST cold start: discards everything stored, so the next fix takes long.
        // Not in the allowed list and never sent.
        public const string ColdStartNeverSend = "B56206040400FFFF02000E61";

        /// Names that look like a Dragy GPS meter; adapters named "DRGOBD..." are not one.
        public static bool LooksLikeAMeter(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToUpperInvariant();
            // Checked first, because these names would otherwise pass the DRG prefix test below.
            if (n.StartsWith("DRGOBD")) return false;
            return n.StartsWith("DRG") || n.Contains("DRAGY");
        }

        public static byte[] FromHex(string hex)
        {
            // An odd-length string loses its last character, and a pair that is not hex throws
            // FormatException.
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        public static string Hex(byte[] b)
        {
            if (b == null) return "";
            // Uppercase pairs separated by spaces: 0xB5, 0x62 gives "B5 62".
            StringBuilder sb = new StringBuilder(b.Length * 3);
            for (int i = 0; i < b.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(b[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// A 16-bit Bluetooth service id on the Bluetooth base UUID. The serial-port
        /// service is the short id 0x1101.
        public static Guid Uuid(int shortId)
        {
            // 0x1101 gives 00001101-0000-1000-8000-00805F9B34FB. A value above 0xFFFF formats to
            // more than four digits, and the Guid constructor throws.
            return new Guid(string.Format("0000{0:X4}-0000-1000-8000-00805F9B34FB", shortId));
        }

        public static int ShortId(Guid g)
        {
            // -1 for anything not built on the Bluetooth base UUID.
            string s = g.ToString("N");
            // "N" gives 32 lowercase digits without hyphens, so the tail compares as written.
            if (s.Substring(8) != "00001000800000805f9b34fb") return -1;
            // Only digits 4 to 7 are read. The first four are not checked, so a 32-bit id yields
            // its low 16 bits.
            return int.Parse(s.Substring(4, 4), System.Globalization.NumberStyles.HexNumber);
        }
    }

    /// Recovers complete NAV-PVT heads after framing has already failed around them.
    public class HeadSalvager
    {
        public const int HeadBytes = 54;        // 48-byte payload + class/id/length/checksum
        /// This many consecutive heads that agree with one another are believed when
        /// nothing believed is there to judge them against.
        public const int AgreeRun = 3;

        /// 3 m, about 10 ft.
        const long GeoidToleranceMm = 3000;

        /// How far two believed fixes may sit apart: the distance covered at 110 m/s
        /// (~245 mph) in the time between them, plus 100 m of slack. Fixes more than
        /// ten seconds apart are not judged by distance.
        const double StepMps = 110;
        const double StepSlackM = 100;
        const long StepJudgedMs = 10000;

        private static readonly byte[] Header = new byte[] { 0xB5, 0x62, 0x01, 0x07, 0x5C, 0x00 };

        /// First offset of a NAV-PVT header in d, or -1.
        public static int IndexOfHeader(byte[] d)
        {
            for (int j = 0; j + Header.Length <= d.Length; j++)
            {
                int k = 0;
                while (k < Header.Length && d[j + k] == Header[k]) k++;
                if (k == Header.Length) return j;
            }
            return -1;
        }

        private readonly byte[] _frame = new byte[HeadBytes];
        private int _count = -1;   // -1 until the first header, so a stray 0 byte can't start a head at offset zero

        public long Heads;          // believed; a RUNNING count, cleared only by itself
        public long Rejected;       // assembled but didn't survive the checks

        /// <summary>
        /// Clearing the believed track means the next positioned heads must build a fresh run of
        /// AgreeRun before any is believed.
        /// </summary>
        public void Reset() { _count = -1; Heads = Rejected = 0; _haveLast = false; _maybeRun = 0; }

        private struct Believed {
            public long T;
            public long GeoidMm;
            public double Lat;
            public double Lon;
        }
        private Believed _last;
        private Believed _maybe;
        private bool _haveLast;
        private int _maybeRun;

        /// Offered bytes in whatever lumps the USB packets came in.
        public bool Push(byte[] data, out NavPvt head)
        {
            head = NavPvt.Empty();
            if (data == null) return false;
            int i = 0;
            // A new header discards whatever was gathered before it, so a torn frame's tail
            // can't splice onto the next one. Starting at _count < 0 is what lets offset zero
            // itself begin a head, rather than being mistaken for "not started".
            int h = IndexOfHeader(data);
            // A lump with no header continues the head being gathered, from its first byte.
            if (h >= 0) { _count = 0; i = h; }
            // Once a head is complete, more bytes are ignored until the next header, so each
            // header gets one attempt.
            if (_count < 0 || _count >= HeadBytes) return false;

            // With 20 bytes gathered, a 60-byte lump supplies 34 and the rest is dropped.
            int take = Math.Min(data.Length - i, HeadBytes - _count);
            Array.Copy(data, i, _frame, _count, take);
            _count += take;
            if (_count < HeadBytes) return false;

            byte[] payload = new byte[48];
            // The payload starts after the 6-byte header. The two checksum bytes at the end are
            // never checked.
            Array.Copy(_frame, 6, payload, 0, payload.Length);
            // No checksum covers this head, so it has to pass the range checks and agree
            // with what was believed before it.
            if (Ubx.TryParseNavPvtHead(payload, out head) && Agrees(head, Ubx.GeoidSeparationMm(payload)))
            {
                Heads++;
                return true;
            }
            head = NavPvt.Empty();
            Rejected++;
            return false;
        }

        private bool Agrees(NavPvt h, long geoidMm)
        {
            // Heads without a position pass and leave the believed track untouched.
            if (!h.HasPosition) return true;
            Believed now;
            now.T = h.TimeOfWeekMs;
            now.GeoidMm = geoidMm;
            now.Lat = h.Latitude;
            now.Lon = h.Longitude;

            // Agreeing with the last believed fix moves it forward and abandons any rival run.
            if (_haveLast && Agree(_last, now)) { _last = now; _maybeRun = 0; return true; }

            // A head that doesn't agree with what was believed starts or extends a run of
            // its own; once AgreeRun of them agree with one another, the run is believed.
            if (_maybeRun > 0 && Agree(_maybe, now)) _maybeRun++;
            else _maybeRun = 1;
            // Each head is compared with the one just before it, not with the first of the run.
            _maybe = now;
            if (_maybeRun >= AgreeRun)
            {
                _last = now;
                _haveLast = true;
                _maybeRun = 0;
                return true;
            }
            // A head that starts or extends a run is still counted Rejected, even if the run is
            // believed later.
            return false;
        }

        private static bool Agree(Believed a, Believed b)
        {
            // The geoid separation barely changes along a track.
            if (Math.Abs(a.GeoidMm - b.GeoidMm) > GeoidToleranceMm) return false;
            // Out of order, at the same instant or too far apart in time: not judged by distance.
            long dt = b.T - a.T;
            // A time of week that falls back, as at a week rollover, also lands here and passes.
            if (dt <= 0 || dt > StepJudgedMs) return true;
            double north, east;
            PositionSpeed.Offset(a.Lat, a.Lon, b.Lat, b.Lon, out north, out east);
            // Fixes 1 s apart may be 100 + 110 = 210 m apart; fixes 5 s apart may be 650 m apart.
            return Math.Sqrt(north * north + east * east) <= StepSlackM + StepMps * dt / 1000.0;
        }
    }

    /// Speed and heading worked out from successive positions, for when the module
    /// doesn't report them.
    public class PositionSpeed
    {
        /// Points are dropped from the front while the second one is still at least
        /// this old, so the baseline spans about this long.
        private const long WindowMs = 300;
        /// No baseline point may be older than this.
        private const long MaxBaselineMs = 450;

        private struct Point { public long T; public double Lat, Lon; }
        private readonly List<Point> _history = new List<Point>();

        private const double StillMps = 0.2;   // below this the box hasn't moved, not slowed
        // 5 m, about 16 ft: the largest position error the module may claim.
        private const double MaxAccuracyM = 5.0;
        private const int MinSatellites = 10;
        public const double MaxMps = 110;
        // Largest change of speed accepted between two measurements, per second.
        private const double MaxAccelMps2 = 29.4;

        private double _lastMps = double.NaN;
        private long _lastT;

        /// Open-sky sanity only: a position, the module's fix flag, a small claimed
        /// position error and enough satellites.
        public static bool OpenSky(NavPvt f)
        {
            // Written as !(... > ...), so a NaN accuracy does not fail this test. 5 m is about
            // 16.4 ft.
            return f.HasPosition && f.FixOk
                && !(f.HorizontalAccuracyFt > MaxAccuracyM * Ubx.FeetPerMetre)
                && f.Satellites >= MinSatellites;
        }

        public void Reset() { _history.Clear(); _lastMps = double.NaN; }

        /// Fills speed and heading from position. Where the sky isn't open the history is
        /// dropped and both read NaN rather than an invented figure.
        public void Fill(ref NavPvt f)
        {
            f.SpeedFromPosition = true;
            // A speed worked out from positions has no module accuracy to go with it.
            f.SpeedAccuracyMph = double.NaN;
            // Once history is dropped, speed returns only after a fresh open-sky baseline has
            // built up.
            if (!OpenSky(f)) { Reset(); f.GroundSpeedMph = double.NaN; f.HeadingDegrees = double.NaN; return; }
            double h;
            f.GroundSpeedMph = Add(f.TimeOfWeekMs, f.Latitude, f.Longitude, out h);
            f.HeadingDegrees = h;
        }

        /// Speed in mph, or NaN while there's no history back far enough to measure against.
        public double Add(uint iTowMs, double lat, double lon, out double headingDeg)
        {
            headingDeg = double.NaN;
            long t = iTowMs;
            if (_history.Count > 0)
            {
                long dt = t - _history[_history.Count - 1].T;
                // Two positions at the same instant can't be measured between.
                if (dt == 0) return double.NaN;
                // Time running backwards or a gap over 2 s restarts the history, and the new point
                // then stands alone.
                if (dt < 0 || dt > 2000) Reset();
            }
            _history.Add(new Point { T = t, Lat = lat, Lon = lon });
            while (_history.Count > 2 && t - _history[1].T >= WindowMs) _history.RemoveAt(0);
            while (_history.Count > 1 && t - _history[0].T > MaxBaselineMs) _history.RemoveAt(0);
            if (_history.Count < 2) { _lastMps = double.NaN; return double.NaN; }

            Point last = _history[0];
            double north, east;
            Offset(last.Lat, last.Lon, lat, lon, out north, out east);
            // 8.33 m over 300 ms is 27.8 m/s, about 62 mph.
            double mps = Math.Sqrt(north * north + east * east) / ((t - last.T) / 1000.0);

            // 110 m/s is ~245 mph, well past anything this box actually sees. The change
            // of speed is only judged over a full window, against the last such measurement.
            bool spanned = t - last.T >= WindowMs;
            // 29.4 m/s² is 3 g. The time is since the previous measurement: 100 ms apart allows a
            // change of 2.94 m/s, about 6.6 mph.
            if (mps > MaxMps
                || (spanned && !double.IsNaN(_lastMps)
                    && Math.Abs(mps - _lastMps) > MaxAccelMps2 * (t - _lastT) / 1000.0))
            {
                Reset();
                return double.NaN;
            }
            // Only a full-window, moving measurement becomes the reference. Anything else clears
            // it, so the next measurement is not judged against it.
            _lastMps = spanned && mps >= StillMps ? mps : double.NaN;
            _lastT = t;
            if (mps < StillMps) return 0;
            // Between 0.2 and 1 m/s a speed is given, but the heading stays NaN.
            if (mps >= 1.0)
            {
                // Atan2(east, north) runs clockwise from north, so due east gives 90.
                double deg = Math.Atan2(east, north) * 180.0 / Math.PI;
                headingDeg = deg < 0 ? deg + 360 : deg;
            }
            return mps * 2.23694;
        }

        /// Locally flat-earth enough to compare along one track, which is all this is for.
        public static void Offset(double lat1, double lon1, double lat2, double lon2, out double north, out double east)
        {
            double latRad = (lat1 + lat2) / 2.0 * Math.PI / 180.0;
            // These are the WGS84 semi-major axis and first eccentricity squared, taken at the
            // mean latitude.
            double e2 = 1 - 0.00669437999014 * Math.Sin(latRad) * Math.Sin(latRad);
            // The prime-vertical radius scales east-west steps; the meridian radius below scales
            // north-south steps.
            double radius = 6378137.0 / Math.Sqrt(e2);
            double meridianRadius = 6378137.0 * (1 - 0.00669437999014) / (e2 * Math.Sqrt(e2));
            double dl = lon2 - lon1;
            // Wraps across 180 degrees: 179.9 to -179.9 is a step of 0.2, not -359.8.
            if (dl > 180) dl -= 360; else if (dl < -180) dl += 360;
            north = (lat2 - lat1) * Math.PI / 180.0 * meridianRadius;
            // A step of 1e-5 degrees latitude is about 1.1 m.
            east = dl * Math.PI / 180.0 * radius * Math.Cos(latRad);
        }
    }

    public static class GpsKeys
    {
        // Key, label and unit for each GPS channel. Degrees heading; north is 0, east is 90.
        public static readonly string[,] Keys = new string[,]
        {
            { "gps_speed", "GPS speed",    "mph" },
            { "gps_acc",   "GPS speed accuracy", "mph" },
            { "gps_sats",  "GPS satellites",     ""    },
            { "gps_alt",   "GPS elevation",      "ft"  },
            { "gps_head",  "GPS heading",        "deg" },
        };

        /// <summary>
        /// A null key is never a GPS key.
        /// </summary>
        public static bool Is(string key) { return key != null && key.StartsWith("gps_"); }
    }
}
