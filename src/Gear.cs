using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZendeRio {
    /// <summary>
    /// What gear a drive is in, estimated from engine speed against road speed. OBD has no gear PID,
    /// so the observed rpm per mph is matched against each gear's line, built from the gear ratios,
    /// the final drive and the tyre circumference read from gears.txt.
    /// </summary>
    public static class Gear {
        /// <summary> rpm:mph within this factor of a gear's line. </summary>
        public const double Tolerance = 1.12;
        /// <summary>The runner-up must be at least this many times further off than the best match, or the reading is ambiguous.</summary>
        public const double MustBeatRunnerUp = 2.0;

        static double[] _ratios;
        static double _final, _circ;
        static bool _loaded, _ok;

        /// <summary>Why the line map is not in use, or null if it is (or has never been asked for).</summary>
        public static string LoadError;
        static bool _errorSaid;

        public static void EnsureLoaded() { if (!_loaded) Load(); }

        /// <summary>Why the definition was refused, the first time it is asked and null every time after.</summary>
        public static string TakeLoadError() {
            EnsureLoaded();
            if (_errorSaid || LoadError == null) return null;
            _errorSaid = true; return LoadError;
        }

        static void Load() { LoadFrom(Paths.Defs("gears.txt")); }

        /// <summary>Re-read the definition from the given file.</summary>
        public static void LoadFrom(string path) {
            // A reload reports its own error again through TakeLoadError.
            _errorSaid = false;
            List<double> r = new List<double>();
            var problems = new List<string>();
            string fault = null;
            // Reset so a re-read lacking a key cannot keep an earlier value.
            _final = 0; _circ = 0;
            try {
                int n = 0;
                foreach (string raw in File.ReadAllLines(path)) {
                    n++;
                    string line = raw;
                    int hash = line.IndexOf('#');
                    if (hash >= 0) line = line.Substring(0, hash);
                    string[] p = line.Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2) continue;
                    double v;
                    // a value that does not parse is reported with its line number, so a comma decimal can be found
                    if (!double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) {
                        problems.Add("line " + n + ": \"" + p[1] + "\" is not a number (write 1.964, not 1,964)");
                        continue;
                    }
                    if (p[0] == "final") _final = v;
                    else if (p[0] == "circumference_m") _circ = v;
                    else if (p[0].StartsWith("gear")) r.Add(v);
                }
            } catch (Exception e) {
                // an unreadable file is reported rather than swallowed
                fault = "gears.txt could not be read: " + e.Message;
            }
            _ratios = r.ToArray();
            _ok = _ratios.Length >= 2 && _final > 0 && _circ > 0;
            if (!_ok && fault == null)
                fault = "gears.txt needs a final drive, a circumference and at least two gears; the calculated gear will read N until it does";
            // Parse problems are reported even when the map is usable, so LoadError can be set
            // while estimates still work.
            if (problems.Count > 0)
                fault = (fault == null ? "gears.txt: " : fault + " - ") + string.Join("; ", problems.ToArray());
            LoadError = fault;
            _loaded = true;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the ratios in use.
        /// </summary>
        public static double[] Ratios { get { if (!_loaded) Load(); return _ratios == null ? new double[0] : (double[])_ratios.Clone(); } }
        public static double Final { get { if (!_loaded) Load(); return _final; } }
        public static double CircumferenceM { get { if (!_loaded) Load(); return _circ; } }

        /// <summary>Which gear (1..n), or 0 when no gear explains it within tolerance.</summary>
        public static double Estimate(double rpm, double mph) {
            if (!_loaded) Load();
            // Near standstill or idle, rpm / mph is meaningless or unbounded, so no gear is
            // claimed.
            if (!_ok || mph < 3 || rpm < 500) return 0;
            double obsK = rpm / mph, d1 = double.MaxValue, d2 = double.MaxValue;
            int best = 0;
            for (int i = 0; i < _ratios.Length; i++) {
                // Engine rpm per mph in this gear: mph to metres per minute (× 1609.344 / 60),
                // divided by the tyre circumference, times ratio and final drive. Ratio 1.0, final
                // 4.0, circumference 2.0 m gives 4 × 1609.344 / 120 ≈ 53.6.
                double k = _ratios[i] * _final * 1609.344 / (_circ * 60.0);
                if (k <= 0) continue;
                // A log distance makes being 10% high and 10% low count the same.
                double d = Math.Abs(Math.Log(obsK / k));
                if (d < d1) { d2 = d1; d1 = d; best = i + 1; }
                else if (d < d2) d2 = d;
            }
            // Beyond 1.12× either way, e.g. log 1.12 ≈ 0.113, no gear is claimed.
            if (d1 > Math.Log(Tolerance)) return 0;
            // An exact match (d1 = 0) always passes this test.
            if (d2 < d1 * MustBeatRunnerUp) return 0;
            return best;
        }
    }
}
