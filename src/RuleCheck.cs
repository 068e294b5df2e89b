using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZendeRio
{
    /// <summary>
    /// Judges every danger rule over recorded logs, the same way the live alarm does. The judge's
    /// hold and clear times run on the log's clock instead of the computer's.
    /// </summary>
    /// <remarks>
    /// A zero count against a column the log does not have is not the same as a clean bill of
    /// health, so a rule whose channels were missing is reported as NOT CHECKED rather than as zero.
    /// </remarks>
    public static class RuleCheck
    {
        /// <summary>
        /// Counters are keyed by rule Source, so rules sharing a Source share one set of counts and
        /// report the same numbers.
        /// </summary>
        public static void RulesOverLogs(List<DangerRule> rules, IList<string> paths, Action<string> say)
        {
            var total = new Dictionary<string, int>();
            var firstNote = new Dictionary<string, string>();
            var fired = new Dictionary<string, int>();
            var checkedIn = new Dictionary<string, int>();
            var missing = new Dictionary<string, List<string>>();
            foreach (var r in rules)
            {
                total[r.Source] = 0;
                firstNote[r.Source] = "";
                fired[r.Source] = 0;
                checkedIn[r.Source] = 0;
                missing[r.Source] = new List<string>();
            }
            var rows = 0;
            var logs = 0;
            foreach (var path in paths)
            {
                ReplaySource replay;
                // A log that cannot be opened is reported and left out of the log count, so every
                // "of N" below counts only logs that opened.
                try { replay = new ReplaySource(path); }
                catch (Exception e) { say("  skipped " + Path.GetFileName(path) + ": " + e.Message); continue; }
                logs++;
                // The replay publishes rpm without run_s, but the rules that depend on having
                // started the engine say run_s, so a log with rpm counts as having run_s too.
                var available = new Dictionary<string, bool>();
                foreach (var k in replay.Keys) if (k != null) available[k] = true;
                if (available.ContainsKey("rpm")) available["run_s"] = true;
                // A new judge for each log, so no hold or clear state from one log carries into
                // the next.
                var judge = new RuleJudge();
                foreach (var r in rules)
                {
                    var ok = true;
                    if (!available.ContainsKey(r.Key)) { ok = false; Note(missing[r.Source], r.Key); }
                    foreach (var c in r.Ifs) if (!available.ContainsKey(c.Key)) { ok = false; Note(missing[r.Source], c.Key); }
                    if (ok) checkedIn[r.Source]++;
                }
                var firedHere = new Dictionary<string, bool>();
                for (var i = 0; i < replay.Rows; i++)
                {
                    var s = replay.At(i);
                    // The copy lets afr be added without touching the sample's own values; afr
                    // appears only when the sample marks it valid.
                    var values = new Dictionary<string, double>(s.Values);
                    if (s.AfrValid) values["afr"] = s.Afr;
                    var t = s.TimeMs / 1000.0;
                    rows++;
                    foreach (var r in judge.Judge(rules, values, t))
                    {
                        total[r.Source]++;
                        // firedHere is per log, so fired counts logs where the rule went off at
                        // least once, while total counts rows.
                        if (!firedHere.ContainsKey(r.Source)) { firedHere[r.Source] = true; fired[r.Source]++; }
                        if (firstNote[r.Source].Length == 0)
                        {
                            // A missing key leaves x at 0, while missing tps or boost print as
                            // NaN.
                            values.TryGetValue(r.Key, out var x);
                            if (!values.TryGetValue("tps", out var tps)) tps = double.NaN;
                            if (!values.TryGetValue("boost", out var boost)) boost = double.NaN;
                            firstNote[r.Source] = string.Format(CultureInfo.InvariantCulture,
                                "{0} at {1}={2:0.00}, plate {3:0}%, boost {4:0.0}", Path.GetFileName(path), r.Key, x, tps, boost);
                        }
                    }
                }
            }
            say("");
            say(string.Format("{0} rows across {1} log(s)", rows, logs));
            say("");
            say(string.Format("{0,-44} {1,7} {2,8} {3,8} {4,8}  {5}", "rule", "rows", "of all", "fired in", "judgeable", "first seen / why not"));
            say(new string('-', 126));
            var unjudged = 0;
            foreach (var r in rules)
            {
                var note = firstNote[r.Source];
                // NOT CHECKED only when no log carried every channel; a partial check is noted
                // only if nothing fired to fill the note.
                if (checkedIn[r.Source] == 0) { unjudged++; note = "NOT CHECKED - no " + string.Join(", ", missing[r.Source].ToArray()) + " column in these logs"; }
                else if (checkedIn[r.Source] < logs && note.Length == 0) note = "checked in " + checkedIn[r.Source] + " of " + logs + " only";
                say(string.Format(CultureInfo.InvariantCulture, "{0,-44} {1,7} {2,7:0.00}% {3,8} {4,8}  {5}",
                    r.Source, total[r.Source], 100.0 * total[r.Source] / Math.Max(1, rows), fired[r.Source] + "/" + logs, checkedIn[r.Source] + "/" + logs, note));
            }
            if (unjudged > 0)
            {
                say("");
                say(unjudged + " rule(s) could not be judged at all: a 0 there says nothing about the car,");
                say("only that the channel was not being logged when these were recorded.");
            }
        }

        /// <summary>
        /// Each missing key is listed once, however many logs or conditions lack it.
        /// </summary>
        private static void Note(List<string> into, string key) { if (!into.Contains(key)) into.Add(key); }
    }
}
