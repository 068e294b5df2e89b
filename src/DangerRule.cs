/*
 * Reads the danger rules file into rules, each a key, an operator and a threshold with optional
 * AND-ed conditions, and tests them against a dictionary of readings. Load strips comments, parses
 * each line with Parse and records every line it cannot read. When the file is missing, or yields
 * no rule, Load falls back to four built-in rules. Otherwise it runs Check, which flags rules
 * whose channel is unknown or whose threshold lies beyond the linear range a raw channel can read.
 * The messages from the latest Load are kept in the static Problems array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZendeRio
{
    // One line of the danger rules file: "key > threshold" or "key < threshold", optionally
    // followed by "if key > threshold and key < threshold ..."
    public class DangerRule
    {
        public string Key;
        public string Op;
        public double Threshold;
        /// <summary>
        /// The trimmed line as written, used by Text in messages.
        /// </summary>
        public string Source;
        /// <summary>
        /// 1-based line number in the file; it stays 0 for built-in rules, and Check then leaves
        /// the line out of its message.
        /// </summary>
        public int Line;

        /// <summary>
        /// Every condition must hold for the rule to fire; an empty list adds no condition.
        /// </summary>
        public readonly List<Cond> Ifs = new List<Cond>();

        // What went wrong the last time a file was loaded
        public static string[] Problems = new string[0];

        public class Cond
        {
            public string Key;
            public string Op;
            public double Threshold;

            /// <summary>
            /// False when the key is absent or reads NaN or infinity, so a missing channel never
            /// satisfies a condition.
            /// </summary>
            public bool Holds(IDictionary<string, double> values)
            {
                double v;
                return values.TryGetValue(Key, out v) && !double.IsNaN(v) && !double.IsInfinity(v) && DangerRule.Test(Op, v, Threshold);
            }
        }

        public string Text
        {
            // Runs of spaces and tabs become single spaces, e.g. "fbk   <\t-0.5" reads "fbk <
            // -0.5".
            get { return string.Join(" ", (Source ?? "").Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); }
        }

        public static DangerRule Parse(string line)
        {
            // Tokens are split on whitespace only, so "fbk<-0.5" is one token and fails the
            // three-token check.
            string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) return null;
            DangerRule rule = new DangerRule();
            rule.Source = line.Trim();
            rule.Key = parts[0];
            rule.Op = parts[1];
            // Only ">" and "<" are accepted, so ">=" or a non-numeric threshold makes the whole
            // line null.
            if (!Num(parts[2], out rule.Threshold) || (rule.Op != ">" && rule.Op != "<")) return null;
            if (parts.Length == 3) return rule;
            if (parts[3] != "if") return null;
            // Trace for "iat > 60 if rpm > 3000 and boost > 10": 11 tokens; i=4 reads rpm > 3000,
            // token 7 is "and", i=8 reads boost > 10, and 8+3 == 11 returns the rule. A trailing
            // "and" leaves under three tokens and yields null.
            int i = 4;
            while (true)
            {
                if (parts.Length - i < 3) return null;
                Cond c = new Cond();
                c.Key = parts[i];
                c.Op = parts[i + 1];
                if (!Num(parts[i + 2], out c.Threshold) || (c.Op != ">" && c.Op != "<")) return null;
                rule.Ifs.Add(c);
                if (i + 3 == parts.Length) return rule;
                if (parts[i + 3] != "and") return null;
                i += 4;
            }
        }

        private static bool Num(string s, out double v)
        {
            // TryParse accepts words such as "NaN" and "Infinity"; rejecting them here makes such
            // a threshold unparsable.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        // The first word of a line that reads as NaN or infinity, null if there is none
        private static string NotFinite(string line)
        {
            // Only used to word the problem message for a line Parse rejected.
            foreach (string word in line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double v;
                if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && (double.IsNaN(v) || double.IsInfinity(v)))
                    return word;
            }
            return null;
        }

        private static bool Test(string op, double v, double th)
        {
            // Any operator other than ">" counts as "<". Both comparisons are strict, so a reading
            // equal to the threshold never passes.
            return op == ">" ? v > th : v < th;
        }

        public bool Fires(IDictionary<string, double> values)
        {
            double v;
            // The rule's own channel must be present and finite, and every condition must also
            // hold, before its own comparison is made.
            if (!values.TryGetValue(Key, out v) || double.IsNaN(v) || double.IsInfinity(v)) return false;
            foreach (Cond c in Ifs)
            {
                double cv;
                if (!values.TryGetValue(c.Key, out cv) || double.IsNaN(cv) || double.IsInfinity(cv) || !Test(c.Op, cv, c.Threshold)) return false;
            }
            return Test(Op, v, Threshold);
        }

        public static List<DangerRule> Load(string path, Action<string> log)
        {
            List<DangerRule> rules = new List<DangerRule>();
            List<string> problems = new List<string>();
            try
            {
                // The finally replaces Problems even when reading the file throws; the exception
                // still reaches the caller.
                return Load(path, log, rules, problems);
            }
            finally
            {
                Problems = problems.ToArray();
            }
        }

        private static List<DangerRule> Load(string path, Action<string> log, List<DangerRule> rules, List<string> problems)
        {
            string name = Path.GetFileName(path);
            if (!File.Exists(path))
            {
                // The list is fresh here, so this message is problems[0].
                problems.Add("no " + name + " - using the built-in knock and DAM rules only");
                log(problems[0]);
                rules.Add(Parse("fine_knock < -0.5"));
                rules.Add(Parse("fbk < -0.5"));
                rules.Add(Parse("fkl_ext < -0.5"));
                rules.Add(Parse("dam_ext < 0.95"));
                return rules;
            }

            int lineNo = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNo++;
                string text = raw;
                // A '#' anywhere starts a comment, so no key or value can contain one.
                int hash = text.IndexOf('#');
                if (hash >= 0) text = text.Substring(0, hash);
                if (text.Trim().Length == 0) continue;
                DangerRule rule = Parse(text);
                if (rule == null)
                {
                    string bad = NotFinite(text);
                    problems.Add(bad != null
                        ? name + " line " + lineNo + " ignored, its threshold " + bad + " is not a number a reading can be compared with, so the rule could never fire: " + raw.Trim()
                        : name + " line " + lineNo + " not understood, ignored: " + raw.Trim());
                    log(problems[problems.Count - 1]);
                }
                else
                {
                    rule.Line = lineNo;
                    rules.Add(rule);
                }
            }

            // Reached when every non-comment line failed to parse or the file held only comments
            // and blanks.
            if (rules.Count == 0)
            {
                problems.Add(name + " has no rules that could be understood - falling back to the built-in knock and DAM rules");
                log(problems[problems.Count - 1]);
                rules.Add(Parse("fine_knock < -0.5"));
                rules.Add(Parse("fbk < -0.5"));
                rules.Add(Parse("fkl_ext < -0.5"));
                rules.Add(Parse("dam_ext < 0.95"));
                return rules;
            }

            foreach (string problem in Check(rules, name))
            {
                problems.Add(problem);
                log(problem);
            }
            log(rules.Count + " danger rules loaded from " + name
                + (problems.Count == 0 ? "" : " - " + problems.Count + (problems.Count == 1 ? " problem" : " problems") + " with the file, above"));
            return rules;
        }

        // The rules that can never fire, because a channel does not exist or its threshold lies
        // outside what the channel can read
        public static List<string> Check(IList<DangerRule> rules, string file)
        {
            List<string> result = new List<string>();
            if (rules == null) return result;
            HashSet<string> known = KnownKeys();
            Dictionary<string, ParamDef> defs = Definitions();
            foreach (DangerRule rule in rules)
            {
                List<string> why = new List<string>();
                // The rule's own key and each condition's key are judged into one list, so a
                // single message can give several reasons.
                Judge(rule.Key, rule.Op, rule.Threshold, known, defs, why);
                foreach (Cond c in rule.Ifs) Judge(c.Key, c.Op, c.Threshold, known, defs, why);
                if (why.Count == 0) continue;
                result.Add((file ?? "rule") + (rule.Line > 0 ? " line " + rule.Line : "") + ": \"" + rule.Text + "\" can never fire - "
                    + string.Join("; ", why.ToArray()) + ". It is kept as written, but it is no alarm until it is put right.");
            }
            return result;
        }

        private static void Judge(string key, string op, double threshold, HashSet<string> known, Dictionary<string, ParamDef> defs, List<string> why)
        {
            // An unknown key gets no range check. The same missing key named twice in one rule is
            // reported once.
            if (!known.Contains(key))
            {
                string missing = "\"" + key + "\" is not a channel this app has";
                if (!why.Contains(missing)) why.Add(missing);
                return;
            }
            ParamDef p;
            double lo, hi;
            // A known channel with no definition, or one whose range cannot be worked out, is not
            // faulted.
            if (!defs.TryGetValue(key, out p) || !Reach(p, out lo, out hi)) return;
            CultureInfo inv = CultureInfo.InvariantCulture;
            string how = "(" + (p.Length == 1 ? "one byte" : p.Length + " bytes") + ", " + p.Expr + ")";
            // Example: a one-byte channel with expression "x" reaches 0 to 255, so "> 300" gives
            // hi 255, which is not above 300, and the rule is reported. A threshold of exactly 255
            // is reported too, since the test is strict.
            if (op == ">" && !(hi > threshold))
            {
                why.Add(key + " stops at " + hi.ToString("0.##", inv) + " " + how + ", so it is never above " + threshold.ToString("0.##", inv));
                return;
            }
            if (op == "<" && !(lo < threshold))
                why.Add(key + " starts at " + lo.ToString("0.##", inv) + " " + how + ", so it is never below " + threshold.ToString("0.##", inv));
        }

        // The lowest and highest value a raw channel of up to four bytes can read, when its
        // expression is linear in the raw value
        public static bool Reach(ParamDef p, out double lo, out double hi)
        {
            lo = double.NaN;
            hi = double.NaN;
            if (p == null || p.Kind != ParamKind.Raw || p.Length < 1 || p.Length > 4) return false;
            try
            {
                // The largest raw value, e.g. 65535 for two bytes.
                double max = Math.Pow(256, p.Length) - 1;
                double atZero = At(p.Expr, 0);
                double atMax = At(p.Expr, max);
                double atMid = At(p.Expr, max / 2);
                if (double.IsNaN(atZero) || double.IsInfinity(atZero) || double.IsNaN(atMax) || double.IsInfinity(atMax)) return false;
                // The expression is taken as linear only if its value at the midpoint matches the
                // average of its ends, within 1e-6 of max(1, |atZero|+|atMax|). Example: "x*0.1"
                // on one byte gives 0, 25.5 and a midpoint of 12.75, which passes.
                if (double.IsNaN(atMid) || Math.Abs(atMid - (atZero + atMax) / 2) > 1e-6 * Math.Max(1, Math.Abs(atZero) + Math.Abs(atMax))) return false;
                lo = Math.Min(atZero, atMax);
                hi = Math.Max(atZero, atMax);
                return true;
            }
            catch (Exception)
            {
                // Any failure evaluating the expression means no range is claimed.
                return false;
            }
        }

        private static double At(string expr, double x)
        {
            Dictionary<string, double> vars = new Dictionary<string, double>();
            vars["x"] = x;
            return Expr.Eval(expr, vars);
        }

        private static Dictionary<string, ParamDef> Definitions()
        {
            Dictionary<string, ParamDef> result = new Dictionary<string, ParamDef>();
            // When a key appears in more than one set, the first definition wins: Raw over
            // Extended over Runtime.
            foreach (ParamDef[] set in new ParamDef[][] { Params.Raw, ParamsExt.Extended, ParamsExt.Runtime })
            {
                foreach (ParamDef p in set)
                    if (!result.ContainsKey(p.Key)) result[p.Key] = p;
            }
            return result;
        }

        private static HashSet<string> KnownKeys()
        {
            HashSet<string> keys = new HashSet<string>(Definitions().Keys);
            foreach (DerivedDef d in Params.Derived) keys.Add(d.Key);
            foreach (AuxChannel c in AuxDefs.Current) keys.Add(c.Key);
            // Takes the first column of each row of the GPS column table.
            for (int i = 0; i < LogSet.GpsColumns.GetLength(0); i++) keys.Add(LogSet.GpsColumns[i, 0]);
            foreach (string k in new string[] { "afr", "lambda", "da", "sidrive", "ethanol", "run_s" }) keys.Add(k);
            try
            {
                // The settings file is read again on every call. Custom entries are split on ';',
                // and each key is the text before its first '|'.
                Settings settings = new Settings(Paths.Data("settings.txt"));
                string custom = settings.Get("custom_params", null);
                if (custom != null)
                {
                    foreach (string entry in custom.Split(';'))
                    {
                        string k = entry.Split('|')[0].Trim();
                        if (k.Length > 0) keys.Add(k);
                    }
                }
            }
            catch (Exception)
            {
            }
            // A failure reading settings only leaves the custom keys out, so Check still runs.
            return keys;
        }
    }
}
