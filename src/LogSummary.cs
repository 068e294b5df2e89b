using System;
using System.Collections.Generic;
using System.IO;

namespace ZendeRio
{
    /// <summary>
    /// What a log holds: how long it ran, the highest engine speed and boost, the leanest AFR,
    /// the most timing taken out for knock, the lowest wideband AFR,
    /// and whether something in it was wrong.
    /// </summary>
    public class LogSummary
    {
        public string Path;           // the log file itself
        public string Name;           // its name with no folder
        public double MaxRpm = double.NaN;
        public double MaxBoost = double.NaN;
        public double MinAfr = double.NaN;
        public double MinKnock = double.NaN;
        public double MinWideband = double.NaN;
        public int Rows;
        public int Cut;               // rows left out at the end because they were cut short
        public int BadRows;           // rows where no real reading came back: letting these through would put a 0.0 AFR on the worst-air-fuel card
        public double Seconds;        // clock seconds the run lasted
        public string Error;          // null when the log opened
        public string Source;         // what it was written by, null when it does not say

        // When the run was, as LogFile.When reads it for this path.
        public DateTime When;

        // True when a video was saved with no log beside it.
        public bool VideoOnly;
        public string VideoPath;      // the video itself
        public long VideoBytes;       // how big it is on disk

        // The file's size and when it was last written, noted when it was read, so Cached() can tell whether it changed since.
        private long _size;
        private DateTime _written;

        /// <summary>
        /// An unreadable log and a video-only entry are never counted as empty.
        /// </summary>
        public bool Empty { get { return Error == null && Rows == 0 && !VideoOnly; } }

        // A video that has no log beside it: it has no figures to summarise, only its time, its path and its size.
        public static LogSummary ForVideo(string path)
        {
            LogSummary s = new LogSummary();
            s.Path = path;
            s.Name = System.IO.Path.GetFileName(path);
            s.When = LogFile.When(path);
            s.VideoOnly = true;
            s.VideoPath = path;
            // If the size cannot be read, VideoBytes stays 0.
            try { s.VideoBytes = new FileInfo(path).Length; } catch { }
            return s;
        }
        /// <summary>
        /// With ShortRows at 2, a log of one or two rows is short; zero rows is empty instead.
        /// </summary>
        public bool Short  { get { return Error == null && Rows > 0 && Rows <= ShortRows; } }
        public static LogSummary Read(string path)
        {
            LogSummary s = new LogSummary();

            s.Path = path;
            s.Name = System.IO.Path.GetFileName(path);
            s.When = LogFile.When(path);

            try
            {
                // Note the file's size and when it was last written BEFORE reading it, not after: if it was still being written while this was read, it may have gained rows
                // by the time we looked again, and the next look should see that and read it again.
                FileInfo file = new FileInfo(path);

                s._size = file.Length;
                s._written = file.LastWriteTimeUtc;

                // Row by row from the open file, not read whole.
                using (LogRows log = new LogRows(path))
                {
                    string[] names = log.Header;

                    // Which tool it was written by, from the first heading cell that says.
                    foreach (string cell in names)
                    {
                        // Stops at the first cell that names a tool; if none does, Source stays
                        // null.
                        s.Source = Accessport.Info(cell);

                        if (s.Source != null)
                        {
                            break;
                        }
                    }

                    int time  = LogFile.Find(names, new[] { "Time (" });
                    int rpm   = LogFile.Find(names, new[] { "RPM (" });
                    int boost = LogFile.Find(names, new[] { "Boost (COBB", "Manifold Rel Pressure", "Boost (MAP", "Boost (psi" });
                    int knock = LogFile.Find(names, new[] { "AF Sensor #1 Ratio", "AF Sens 1 Ratio" });
                    int timing = LogFile.Find(names, new[] { "Feedback Knock (", "Feedback Knock? (FF8514" });
                    int live   = LogFile.Find(names, new[] { "SSM2 reply OK" });
                    int wideband = LogFile.Find(names, new[] { "Wideband AFR" });
                    int wbValid  = LogFile.Find(names, new[] { "AFR valid" });

                    double start = double.NaN, stop = double.NaN;

                    string[] row;
                    while ((row = log.Next()) != null)
                    {
                        s.Rows += 1;

                        double v;

                        // The time is taken before the bad-reply check, so a bad row still
                        // stretches the run. The first numeric time is the start and every later
                        // one moves the stop: times from 12.5 to 47.0 give 34.5 seconds.
                        if (LogFile.Num(row, time, out v)) { if (double.IsNaN(start)) start = v; stop = v; }

                        // A row where the ECU's reply was wrong carries a 0.0 AFR and knock figures that are not real readings, which would put a 0.0 on the worst-air-fuel card:
                        // such a row counts towards the rows, but none of its AFR, boost or knock figures.
                        double usable;

                        // A reply flag under 0.5 marks the row as bad. It is still counted in Rows
                        // but skips every figure below.
                        if (LogFile.Num(row, live, out usable) && usable < 0.5) { s.BadRows += 1; continue; }

                        if (LogFile.Num(row, rpm,   out v)) { if (double.IsNaN(s.MaxRpm) || v > s.MaxRpm) s.MaxRpm = v; }

                        if (LogFile.Num(row, boost, out v)) { if (double.IsNaN(s.MaxBoost) || v > s.MaxBoost) s.MaxBoost = v; }

                        // Only readings above zero count, so a 0.0 never becomes the lowest AFR.
                        if (LogFile.Num(row, knock, out v) && v > 0) { if (double.IsNaN(s.MinAfr) || v < s.MinAfr) s.MinAfr = v; }

                        if (LogFile.Num(row, timing, out v))
                        {
                            // The most negative value is the most timing pulled. KnockText and
                            // Describe treat zero or above as no knock, so -2.8 shows as "-2.8".
                            if (double.IsNaN(s.MinKnock) || v < s.MinKnock) s.MinKnock = v;
                        }

                        double wideAfr;

                        if (LogFile.Num(row, wideband, out wideAfr) && wideAfr > 0)
                        {
                            // AFR valid must be over 0.5 for the sample to count; a log without that column has every sample accepted.
                            double valid;

                            // A negative index means the log has no AFR valid column.
                            if (wbValid < 0 || (LogFile.Num(row, wbValid, out valid) && valid > 0.5))
                            {
                                if (double.IsNaN(s.MinWideband) || wideAfr < s.MinWideband) s.MinWideband = wideAfr;
                            }
                        }
                    }

                    // Read only after the last row, once the reader knows what it left out.
                    s.Cut = log.Dropped;

                    // Seconds stays 0 when no row had a numeric time.
                    if (!double.IsNaN(start)) { s.Seconds = stop - start; }
                }
            }
            catch (Exception exception)
            {
                // Fields filled before the failure stay set, but Describe and KnockText check
                // Error first and show none of them.
                s.Error = LogFile.Friendly(exception);
            }

            return s;
        }
        // The last summary read of each file, keyed by its path. Keep() below drops the paths that are no longer wanted.
        private static readonly Dictionary<string, LogSummary> _cache = new Dictionary<string, LogSummary>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Read(path) the first time, and the same summary again every time after while the file's size and last write time have not changed.
        /// A summary that could not be read is not kept, so it is read again next time.
        /// </summary>
        public static LogSummary Cached(string path)
        {
            try
            {
                FileInfo file = new FileInfo(path);

                lock (_cache)
                {
                    LogSummary seen;

                    // A summary is reused only while the file still exists and both its size and
                    // its UTC last write time match what was noted before it was read. If FileInfo
                    // throws, the catch below falls through to a fresh read.
                    if (_cache.TryGetValue(path, out seen) && file.Exists && seen._size == file.Length && seen._written == file.LastWriteTimeUtc) { return seen; }
                }
            }
            catch { }

            // Reads outside the lock, so another thread reading a different log meanwhile is not waited for; two reading one file at once is no harm.
            LogSummary fresh = Read(path);

            // A failed read also removes an earlier good summary of the same path, so the next
            // call tries the file again rather than showing stale figures.
            lock (_cache) { if (fresh.Error == null) { _cache[path] = fresh; } else { _cache.Remove(path); } }

            return fresh;
        }

