/*
 * Builds the list of ECU memory parameters one run asks for. ParamsExt holds a fixed extended set,
 * checks an ECU identification against the known and configured ones, and turns settings into
 * runtime parameters (SI-DRIVE and custom_params). It also collects the problems it finds, which
 * UnsaidProblems hands out only once. ParamSet merges the standard Params.Raw, the extended set
 * and ParamsExt.Runtime. All caches its merge on first read, so anything assigned to Runtime after
 * that is not seen by All.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZendeRio {
    // The parameters read straight from ECU memory: the extended set measured on one ROM, and the
    // ones settings.txt adds (SI-DRIVE and custom_params).

    public static class ParamsExt {
        private const int F = 1;
        private const int NOBIT = -1;

        // The standard parameters the extended set supersedes.
        public static readonly string[] Supersedes = new string[] { "fuel_press", "fb_knock" };

        // ECU software identifications known to carry the ROM the RAM addresses were measured on.
        public static readonly string[] KnownEcuIds = new string[] { "A62A904097" };

        // Problems found while reading the settings file, waiting for whoever is about to show them.
        public static string[] Problems = new string[0];

        /// <summary>
        /// The SI-DRIVE and custom parameters taken from settings. It starts empty, and ParamSet
        /// appends it after the extended set.
        /// </summary>
        public static ParamDef[] Runtime = new ParamDef[0];

        // Plausibility ranges of custom parameters, by key.
        public static readonly Dictionary<string, double[]> CustomRange = new Dictionary<string, double[]>();

        // The further identifications settings.txt accepts, as extended_ecu_id=<id>[,<id>...].
        public static string AcceptedIds(Settings s) {
            return s == null ? null : s.Get("extended_ecu_id", null);
        }

        /// <summary>
        /// Matching trims the reported id and ignores case. A null or blank id never matches. With
        /// accepted "A1, b2", an ECU reporting " B2 " matches on the second entry once both sides
        /// are trimmed.
        /// </summary>
        public static bool ValidFor(string ecuId, string accepted) {
            string id = ecuId == null ? "" : ecuId.Trim();
            if (id.Length == 0) return false;
            foreach (string k in KnownEcuIds)
                if (String.Equals(k, id, StringComparison.OrdinalIgnoreCase)) return true;
            if (accepted != null)
                foreach (string k in accepted.Split(',')) {
                    if (String.Equals(k.Trim(), id, StringComparison.OrdinalIgnoreCase)) return true;
                }
            return false;
        }

        // Why the extended set is not read on this ECU, and how to turn it on if it should be.
        public static string OffNote(EcuInfo info) {
            // Returns null when there is nothing to explain: no info, or the extended set is
            // allowed.
            if (info == null || info.ExtendedOk) return null;
            string id = info.EcuId == null || info.EcuId.Trim().Length == 0
                ? "(none reported)" : info.EcuId.Trim();
            // When no id was reported, the suggested setting reads extended_ecu_id=<its id>,
            // because the "(none reported)" placeholder starts with "(" and is not offered as an
            // id.
            return "ECU id " + id + " is not " + String.Join(" or ", KnownEcuIds)
                + ", the one the COBB RAM addresses, SI-DRIVE and custom_params were measured on: "
                + "they are not read on this ECU, and the standard Feedback Knock and Fuel Pressure "
                + "are asked for instead. If this ECU runs the same ROM, add "
                + "extended_ecu_id=" + (id.StartsWith("(") ? "<its id>" : id) + " to settings.txt.";
        }

        // Whoever looked first says them once, since several entry points read the same settings file.
        static bool _problemsSaid;
        /// <summary>
        /// The first caller after a parse gets the list; later callers get an empty array until
        /// FromSettings runs again and re-arms the flag.
        /// </summary>
        public static string[] UnsaidProblems() {
            if (_problemsSaid) return new string[0];
            _problemsSaid = true;
            return Problems;
        }

        // settings key   sidrive_address           hex RAM address for SI-DRIVE mode
        //                custom_params             key|name|units|address|width|type|expression[|...|low|high];...

        public static ParamDef[] FromSettings(Settings s)
        {
            List<ParamDef> list = new List<ParamDef>();
            List<string> problems = new List<string>();
            // The finally block replaces Problems and re-arms UnsaidProblems even if parsing
            // throws, so a failed parse still publishes what it had found so far.
            try { return FromSettings(s, list, problems); }
            finally { Problems = problems.ToArray(); _problemsSaid = false; }
        }

        static ParamDef[] FromSettings(Settings s, List<ParamDef> list, List<string> problems)
        {
            if (s == null) return list.ToArray();
            string sa = s.Get("sidrive_address", null);
            int addr;
            // The SI-DRIVE address is read as plain hex with no prefix. An unparsable value leaves
            // SI-DRIVE out without recording a problem.
            if (sa != null && Int32.TryParse(sa, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out addr))
                list.Add(new ParamDef("sidrive", "SI-DRIVE", "X_SIDRIVE", addr, 1, -1, 0, "", "x"));

            string cp = s.Get("custom_params", null);
            if (String.IsNullOrEmpty(cp)) return list.ToArray();
            // A custom parameter never takes the key of a standard, extended or earlier one.
            HashSet<string> taken = new HashSet<string>();
            // Standard, extended and already added keys are all reserved. A custom item that
            // reuses one of them, or repeats an earlier custom key, is skipped without a problem
            // being recorded.
            foreach (ParamDef d in Params.Raw) taken.Add(d.Key);
            foreach (ParamDef d in Extended) taken.Add(d.Key);
            foreach (ParamDef d in list) taken.Add(d.Key);
            foreach (string item in cp.Split(';')) {
                string[] f = item.Split('|');
                for (int i = 0; i < f.Length; i++) f[i] = f[i].Trim();
                // Seven fixed fields; fields nine and ten, when both are there, are the
                // parameter's plausibility range.
                if (f.Length < 7) continue;
                if (f[0].Length == 0 || taken.Contains(f[0])) continue;
                // NumberStyles.HexNumber does not accept a 0x prefix, so it is removed first. The
                // address must fit in 24 bits, 0 to 0xFFFFFF.
                string hex = f[3].StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? f[3].Substring(2) : f[3];
                int addrHex;
                if (!Int32.TryParse(hex, NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out addrHex) || addrHex < 0 || addrHex > 0xFFFFFF)
                    continue;
                int width;
                if (!Int32.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out width) || width < 1 || width > 4)
                    continue;
                bool isFloat = String.Equals(f[5], "float32", StringComparison.OrdinalIgnoreCase);
                // A float32 item is kept only with a width of 4. Any other width drops it.
                if (isFloat && width != 4)
                    continue;
                // An empty expression means the raw value is used as it is.
                string expr = f[6].Length == 0 ? "x" : f[6];
                try {
                    // The expression is test-run with x = 1 only to see whether it can be
                    // evaluated. The result is discarded. An expression failure is the one kind of
                    // rejection that gets reported.
                    Dictionary<string, double> _probe = new Dictionary<string, double>();
                    _probe["x"] = 1.0;
                    Expr.Eval(expr, _probe);
                } catch (Exception ex) {
                    problems.Add("custom_params: \"" + f[0] + "\" is left out - its expression \"" + expr
                        + "\" cannot be read (" + ex.Message + "). It may use numbers, a lower-case x, "
                        + "+ - * / and brackets.");
                    continue;
                }
                // A blank name falls back to the key, and the register name carries the address as
                // six hex digits. For example, "oil|Oil Temp|C|0xFF1234|2|u16|x-40||-40|150" gives
                // key oil, register X_CUSTOM_FF1234, width 2 and expression x-40. The last
                // argument is 1 only for float32.
                list.Add(new ParamDef(f[0], f[1].Length == 0 ? f[0] : f[1], "X_CUSTOM_" + addrHex.ToString("X6"),
                    addrHex, width, -1, 0, f[2], expr, isFloat ? 1 : 0));
                taken.Add(f[0]);
                double lo, hi;
                // A range needs at least ten fields, with the eighth one ignored, and high
                // strictly above low. The example above stores a range of -40 to 150. If the
                // bounds are equal, reversed or unreadable, no range is stored.
                if (f.Length > 9 && Double.TryParse(f[8], NumberStyles.Float, CultureInfo.InvariantCulture, out lo)
                        && Double.TryParse(f[9], NumberStyles.Float, CultureInfo.InvariantCulture, out hi) && hi > lo)
                    CustomRange[f[0]] = new double[] { lo, hi };
            }
            return list.ToArray();
        }

        // Registered address, bytes read, raw conversion expression.
        public static readonly ParamDef[] Extended = new ParamDef[] {
            new ParamDef("boost_ext", "Boost (COBB mmHg)",    "X_FF64C8", 0xFF64C8, 4,  -1, 0, "psi", "x/51.7149", 1),
            new ParamDef("map_ext",   "MAP (COBB mmHg)",      "X_FF6B90",     0xFF6B90, 2,  -1, 0, "psi", "x/51.7149"),
            new ParamDef("load_ext",  "Calculated Load (COBB)","X_FF66B0",    0xFF66B0, 4,  -1, 0, "g/rev", "x", 1),
            new ParamDef("dam_ext",   "DAM (COBB)",           "X_FF6BD1",     0xFF6BD1, 1,  -1, 0, "mult", "x/16"),
            new ParamDef("req_torque","Requested Torque",     "X_FF8898",     0xFF8898, 4,  -1, 0, "", "x", 1),
            new ParamDef("tgv_ratio", "TGV Map Ratio",        "X_FF9390",     0xFF9390, 4,  -1, 0, "ratio", "x", 1),
            new ParamDef("idle_air",  "Idle Airflow Target",  "X_FF8AA0",     0xFF8AA0, 4,  -1, 0, "g/s", "x", 1),
            new ParamDef("fbk",       "Feedback Knock",       "X_FF8514",      0xFF8514, 4,  -1, 0, "deg", "x", 1),
            new ParamDef("fkl_ext",   "Fine Knock Learn (COBB)","X_FF85B0",    0xFF85B0, 4,  -1, 0, "deg", "x", 1),
            new ParamDef("gear_ecu",  "Gear (ECU)",           "X_FF6B5E",     0xFF6B5E, 1,  -1, 0, "", "x"),
            new ParamDef("fuel_psi",  "Fuel Pressure",        "X_FF1EF8",     0xFF1EF8, 2,  -1, 0, "psi", "x*150/65536"),
            new ParamDef("fuel_psi_f","Fuel Pressure (filtered)","X_FF1EFA",   0xFF1EFA, 2,  -1, 0, "psi", "x*150/65536")
        };
    }

    // What one run of this program asks the ECU about.
    public static class ParamSet {
        static ParamDef[] _all;

        public static ParamDef[] All {
            get {
                if (_all == null) {
                    List<ParamDef> all = new List<ParamDef>();
                    // Standard parameters named in Supersedes are dropped here, since the extended
                    // set carries their replacements.
                    foreach (ParamDef d in Params.Raw) if (Array.IndexOf(ParamsExt.Supersedes, d.Key) < 0) all.Add(d);
                    all.AddRange(ParamsExt.Extended);
                    all.AddRange(ParamsExt.Runtime);
                    _all = all.ToArray();
                }
                return _all;
            }
        }

        /// <summary>
        /// With no info, or an ECU allowed the extended set, this returns the cached All. Otherwise
        /// it builds a new list on every call that keeps every standard parameter, the superseded
        /// ones included, ahead of the extended and runtime ones.
        /// </summary>
        public static ParamDef[] For(EcuInfo info) {
            if (info == null || info.ExtendedOk) return All;
            List<ParamDef> list = new List<ParamDef>(Params.Raw);
            list.AddRange(ParamsExt.Extended);
            list.AddRange(ParamsExt.Runtime);
            return list.ToArray();
        }
    }
}
