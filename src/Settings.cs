/*
 * Keeps a key=value text file in memory twice: as a dictionary for lookups and as its original
 * lines, so writing back changes only the lines of keys that were set. All access goes through one
 * lock. Set and Remove write at once. SetLater marks the file unsaved and restarts a one-shot
 * timer, so a burst of changes gives a single write, and a process-exit hook flushes whatever is
 * still pending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ZendeRio
{
    // A key=value settings file that keeps its comments and line order when written back
    public class Settings
    {
        /// <summary>
        /// Milliseconds of quiet after the last SetLater change before the file is written.
        /// </summary>
        public const int SaveDelayMs = 600;

        private readonly string _path;
        /// <summary>
        /// Created by the first SetLater and rearmed by later ones.
        /// </summary>
        private Timer _saver;
        private bool _unsaved;
        private bool _exitHooked;
        private readonly object _lock = new object();
        /// <summary>
        /// Holds trimmed values, while _lines keeps the raw text that is written back.
        /// </summary>
        private readonly Dictionary<string, string> _kv = new Dictionary<string, string>();
        private readonly List<string> _lines = new List<string>();

        public Settings(string path)
        {
            _path = path;
            // A missing file gives empty settings; nothing is created until the first write.
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                _lines.Add(line);
                string key = KeyOf(line);
                // The value is everything after the first '=', trimmed, so "a = b=c" gives a value
                // of "b=c". A later line for the same key overrides an earlier one.
                if (key != null) _kv[key] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        // The key a line sets, null for a blank line, a comment or a line without one
        private static string KeyOf(string line)
        {
            string t = line.TrimStart();
            // A line whose first non-blank character is '#' or ';' is a comment.
            if (t.Length == 0 || t[0] == '#' || t[0] == ';') return null;
            int eq = line.IndexOf('=');
            if (eq <= 0) return null;
            string key = line.Substring(0, eq).Trim();
            // A line such as "  =x" has an '=' but a blank key, so it sets nothing.
            return key.Length != 0 ? key : null;
        }

        public int GetInt(string key, int dflt)
        {
            lock (_lock)
            {
                string s;
                int n;
                // A missing or non-integer value gives dflt.
                return _kv.TryGetValue(key, out s) && int.TryParse(s, out n) ? n : dflt;
            }
        }

        public string Get(string key, string dflt)
        {
            lock (_lock)
            {
                string s;
                return _kv.TryGetValue(key, out s) ? s : dflt;
            }
        }

        // Sets a value and writes the file at once
        public void Set(string key, object value)
        {
            // The invariant culture writes 1.5 as "1.5" whatever the machine's locale.
            string v = Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (_lock)
            {
                Put(key, v);
                // This write also covers any change still pending from SetLater; if the timer
                // fires later, Flush finds nothing to do.
                _unsaved = false;
                SafeFile.WriteLines(_path, _lines);
            }
        }

        // Returns whether the value changed
        private bool Put(string key, string v)
        {
            string old;
            // A key that was not set before counts as changed.
            bool changed = !_kv.TryGetValue(key, out old) || old != v;
            _kv[key] = v;
            bool found = false;
            for (int i = 0; i < _lines.Count; i++)
            {
                if (KeyOf(_lines[i]) == key)
                {
                    // Every line for the key is rewritten, duplicates included, in the plain form
                    // key=value.
                    _lines[i] = key + "=" + v;
                    found = true;
                }
            }
            // A new key is appended at the end of the file.
            if (!found) _lines.Add(key + "=" + v);
            return changed;
        }

        // Sets a value and writes the file once no further change has come for SaveDelayMs,
        // or when the process exits
        public void SetLater(string key, object value)
        {
            string v = Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (_lock)
            {
                // An unchanged value neither restarts the timer nor leads to a write.
                if (!Put(key, v)) return;
                _unsaved = true;
                // A period of Timeout.Infinite makes the timer fire once; Change pushes that
                // single firing another SaveDelayMs into the future.
                if (_saver == null) _saver = new Timer(delegate { Flush(); }, null, SaveDelayMs, Timeout.Infinite);
                else _saver.Change(SaveDelayMs, Timeout.Infinite);
                if (!_exitHooked)
                {
                    _exitHooked = true;
                    // Hooked once per instance, so a late SetLater change is still written when
                    // the process exits.
                    AppDomain.CurrentDomain.ProcessExit += delegate { Flush(); };
                }
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                // Does nothing when nothing is pending, so the timer and the exit hook can both
                // call it.
                if (!_unsaved) return;
                _unsaved = false;
                SafeFile.WriteLines(_path, _lines);
            }
        }

        public bool Unsaved
        {
            get { lock (_lock) return _unsaved; }
        }

        public void Remove(string key)
        {
            lock (_lock)
            {
                bool removed = _kv.Remove(key);
                int lines = _lines.RemoveAll(delegate (string line) { return KeyOf(line) == key; });
                // No write happens when the key was neither stored nor present in any line.
                if (!removed && lines == 0) return;
                _unsaved = false;
                SafeFile.WriteLines(_path, _lines);
            }
        }
    }
}
