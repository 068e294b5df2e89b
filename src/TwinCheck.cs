/*
 * Checks undocumented COBB channels against the standard PID for the same quantity on a running
 * engine. For keeps only the pairs whose needed keys the decoder has active, and gives up unless
 * rpm is active. Feed passes each sample with rpm at least MinRpm to Take, which stores one
 * absolute difference per pair until Window are stored, then fixes that pair's median. The first
 * pair whose median exceeds its tolerance ends the check with a DISAGREE verdict; once every pair
 * is decided and agrees, an agreement verdict is written instead. Progress reports how far the
 * slowest undecided pair has got.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZendeRio {

    // Each undocumented COBB channel is read alongside the standard PID for the same quantity.  Once
    // enough samples with the engine running are in, the median difference of each pair is compared
    // with its tolerance: a new map can move the undocumented numbers, and nothing else would show it.
    //
    // This proves only the channels it polls, on the car being logged.
    public sealed class TwinCheck {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Take reads the median from sorted indices 49 and 50, so it assumes exactly 100 samples;
        /// changing this means changing those indices too.
        /// </summary>
        public const int Window = 100;
        public const double MinRpm = 500;
        public const string Warning = "the COBB channels disagree with their standard twins: a new map may have moved them - do not trust DAM, knock or fuel pressure until they are checked against the Accessport";

        public sealed class Pair {
            public readonly string Name;
            public readonly string ExtKey;
            public readonly string StdKey;
            public readonly string Units;
            /// <summary>
            /// Compared with the median absolute difference, in Units.
            /// </summary>
            public readonly double Tolerance;
            /// <summary>
            /// Samples where either reading is at or above this are skipped, for example a boost of
            /// 17.2 psi. NaN means no ceiling.
            /// </summary>
            public readonly double Ceiling;
            /// <summary>
            /// Every key must be active for the pair to be kept; any key missing from the fast set
            /// marks the pair FullReadsOnly.
            /// </summary>
            internal readonly string[] Needs;
            /// <summary>
            /// Filled in arrival order, with Count as the next free slot, until Window values are
            /// stored.
            /// </summary>
            internal readonly double[] Diffs = new double[Window];
            internal bool FullReadsOnly;
            internal int Count;

            public bool Decided { get; internal set; }
            public double Median { get; internal set; }
            /// <summary>
            /// Never true before the median is fixed; a NaN median fails the comparison and an
            /// infinite one exceeds any tolerance.
            /// </summary>
            public bool Agrees { get { return Decided && Median <= Tolerance; } }

            internal Pair(string name, string ext, string std, string units,
                          double tolerance, double ceiling, string[] needs) {
                Name = name; ExtKey = ext; StdKey = std; Units = units;
                Tolerance = tolerance; Ceiling = ceiling; Needs = needs;
                Median = double.NaN;
            }

            internal string Apart() {
                return Name + " " + (double.IsInfinity(Median) || double.IsNaN(Median)
                    ? "not a number"
                    : Median.ToString("0.###", Inv) + " " + Units + " apart") +
                    " (tolerance " + Tolerance.ToString("0.###", Inv) + ")";
            }
        }

        /// <summary>
        /// Builds new Pair objects on each call, so each TwinCheck has its own Diffs and Count.
        /// </summary>
        static Pair[] All() {
            return new[] {
                new Pair("boost", "boost_ext", "boost", "psi", 0.5, 17.0, new[] { "boost_ext", "boost" }),
                new Pair("MAP", "map_ext", "map", "psi", 2.0, 36.0, new[] { "map_ext", "map" }),
                new Pair("load", "load_ext", "calc_load", "g/rev", 0.5, double.NaN, new[] { "load_ext", "maf", "rpm" }),
                new Pair("fine knock", "fkl_ext", "fine_knock", "deg", 0.5, double.NaN, new[] { "fkl_ext", "fine_knock" })
            };
        }

        readonly List<Pair> _pairs = new List<Pair>();
        public IList<Pair> Pairs { get { return _pairs; } }

        bool _rpmFullOnly;

        public bool Done { get; private set; }
        public bool Disagrees { get; private set; }
        public string Verdict { get; private set; }

        TwinCheck() { }

        public static TwinCheck For(Decoder d) {
            if (d == null) return null;
            var active = new HashSet<string>();
            var fast = new HashSet<string>();
            foreach (ParamDef p in d.Active) active.Add(p.Key);
            foreach (ParamDef p in d.Fast) fast.Add(p.Key);
            // rpm gates every pair: with the engine off every comparison is noise
            if (!active.Contains("rpm")) return null;

            var tc = new TwinCheck();
            // If rpm comes only from full reads, Feed ignores every sample of a fast-only run.
            tc._rpmFullOnly = !fast.Contains("rpm");
            foreach (Pair p in All()) {
                bool keep = true;
                foreach (string k in p.Needs) {
                    // The loop keeps going after a missing key, but the pair is still dropped.
                    if (!active.Contains(k)) { keep = false; continue; }
                    if (!fast.Contains(k)) p.FullReadsOnly = true;
                }
                if (keep) tc._pairs.Add(p);
            }
            // null when no pair survives, so callers treat null as nothing to check.
            return tc._pairs.Count > 0 ? tc : null;
        }

        // returns true exactly once, when the verdict is in.  a pair that needs a full-reads-only PID
        // takes no samples in a fast-only run.
        public bool Feed(Sample s, bool fastOnly) {
            if (Done || s == null) return false;
            double rpm;
            if (!s.Values.TryGetValue("rpm", out rpm) || double.IsNaN(rpm) || rpm < MinRpm) return false;
            if (fastOnly && _rpmFullOnly) return false;

            bool waiting = false;
            foreach (Pair p in _pairs) {
                if (p.Decided) continue;
                // Take returns false until this pair has filled its window, so at least one pair
                // is still waiting.
                if (!Take(p, s, fastOnly)) { waiting = true; continue; }
                // Only the first pair found to disagree is reported; pairs after it in the list
                // stay undecided.
                if (!p.Agrees) {
                    Disagrees = true;
                    Verdict = "DISAGREE: " + Label(p.ExtKey) + " and " + Label(p.StdKey) + " are " +
                              (double.IsInfinity(p.Median) || double.IsNaN(p.Median)
                                 ? "not comparable - the COBB one is not a number -"
                                 : p.Median.ToString("0.###", Inv) + " " + p.Units + " apart") +
                              " over " + Window + " samples with the engine running (tolerance " +
                              p.Tolerance.ToString("0.###", Inv) + " " + p.Units + "). " +
                              Warning.Substring(0, 1).ToUpperInvariant() + Warning.Substring(1) +
                              " (tools\\compare-ap.py). They are still polled, shown and recorded, so the log can be compared.";
                    Done = true;
                    return true;
                }
            }
            // A FullReadsOnly pair in a fast-only run never fills its window, so the check stays
            // open and only Progress reports on it.
            if (waiting) return false;

            var sb = new StringBuilder("agree over the first " + Window + " samples with the engine running: ");
            for (int i = 0; i < _pairs.Count; i++) sb.Append(i > 0 ? ", " : "").Append(_pairs[i].Apart());
            sb.Append(". That does not prove DAM, Feedback Knock or fuel pressure are where they were: " +
                      "after a new map, check them against the Accessport's own log (tools\\compare-ap.py).");
            Verdict = sb.ToString();
            Done = true;
            return true;
        }

        static bool Take(Pair p, Sample s, bool fastOnly) {
            if (fastOnly && p.FullReadsOnly) return false;
            double std, ext;
            if (!s.Values.TryGetValue(p.StdKey, out std) || double.IsNaN(std) || double.IsInfinity(std)) return false;
            if (!s.Values.TryGetValue(p.ExtKey, out ext)) return false;
            bool extLive = !double.IsNaN(ext) && !double.IsInfinity(ext);
            // The COBB reading is only tested against the ceiling when it is a finite number.
            if (!double.IsNaN(p.Ceiling) && (std >= p.Ceiling || (extLive && ext >= p.Ceiling))) return false;

            // A non-finite COBB reading counts as an infinite difference. With 50 or more such
            // samples, sorted[50] is infinite, so the median is infinite and the pair disagrees.
            p.Diffs[p.Count++] = extLive ? Math.Abs(ext - std) : double.PositiveInfinity;
            if (p.Count < Window) return false;
            var sorted = (double[])p.Diffs.Clone();
            Array.Sort(sorted);
            // With 100 values, the median is the mean of the two middle ones.
            p.Median = (sorted[49] + sorted[50]) / 2.0;
            p.Decided = true;
            return true;
        }

        static string Label(string key) {
            // The extended list is searched first, then raw and derived parameters; an unknown key
            // is shown as it is.
            foreach (ParamDef p in ParamsExt.Extended) if (p.Key == key) return p.Label;
            foreach (ParamDef p in Params.Raw) if (p.Key == key) return p.Label;
            foreach (DerivedDef p in Params.Derived) if (p.Key == key) return p.Label;
            return key;
        }

        // progress while the verdict is not in: the fewest samples any undecided pair has taken
        public string Progress() {
            // Starting at Window means the result is Window when every pair is already decided.
            int fewest = Window;
            foreach (Pair p in _pairs) if (!p.Decided && p.Count < fewest) fewest = p.Count;
            return "not finished when this was written: " + fewest + " of " + Window +
                   " samples with the engine running so far";
        }
    }
}
