/*
 * Turns a recorded pull into a CSV in the Accessport's datalog layout, and loads the aux gauge
 * channel definitions. Make and MakeTo resolve the paths and read the pull through ReplaySource.
 * When the pull is not itself an Accessport log, they borrow the column list and AP Info from the
 * first Accessport datalog found in the same folder. Data and Emit then build the whole copy in
 * memory, and MakeTo writes it through a temp file. Emit fills a Made with what was done, and
 * Made.Lines turns that into the messages that AfterRecording logs from a background thread.
 * AuxDefs holds static channel state that loads on first use, and AuxChannel maps 0–1023 counts
 * linearly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZendeRio
{
    // Writes a pull out again in the Accessport's datalog layout, as the copy that is sent to the tuner.
    public static class AccessportExport
    {
        /// <summary>
        /// Logged by AfterRecording in place of a copy when Obd.On is set.
        /// </summary>
        public const string NotForObd = "no copy for the tuner: this pull is from a generic OBD-II session, and the copy is the Accessport's datalog layout, which means nothing for a car that is not the Subaru. The pull itself is the file to send.";

        /// <summary>
        /// Each column gives its header text, its decimals and its keys in order of preference. The
        /// first key is the wanted one and the later ones are fallbacks. Emit sorts a copy of this
        /// list ordinally by name, so the order here does not set the column order in the output.
        /// </summary>
        public static readonly Column[] Columns;
        /// <summary>
        /// Emit adds this column to every copy even when a datalog's column list lacks it. Its key
        /// "afr" is read from Sample.Afr rather than from Sample.Values.
        /// </summary>
        public static readonly Column Wideband;

        // Keys of a fallback channel and what is worth knowing about it.
        private static readonly string[,] FallbackNotes;

        /// <summary>
        /// Fills the column table and the fallback notes once, before any member of the class is
        /// used.
        /// </summary>
        static AccessportExport()
        {
            Columns = new Column[]
            {
                new Column("AF 1 Trims Total (%)", 2, "af_trims_total"),
                new Column("AF Correction 1 (%)", 2, "af_corr1"),
                new Column("AF Learning 1 (%)", 2, "af_learn1"),
                new Column("AF Sens 1 Ratio (AFR)", 2, "af_ratio1"),
                new Column("AVCS Exh Left (°)", 0, "avcs_ex_l"),
                new Column("AVCS Exh Right (°)", 0, "avcs_ex_r"),
                new Column("AVCS In Left (°)", 0, "avcs_in_l"),
                new Column("AVCS In Right (°)", 0, "avcs_in_r"),
                new Column("Accel Position (%)", 1, "accel_pos"),
                new Column("Baro Pressure (psi)", 2, "baro"),
                new Column("Boost (psi)", 2, "boost_ext", "boost"),
                new Column("Calculated Load (g/rev)", 2, "load_ext", "calc_load"),
                new Column("Coolant Temp (F)", 1, "coolant"),
                new Column("Dyn Adv Mult (DAM)", 3, "dam_ext"),
                new Column("Ethanol Conc FINAL (%)", 1, "ethanol"),
                new Column("Ethanol Conc RAW (%)", 1, "ethanol_raw"),
                new Column("Feedback Knock (°)", 2, "fbk"),
                new Column("Fine Knock Learn (°)", 2, "fkl_ext", "fine_knock"),
                new Column("Fuel Press Final (psi)", 2, "fuel_psi_f"),
                new Column("Fuel Press Raw (psi)", 2, "fuel_psi"),
                new Column("Gear Position (gear)", 0, "gear_ecu", "gear"),
                new Column("Idle Airflow (g/s)", 2, "idle_air"),
                new Column("Ignition Timing (°)", 2, "ign_timing"),
                new Column("Inj Duty Cycle (%)", 2, "inj_duty"),
                new Column("Intake Temp (F)", 1, "intake_temp"),
                new Column("MAF (g/s)", 2, "maf"),
                new Column("MAF Volts (V)", 2, "maf_v"),
                new Column("Man Abs Press (psi)", 2, "map_ext", "map"),
                new Column("RPM (RPM)", 0, "rpm"),
                new Column("Req Torque (Nm)", 2, "req_torque"),
                new Column("TGV Map Ratio (mult)", 3, "tgv_ratio"),
                new Column("Throttle Pos (%)", 1, "tps"),
                new Column("Wastegate Duty (%)", 2, "wgdc"),
            };
            Wideband = new Column("Wideband AFR (AFR)", 2, "afr");

            // Each row is a key and its note. Fallback matches rows by key, so their order does
            // not matter, but a new note needs the first dimension grown.
            var notes = new string[4, 2];
            notes[0, 0] = "boost";
            notes[0, 1] = "a one-byte channel that stops at 18.43 psi";
            notes[1, 0] = "fine_knock";
            notes[1, 1] = "one byte, in 0.25 degree steps";
            notes[2, 0] = "gear";
            notes[2, 1] = "worked out from rpm and road speed, not the ECU's own";
            notes[3, 0] = "calc_load";
            notes[3, 1] = "worked out from airflow and rpm";
            FallbackNotes = notes;
        }

        // -----------------------------------------------------------------------
        // The first datalog in the folder whose header carries the AP Info cell.
        public static Datalog Newest(string folder)
        {
            // Files whose first line cannot be read (null) are skipped. The result is simply the
            // first file, in the order LogFile.FilesIn yields, that has an AP Info cell.
            foreach (var file in LogFile.FilesIn(folder))
            {
                string first = LogText.FirstLine(file);
                if (first == null) continue;
                string[] cells = LogText.Cells(first);
                foreach (var cell in cells)
                {
                    // Every header cell is kept, and Info and List are derived from them later.
                    if (Accessport.IsInfo(cell)) return new Datalog(file, cells);
                }
            }
            // Null means no Accessport datalog sits in the folder. MakeTo then writes every
            // monitor the pull has, with no AP Info.
            return null;
        }

        /// <summary>
        /// The quoted AP Info cell of that datalog, or null.
        /// </summary>
        public static string Info(string folder)
        {
            var log = Newest(folder);
            return log != null ? log.Info : null;
        }

        /// <summary>
        /// The datalog's trimmed header names, or null. Emit uses them to drop columns.
        /// </summary>
        public static string[] List(string folder)
        {
            var log = Newest(folder);
            return log != null ? log.List : null;
        }

        /// <summary>
        /// The first line names the written file, and each line from Made.Lines follows with the
        /// same prefix.
        /// </summary>
        public static List<string> ForLog(Made m)
        {
            var lines = new List<string>();
            lines.Add("for the tuner -> " + m.File);
            foreach (var line in m.Lines()) lines.Add("for the tuner:   " + line);
            return lines;
        }

        // -----------------------------------------------------------------------
        // The note for a column filled from a key other than its first one.
        private static string Fallback(Column c, string used)
        {
            // Maps keys to readable names from LogSet.Available. A key not found there is shown as
            // the raw key.
            var names = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in LogSet.Available(null)) names[pair.Key] = pair.Value;

            string usedName, wantedName;
            string note = "";
            if (!names.TryGetValue(used, out usedName)) usedName = used;
            if (!names.TryGetValue(c.Keys[0], out wantedName)) wantedName = c.Keys[0];
            // There is no break, so the last matching row wins; with no match the note stays
            // empty. For Boost filled from "boost", the text reads: Boost (psi) is filled from
            // <boost's name> (a one-byte channel…): <boost_ext's name> has no value in this pull.
            for (int i = 0; i < FallbackNotes.GetLength(0); i++)
            {
                if (FallbackNotes[i, 0] == used) note = " (" + FallbackNotes[i, 1] + ")";
            }
            return c.Name + " is filled from " + usedName + note + ": " + wantedName + " has no value in this pull";
        }

        /// <summary>
        /// True only for a finite value. "afr" also needs AfrValid, and a key absent from Values
        /// gives false.
        /// </summary>
        private static bool Value(Sample s, string key, out double x)
        {
            if (key == "afr")
            {
                x = s.Afr;
                return s.AfrValid && !double.IsNaN(x) && !double.IsInfinity(x);
            }
            return s.Values.TryGetValue(key, out x) && !double.IsNaN(x) && !double.IsInfinity(x);
        }

        // -----------------------------------------------------------------------
        // A value with a fixed number of decimals, rounded half to even from the double's exact bits.
        public static string Fixed(double x, int decimals)
        {
            // NaN and infinity give an empty cell.
            if (double.IsNaN(x) || double.IsInfinity(x)) return "";

            // Splits the double into its sign bit, 11-bit exponent and 52-bit mantissa. Subnormals
            // use exponent 1 without the implicit bit. Subtracting 1075 (the bias 1023 plus 52)
            // makes the value exactly mantissa × 2^exponent.
            long bits = BitConverter.DoubleToInt64Bits(x);
            bool negative = bits < 0L;
            int exponent = (int)((bits >> 52) & 2047L);
            ulong mantissa = (ulong)(bits & 4503599627370495L);
            if (exponent == 0) exponent = 1;
            else mantissa |= 4503599627370496UL;
            exponent -= 1075;

            // Exponents above 10 are passed to the library formatting, as are decimals outside
            // 0–3, with negative decimals treated as 0. Within these limits, mantissa × 10^3 stays
            // below 2^63, and so does mantissa << exponent.
            if (decimals < 0 || decimals > 3 || exponent > 10)
                return x.ToString("F" + Math.Max(0, decimals), CultureInfo.InvariantCulture);

            // A whole number is exact, so zeros are appended after the point.
            if (exponent >= 0)
            {
                string whole = (mantissa << exponent).ToString(CultureInfo.InvariantCulture);
                if (decimals > 0) whole = whole + "." + new string('0', decimals);
                return negative ? "-" + whole : whole;
            }

            // Computes n = mantissa × 10^decimals. The scaled result is n shifted right, and the
            // dropped bits are compared with exactly half for round-half-to-even. For 2.5 at 0
            // decimals, the shift is 51 and scaled is 2. The rest equals half and 2 is even, so
            // the result is "2"; 3.5 gives "4".
            ulong scaled = 0UL;
            int shift = -exponent;
            // With a shift of 64 or more, the value is below 2^-11, so it rounds to 0 even at 3
            // decimals and scaled stays 0.
            if (shift < 64)
            {
                ulong n = mantissa;
                for (int i = 0; i < decimals; i++) n *= 10UL;
                scaled = n >> shift;
                ulong rest = n & ((1UL << shift) - 1UL);
                ulong half = 1UL << (shift - 1);
                if (rest > half || (rest == half && (scaled & 1UL) == 1UL)) scaled++;
            }
            string text = scaled.ToString(CultureInfo.InvariantCulture);
            if (decimals > 0)
            {
                // Padding keeps a digit before the point: a scaled 5 at 2 decimals becomes "005"
                // and then "0.05".
                text = text.PadLeft(decimals + 1, '0');
                text = text.Substring(0, text.Length - decimals) + "." + text.Substring(text.Length - decimals);
            }
            // The sign is kept even when the value rounds to zero, so -0.001 at 2 decimals gives
            // "-0.00".
            return negative ? "-" + text : text;
        }

        /// <summary>
        /// Every data cell of the copy is formatted through here.
        /// </summary>
        public static string Cell(double x, int decimals)
        {
            return Fixed(x, decimals);
        }

        private static Encoding Windows
        {
            // Code page 1252 is used with exception fallbacks. Characters such as ° encode, and
            // anything outside the page throws EncoderFallbackException, which Emit rethrows as
            // IOException.
            get { return Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback); }
        }

        // -----------------------------------------------------------------------
        // Writes the copy. A monitor holds its last value across rows it is missing from; the wideband
        // column is left empty instead.
        private static void Emit(ReplaySource r, string info, string[] list, Stream to, Made made)
        {
            // The work runs in two passes over the rows. The first finds which keys ever carry a
            // finite value in a clean row; the second writes the rows.
            int rows = r.Rows;
            var columns = new List<Column>(Columns);
            columns.Add(Wideband);
            // Column order in the output is the ordinal order of the names, and the wideband
            // column is sorted in with the others.
            columns.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            // With a datalog's list, only columns named in its header stay, plus the wideband
            // column.
            if (list != null)
                columns.RemoveAll(c => c != Wideband && Array.IndexOf(list, c.Name) < 0);

            // Collects the distinct keys the source has, ordered by column and then by preference.
            var keys = new List<string>();
            foreach (var column in columns)
            {
                foreach (var key in column.Keys)
                {
                    if (r.Keys.Contains(key) && !keys.Contains(key)) keys.Add(key);
                }
            }

            var seen = new bool[keys.Count];
            int unseen = keys.Count;
            int first = -1;
            // Rows with a bad ECU reply are skipped. The scan stops once every key has been seen
            // and a clean row has been found. With no keys at all, it stops at the first clean
            // row.
            for (int row = 0; row < rows && (unseen > 0 || first < 0); row++)
            {
                Sample s = r.At(row);
                if (!s.ReplyClean) continue;
                if (first < 0) first = row;
                for (int k = 0; k < keys.Count; k++)
                {
                    double v;
                    if (!seen[k] && Value(s, keys[k], out v))
                    {
                        seen[k] = true;
                        unseen--;
                    }
                }
            }
            // With no clean row there is neither a time origin nor a value, so the export fails.
            if (first < 0)
                throw new IOException("every row of " + r.Name + " is flagged as a bad ECU reply");

            var used = new List<Column>();
            var usedKeys = new List<string>();
            int monitors = 0;
            // Each column takes the first key, in preference order, that had a value somewhere. A
            // column whose wanted key exists but is never finite falls back to a later key, and a
            // column with no such key is dropped.
            foreach (var column in columns)
            {
                foreach (var key in column.Keys)
                {
                    int at = keys.IndexOf(key);
                    if (at >= 0 && seen[at])
                    {
                        used.Add(column);
                        usedKeys.Add(key);
                        if (column != Wideband) monitors++;
                        break;
                    }
                }
            }
            // A copy holding only the wideband column, or nothing at all, is refused.
            if (monitors == 0)
                throw new IOException("none of the Accessport's channels are in " + r.Name);

            // Fallback notes are made only for pulls that are not Accessport logs, and only when a
            // Made is collecting them.
            if (made != null && !r.IsAccessport)
            {
                for (int i = 0; i < used.Count; i++)
                {
                    if (usedKeys[i] != used[i].Keys[0]) made.Fallbacks.Add(Fallback(used[i], usedKeys[i]));
                }
            }

            try
            {
                // The writer is flushed but not disposed, so the stream stays with the caller.
                var writer = new StreamWriter(to, Windows, 65536);
                writer.NewLine = "\n";
                var line = new StringBuilder(512);
                line.Append("Time (sec)");
                foreach (var column in used) line.Append(',').Append(column.Name);
                // The AP Info cell ends the header, and each row then writes 0 beneath it.
                if (info != null) line.Append(',').Append(info);
                writer.Write(line.Append('\n').ToString());

                // Times are offset from the first clean row, so the first written row reads 0.000.
                double start = r.TimeAt(first);
                var last = new double[used.Count];
                // NaN marks a value not yet seen, whose cell stays empty. A monitor then holds its
                // last value. For rpm 3000, missing, 3100, the cells read 3000, 3000, 3100.
                // Wideband resets to NaN, so 12.1 then a missing value gives 12.10 and then an
                // empty cell.
                for (int i = 0; i < last.Length; i++) last[i] = double.NaN;
                int written = 0;
                int leftOut = 0;
                for (int row = 0; row < rows; row++)
                {
                    Sample s = r.At(row);
                    if (!s.ReplyClean)
                    {
                        leftOut++;
                        continue;
                    }
                    written++;
                    line.Length = 0;
                    line.Append(Fixed(r.TimeAt(row) - start, 3));
                    for (int i = 0; i < used.Count; i++)
                    {
                        double v;
                        if (Value(s, usedKeys[i], out v)) last[i] = v;
                        else if (used[i] == Wideband) last[i] = double.NaN;
                        line.Append(',');
                        if (!double.IsNaN(last[i])) line.Append(Cell(last[i], used[i].Decimals));
                    }
                    if (info != null) line.Append(",0");
                    writer.Write(line.Append('\n').ToString());
                }
                // Buffered text reaches the stream only here, and an encoding failure here is
                // still caught below.
                writer.Flush();
                if (made != null)
                {
                    made.Rows = written;
                    made.LeftOut = leftOut;
                    // Cut comes from ReplaySource.CutRows, and Made.Lines reports it.
                    made.Cut = r.CutRows;
                }
            }
            catch (EncoderFallbackException)
            {
                throw new IOException("a value could not be written as Windows text");
            }
        }

        /// <summary>
        /// Overloads that leave out the column list or the Made.
        /// </summary>
        public static byte[] Data(ReplaySource r, string info)
        {
            return Data(r, info, null);
        }

        public static byte[] Data(ReplaySource r, string info, string[] list)
        {
            return Data(r, info, list, null);
        }

        /// <summary>
        /// The whole copy is built in memory before any file is touched, so a failure in Emit
        /// leaves the target as it was.
        /// </summary>
        private static byte[] Data(ReplaySource r, string info, string[] list, Made made)
        {
            using (var stream = new MemoryStream())
            {
                Emit(r, info, list, stream, made);
                return stream.ToArray();
            }
        }

        public static string Write(string pull, string folder, string info)
        {
            return Make(pull, folder, info).File;
        }

        public static string WriteTo(string pull, string file, string info)
        {
            return MakeTo(pull, file, info).File;
        }

        /// <summary>
        /// By default the copy goes to a "for-tuner" folder beside the pull. For example,
        /// C:\logs\pull-1.csv gives C:\logs\for-tuner\pull-1-accessport.csv.
        /// </summary>
        public static Made Make(string pull, string folder, string info)
        {
            string full = Path.GetFullPath(pull);
            string dir = folder ?? Path.Combine(Path.GetDirectoryName(full), "for-tuner");
            return MakeTo(full, Path.Combine(dir, Path.GetFileNameWithoutExtension(full) + "-accessport.csv"), info);
        }

        public static Made MakeTo(string pull, string file, string info)
        {
            string source = Path.GetFullPath(pull);
            string target = Path.GetFullPath(file);
            // Full paths are compared without regard to case.
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                throw new IOException("the export would overwrite the pull itself");

            var replay = new ReplaySource(source);
            var made = new Made();
            made.Pull = replay.Name;
            made.InfoGiven = info != null;
            string[] list = null;
            string apInfo = info;
            // An Accessport pull keeps all its own columns (list stays null). It also keeps its
            // own AP Info, quoted, unless info was given.
            if (replay.IsAccessport)
            {
                made.Rewritten = true;
                if (apInfo == null) apInfo = "\"" + replay.ApInfo + "\"";
            }
            else
            {
                // Otherwise the column list, and the AP Info when none was given, come from the
                // datalog found in the pull's folder. From is made relative when that datalog's
                // path starts with the folder.
                string dir = Path.GetDirectoryName(replay.Path);
                Datalog log = Newest(dir);
                if (log != null)
                {
                    list = log.List;
                    if (apInfo == null) apInfo = log.Info;
                    made.From = log.Path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                        ? log.Path.Substring(dir.Length).TrimStart('\\', '/')
                        : log.Path;
                    made.FromWhen = LogFile.When(log.Path);
                }
            }
            // The map name comes from whatever AP Info will be written, and may be null, which
            // Made.Lines reports.
            made.Map = Accessport.Map(apInfo);

            byte[] data = Data(replay, apInfo, list, made);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Writing to a .tmp file and flushing it to disk before Replace or Move means the
            // target never holds a partly written copy.
            string temp = target + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            catch
            {
                // The temp file is removed on a best-effort basis, and the original exception is
                // rethrown.
                try
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch { }
                throw;
            }
            made.File = target;
            return made;
        }

        /// <summary>
        /// Missing settings, or a missing value, leave the export on. Only 0, no, false or off,
        /// after trimming and in any case, turn it off.
        /// </summary>
        public static bool On(Settings s)
        {
            if (s == null) return true;
            string v = (s.Get("export_accessport", "1") ?? "").Trim().ToLowerInvariant();
            return v != "0" && v != "no" && v != "false" && v != "off";
        }

        /// <summary>
        /// Only recordings whose file name starts with "pull-" get a copy.
        /// </summary>
        public static bool Wanted(Settings s, string path)
        {
            return On(s) && !string.IsNullOrEmpty(path)
                && Path.GetFileName(path).StartsWith("pull-", StringComparison.OrdinalIgnoreCase);
        }

        // -----------------------------------------------------------------------
        // Writes the copy for a finished recording on a background thread and reports to the log.
        public static Thread AfterRecording(Settings s, string path, Action<string> log)
        {
            if (!Wanted(s, path)) return null;
            // During an OBD-II session only the notice is logged and no thread is started. Errors
            // from the log callback are swallowed.
            if (Obd.On)
            {
                try
                {
                    if (log != null) log(NotForObd);
                }
                catch { }
                return null;
            }
            // Any failure in Make becomes a single logged line. The log callback runs on this
            // thread, so it must tolerate being called from it.
            var thread = new Thread(() =>
            {
                var lines = new List<string>();
                try
                {
                    lines = ForLog(Make(path, null, null));
                }
                catch (Exception ex)
                {
                    lines.Add("the copy for the tuner was not written: " + ex.Message);
                }
                try
                {
                    if (log != null)
                    {
                        foreach (var line in lines) log(line);
                    }
                }
                catch { }
            });
            // As a background thread it does not keep the process alive. The caller gets it back
            // and can Join it; null means nothing was started.
            thread.IsBackground = true;
            thread.Name = "accessport export";
            thread.Start();
            return thread;
        }

        public class Column
        {
            public readonly string Name;
            public readonly int Decimals;
            public readonly string[] Keys;

            /// <summary>
            /// Keys must hold at least one entry, since Emit and Fallback read Keys[0].
            /// </summary>
            public Column(string name, int decimals, params string[] keys)
            {
                Name = name;
                Decimals = decimals;
                Keys = keys;
            }
        }

        /// <summary>
        /// Head holds the raw cells of a datalog's first line.
        /// </summary>
        public class Datalog
        {
            public readonly string Path;
            public readonly string[] Head;

            public Datalog(string path, string[] head)
            {
                Path = path;
                Head = head;
            }

            public string Info
            {
                get
                {
                    foreach (var cell in Head)
                    {
                        // The first AP Info cell, with quotes and spaces trimmed and then quoted
                        // again.
                        if (Accessport.IsInfo(cell)) return "\"" + cell.Trim('"', ' ') + "\"";
                    }
                    return null;
                }
            }

            public string[] List
            {
                get
                {
                    // Every non-empty trimmed cell, including the time and AP Info cells, which
                    // match no column.
                    var names = new List<string>();
                    foreach (var cell in Head)
                    {
                        string name = cell.Trim('"', ' ');
                        if (name.Length > 0) names.Add(name);
                    }
                    return names.ToArray();
                }
            }
        }

        /// <summary>
        /// Filled partly by MakeTo and partly by Emit, then read by Made.Lines.
        /// </summary>
        public class Made
        {
            public string File;
            public string Pull;
            public bool Rewritten;
            public string From;
            public DateTime FromWhen;
            public string Map;
            public bool InfoGiven;
            public int Rows;
            public int LeftOut;
            public int Cut;
            public readonly List<string> Fallbacks = new List<string>();

            public List<string> Lines()
            {
                var lines = new List<string>();
                // The opening line is chosen from three cases: a rewritten Accessport log, a
                // borrowed list, or no datalog. Fallback notes and counts with thousands
                // separators follow it.
                string map = Map == null ? "no map named in it" : "it names the map " + Map;
                if (Rewritten)
                {
                    lines.Add("an Accessport datalog written out again: its own columns and its own AP Info (" + map + ")");
                }
                else if (From != null)
                {
                    lines.Add("the column list" + (InfoGiven ? "" : " and the AP Info") + " are from the Accessport datalog " + From
                        + " of " + FromWhen.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                        + (InfoGiven ? "" : "; " + map + " - that is the datalog's word, not read from the car, so a flash made since then does not show"));
                }
                else
                {
                    lines.Add("no Accessport datalog beside the pull: every Accessport monitor the pull has is in the copy"
                        + (InfoGiven ? "" : ", and it carries no AP Info"));
                }
                foreach (var line in Fallbacks) lines.Add(line);
                if (LeftOut > 0)
                    lines.Add(LeftOut.ToString("#,0", CultureInfo.InvariantCulture) + " row(s) the pull flags as a bad ECU reply (SSM2 reply OK = 0) were left out of the copy");
                if (Cut > 0)
                    lines.Add(Cut.ToString("#,0", CultureInfo.InvariantCulture) + " row(s) cut short at the end of the pull were left out");
                return lines;
            }
        }
    }

    /// <summary>
    /// One aux channel, read from a pipe-separated line of the defs.
    /// </summary>
    public class AuxChannel
    {
        public string Key;
        public string Label;
        public string Units;
        public int Word;       // the aux word it rides in
        public double Lo;      // the value 0 counts and full scale counts: linear in the count between
        public double Hi;
        // -----------------------------------------------------------------------
        // One count converted.
        public double Value(int count)
        {
            // Linear over 0–1023. With Lo 0 and Hi 5, a count of 512 gives about 2.502.
            return Lo + (Hi - Lo) * count / 1023.0;
        }

        // -----------------------------------------------------------------------
        // True when a non-zero declared 0% came out as a bare 0 count.
        public bool BelowRange(int count)
        {
            // A count of 0 or less with a non-zero Lo.
            return count <= 0 && Lo != 0;
        }

        // -----------------------------------------------------------------------
        // The label, with the device after it when one is named.
        public string Display
        {
            // Uses the shared AuxDefs.Device, so every channel shows the same device.
            get { return AuxDefs.Device.Length > 0 ? Label + " / " + AuxDefs.Device : Label; }
        }

        // -----------------------------------------------------------------------
        // The count a value reads back as: the same linear scale, rounded and held to full scale.
        public int Count(double value)
        {
            // The inverse of Value, clamped to 0–1023, and 0 when Hi equals Lo. With Lo 0 and Hi
            // 5, a value of 2.5 gives 511.5, which Math.Round rounds to the even 512; a value of 6
            // gives 1023.
            double frac = Hi == Lo ? 0.0 : (value - Lo) / (Hi - Lo);
            return (int)Math.Round(Math.Max(0.0, Math.Min(1.0, frac)) * (double)AuxDefs.FullScale);
        }
    }

    // Aux gauge channels, read from the aux-gauge.txt definitions.
    public static class AuxDefs
    {
        public const int FullScale = 1023;
        /// <summary>
        /// Load sets this only from a word_offset line and never resets it.
        /// </summary>
        public static int WordOffset = 0;       // where the aux words start

        /// <summary>
        /// The first read of Current loads the default defs file. Load sets _loaded itself, so
        /// calling it directly also stops the default load.
        /// </summary>
        static bool _loaded = false;
        public static IList<AuxChannel> Current
        {
            get { if (!_loaded) Load(Paths.Defs("aux-gauge.txt")); return _cur; }
        }
        static List<AuxChannel> _cur = new List<AuxChannel>();

        // The device name shown beside a channel's label.
        public static string Device = "";
        // Which packet the car is read with: packet = mts|lm1 in the defs.
        public static string Packet = "mts";
        // Seconds of lag, from a lag_s line in the defs; 0.3 when the file does not carry one.
        public static double LagSeconds = 0.3;

        /// <summary>
        /// Only LagSeconds is reset here, so Device, Packet and WordOffset keep earlier values when
        /// the file leaves them out. A missing file gives no channels. On an exception, the
        /// channels parsed so far are kept.
        /// </summary>
        public static void Load(string path)
        {
            _loaded = true;
            LagSeconds = 0.3;
            var list = new List<AuxChannel>();
            try
            {
                if (System.IO.File.Exists(path))
                {
                    foreach (var raw in System.IO.File.ReadAllLines(path))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        // Settings are matched by line prefix and checked before channel lines, so
                        // a channel key starting with one of these words is read as a setting.
                        if (line.StartsWith("word_offset"))
                        {
                            int eq = line.IndexOf('=');
                            if (eq > 0 && int.TryParse(line.Substring(eq + 1).Trim(), out int wo)) WordOffset = wo;
                            continue;
                        }
                        if (line.StartsWith("device"))
                        {
                            int eq = line.IndexOf('=');
                            if (eq > 0) Device = line.Substring(eq + 1).Trim();
                            continue;
                        }
                        // Accepted from 0 to 2 seconds.
                        if (line.StartsWith("lag_s"))
                        {
                            int eq = line.IndexOf('=');
                            if (eq > 0 && double.TryParse(line.Substring(eq + 1).Trim(),
                                    NumberStyles.Float, CultureInfo.InvariantCulture, out double lag)
                                && lag >= 0.0 && lag <= 2.0) LagSeconds = lag;
                            continue;
                        }
                        // A value this client does not know is ignored.
                        if (line.StartsWith("packet"))
                        {
                            int eq = line.IndexOf('=');
                            if (eq > 0)
                            {
                                string p = line.Substring(eq + 1).Trim().ToLowerInvariant();
                                if (p == "mts" || p == "lm1") Packet = p;
                            }
                            continue;
                        }
                        // A channel line is key|word|lo|hi|label|units. Extra fields are ignored,
                        // and a line whose numbers fail to parse is skipped.
                        var f = line.Split('|');
                        if (f.Length < 6) continue;
                        var ch = new AuxChannel();
                        ch.Key = f[0].Trim();
                        if (int.TryParse(f[1].Trim(), out int w)
                            && double.TryParse(f[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lo)
                            && double.TryParse(f[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double hi))
                        {
                            ch.Word = w; ch.Lo = lo; ch.Hi = hi;
                            ch.Label = f[4].Trim();
                            ch.Units = f[5].Trim();
                            list.Add(ch);
                        }
                    }
                }
            }
            catch { }
            _cur = list;
        }

        // True for a key that is one of the aux channels.
        public static bool Is(string key) { return Find(key) != null; }

        /// <summary>
        /// Matches by exact key, and the first match wins. A null key gives null.
        /// </summary>
        public static AuxChannel Find(string key)
        {
            if (key == null) return null;
            foreach (var ch in Current) if (ch.Key == key) return ch;
            return null;
        }
    }
}
