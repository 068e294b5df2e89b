using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ZendeRio
{
    // Which channels are written to a recorded pull: one "key = on|off" per line in a settings
    // file, edited from LOG COLUMNS in the app or by hand. Time is not a channel and is always
    // written. A key not listed takes its default (on, except the GPS rows), so a new column
    // reaches every pull without anyone editing the file. The file is read when this is made;
    // changes since are kept in memory and written back by Save.
    public class LogSet
    {
        readonly string _path;
        readonly object _lock = new object();
        readonly Dictionary<string, bool> _explicit = new Dictionary<string, bool>();
        readonly List<string> _lines = new List<string>(); // kept whole, so Save leaves notes as they are
        public string ReadError { get; private set; }      // set when the file could not be read and Save mustn't touch it

        public LogSet(string path)
        {
            _path = path;
            try
            {
                // With no file, every key takes its default and ReadError stays null, so Save
                // writes a fresh file.
                if (!File.Exists(path)) return;
                foreach (string raw in File.ReadAllLines(path))
                {
                    _lines.Add(raw);
                    string key = KeyOf(raw);
                    // A key listed twice takes its last value. Save writes that value at the first
                    // line's place and drops the second line.
                    if (key != null) _explicit[key] = IsOn(ValueOf(raw));
                }
            }
            catch (Exception e)
            {
                // Keep nothing half-read: Save refuses while ReadError is set, so a wrong guess about
                // what the file said cannot overwrite it.
                _lines.Clear();
                _explicit.Clear();
                ReadError = e.Message;
            }
        }

        // The value after the '=', with any comment from a '#' cut off, trimmed and in lower case.
        static string ValueOf(string raw)
        {
            // Called only for lines KeyOf accepted, so an '=' is present. "rpm = On  # keep" gives
            // "on".
            string v = raw.Substring(raw.IndexOf('=') + 1);
            int c = v.IndexOf('#');
            if (c >= 0) v = v.Substring(0, c);
            return v.Trim().ToLowerInvariant();
        }

        // The comment after the value, with the blanks or tabs before it (a single blank when
        // none precedes the '#'), so Save writes it back with the line. "" when there is no comment.
        static string NoteOf(string raw)
        {
            string rest = raw.Substring(raw.IndexOf('=') + 1);
            int c = rest.IndexOf('#');
            if (c < 0) return "";
            // "rpm = on   # keep" gives "   # keep", and "rpm = on# keep" gives " # keep".
            int s = c;
            while (s > 0 && (rest[s - 1] == ' ' || rest[s - 1] == '\t')) s--;
            string sep = s == c ? " " : rest.Substring(s, c - s);
            return sep + rest.Substring(c).TrimEnd();
        }

        static bool IsOn(string val)
        {
            // Anything else is off, including an empty value or a word such as "enabled".
            return val == "on" || val == "1" || val == "true" || val == "yes";
        }

        static string KeyOf(string raw)
        {
            string t = raw.Trim();
            // A '#' line is a note even when it holds an '='.
            if (t.Length == 0 || t.StartsWith("#")) return null;    // blanks and comments
            int eq = t.IndexOf('=');
            if (eq <= 0) return null;                              // no '=', or nothing before it
            // Keys are compared exactly as written, case included.
            string key = t.Substring(0, eq).Trim();
            return key.Length == 0 ? null : key;
        }

        // GPS rows off unless set; everything else on (no edit needed for new columns).
        public static bool DefaultOn(string key)
        {
            return !key.StartsWith("gps_");
        }

        public bool On(string key)
        {
            bool v;
            lock (_lock) return _explicit.TryGetValue(key, out v) ? v : DefaultOn(key);
        }

        public void Set(string key, bool on)
        {
            lock (_lock) _explicit[key] = on;
        }

        // Forget every toggle, the file's included, so each key takes its default again.
        public void Reset()
        {
            // The file is untouched until Save. Then every key line is dropped and only notes and
            // blank lines remain.
            lock (_lock) _explicit.Clear();
        }

        // Rewrite the file so it says what On() answers: each key line keeps its place with the
        // key's current value and its own comment (a key without a toggle, or a key's second line,
        // is dropped), lines without a key stay as they are, and keys set but not yet in the file
        // are appended in ordinal order. When the file could not be read at startup it is left
        // alone and that is reported. Returns false when the file could not be written.
        public bool Save()
        {
            if (ReadError != null)
            {
                // Failed may be unset, and a throw from it must not escape Save.
                Action<string> failed = SafeFile.Failed;
                if (failed != null)
                {
                    try
                    {
                        failed("could not save " + Path.GetFileName(_path)
                            + ": it could not be read when the app started (" + ReadError + "), so it is left as it is"
                            + " - the log columns chosen now last until the app closes");
                    }
                    catch { }
                }
                return false;
            }
            var lines = new List<string>();
            lock (_lock)
            {
                var placed = new HashSet<string>(); // each key once: a duplicated line must not write it twice
                foreach (string raw in _lines)
                {
                    string key = KeyOf(raw);
                    // Notes, blanks and lines without a key are copied as they stand.
                    if (key == null) { lines.Add(raw); continue; }
                    bool on;
                    // The comment written back is the line's own, cut as NoteOf cuts it.
                    if (_explicit.TryGetValue(key, out on) && placed.Add(key)) lines.Add(key + " = " + (on ? "on" : "off") + NoteOf(raw));
                }
                // This happens when there was no file, or when every line was a key line and none
                // still has a toggle.
                if (lines.Count == 0)
                {
                    // Nothing kept from the file: start with the header a fresh file has.
                    lines.Add("# RPM Tuner Log - which channels are written to a recorded pull.");
                    lines.Add("# One \"key = on|off\" per line. A key that is not here takes its default:");
                    lines.Add("# on for everything except GPS. Time is always the first column.");
                    lines.Add("# Edited from LOGS -> LOG COLUMNS in the app, or by hand; read when the app starts.");
                    lines.Add("# Lines starting with # are notes; the app keeps them when it saves.");
                    // A blank line ends the header.
                    lines.Add("");
                }
                var appended = new List<string>();
                foreach (string key in _explicit.Keys) if (!placed.Contains(key)) appended.Add(key);
                // Ordinal order keeps the appended lines the same from one save to the next,
                // whatever order the dictionary holds.
                appended.Sort(StringComparer.Ordinal);
                foreach (string key in appended)
                    lines.Add(key + " = " + (_explicit[key] ? "on" : "off"));
                // The next Save works from this text, not from the file as first read.
                _lines.Clear();
                _lines.AddRange(lines);
            }
            // Written outside the lock, from the local copy.
            return SafeFile.WriteLines(_path, lines);
        }

        // How many of the available channels are on, and how many there are.
        public void Count(Engine engine, out int on, out int total)
        {
            on = 0; total = 0;
            // Counts over Available, so the GPS rows are counted even with no GPS attached.
            foreach (var col in Available(engine)) { total++; if (On(col.Key)) on++; }
        }

        // The key and heading of the pull's wideband lambda column.
        public const string LambdaKey = "lambda";
        public const string LambdaHeading = "Wideband Lambda (lambda)";

        // One row per channel a pull can log: key and heading. GPS last.
        public static List<KeyValuePair<string, string>> Available(Engine engine)
        {
            var cols = new List<KeyValuePair<string, string>>();
            // engine may be null here, and then the catalogue is used.
            if (engine != null && engine.Decoder != null)
            {
                // What the decoder reads this connection; without one, the catalogue's supported channels.
                foreach (ParamDef p in engine.Decoder.Active) cols.Add(Col(p.Key, p.Label + " (" + p.Units + ")"));
            }
            else
            {
                foreach (ParamDef p in ParamSet.All) if (p.Supported) cols.Add(Col(p.Key, p.Label + " (" + p.Units + ")"));
            }
            // Derived channels follow.
            foreach (DerivedDef d in Params.Derived) cols.Add(Col(d.Key, d.Label + " (" + d.Units + ")"));
            // The wideband's AFR and lambda columns.
            cols.Add(Col("afr", "Wideband AFR (AFR)"));
            cols.Add(Col(LambdaKey, LambdaHeading));
            // Attached sensors' channels, an ethanol column unless one is there already,
            // density altitude, then GPS.
            foreach (AuxChannel c in AuxDefs.Current) cols.Add(Col(c.Key, c.Label + " (" + c.Units + ")"));
            bool hasEthanol = false;
            // Any key starting with "ethanol" takes the place of the plain ethanol column.
            foreach (KeyValuePair<string, string> c in cols) if (c.Key.StartsWith("ethanol")) { hasEthanol = true; break; }
            if (!hasEthanol)
                cols.Add(Col("ethanol", "Ethanol Concentration (%)"));
            cols.Add(Col("da", "Density Altitude (ft)"));
            // Column 0 of each row is the key and column 1 the heading.
            for (int g = 0; g < GpsColumns.GetLength(0); g++) cols.Add(Col(GpsColumns[g, 0], GpsColumns[g, 1]));
            return cols;
        }

        // What can be recorded: Available(engine) without the GPS rows when no GPS is attached.
        public static List<KeyValuePair<string, string>> Recordable(Engine engine)
        {
            var cols = new List<KeyValuePair<string, string>>();
            // engine must not be null here, unlike in Available.
            bool gps = engine.Gps != null;
            foreach (KeyValuePair<string, string> c in Available(engine))
                if (gps || !c.Key.StartsWith("gps_")) cols.Add(c);
            return cols;
        }

        // The GPS channels: key and heading.
        public static readonly string[,] GpsColumns =
        {
            { "gps_speed", "GPS Speed (mph)" }, { "gps_acc", "GPS Speed Accuracy (mph)" },
            { "gps_sats", "GPS Satellites" }, { "gps_fix", "GPS Fix" },
            { "gps_lat", "GPS Latitude (deg)" }, { "gps_lon", "GPS Longitude (deg)" },
            { "gps_alt", "GPS Elevation (ft)" }, { "gps_head", "GPS Heading (deg)" }, { "gps_itow", "GPS iTOW (ms)" },
        };

        // The channels that are written: the ticked ones, or every one when ticked is null,
        // with commas taken out of their headings, sorted by heading and then by key.
        public static List<KeyValuePair<string, string>> Written(List<KeyValuePair<string, string>> cols, LogSet ticked)
        {
            var wr = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> c in cols) if (ticked == null || ticked.On(c.Key))
            {
                // A comma in a heading would add a phantom column - this is a CSV.
                wr.Add(Col(c.Key, c.Value.Replace(',', ' ')));
            }
            // List.Sort is not stable, so the key settles the order of equal headings and the
            // columns come out the same on every pull.
            wr.Sort((a, b) =>
            {
                int byHeading = string.CompareOrdinal(a.Value, b.Value);
                return byHeading != 0 ? byHeading : string.CompareOrdinal(a.Key, b.Key);
            });
            return wr;
        }

        public static List<string> Header(List<KeyValuePair<string, string>> written)
        {
            // Time comes first, "AFR valid" straight after the AFR column, and "SSM2 reply OK"
            // last. The header therefore has two or three more columns than written holds.
            var hdr = new List<string> { "Time (sec)" };
            foreach (KeyValuePair<string, string> c in written) { hdr.Add(c.Value); if (c.Key == "afr") hdr.Add("AFR valid"); }
            hdr.Add("SSM2 reply OK");
            return hdr;
        }

        static KeyValuePair<string, string> Col(string k, string h) { return new KeyValuePair<string, string>(k, h); }
    }
}
