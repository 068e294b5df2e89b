/*
 * Reads a recorded log into parallel lists of row times and per-column values, mapping each
 * heading to a log key through the catalogue, the renamed-heading table and Accessport names, and
 * rebuilds any row on demand as a Sample like one from a live poll. Playback is a position in
 * seconds past the earliest time: Advance moves it by real time times Speed, and Current walks the
 * cached Index forward to the row it has reached. FindWarnings feeds the rows in file order
 * through a RuleJudge, merges hits per rule into warnings and sums up, per danger kind, whether
 * the log could be judged. Spark draws a peak-scaled RPM or speed line. The constructor throws on
 * an empty file, no Time column or no rows, so a built instance always has at least one row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZendeRio
{
    /// <summary>A log that exists already, played as though the tool were reading it now: its rows go through the same
    /// screen as a live poll, so every panel judges them exactly as it would have judged them then. There is no second
    /// copy of any maths to keep or to get wrong.</summary>
    public class ReplaySource
    {
        public readonly string Path, Name;
        public readonly bool HasGps;
        /// <summary>What an Accessport info column in the file said, when it has one.</summary>
        public readonly string Source, ApInfo;
        /// <summary>Rows the reader dropped, and rows whose time was not a finite number.</summary>
        public readonly int CutRows, BadTimeRows;

        public static readonly double[] Speeds = { 0.25, 0.5, 1, 2, 4, 8, 16 };

        /// <summary>
        /// Row times in seconds, kept in file order (they may step backwards), one per entry of
        /// _rows.
        /// </summary>
        private readonly System.Collections.Generic.List<double> _t = new System.Collections.Generic.List<double>();
        /// <summary>
        /// Each row holds one value per entry of Keys, NaN where the cell was missing, empty,
        /// unparseable or not finite.
        /// </summary>
        private readonly List<double[]> _rows = new List<double[]>();
        /// <summary>
        /// These index a row's value array, not the file's headings, since the time column has no
        /// slot; -1 means the log has no such column.
        /// </summary>
        private readonly int _afrCol = -1, _lambdaCol = -1, _afrValidCol = -1, _replyOkCol = -1, _daWeatherCol = -1;
        /// <summary>
        /// _peak caches Peak's result for the column in _peakCol.
        /// </summary>
        private double _tMin = double.PositiveInfinity, _tMax = double.NegativeInfinity, _peak; private int _peakCol = -1;
        /// <summary>
        /// The run_s value of each row, worked out once in the constructor; null when the log has
        /// no rpm column.
        /// </summary>
        private double[] _runS;
        public bool Playing = true;
        /// <summary>
        /// Position is seconds past the earliest row time; Seek and Advance keep it between 0 and
        /// Length.
        /// </summary>
        public double Speed = 1, Position;
        /// <summary>The log key of every column but the time, null where the column is not read; and the headings that matched nothing.</summary>
        public readonly List<string> Keys = new List<string>(), Unknown = new List<string>();
        /// <summary>The channels this log holds, so that a panel with nothing to draw from it says so instead of drawing zero.</summary>
        public readonly HashSet<string> Channels = new HashSet<string>();

        /// <summary>
        /// Both stay NaN unless the time steps backwards; then they hold the first such step.
        /// </summary>
        public readonly double BackFrom = double.NaN, BackTo = double.NaN;
        public double TimeAt(int i) { return _t[i]; }
        /// <summary>How many times "Time" went backwards.</summary>
        public readonly int BackwardSteps = 0;

        /// <summary>
        /// The row Current last returned, where its next search starts.
        /// </summary>
        public int Index { get; private set; }

        public bool IsAccessport
        {
            get { return Source != null; }
        }

        /// <summary>
        /// The span from earliest to latest time, which is not the playing time when the clock
        /// steps backwards.
        /// </summary>
        public double Length { get { return _t.Count == 0 ? 0 : _tMax - _tMin; } }

        public int Rows { get { return _rows.Count; } }

        public string TimeProblem
        {
            get
            {
                if (BackwardSteps == 0)
                    return null;
                return "Its time goes backwards " + (BackwardSteps == 1 ? "once" : BackwardSteps.ToString(CultureInfo.InvariantCulture) + " times")
                    + ", first from " + BackFrom.ToString("0.###", CultureInfo.InvariantCulture) + " s to " + BackTo.ToString("0.###", CultureInfo.InvariantCulture) + " s. "
                    + "A replay goes by the log's clock, and this log has no single order: it may be two recordings in one file, or a row out of place. "
                    + "It is not replayed, as the rows after the step would never be reached. The file is as it was.";
            }
        }

        public ReplaySource(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
            using (LogRows f = new LogRows(path))
            {
                if (f.HeaderLine == null) throw new IOException("the file is empty");
                string[] header = f.Header;

                // Catalogue heading to log key, ignoring case; a later pair with the same heading
                // overwrites an earlier one.
                Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in LogSet.Available(null))
                    known[pair.Value.Trim()] = pair.Key;
                // An old heading takes the key of its new heading, and only when the catalogue
                // knows the new one.
                for (int i = 0; i < RenamedHeadings.GetLength(0); i++)
                {
                    string old;
                    if (known.TryGetValue(RenamedHeadings[i, 1], out old))
                        known[RenamedHeadings[i, 0]] = old;
                }
                // Only the first heading starting with "Time" is the clock; any later such heading
                // is read as data.
                int clock = -1;
                foreach (string heading in header)
                {
                    string name = heading.Trim();
                    // Every heading but the clock adds exactly one entry to Keys (null where
                    // unread), which keeps Keys aligned with the value slots filled below.
                    if (clock < 0 && name.StartsWith("Time", StringComparison.OrdinalIgnoreCase))
                        clock = Array.IndexOf(header, heading);
                    else if (Accessport.IsInfo(name))
                    {
                        ApInfo = name.Trim('"', ' ');
                        Source = Accessport.Info(name);
                        Keys.Add(null);
                        continue;
                    }
                    else
                    {
                        string key;
                        if (!known.TryGetValue(name, out key))
                        {
                            // Headings neither catalogue nor Accessport knows, other than blank
                            // ones, are listed in Unknown.
                            key = Accessport.Key(name, out bool recorded);
                            if (key == null && name.Length > 0)
                                Unknown.Add(name);
                        }
                        // Keys.Count is the slot this column is about to take.
                        if (key == "afr") _afrCol = Keys.Count;
                        if (key == "lambda") _lambdaCol = Keys.Count;
                        // These flag columns are read for their meaning by At, so they are kept
                        // out of Values by a null key and no longer count as unknown.
                        if (name.Equals("AFR valid", StringComparison.OrdinalIgnoreCase)) { _afrValidCol = Keys.Count; key = null; Unknown.Remove(name); }
                        if (name.Equals("SSM2 reply OK", StringComparison.OrdinalIgnoreCase)) { _replyOkCol = Keys.Count; key = null; Unknown.Remove(name); }
                        if (name.Equals("DA from weather", StringComparison.OrdinalIgnoreCase)) { _daWeatherCol = Keys.Count; key = null; Unknown.Remove(name); }
                        if (name.Equals("Dynamic Advance Multiplier (multiplier)", StringComparison.OrdinalIgnoreCase)) { key = null; Unknown.Remove(name); }
                        if (key != null && key.StartsWith("gps_"))
                            HasGps = true;
                        if (key != null)
                            Channels.Add(key);
                        Keys.Add(key);
                    }
                }
                if (clock < 0) throw new IOException("no Time column: this does not look like a recorded pull");
                if (Source != null)
                    Accessport.AddChannels(Channels);

                string[] row;
                while ((row = f.Next()) != null)
                {
                    // A row whose time cell is missing or unparseable is skipped silently; "NaN"
                    // or "Infinity" parses, so it is counted in BadTimeRows instead.
                    if (clock >= row.Length || !double.TryParse(row[clock], NumberStyles.Float, CultureInfo.InvariantCulture, out double t))
                        continue;
                    if (double.IsNaN(t) || double.IsInfinity(t))
                    {
                        BadTimeRows++;
                        continue;
                    }
                    double[] v = new double[Keys.Count];
                    // k counts value slots and skips the clock; a cell such as "-0" is stored as
                    // negative zero so its sign survives.
                    for (int i = 0, k = 0; i < header.Length; i++)
                        if (i != clock)
                            v[k++] = i < row.Length && row[i].Length > 0 && double.TryParse(row[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && !double.IsNaN(x) && !double.IsInfinity(x) ? x == 0 && row[i][0] == '-' ? -0.0 : x : double.NaN;
                    // A backward step is only counted; the row is still kept.
                    if (_t.Count > 0 && t < _t[_t.Count - 1])
                    {
                        if (BackwardSteps++ == 0) { BackFrom = _t[_t.Count - 1]; BackTo = t; }
                    }
                    if (t < _tMin) _tMin = t;
                    if (t > _tMax) _tMax = t;
                    _t.Add(t);
                    _rows.Add(v);
                }
                CutRows = f.Dropped;
            }
            if (_rows.Count == 0) throw new IOException("no rows in the file");
            // Rows are fed in order to one RunClock with only their rpm (left out when NaN) and
            // their time, and whatever run_s it stamps is kept per row.
            int runCol = Keys.IndexOf("rpm");
            if (runCol >= 0)
            {
                _runS = new double[_rows.Count];
                RunClock clock = new RunClock();
                Dictionary<string, double> one = new Dictionary<string, double>();
                for (int i = 0; i < _rows.Count; i++)
                {
                    one.Clear();
                    if (!double.IsNaN(_rows[i][runCol]))
                        one["rpm"] = _rows[i][runCol];
                    clock.Stamp(one, _t[i]);
                    _runS[i] = one.TryGetValue("run_s", out double r) ? r : double.NaN;
                }
            }
        }

        /// <summary>
        /// The same judging, with the per-kind cover thrown away.
        /// </summary>
        public List<Warning> FindWarnings(IList<DangerRule> rules)
        {
            List<KindCover> cover;
            return FindWarnings(rules, out cover);
        }

        bool HasColumn(string key)
        {
            // run_s counts as present whenever an rpm column exists, since the constructor derives
            // it from rpm.
            return key == "run_s" ? Keys.Contains("rpm") : Channels.Contains(key);
        }

        /// <summary>True when the rule's own key and every condition's key have a finite value in this row.</summary>
        static bool Readable(DangerRule r, Dictionary<string, double> values)
        {
            double v;
            if (!values.TryGetValue(r.Key, out v) || double.IsNaN(v) || double.IsInfinity(v))
                return false;
            foreach (DangerRule.Cond c in r.Ifs)
                if (!values.TryGetValue(c.Key, out v) || double.IsNaN(v) || double.IsInfinity(v))
                    return false;
            return true;
        }

        /// <summary>Judges every row against the rules; hits of one rule less than 1.5 s apart make one warning.
        /// <paramref name="cover"/> says for each kind of danger whether the log could be judged for it at all.</summary>
        public List<Warning> FindWarnings(IList<DangerRule> rules, out List<KindCover> cover)
        {
            List<Warning> found = new List<Warning>();
            cover = new List<KindCover>();
            if (rules == null || rules.Count == 0)
                return found;
            int[] readable = new int[rules.Count];
            // Warning times are seconds past the first row in the file, which is not _tMin when
            // the clock steps backwards.
            double origin = _t.Count > 0 ? _t[0] : 0;
            Dictionary<string, Warning> open = new Dictionary<string, Warning>();
            RuleJudge judge = new RuleJudge();
            for (int i = 0; i < _rows.Count; i++)
            {
                Sample s = At(i);
                // A copy, so that putting a valid AFR back (At keeps it out of Values) does not
                // touch the sample.
                Dictionary<string, double> values = new Dictionary<string, double>(s.Values);
                if (s.AfrValid)
                    values["afr"] = s.Afr;
                double at = _t[i] - origin;
                foreach (DangerRule r in judge.Judge(rules, values, _t[i]))
                {
                    Warning w;
                    // Hits are merged by the rule's Source text: with hits at 10.0, 11.2 and 13.0
                    // s the first two make one warning, and 13.0 starts another since 13.0 - 11.2
                    // = 1.8 > 1.5.
                    if (open.TryGetValue(r.Source, out w) && at - w.To <= 1.5)
                    { w.To = at; w.Rows++; }
                    else
                    {
                        w = new Warning { From = at, To = at, Key = r.Key, Rule = r.Source, Rows = 1 };
                        open[r.Source] = w;
                        found.Add(w);
                    }
                }
                // Counts, per rule, the rows in which all its keys had a finite value.
                for (int n = 0; n < rules.Count; n++)
                    if (Readable(rules[n], values))
                        readable[n]++;
            }
            // A kind gets a cover entry only when at least one rule belongs to it; kinds are
            // compared by reference.
            foreach (DangerKind kind in DangerKind.All)
            {
                KindCover c = null;
                bool judged = false, columns = false;
                for (int n = 0; n < rules.Count; n++)
                {
                    if (!object.ReferenceEquals(DangerKind.Of(rules[n].Key), kind))
                        continue;
                    if (c == null)
                        c = new KindCover { Kind = kind };
                    c.Rules++;
                    if (readable[n] > 0)
                        judged = true;
                    // columns becomes true when some rule of this kind has a column for its key
                    // and for every condition key.
                    bool has = HasColumn(rules[n].Key);
                    foreach (DangerRule.Cond cond in rules[n].Ifs)
                        if (!HasColumn(cond.Key))
                            has = false;
                    if (has)
                        columns = true;
                }
                if (c == null)
                    continue;
                foreach (Warning w in found)
                    if (object.ReferenceEquals(w.Kind, kind))
                        c.Flags++;
                // Judged when any rule had a readable row or the kind was flagged; NoData when
                // some rule's columns all exist but no row filled them together; otherwise
                // NoColumn.
                c.State = judged || c.Flags > 0 ? Cover.Judged : columns ? Cover.NoData : Cover.NoColumn;
                cover.Add(c);
            }
            return found;
        }

        public bool Has(string key)
        {
            return key != null && Channels.Contains(key);
        }

        public void Seek(double seconds) { Position = Math.Max(0, Math.Min(Length, seconds)); }

        /// <summary>Advances by real seconds; returns false when the playhead has reached the end and stopped.</summary>
        public bool Advance(double realSeconds)
        {
            // Paused counts as still going, so only reaching the end returns false.
            if (!Playing) return true;
            Position += realSeconds * Speed;
            if (Position >= Length) { Position = Length; Playing = false; return false; }
            return true;
        }

        public Sample Current()
        {
            // target is an absolute log time, as the stored times are.
            double target = (_t.Count > 0 ? _tMin : 0) + Position;
            int i = Index;
            // Going back (a seek) restarts the walk from row 0; playing forward continues from the
            // cached row. With times 0, 0.1, 0.2 and target 0.15 the walk stops at row 1.
            if (i >= _t.Count || _t[i] > target) i = 0;
            while (i + 1 < _t.Count && _t[i + 1] <= target) i++;
            Index = i;
            return At(i);
        }

        public Sample At(int i)
        {
            double[] v = _rows[i];
            Sample s = new Sample();
            s.TimeMs = (long)Math.Round(_t[i] * 1000.0);
            // Reply flags count as true at 0.5 or above; a missing column or blank cell counts as
            // a clean reply.
            s.ReplyClean = _replyOkCol < 0 || double.IsNaN(v[_replyOkCol]) || v[_replyOkCol] >= 0.5;
            // A missing "AFR valid" column counts as a meter being present.
            bool meter = _afrValidCol < 0 || v[_afrValidCol] >= 0.5;
            // AFR never goes into Values, and lambda only when the meter was valid.
            for (int k = 0; k < Keys.Count; k++)
                if (Keys[k] != null && !double.IsNaN(v[k]) && k != _afrCol && (k != _lambdaCol || meter))
                    s.Values[Keys[k]] = v[k];
            if (Source != null)
                Accessport.Fill(s.Values);
            if (_runS != null && !double.IsNaN(_runS[i]))
                s.Values["run_s"] = _runS[i];
            if (s.Values.ContainsKey("da"))
            {
                // A NaN flag also fails >= 0.5, so a blank cell drops da as well.
                if (_daWeatherCol >= 0 && !(v[_daWeatherCol] >= 0.5))
                    s.Values.Remove("da"); // wasn't worked out with the weather
                else
                    s.DaSource = "weather";
            }
            if (_afrCol >= 0 && !double.IsNaN(v[_afrCol]) && meter)
            { s.Afr = v[_afrCol]; s.AfrValid = true; s.AfrStatus = "replay"; }
            else
                s.AfrStatus = _afrCol < 0 ? "not in this log" : "no meter when this was recorded";
            // GPS needs a gps_speed value, and a fix of 3 or more when the log has a fix column.
            s.GpsValid = HasGps && s.Values.TryGetValue("gps_speed", out double gSpeed)
                      && (!s.Values.TryGetValue("gps_fix", out double gFix) || gFix >= 3);
            s.GpsStatus = HasGps ? "replay" : "not in this log";
            // Aux data counts as present once any current aux key has a value.
            foreach (AuxChannel a in AuxDefs.Current)
                if (s.Values.ContainsKey(a.Key))
                { s.AuxValid = true; s.AuxStatus = "replay"; break; }
            if (s.GpsValid)
            {
                NavPvt nav = NavPvt.Empty();
                nav.FixType = 3;
                // Without an accuracy column the speed is marked as taken from position.
                nav.SpeedFromPosition = !s.Values.ContainsKey("gps_acc");
                Get(s, "gps_speed", ref nav.GroundSpeedMph);
                Get(s, "gps_acc", ref nav.SpeedAccuracyMph);
                Get(s, "gps_lat", ref nav.Latitude);
                Get(s, "gps_lon", ref nav.Longitude);
                Get(s, "gps_alt", ref nav.ElevationFeet);
                Get(s, "gps_head", ref nav.HeadingDegrees);
                if (s.Values.TryGetValue("gps_sats", out double sats))
                    nav.Satellites = (int)sats;
                s.Gps = nav;
            }
            return s;
        }

        static void Get(Sample s, string key, ref double slot)
        {
            // A missing key leaves the slot as NavPvt.Empty set it.
            if (s.Values.TryGetValue(key, out double v)) slot = v;
        }

        /// <summary>The RPM (or speed) of the whole log in <paramref name="buckets"/> points, scaled to its peak.</summary>
        public double[] Spark(int buckets) { return Spark(0, Length, buckets); }

        /// <summary>Only the samples between <paramref name="from"/> and <paramref name="to"/>, the highest in each bucket,
        /// with the row just before carried in at the left and a bucket with no point of its own carrying the last value.</summary>
        public double[] Spark(double from, double to, int buckets)
        {
            int col = Keys.IndexOf("rpm");
            if (col < 0) col = Keys.IndexOf("speed");
            // Null when there is no rpm or speed column, fewer than two buckets, no rows or an
            // empty range.
            if (col < 0 || buckets < 2 || _rows.Count == 0 || !(to > from)) return null;
            double peak = Peak(col);                                          // scale to peak
            if (peak <= 0) return null;
            double[] line = new double[buckets];
            bool[] seen = new bool[buckets];
            double span = to - from;
            double origin = _t[0], carry = 0;
            // from and to are seconds past the first row; the search finds the first row at or
            // after from, and the loop starts one row earlier to pick up the carried value.
            int i = _t.BinarySearch(origin + from);
            if (i < 0) i = ~i;
            for (i = Math.Max(0, i - 1); i < _rows.Count; i++)
            {
                double at = _t[i] - origin;
                if (at > to) break;
                double v = _rows[i][col];
                if (double.IsNaN(v)) continue;
                if (at < from) { carry = v / peak; continue; }
                // With from 0, to 10 and 11 buckets, a row at 4.95 s lands in bucket (int)(4.95) =
                // 4; only a row at exactly to reaches the last bucket.
                int b = (int)((at - from) / span * (buckets - 1));
                if (b < 0) b = 0; else if (b >= buckets) b = buckets - 1;
                if (!seen[b] || v > line[b]) line[b] = v;          // peak, so nothing interesting is skipped
                seen[b] = true;
            }
            // Empty buckets take the last scaled value, or the carried-in one, or 0 when nothing
            // came before.
            for (int b = 0; b < buckets; b++)
                if (seen[b]) { line[b] /= peak; carry = line[b]; }
                else line[b] = carry;
            return line;
        }

        double Peak(int col)
        {
            if (_peakCol == col) return _peak;
            // Starting at 0 means a column with no positive value has peak 0, and Spark returns
            // null for it.
            double p = 0;
            for (int i = 0; i < _rows.Count; i++)
            {
                double v = _rows[i][col];
                if (!double.IsNaN(v) && v > p) p = v;
            }
            _peak = p; _peakCol = col;
            return p;
        }

        public static string Clock(double seconds)
        {
            if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
            int whole = (int)seconds;
            // Minutes, seconds and truncated tenths: 75.46 gives "1:15.4"; NaN or negative gives
            // "0:00.0".
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}.{2}", whole / 60, whole % 60, (int)((seconds - whole) * 10));
        }

        /// <summary>Headings older logs used, with the heading the catalogue knows them by now.</summary>
        static readonly string[,] RenamedHeadings =
        {
            { "Throttle Position % (%)", "Throttle Plate (%)" },
            { "Accel Position % (%)", "Accel Pedal (%)" },
            { "Feedback Knock? (FF8514) (deg)", "Feedback Knock (deg)" },
            { "Feedback Knock? (FF85B0) (deg)", "Fine Knock Learn (COBB) (deg)" },
        };

        /// <summary>One stretch of rows in which a rule fired, in seconds from the start of the log.</summary>
        public class Warning
        {
            /// <summary>
            /// Seconds past the first row in the file.
            /// </summary>
            public double From, To;
            /// <summary>
            /// Rule is the rule's Source text, which is also what merges hits.
            /// </summary>
            public string Key, Rule;
            /// <summary>
            /// The number of rows that hit, which can exceed the seconds spanned.
            /// </summary>
            public int Rows;
            public DangerKind Kind { get { return DangerKind.Of(Key); } }
        }

        /// <summary>For one kind of danger: how many rules judge it, how many warnings it got, and whether the log could show it.</summary>
        public sealed class KindCover
        {
            public DangerKind Kind;
            public Cover State;
            public int Rules, Flags;
        }

        public enum Cover
        {
            Judged = 0,
            NoData = 1,
            NoColumn = 2,
        }
    }
}
