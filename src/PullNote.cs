using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZendeRio
{
    // Everything about a pull worth knowing that the pull itself cannot say: which program
    // wrote it, what the car is, its ECU id, which extended channels the ECU gave, what the
    // attached devices say about themselves, the weather station, the map named by the newest
    // datalog, and a small summary written out when the pull ends.
    //
    // It is a .note.txt file written next to the pull's .csv, named by PathFor, and it is
    // rewritten whole each time. For every line it says "not known" rather than guessing.
    //
    // Nothing here may throw out of a recording: Begin, Row and End run on the recording
    // path, so each is wrapped and answers "not known" when something could not be read.
    public sealed class PullNote
    {
        public const string Unknown = "(not known)";
        const string Time = "yyyy-MM-dd HH:mm:ss";
        const string ProtocolKey = "protocol: ";
        const string ProtocolObd = "generic OBD-II";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// _lock guards the figures and _map, and _writing keeps file writes to one at a time. The
        /// background map writer and End both take _writing before _lock, which avoids deadlock.
        /// Each writes the file holding only _writing, so Row never waits on the disk.
        /// </summary>
        readonly object _lock = new object();
        readonly object _writing = new object();
        readonly Engine _engine;
        readonly string _file;
        readonly string _csv;
        readonly DateTime _started;
        readonly List<string> _head = new List<string>(); // the lines known when the pull began
        int _timesEnd;                                    // how far into the head "ended" and "rows" go
        /// <summary>
        /// Both stay -1 until the first row. After that they hold the first and last rows' TimeMs,
        /// from which the duration is worked out.
        /// </summary>
        long _t0 = -1, _t1 = -1;
        /// <summary>
        /// NaN means no reading yet. Max and Min take the first real value over it, and N prints it
        /// as "not read".
        /// </summary>
        double _maxRpm = double.NaN, _maxBoostExt = double.NaN, _maxBoost = double.NaN, _minDam = double.NaN, _worstKnock = double.NaN, _wotLo = double.NaN, _wotHi = double.NaN;
        double _maxCoolant = double.NaN, _maxOil = double.NaN;
        string _map;                                      // the map named by the datalog, read in the background
        bool _closed;
        int _rows;
        int _wotRows;
        int _knockEvents, _daRows;
        /// <summary>
        /// _knockWas starts at 0, so the first negative reading counts as an event.
        /// </summary>
        double _knockWas;
        bool _knockRead, _pedalRead;

        PullNote(Engine engine, string csv, DateTime started)
        {
            _engine = engine;
            _csv = csv;
            _started = started;
            _file = PathFor(csv);
        }

        /// <summary>
        /// "pulls\run.csv" gives "pulls\run.note.txt". A bare file name with no folder gives a bare
        /// note name.
        /// </summary>
        public static string PathFor(string csv)
        {
            return Path.Combine(Path.GetDirectoryName(csv) ?? "", Path.GetFileNameWithoutExtension(csv) + ".note.txt");
        }

        // Begins the note: gathers what is known at once, and asks the datalog for the map on a
        // background thread, which writes the note unless the pull has ended by then.
        public static PullNote Begin(Engine engine, string csv, DateTime started)
        {
            try
            {
                var n = new PullNote(engine, csv, started);
                // The head is gathered on the caller's thread, and a failure here returns null
                // instead of a note, so the caller has to allow for Begin returning null.
                n.Head();
                // The datalog search runs off the recording path. The map is always stored under
                // _lock, but the note is written only while the pull is still open.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        string map = MapLine(csv);
                        lock (n._writing)
                        {
                            List<string> lines;
                            lock (n._lock)
                            {
                                n._map = map;
                                lines = n._closed ? null : n.Text(null, null);   // the pull has ended: End writes it instead
                            }
                            // If End took _writing first, _closed is set and nothing is written
                            // here. If this runs first, End's later write replaces it.
                            if (lines != null) SafeFile.WriteLines(n._file, lines);
                        }
                    }
                    catch { }
                });
                return n;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs a description so that a throw or an empty answer becomes Unknown. Line breaks
        /// become blanks because the note is read back line by line (IsObd), so every fact must
        /// stay on one line.
        /// </summary>
        static string Say(Func<string> describe)
        {
            try
            {
                string s = describe();
                return string.IsNullOrEmpty(s) ? Unknown : s.Replace('\r', ' ').Replace('\n', ' ');
            }
            catch
            {
                return Unknown;
            }
        }

        /// <summary>
        /// Builds the lines that do not change during the pull. It runs once, from Begin, before
        /// the background thread can read _head.
        /// </summary>
        void Head()
        {
            var e = _engine;
            _head.Add("note: what " + Path.GetFileName(_csv) + " cannot say about itself. " +
                "Written when its first row was written and again when the recording stopped.");
            _head.Add("program: " + Say(delegate { return AppVersion.Text; }));
            _head.Add("pull: " + Path.GetFileName(_csv));
            if (e.Simulated) _head.Add("car: none - this is the simulator (--sim)");
            if (e.RecordStartedUtc != default(DateTime))
                _head.Add("record pressed: " + e.RecordStartedUtc.ToLocalTime().ToString(Time, Inv));
            _head.Add("started: " + _started.ToString(Time, Inv) + " (the first row)");
            _timesEnd = _head.Count;                  // "ended" and "rows" follow, once the pull has

            EcuInfo info = e.Ecu;
            bool obd = Obd.On;                        // the link the pull was recorded on
            // IsObd matches the start of this line, ProtocolKey then ProtocolObd. Changing either
            // string makes existing OBD-II notes read as SSM2.
            _head.Add(ProtocolKey + (obd ? ProtocolObd + " (mode 01 PIDs from defs\\obd-pids.txt)" : "Subaru SSM2"));
            _head.Add("ecu id: " + (info == null || string.IsNullOrEmpty(info.EcuId) ? Unknown : info.EcuId.Trim()));
            string note = e.ExtendedNote;             // what stopped the extended reads
            // A stop note takes precedence. Only without one does a missing EcuInfo make this line
            // unknown.
            _head.Add("extended channels: " + (note != null
                ? "NOT read. " + note.Replace('\r', ' ').Replace('\n', ' ')
                : info == null ? Unknown : "read (the COBB RAM addresses, SI-DRIVE and custom_params)"));

            var d = e.Decoder;                        // what it reads, and what each scan costs
            if (d == null)
            {
                _head.Add("addresses per cycle: (not known)");
                _head.Add("slow tier: (not known)");
            }
            else
            {
                // There are two tiers only when some channel is slow and is asked less often than
                // every cycle. With 40 addresses, 30 of them fast, and SlowEvery 5, this reads "40
                // on one cycle in 5, 30 on the others".
                bool two = d.SlowCount > 0 && e.SlowEvery > 1;
                _head.Add("addresses per cycle: " + d.Addresses.Length.ToString(Inv)
                    + (two ? " on one cycle in " + e.SlowEvery.ToString(Inv) + ", "
                        + d.FastAddresses.Length.ToString(Inv) + " on the others" : " on every cycle"));
                var slow = new List<string>();
                // Slow means active but absent from the fast list.
                foreach (ParamDef p in d.Active) if (!Has(d.Fast, p.Key)) slow.Add(p.Key);
                _head.Add("slow tier: " + (slow.Count == 0 ? "none"
                    : string.Join(", ", slow.ToArray())
                        + (two ? " (asked on one cycle in " + e.SlowEvery.ToString(Inv) + "; the rows between repeat the last reading)"
                               : " (asked every cycle all the same: poll_slow_every is 1)")));
            }

            string si = "none set";
            int custom = 0;
            var customLines = new List<string>();
            foreach (ParamDef rt in ParamsExt.Runtime)   // the runtime channels; NOT what the ECU answered
            {
                // Without a decoder nothing can be said about what was read, so no channel is
                // marked missing.
                string missing = d == null || Has(d.Active, rt.Key) ? "" : "; NOT read on this ECU";
                // The X_SIDRIVE channel gets its own line and is not counted. With several, the
                // last one listed is shown.
                if (rt.RrId == "X_SIDRIVE") si = rt.Address.ToString("X6", Inv) + missing;
                else
                {
                    custom++;
                    // On the OBD-II link the address carries the PID in bits 8-15 and a byte
                    // offset in the low byte, where 0 means no offset. 0x1A03 prints "mode 01 PID
                    // 1A, from byte 3 of its data".
                    bool pid = obd && ObdPids.IsAddress(rt.Address);
                    customLines.Add((obd ? "OBD-II channel " : "custom channel ") + rt.Key + ": name " + rt.Label
                        + "; units " + (rt.Units.Length == 0 ? "none" : rt.Units)
                        + (pid ? "; mode 01 PID " + ((rt.Address >> 8) & 0xFF).ToString("X2", Inv)
                               + ((rt.Address & 0xFF) == 0 ? ""
                                 : ", from byte " + (rt.Address & 0xFF).ToString(Inv) + " of its data")
                               : "; address " + rt.Address.ToString("X6", Inv))
                        + "; length " + rt.Length.ToString(Inv) + "; " + (rt.Kind == LiveKind.Float ? "float32" : "unsigned")
                        + "; formula " + rt.Expr + missing);
                }
            }
            _head.Add("si-drive address: " + si);
            _head.Add(obd ? "OBD-II channels with no Subaru twin: " + custom.ToString(Inv)
                      + " (the others are under the Subaru channels' own headings)" : "custom channels: " + custom.ToString(Inv));
            _head.AddRange(customLines);

            var af = e.Afr;
            _head.Add("wideband: " + (af == null ? "none attached" : Say(af.Describe)));
            var aux = e.Aux;
            _head.Add("oil gauge: " + (aux == null ? "none attached" : Say(aux.Describe)));
            var gps = e.Gps;
            _head.Add("gps: " + (gps == null ? "none attached" : Say(gps.Describe)));
        }

        static bool Has(IList<ParamDef> list, string key)
        {
            foreach (ParamDef p in list) if (p.Key == key) return true;
            return false;
        }

        // The weather source's latest reading: which station the density altitude (DA) was
        // worked out from and how far away it was. "Not known" rather than an unsaid absence -
        // the source may not have been tried yet, or may have found nothing.
        string WeatherLine()
        {
            try
            {
                WeatherSource w = _engine.Weather;
                WeatherObs o = w == null ? null : w.Latest;
                if (o == null || string.IsNullOrEmpty(o.StationId))
                    return "weather station: none" + (_daRows > 0 ? "" : " (no density altitude in this pull)");
                // ElevationM is in metres. At 3.28084 feet to the metre, 100 m prints as "328 ft".
                return "weather station: " + o.StationId + (string.IsNullOrEmpty(o.StationName) ? "" : " (" + o.StationName + ")")
                    + ", " + (double.IsNaN(o.DistanceMiles) ? "distance from the car (not known)" : o.DistanceMiles.ToString("0", Inv) + " mi from the car")
                    + ", " + (double.IsNaN(o.ElevationM) ? "elevation (not known)" : "station at " + (o.ElevationM * 3.28084).ToString("0", Inv) + " ft")
                    + "; the density altitude is the air's at the station, not worked out from the car";
            }
            catch
            {
                return "weather station: (not known)";
            }
        }

        // The map named by the newest Accessport datalog found from this pull's folder:
        // a datalog fact about the pull, not a measurement of it. "Not known" means no datalog
        // names a map - never that none is loaded.
        static string MapLine(string csv)
        {
            try
            {
                string dir = Path.GetDirectoryName(csv);
                AccessportExport.Datalog src = AccessportExport.Newest(dir);
                if (src == null) return "map (NOT read from the car): " + Unknown
                    + " - no Accessport datalog beside the pulls or in accessport\\ to name one";
                // A datalog under the pull's folder is named relative to it, e.g.
                // accessport\x.csv, while one elsewhere keeps its full path. The prefix check
                // ignores case, as Windows paths do.
                string from = src.Path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                    ? src.Path.Substring(dir.Length).TrimStart('\\', '/') : src.Path;
                string map = Accessport.Map(src.Info);
                return "map (NOT read from the car): " + (map ?? Unknown)
                    + " - named by the newest Accessport datalog, " + from + " of "
                    + LogFile.When(src.Path).ToString("yyyy-MM-dd HH:mm", Inv)
                    + "; a flash made since that datalog does not show here";
            }
            catch
            {
                return "map (NOT read from the car): " + Unknown;
            }
        }

        // Called once per row written: these are summary figures, not a replay of the pull.
        // The sample's values are only read, never written.
        public void Row(Sample s)
        {
            try
            {
                lock (_lock)
                {
                    _rows++;
                    // The first row's time is kept once, and the last moves on with every row.
                    if (_t0 < 0) _t0 = s.TimeMs;
                    _t1 = s.TimeMs;

                    double v;
                    if (Get(s, "rpm", out v)) _maxRpm = Max(_maxRpm, v);
                    if (Get(s, "boost_ext", out v)) _maxBoostExt = Max(_maxBoostExt, v);
                    if (Get(s, "boost", out v)) _maxBoost = Max(_maxBoost, v);
                    if (Get(s, "dam_ext", out v)) _minDam = Min(_minDam, v);
                    if (Get(s, "coolant", out v)) _maxCoolant = Max(_maxCoolant, v);
                    if (Get(s, "oil_temp", out v)) _maxOil = Max(_maxOil, v);
                    // Density altitude is counted by presence alone, even with a NaN value,
                    // because the weather line only asks whether any row had one.
                    if (s.Values.ContainsKey("da")) _daRows++;

                    // Feedback knock holds its value between readings: a changed value is a fresh
                    // event, and a row count for one would be the poll rate, not knock.
                    if ((Get(s, "fbk", out v) || Get(s, "fb_knock", out v)))
                    {
                        _knockRead = true;
                        // An event is a reading below zero that drops more than 0.01 under the one
                        // before. Readings 0, -1.4, -1.4, -2.8, -1.4 give two events and a worst
                        // of -2.8; a move back toward zero counts nothing.
                        if (v < 0 && v < _knockWas - 0.01) _knockEvents++;
                        if (v < 0) _worstKnock = Min(_worstKnock, v);
                        _knockWas = v;
                    }

                    double pedal;
                    if (Get(s, "accel_pos", out pedal))
                    {
                        _pedalRead = true;
                        // 80 % pedal or more counts as wide open. The AFR is used only when the
                        // sample marks it valid and it is a number.
                        if (pedal >= 80 && s.AfrValid && !double.IsNaN(s.Afr))
                        {
                            _wotRows++;
                            _wotLo = Min(_wotLo, s.Afr);
                            _wotHi = Max(_wotHi, s.Afr);
                        }
                    }
                }
            }
            catch { }
        }

        static bool Get(Sample s, string key, out double v)
        {
            // NaN and infinite values are treated as if the channel were not in the row.
            return s.Values.TryGetValue(key, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// NaN in a means nothing yet, so b is taken. b must be a real number, which Get ensures.
        /// </summary>
        static double Max(double a, double b) { return double.IsNaN(a) || b > a ? b : a; }
        static double Min(double a, double b) { return double.IsNaN(a) || b < a ? b : a; }
        static string N(double v, string fmt, string units) { return double.IsNaN(v) ? "not read" : v.ToString(fmt, Inv) + units; }

        // Called once the pull has stopped: the head is the one gathered at Begin, with when it
        // ended, how many rows are in the file, what stopped it and the summary over them.
        public void End(DateTime ended, int rows, string fault)
        {
            try
            {
                List<string> lines;
                lock (_writing)
                {
                    lock (_lock)
                    {
                        // Set under both locks, so a map read still running finds it and leaves
                        // the file to this write.
                        _closed = true;
                        // The background read has not finished, so the datalog is searched here on
                        // the caller's thread.
                        if (_map == null) _map = MapLine(_csv);
                        var tail = new List<string>();
                        tail.Add("ended: " + ended.ToString(Time, Inv)
                            + (fault == null ? "" : " - stopped by itself: " + fault.Replace('\r', ' ').Replace('\n', ' ')));
                        // rows is the caller's count of the file. The summary's rate uses the
                        // count Row saw.
                        tail.Add("rows: " + rows.ToString(Inv));
                        lines = Text(tail, Summary());
                    }
                    SafeFile.WriteLines(_file, lines);
                }
            }
            catch { }
        }

        List<string> Summary()
        {
            var s = new List<string>();
            // TimeMs is in milliseconds. With no rows the duration is 0 s.
            double dur = _t0 < 0 ? 0 : (_t1 - _t0) / 1000.0;
            s.Add("summary: of the readings on the rows written, whether or not their columns are ticked in LOG COLUMNS");
            s.Add("duration: " + dur.ToString("0.0", Inv) + " s");
            // The rate counts the gaps between rows: 101 rows over 10.0 s is 100 / 10.0, "10.0
            // rows a second".
            s.Add("row rate: " + (_rows < 2 || dur <= 0 ? "not known - under two rows" : ((_rows - 1) / dur).ToString("0.0", Inv) + " rows a second"));
            s.Add("max rpm: " + N(_maxRpm, "#,0", ""));
            // The COBB channel is preferred. The one-byte channel is shown only when the COBB one
            // was never read.
            s.Add("max boost: " + (!double.IsNaN(_maxBoostExt) ? _maxBoostExt.ToString("0.00", Inv) + " psi (Boost (COBB mmHg))"
                : !double.IsNaN(_maxBoost) ? _maxBoost.ToString("0.00", Inv) + " psi (Manifold Rel Pressure, the one-byte channel that stops at 18.43 psi)" : "not read"));
            s.Add("lowest dam: " + N(_minDam, "0.000", ""));
            s.Add("feedback knock events: " + (!_knockRead ? "not read"
                : _knockEvents.ToString(Inv) + (_knockEvents == 0 ? "" : " (fresh steps of retard, not rows; the worst " + _worstKnock.ToString("0.00", Inv) + " deg)")));
            s.Add("wideband at 80 %+ pedal: " + (!_pedalRead ? "the pedal was not read"
                : _wotRows == 0 ? "no valid reading at 80 %+ pedal"
                : _wotLo.ToString("0.00", Inv) + " to " + _wotHi.ToString("0.00", Inv)
                    + " AFR (lambda " + (_wotLo / 14.7).ToString("0.000", Inv) + " to "
                    + (_wotHi / 14.7).ToString("0.000", Inv) + ") on " + _wotRows.ToString(Inv) + " row(s)"));
            s.Add("hottest coolant: " + N(_maxCoolant, "0.0", " F"));
            s.Add("hottest oil: " + N(_maxOil, "0.0", " F"));
            return s;
        }

        // The whole file, head first. tail/summary are null while the pull is recording and
        // rewriting itself mid-way, and then "ended" and "rows" say so rather than guess.
        List<string> Text(List<string> tail, List<string> summary)
        {
            // This is a copy, so _head stays as Begin left it for the next rewrite.
            var all = new List<string>(_head);
            if (tail == null)
            {
                tail = new List<string>();
                tail.Add("ended: not yet - still recording when this was written, or the program ended without closing the pull");
                tail.Add("rows: (not known) until the recording stops");
            }
            // The tail goes straight after "started", at the index Head kept in _timesEnd.
            all.InsertRange(_timesEnd, tail);

            string twin = null;                       // the engine's twin check, if it has one
            // A throw from TwinLine leaves the line out without losing the note.
            try { twin = _engine.TwinLine; } catch { }
            if (twin != null) all.Add("cobb twin check: " + twin.Replace('\r', ' ').Replace('\n', ' '));
            all.Add(WeatherLine());
            all.Add(_map ?? "map (NOT read from the car): (not known)");
            if (summary != null) all.AddRange(summary);
            return all;
        }

        // Whether a pull's note says it was read over the OBD-II link, to tell an OBD-II pull
        // from an SSM2 one. Read here, because this file owns the format.
        public static bool IsObd(string csv)
        {
            string text = Read(csv);
            if (text == null) return false;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // The first protocol line decides, whatever follows it.
                if (line.StartsWith(ProtocolKey, StringComparison.Ordinal))
                    return line.StartsWith(ProtocolKey + ProtocolObd, StringComparison.Ordinal);
                // An OBD-II pull's note only ever says that the ECU gave channels this way.
                if (line.StartsWith("extended channels: NOT read. this is an OBD-II session",
                    StringComparison.Ordinal)) return true;
            }
            return false;   // no protocol line: notes from before the device could be OBD-II
        }

        // The note beside a pull, or null when there is none: a pull recorded before these notes
        // existed, or one whose note could not be read.
        public static string Read(string csv)
        {
            // Any failure to read counts as no note.
            try { string p = PathFor(csv); return File.Exists(p) ? File.ReadAllText(p) : null; }
            catch { return null; }
        }
    }
}