        // Drops what was last read of every log not among these files, so a long session does not keep a summary of every file ever opened.
        public static void Keep(ICollection<string> files)
        {
            // Ignores case, like the cache's own keys, so a path differing only in case is still
            // kept.
            HashSet<string> keep = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            List<string> gone;

            lock (_cache)
            {
                gone = new List<string>();

                // The keys are gathered first and removed afterwards, because a Dictionary cannot
                // be changed while its keys are being walked.
                foreach (string path in _cache.Keys) { if (!keep.Contains(path)) { gone.Add(path); } }
                foreach (string path in gone)        { _cache.Remove(path); }
            }
        }

        public const int ShortRows = 2; // a log with rows but no more than this many is short

        // The knock figure alone, as a short text; Describe() below is the whole line.
        public string KnockText()
        {
            // Error is checked before Rows, so a log that failed partway shows "?" even if some
            // rows were counted.
            if (Error != null) { return "?"; }
            if (Rows == 0)     { return "empty"; }

            if (double.IsNaN(MinKnock)) { return "not logged"; }

            return MinKnock >= 0 ? "none" : MinKnock.ToString("0.0", LogFile.Inv);
        }

        public string Describe()
        {
            string when   = When.ToString("yyyy-MM-dd HH:mm:ss", LogFile.Inv);
            string tidied = (Cut > 0 ? ", " + Cut.ToString("#,0", LogFile.Inv) + " row(s) cut short at the end left out" : "")
                          + (Source != null ? "   -   " + Source : "");

            if (VideoOnly)
            {
                // Bytes over 1,048,576 give megabytes: 3,145,728 bytes shows as "3.0 MB".
                return when + ", a screen video with no log beside it (no engine speed was heard while it recorded), "
                     + (VideoBytes / 1048576.0).ToString("0.0", LogFile.Inv) + " MB";
            }

            if (Error != null)
            {
                return when + ", could not be read: " + Error + tidied;
            }

            if (Rows == 0)
            {
                return when + ", EMPTY - a heading row and no rows: RECORD was stopped before the ECU gave a sample" + tidied;
            }

            return when + ", " + Seconds.ToString("0", LogFile.Inv) + " s, " + Rows.ToString("#,0", LogFile.Inv)
                 + " rows, max " + LogFile.Fmt(MaxRpm, "#,0") + " rpm, " + LogFile.Fmt(MaxBoost, "0.0") + " psi, lowest AFR " + LogFile.Fmt(MinAfr, "0.00")
                 + (double.IsNaN(MinKnock) ? ", knock not logged"
                  : MinKnock < 0 ? ", knock " + MinKnock.ToString("0.0", LogFile.Inv) + " deg" : ", no knock")
                 + (BadRows > 0 ? ", " + BadRows.ToString("#,0", LogFile.Inv) + " row(s) flagged as bad ECU replies kept out of those figures" : "")
                 + tidied;
        }
    }
}
