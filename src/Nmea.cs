using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace ZendeRio
{
    /// <summary>
    /// The NMEA vocabulary: sentence checking, field parsing and the bounds each
    /// field must respect.
    /// </summary>
    public static class Nmea
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public const double MaxKnots = 291.57692576840236; // 540.0 km/h

        // Altitude and geoid separation bounds, in metres.
        const double MinAltitudeM = -1000.0;
        const double MaxAltitudeM = 20000.0;
        const double MaxGeoidM = 120.0;

        // 1 knot is 1.1507794480235425 mph.
        public const double KnotsToMph = 1.1507794480235425;

        #region Sentences

        /// <summary>
        /// The XOR covers everything between '$' and '*'. For example "AB" gives 0x41 ^ 0x42 =
        /// 0x03, and Make("AB") is "$AB*03".
        /// </summary>
        public static int Checksum(string body)
        {
            int c = 0;
            for (int i = 0; i < body.Length; i++) c ^= body[i];
            return c & 0xFF;
        }

        public static string Make(string body)
        {
            return "$" + body + "*" + Checksum(body).ToString("X2", Inv);
        }

        /// <summary>
        /// Parse one line. Returns <see cref="NmeaLine.NotASentence"/> for anything
        /// that is not a sentence this receiver may have sent.
        /// </summary>
        public static NmeaLine Parse(string line, out NmeaSentence s)
        {
            s = new NmeaSentence();
            if (line == null) return NmeaLine.NotASentence;
            line = line.Trim();

            int star = line.LastIndexOf('*');
            // The '*' must sit exactly three from the end, leaving two checksum characters, and at
            // least one body character must follow the '$'.
            if (line.Length < 5 || line[0] != '$' || star < 2 || star != line.Length - 3)
                return NmeaLine.NotASentence;
            // A '$' past the first character means two sentences have run together.
            for (int i = 1; i < line.Length; i++)
            {
                char c = line[i];
                if (c < 0x20 || c > 0x7E || c == '$') return NmeaLine.NotASentence;
            }

            int expected;
            if (!int.TryParse(line.Substring(star + 1),
                              NumberStyles.AllowHexSpecifier, Inv, out expected))
                return NmeaLine.NotASentence;

            string body = line.Substring(1, star - 1);
            // The framing held but the content did not, so this is reported apart from
            // NotASentence.
            if (Checksum(body) != expected) return NmeaLine.BadChecksum;

            string[] parts = body.Split(',');
            string addr = parts[0];
            // "GPRMC" splits into talker "GP" and type "RMC". Any address starting with 'P' is
            // proprietary, so "PUBX" gives talker "P" and type "UBX".
            if (addr.Length == 5 && addr[0] != 'P')
            {
                s.Talker = addr.Substring(0, 2);
                s.Type = addr.Substring(2);
            }
            else if (addr.Length >= 2 && addr[0] == 'P')
            {
                s.Talker = "P";                 // proprietary
                s.Type = addr.Substring(1);
            }
            else { s.Talker = ""; s.Type = addr; }

            // Empty fields stay as empty strings, so every field keeps its position.
            s.Fields = new string[parts.Length - 1];
            Array.Copy(parts, 1, s.Fields, 0, s.Fields.Length);
            return NmeaLine.Good;
        }
        #endregion

        #region Fields

        static bool Digits(string f, int from, int count)
        {
            if (f.Length < from + count) return false;
            for (int i = from; i < from + count; i++)
                if (f[i] < '0' || f[i] > '9') return false;
            return true;
        }

        static int Two(string f, int at)
        {
            return (f[at] - '0') * 10 + (f[at + 1] - '0');
        }

        static bool Number(string f, out double v)
        {
            return double.TryParse(f, NumberStyles.AllowLeadingSign
                                    | NumberStyles.AllowDecimalPoint, Inv, out v)
                   && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>hhmmss[.sss]</summary>
        public static bool TryTime(string f, out int ms)
        {
            ms = 0;
            if (f == null || !Digits(f, 0, 6)) return false;
            // For example "123519.5" gives ((12 * 60 + 35) * 60 + 19) * 1000 + 500 = 45,319,500.
            // Fraction digits past the third are ignored.
            int h = Two(f, 0), m = Two(f, 2), s = Two(f, 4), frac = 0;
            if (h > 23 || m > 59 || s > 60) return false;      // 60 is a leap second
            if (f.Length > 6)
            {
                if (f[6] != '.' || !Digits(f, 7, f.Length - 7)) return false;
                for (int i = 7, scale = 100; i < f.Length && scale > 0; i++, scale /= 10)
                    frac += (f[i] - '0') * scale;
            }
            // A leap second becomes the last millisecond of second 59, so the value stays inside
            // the day and before the next minute.
            if (s == 60) { s = 59; frac = 999; }
            ms = ((h * 60 + m) * 60 + s) * 1000 + frac;
            return true;
        }

        /// <summary>ddmmyy; years 80 to 99 are 19xx, the rest 20xx.</summary>
        public static bool TryDate(string f, out int year, out int month, out int day)
        {
            year = month = day = 0;
            if (f == null || f.Length != 6 || !Digits(f, 0, 6)) return false;
            day = Two(f, 0); month = Two(f, 2); year = Two(f, 4);
            // For example "230394" is 23 March 1994. DaysInMonth refuses a 29 February outside
            // leap years.
            year += year >= 80 ? 1900 : 2000;
            return month >= 1 && month <= 12 && day >= 1
                && day <= DateTime.DaysInMonth(year, month);
        }

        /// <summary>A latitude or longitude field (ddmm.mmmm / dddmm.mmmm) with its hemisphere.</summary>
        public static bool TryAngle(string f, string hemisphere, bool longitude, out double degrees)
        {
            degrees = double.NaN;
            if (f == null || hemisphere == null || hemisphere.Length != 1) return false;

            int dot = f.IndexOf('.');
            int before = dot < 0 ? f.Length : dot;
            // Three to five digits before the dot, so at least one degree digit stays ahead of the
            // two minute digits.
            if (before < 3 || before > 5 || !Digits(f, 0, before)) return false;
            if (dot >= 0)
            {
                if (dot == f.Length - 1 || !Digits(f, dot + 1, f.Length - dot - 1)) return false;
            }
            double deg, min;
            if (!Number(f.Substring(0, before - 2), out deg)
                || !Number(f.Substring(before - 2), out min)
                || min >= 60.0) return false;

            // The last two digits before the dot are minutes. "4807.038" N gives 48 + 7.038 / 60 =
            // 48.1173, and "01131.000" W gives -(11 + 31 / 60) = -11.516667.
            double v = deg + min / 60.0;
            char h = hemisphere[0];
            if (longitude)
            {
                if ((h != 'E' && h != 'W') || v > 180.0) return false;
                if (h == 'W') v = -v;
            }
            else
            {
                if ((h != 'N' && h != 'S') || v > 90.0) return false;
                if (h == 'S') v = -v;
            }
            degrees = v;
            return true;
        }

        // A position that is empty everywhere at once is a receiver honestly saying
        // it has no fix; a position that is half empty is a damaged sentence.
        static bool Position(NmeaSentence s, int at, out double lat, out double lon)
        {
            lat = lon = double.NaN;
            if (s.Field(at).Length == 0 && s.Field(at + 2).Length == 0) return true;
            return TryAngle(s.Field(at), s.Field(at + 1), false, out lat)
                && TryAngle(s.Field(at + 2), s.Field(at + 3), true, out lon);
        }
        #endregion

        #region Sentences this file knows

        /// <summary>
        /// $xxRMC,hhmmss.ss,A,lat,N,lon,E,sog,cog,ddmmyy,var,<i>E|W</i>,<i>mode</i>
        /// </summary>
        public static bool TryRmc(NmeaSentence s, out NmeaRmc r)
        {
            r = NmeaRmc.Empty();
            if (s.Type != "RMC") return false;
            if (s.Fields == null || s.Fields.Length < 9) return false;

            string status = s.Field(1);
            if (status != "A" && status != "V") return false;

            if (s.Field(0).Length > 0)
            {
                if (!TryTime(s.Field(0), out r.TimeMs)) return false;
                r.HasTime = true;
            }
            if (s.Field(8).Length > 0)
            {
                if (!TryDate(s.Field(8), out r.Year, out r.Month, out r.Day)) return false;
                r.HasDate = true;
            }
            if (!Position(s, 2, out r.Latitude, out r.Longitude)) return false;

            if (s.Field(6).Length > 0)
            {
                if (!Number(s.Field(6), out r.Knots) || r.Knots < 0.0
                    || r.Knots > MaxKnots) return false;
            }
            if (s.Field(7).Length > 0)
            {
                if (!Number(s.Field(7), out r.Course) || r.Course < 0.0 || r.Course > 360.0)
                    return false;
                // 360 degrees is the same heading as 0, so course is kept below 360.
                if (r.Course == 360.0) r.Course = 0.0;
            }

            string mode = s.Field(11);
            r.StatusA           = status == "A";
            r.DeadReckoning     = r.StatusA && mode == "E";
            // An empty mode is a sentence without the mode field. E is estimated and never counts
            // as valid.
            r.Valid             = r.StatusA && (mode.Length == 0 || mode == "A" || mode == "D"
                                                || mode == "F" || mode == "R" || mode == "P");
            // A sentence claiming a valid fix with no position is contradictory and is refused.
            if (r.Valid && (double.IsNaN(r.Latitude) || double.IsNaN(r.Longitude))) return false;
            return true;
        }

        static bool Count(string f, int max, out int n)
        {
            n = -1;
            if (f.Length == 0) return true;
            // At most three digits, so the parse cannot overflow. An absent count is -1.
            return Digits(f, 0, f.Length) && f.Length <= 3
                && int.TryParse(f, NumberStyles.None, Inv, out n) && n <= max;
        }

        // Altitude and geoid separation are metres, and where the sentence carries a
        // unit marker it must say "M". An empty value is no value, and its unit
        // marker is then not read.
        static bool Metres(string f, string units, bool wantsUnits, double lo, double hi,
                           out double m)
        {
            m = double.NaN;
            if (f.Length == 0) return true;
            if (wantsUnits && units != "M") return false;
            return Number(f, out m) && m >= lo && m <= hi;
        }

        /// <summary>$xxGGA,hhmmss.ss,lat,N,lon,E,q,numSV,hdop,alt,M,sep,M,diffAge,diffSta</summary>
        public static bool TryGga(NmeaSentence s, out NmeaGga g)
        {
            g = NmeaGga.Empty();
            if (s.Type != "GGA") return false;
            if (s.Fields == null || s.Fields.Length < 10) return false;

            // TryGns never sets this, which is how a GGA is told from a GNS when both arrive for
            // one instant.
            g.FromGga = true;
            if (s.Field(0).Length > 0)
            {
                if (!TryTime(s.Field(0), out g.TimeMs)) return false;
                g.HasTime = true;
            }
            if (!Position(s, 1, out g.Latitude, out g.Longitude)) return false;
            string q = s.Field(5);
            if (q.Length != 1 || q[0] < '0' || q[0] > '9') return false;
            g.Quality           = q[0] - '0';
            // Qualities 0, 7 and 8 are neither a measured nor an estimated fix.
            g.Valid             = (g.Quality >= 1 && g.Quality <= 5) || g.Quality == 9;
            g.DeadReckoning     = g.Quality == 6;
            if (!Count(s.Field(6), 99, out g.Satellites)) return false;
            if (s.Field(7).Length > 0)
            {
                if (!Number(s.Field(7), out g.Hdop) || g.Hdop < 0.0) return false;
            }
            if (!Metres(s.Field(8), s.Field(9), true, MinAltitudeM, MaxAltitudeM, out g.AltitudeM))
                return false;
            if (!Metres(s.Field(10), s.Field(11), true, -MaxGeoidM, MaxGeoidM, out g.GeoidM))
                return false;
            return true;
        }

        /// <summary>
        /// $xxGNS,hhmmss.ss,lat,N,lon,E,<i>modes</i>,numSV,hdop,alt,sep
        /// One mode letter per constellation that contributed: N none, A autonomous,
        /// D differential, P precise, R fixed, F float, E estimated, M manual, S simulator.
        /// </summary>
        public static bool TryGns(NmeaSentence s, out NmeaGga g)
        {
            g = NmeaGga.Empty();
            if (s.Type != "GNS") return false;
            if (s.Fields == null || s.Fields.Length < 10) return false;

            if (s.Field(0).Length > 0)
            {
                if (!TryTime(s.Field(0), out g.TimeMs)) return false;
                g.HasTime = true;
            }
            if (!Position(s, 1, out g.Latitude, out g.Longitude)) return false;
            string modes = s.Field(5);
            if (modes.Length == 0) return false;

            bool valid = false, estimated = false;
            foreach (char m in modes)
            {
                if ("NADPRFEMS".IndexOf(m) < 0) return false;
                if (m == 'A' || m == 'D' || m == 'P' || m == 'R' || m == 'F') valid = true;
                if (m == 'E') estimated = true;
            }
            g.Valid = valid;
            // Estimated counts only when no constellation gave a measured mode.
            g.DeadReckoning = !valid && estimated;
            if (!Count(s.Field(6), 99, out g.Satellites)) return false;
            if (s.Field(7).Length > 0)
            {
                if (!Number(s.Field(7), out g.Hdop) || g.Hdop < 0.0) return false;
            }
            if (!Metres(s.Field(8), "", false, MinAltitudeM, MaxAltitudeM, out g.AltitudeM))
                return false;
            if (!Metres(s.Field(9), "", false, -MaxGeoidM, MaxGeoidM, out g.GeoidM)) return false;
            return true;
        }

        /// <summary>$xxGSA,mode1,mode2,...,PDOP,HDOP,VDOP,systemID
        /// Mode 2 is the fix type: 1 no fix, 2 two-dimensional, 3 three-dimensional.</summary>
        public static bool TryGsaMode(NmeaSentence s, out int mode)
        {
            mode = -1;
            if (s.Type != "GSA") return false;
            if (s.Fields == null || s.Fields.Length < 2) return false;
            string m = s.Field(1);
            if (m != "1" && m != "2" && m != "3") return false;
            mode = m[0] - '0';
            return true;
        }

        /// <summary>Millisecond of the week from weekday and millisecond of day UTC.</summary>
        public static uint TimeOfWeekMs(int year, int month, int day, int timeMs)
        {
            // DayOfWeek counts from Sunday as 0. A Wednesday at 12:00 gives 3 * 86,400,000 +
            // 43,200,000 = 302,400,000.
            int dow = (int)new DateTime(year, month, day).DayOfWeek;
            return (uint)((long)dow * 86400000 + timeMs);
        }
        #endregion

        #region Building (the self-test's receiver)

        static string Angle(double degrees, bool longitude)
        {
            double a = Math.Abs(degrees);
            int d = (int)Math.Floor(a);
            // For 48.1173 this gives 48 and "07.03800", written as "4807.03800,N".
            string m = ((a - d) * 60.0).ToString("00.00000", Inv);
            // 29.999995 must not come out "29 60.00000".
            if (m.StartsWith("60", StringComparison.Ordinal)) { d++; m = "00.00000"; }
            return d.ToString(longitude ? "000" : "00", Inv) + m + ","
                 + (longitude ? (degrees < 0 ? "W" : "E") : (degrees < 0 ? "S" : "N"));
        }

        public static string Rmc(DateTime utc, bool valid, double lat, double lon,
                                 double knots, double course)
        {
            // With the two empty variation fields after the date, the mode letter lands in field
            // 11, where TryRmc reads it. The date is always written, even with no fix.
            return Make("GPRMC,"
                + utc.ToString("HHmmss.ff", Inv) + "," + (valid ? "A" : "V") + ","
                + (valid ? Angle(lat, false) + "," + Angle(lon, true) : ",,,") + ","
                + (valid ? knots.ToString("0.000", Inv) : "") + ","
                + (valid && !double.IsNaN(course) ? course.ToString("0.00", Inv) : "") + ","
                + utc.ToString("ddMMyy", Inv) + ",,," + (valid ? "A" : "N"));
        }

        public static string Gga(DateTime utc, int quality, int satellites, double hdop,
                                 double lat, double lon, double altitudeM, double geoidM)
        {
            // With no fix the position and altitude are left empty, but the "M" unit markers stay.
            bool fix = quality != 0;
            return Make("GPGGA,"
                + utc.ToString("HHmmss.ff", Inv) + ","
                + (fix ? Angle(lat, false) + "," + Angle(lon, true) : ",,,") + ","
                + quality.ToString(Inv) + "," + satellites.ToString("00", Inv) + ","
                + hdop.ToString("0.0#", Inv) + ","
                + (fix ? altitudeM.ToString("0.0", Inv) + ",M," + geoidM.ToString("0.0", Inv) + ",M"
                       : ",M,,M") + ",,");
        }
        #endregion
    }

    /// <summary>
    /// Cuts the NMEA byte stream into sentences. One per line, delimited by the
    /// '$'/CR/LF sentence frame, with a hard ceiling on every line.
    /// </summary>
    public sealed class NmeaFramer
    {
        /// <summary>
        /// A capture that reaches this length is abandoned and counted in TooLong. The bytes up to
        /// the next '$' then count as Junk.
        /// </summary>
        public const int MaxLine = 255;          // NMEA 0183 sentences are at most 82

        bool _in;
        readonly StringBuilder _line = new StringBuilder(96);

        public long Junk;
        public long TooLong;

        public void Reset() { _line.Length = 0; _in = false; }

        public void Push(byte[] data, int offset, int count, System.Collections.Generic.List<string> lines)
        {
            for (int i = offset; i < offset + count; i++)
            {
                byte b = data[i];
                if (b == '$')
                {
                    // A sentence may lose its end to line noise; its predecessor then
                    // arrives here with no delimiter at all, so it closes when the next
                    // one opens. An empty capture is no sentence.
                    if (_in && _line.Length > 1) lines.Add(_line.ToString());
                    // The '$' is kept because Parse requires it.
                    _line.Length = 0; _line.Append('$');
                    _in = true;
                }
                else if (b == '\r' || b == '\n') { if (_in) lines.Add(_line.ToString()); _in = false; }
                else if (!_in) { Junk++; }
                else if (_line.Length >= MaxLine) { _in = false; TooLong++; }
                else _line.Append((char)b);
            }
        }
    }

    /// <summary>
    /// Turns parsed sentences into positions.
    ///
    /// An RMC is paired with the GGA or GNS that carries the same time when the
    /// receiver sends one; a recent GSA supplies the fix dimension. The rate of
    /// fixes is measured from the receiver's own timestamps.
    /// </summary>
    public sealed class NmeaFixer
    {
        public const int UnpairedLimit = 3;
        const double GsaKeepSeconds = 6.0;
        public const double MovingKnots = 1.9438461717893492;
        public const int MinTimedSteps = 3;
        public const double TimedPeriodMs = 222.0;
        public const double UntimedPeriodMs = 260.0;
        public const double SlowestPeriodMs = 1500.0;
        public const double FreshPeriods = 3.5;
        public const double UnmeasuredFreshSeconds = 0.35;

        NmeaRmc _rmc;
        NmeaRmc _lastRmc;
        bool _held;
        bool _haveLast, _lastPaired;
        long _heldStamp, _lastStamp;
        NmeaGga _extra;
        bool _haveExtra;
        bool _pairs;                   // RMC arrives with a GGA or GNS companion
        bool _ggaLeads;
        int _unpaired;
        string _extraKind = "GGA";
        int _gsaMode = -1;             // -1 until a GSA arrives
        long _gsaStamp;
        long _lastTow = -1;            // NavPvt's own clock, to derive the rate
        double _period = double.NaN;   // ms, the median of the recent steps
        int _stepCount;                // how many such values back the claim
        int _stepNext;
        bool _gsaUsed;
        bool _timesRuns;
        readonly long[] _steps = new long[8];
        const int RateKeep = 8;        // the last eight steps between fixes

        const long WeekMs = 604800000, DayMs = 86400000;

        /// <summary>The median step between fixes, in milliseconds.</summary>
        public double PeriodMs { get { return _period; } }

        /// <summary>
        /// Whether the rate rests on three or more observed steps.
        /// </summary>
        public bool RateSettled { get { return _stepCount >= MinTimedSteps; } }

        /// <summary>Whether RMC has been observed running at 222 ms or faster.</summary>
        public bool TimesRuns { get { return _timesRuns; } }

        /// <summary>Three and a half measured update periods, or a fixed default
        /// while the rate is unmeasured.</summary>
        public double FreshSeconds
        {
            // A 200 ms period gives 3.5 * 200 / 1000 = 0.7 seconds.
            get { return double.IsNaN(_period) ? UnmeasuredFreshSeconds
                                               : FreshPeriods * _period / 1000.0; }
        }

        public double Hdop = double.NaN;
        public double GeoidM = double.NaN;
        public long Fixes = 0;
        public long Refused = 0;

        public string Sentences
        {
            get { return (_pairs ? "RMC+" + _extraKind : "RMC only") + (_gsaUsed ? "+GSA" : ""); }
        }

        static bool SameTime(NmeaRmc a, NmeaRmc b)
        {
            // Where one sentence has a date and the other not, the times never match, and two RMCs
            // without time never match.
            return a.HasTime && b.HasTime && a.TimeMs == b.TimeMs && a.HasDate == b.HasDate
                   && (!a.HasDate || (a.Year == b.Year && a.Month == b.Month && a.Day == b.Day));
        }

        public void Push(NmeaSentence s, long stamp, System.Collections.Generic.List<NavPvt> fixes)
        {
            if (s.Type == "RMC")
            {
                NmeaRmc r;
                if (!Nmea.TryRmc(s, out r)) { Refused++; return; }
                // The first test covers an RMC still held. The second covers the RMC just
                // delivered, so a repeat after delivery is dropped too, unless a new RMC has been
                // held since.
                if ((_held && SameTime(r, _rmc)) || (!_held && _haveLast && SameTime(r, _lastRmc)))
                    return;                           // repeated before its companion turned up
                if (_held) Emit(fixes, false);
                _rmc = r;
                _held = true;
                _heldStamp = stamp;
                // The companion came first, so the pair is complete now and the receiver is marked
                // as sending GGA or GNS before RMC.
                if (r.HasTime && _haveExtra && _extra.HasTime && _extra.TimeMs == r.TimeMs)
                {
                    _ggaLeads = true;
                    Emit(fixes, true);
                }
                else if (!_pairs || _ggaLeads || !r.HasTime)
                    Emit(fixes, false);               // no companion is expected after it
                // else: pairing has been established, so the RMC is held for the
                // companion that follows it.
            }
            else if (s.Type == "GGA" || s.Type == "GNS")
            {
                NmeaGga g;
                if (!(s.Type == "GGA" ? Nmea.TryGga(s, out g) : Nmea.TryGns(s, out g)))
                    { Refused++; return; }

                // A receiver sending both GGA and GNS for one instant: the GGA is kept,
                // with the larger of the two satellite counts.
                if (_haveExtra && g.HasTime && _extra.HasTime && _extra.TimeMs == g.TimeMs
                    && _extra.FromGga != g.FromGga)
                {
                    NmeaGga keep = g.FromGga ? g : _extra, drop = g.FromGga ? _extra : g;
                    if (drop.Satellites > keep.Satellites) keep.Satellites = drop.Satellites;
                    g = keep;
                }

                _extra = g;
                _haveExtra = true;

                // A companion whose time differs from the held RMC still releases it, but
                // unpaired.
                if (_held)
                {
                    bool pair = g.HasTime && _rmc.HasTime && g.TimeMs == _rmc.TimeMs;
                    if (pair) _ggaLeads = false;
                    Emit(fixes, pair);
                }
                else if (_haveLast && !_lastPaired && g.HasTime
                         && _lastRmc.HasTime && g.TimeMs == _lastRmc.TimeMs)
                {
                    // The companion of a remembered, unpaired RMC arrived late, so the
                    // RMC is delivered again, this time paired.
                    _pairs = true; _unpaired = 0; _lastPaired = true;
                    _ggaLeads = false; _extraKind = g.FromGga ? "GGA" : "GNS";
                    // Emit is bypassed, so the fix counter, the unpaired count and the rate
                    // measurement each see this instant only once.
                    bool u; fixes.Add(Build(_lastRmc, true, g, _lastStamp, out u));
                    Hdop = g.Hdop; GeoidM = g.GeoidM;
                }
            }
            else if (s.Type == "GSA")
            {
                int m;
                if (Nmea.TryGsaMode(s, out m)) { _gsaMode = m; _gsaStamp = stamp; }
            }
        }

        /// <summary>Deliver a held fix whose companion did not come in time.</summary>
        public void Flush(long now, System.Collections.Generic.List<NavPvt> fixes)
        {
            if (!_held) return;
            // The wait is the measured period kept within 100 to 1100 ms. With a 200 ms period, a
            // held RMC goes out unpaired 200 ms after it arrived.
            double limit = double.IsNaN(_period) ? 1100.0
                                                 : Math.Max(100.0, Math.Min(1100.0, _period));
            // Stamps are Stopwatch ticks, so the difference is turned into milliseconds before
            // comparing.
            if ((now - _heldStamp) * 1000.0 / Stopwatch.Frequency > limit) Emit(fixes, false);
        }

        void Emit(System.Collections.Generic.List<NavPvt> fixes, bool paired)
        {
            NmeaRmc r = _rmc;
            NmeaGga g = _extra;
            _held = false;
            // The RMC is remembered so a duplicate can be recognised and a late companion can
            // still pair with it.
            _lastRmc = r; _haveLast = true; _lastPaired = paired; _lastStamp = _heldStamp;

            if (paired) { _pairs = true; _unpaired = 0; _extraKind = g.FromGga ? "GGA" : "GNS"; }
            else if (_unpaired < UnpairedLimit && ++_unpaired >= UnpairedLimit) _pairs = false;

            bool gsa;
            NavPvt fix = Build(r, paired, g, _heldStamp, out gsa);
            _gsaUsed = gsa;
            // Unpaired fixes report NaN rather than the last companion's values, which belong to
            // another instant.
            Hdop = paired ? g.Hdop : double.NaN;
            GeoidM = paired ? g.GeoidM : double.NaN;

            // A step of zero is the same instant twice and is not counted; a step
            // crossing the end of the week (or of the day, without a date) wraps.
            long tow, step;
            if (r.HasTime)
            {
                tow = fix.TimeOfWeekMs;
                if (_lastTow >= 0)
                {
                    step = tow - _lastTow;
                    // A step that goes negative crossed the week's end: a previous 604,799,800 and
                    // a new 0 give -604,799,800 + 604,800,000 = 200 ms. Without a date the value
                    // is the millisecond of the day, so a day is added instead.
                    if (step < 0) step += r.HasDate ? WeekMs : DayMs;
                    // Steps longer than 1500 ms are gaps in the stream, not the receiver's rate.
                    if (step > 0 && step <= SlowestPeriodMs) Step(step);
                }
                _lastTow = tow;
            }
            fixes.Add(fix);
            Fixes++;
        }

        // The receiver's own schedule is the median of the recent steps, and the
        // median rather than the maximum is the defence: one sentence lost to line
        // noise invents a long step, which the median ignores.
        void Step(long step)
        {
            _steps[_stepNext] = step;
            _stepNext = (_stepNext + 1) % RateKeep;
            if (_stepCount < RateKeep) _stepCount++;

            long[] s = new long[_stepCount];
            System.Array.Copy(_steps, s, _stepCount);
            System.Array.Sort(s);
            // The index picks the lower middle when the count is even. For steps 200, 200, 1000 it
            // takes s[1] = 200, and for four values it takes the second smallest.
            _period = s[(_stepCount - 1) / 2];

            // A true period is 200.0 or 250.0 ms; queuing and emission skew add a few
            // milliseconds, so the bounds sit between the two.
            if (_stepCount >= MinTimedSteps && _period <= TimedPeriodMs) _timesRuns = true;
            else if (_period > UntimedPeriodMs) _timesRuns = false;
        }

        NavPvt Build(NmeaRmc r, bool paired, NmeaGga g, long stamp, out bool gsaUsed)
        {
            gsaUsed = false;
            var f = NavPvt.Empty();
            // The stamp is the RMC's arrival time, not the time it was delivered.
            f.Stamp = stamp;

            if (r.HasTime)
            {
                if (r.HasDate)
                {
                    f.TimeOfWeekMs = Nmea.TimeOfWeekMs(r.Year, r.Month, r.Day, r.TimeMs);
                    f.Utc = new DateTime(r.Year, r.Month, r.Day, 0, 0, 0, DateTimeKind.Utc)
                                .AddMilliseconds(r.TimeMs);
                }
                else f.TimeOfWeekMs = (uint)r.TimeMs;
            }

            if (paired) f.Satellites = g.Satellites;

            // Paired, both sentences must call the fix valid. Unpaired, the RMC decides alone.
            bool measured = r.Valid && (!paired || g.Valid);
            bool estimated = r.StatusA && !measured && (r.DeadReckoning ||
                             (paired && g.DeadReckoning));

            // Type 0 is no fix, 1 estimated, 2 two-dimensional and 3 three-dimensional. An absent
            // satellite count is -1 and is not taken as fewer than four.
            int type = 0;
            if (measured)
            {
                // A GSA counts only within six seconds of this fix's arrival. A fresh mode 1 gives
                // type 0, so FixOk stays false even though the RMC is valid.
                bool fresh = _gsaMode >= 0 && stamp - _gsaStamp <= GsaKeepSeconds * Stopwatch.Frequency;
                if (fresh)
                {
                    gsaUsed = true;
                    type = _gsaMode == 3 ? 3 : (_gsaMode == 2 ? 2 : 0);
                }
                else
                    // A valid RMC position is at least two-dimensional; fewer than
                    // four satellites in the paired sentence can give no height.
                    type = paired && g.Satellites >= 0 && g.Satellites < 4 ? 2 : 3;
            }
            else if (estimated) type = 1;

            f.FixType = (byte)type;
            f.FixOk = measured && type >= 2;

            if (f.FixOk)
            {
                f.Latitude = r.Latitude;
                f.Longitude = r.Longitude;
                if (!double.IsNaN(r.Knots))
                {
                    // 10 knots gives 11.5 mph.
                    f.GroundSpeedMph = r.Knots * Nmea.KnotsToMph;
                    // Below about one metre per second the course is noise.
                    if (r.Knots >= MovingKnots && !double.IsNaN(r.Course))
                        f.HeadingDegrees = r.Course;
                }
                // Only a 3D fix paired with its GGA or GNS supplies altitude.
                if (type >= 3 && paired
                    && !double.IsNaN(g.AltitudeM))
                    f.ElevationFeet = g.AltitudeM * 3.28084;
            }
            return f;
        }
    }
}
