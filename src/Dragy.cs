using System;
using System.Collections.Generic;
using System.Globalization;


namespace ZendeRio
{
    // One column of the log file. A column in logcolumns.txt matches a ParamDef or DerivedDef on key.
    // Kind selects how the raw bytes are read: an integer sized by Length, or a float.
    public class ParamDef
    {
        public const int KIND_INT = 0;
        public const int KIND_FLOAT32 = 1;

        public readonly string Key;
        public readonly string Label;
        public readonly string RrId;
        public readonly string Units;
        public readonly string Expr;
        public readonly int Address;
        public readonly int Length;
        public readonly int ByteIndex;    // -1 = value is len wide, starting at Address
        public readonly int Bit;
        public readonly int Kind;

        /// <summary>
        /// Without a kind, a channel is read as an integer.
        /// </summary>
        public ParamDef(string key, string label, string rr, int address, int length, int byteIndex,
                        int bit, string units, string expr)
            : this(key, label, rr, address, length, byteIndex, bit, units, expr, KIND_INT) { }

        // Whether this channel can be read.
        public bool Supported = true;

        public ParamDef(string key, string label, string rr, int address, int length, int byteIndex,
                        int bit, string units, string expr, int kind)
        {
            Key = key; Label = label; RrId = rr; Address = address; Length = length;
            ByteIndex = byteIndex; Bit = bit; Units = units; Expr = expr; Kind = kind;
        }

        public bool Extended { get { return ByteIndex < 0; } }
    }

    public class DerivedDef
    {
        public readonly string Key;
        public readonly string Label;
        public readonly string Units;
        public readonly string Expr;

        public DerivedDef(string key, string label, string units, string expr)
        {
            Key = key; Label = label; Units = units; Expr = expr;
        }
    }

    // Minimal expression evaluator for the column expressions. Tokens between [ and ]
    // are looked up by name (supports both [name] and [name:s]), numbers and
    // + - * / and parentheses are handled directly. Recursive descent.
    public static class Expr
    {
        /// <summary>
        /// The whole string must be consumed. '*' and '/' bind tighter than '+' and '-', and each
        /// level runs left to right, so '8 - 2 - 1' is 5 and '2 + 3 * 4' is 14. An empty expression
        /// throws FormatException, but an unknown name throws KeyNotFoundException instead.
        /// </summary>
        public static double Eval(string expr, IDictionary<string, double> vars)
        {
            int i = 0;
            double result = ParseSum(expr, ref i, vars);
            SkipWs(expr, ref i);
            if (i != expr.Length) throw new FormatException("trailing text in '" + expr + "' at " + i);
            return result;
        }

        /// <summary>
        /// Only spaces count as whitespace, so a tab is reported as an unexpected character.
        /// </summary>
        static void SkipWs(string s, ref int i) { while (i < s.Length && s[i] == ' ') i++; }

        static double ParseSum(string s, ref int i, IDictionary<string, double> vars)
        {
            double v = ParseProduct(s, ref i, vars);
            while (true)
            {
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == '+') { i++; v += ParseProduct(s, ref i, vars); }
                else if (i < s.Length && s[i] == '-') { i++; v -= ParseProduct(s, ref i, vars); }
                else break;
            }
            return v;
        }

        static double ParseProduct(string s, ref int i, IDictionary<string, double> vars)
        {
            double v = ParseUnary(s, ref i, vars);
            while (true)
            {
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == '*') { i++; v *= ParseUnary(s, ref i, vars); }
                else if (i < s.Length && s[i] == '/') { i++; v /= ParseUnary(s, ref i, vars); }
                else break;
            }
            return v;
        }

        static double ParseUnary(string s, ref int i, IDictionary<string, double> vars)
        {
            SkipWs(s, ref i);
            // Signs can repeat, so '--3' is 3. A sign applies to the atom that follows it before
            // any '*' or '/'.
            if (i < s.Length && s[i] == '-') { i++; return -ParseUnary(s, ref i, vars); }
            if (i < s.Length && s[i] == '+') { i++; return ParseUnary(s, ref i, vars); }
            return ParseAtom(s, ref i, vars);
        }

        static double ParseAtom(string s, ref int i, IDictionary<string, double> vars)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) throw new FormatException("unexpected end of '" + s + "'");
            char c = s[i];
            if (c == '(')
            {
                i++;
                double v = ParseSum(s, ref i, vars);
                SkipWs(s, ref i);
                if (i >= s.Length || s[i] != ')') throw new FormatException("missing ) in '" + s + "'");
                i++;
                return v;
            }
            if (c == '[')
            {
                // The first ']' closes the token, so a name cannot contain one. Anything from ':'
                // on is dropped and spaces are trimmed, so '[ boost :s ]' looks up 'boost'.
                int end = s.IndexOf(']', i);
                if (end < 0) throw new FormatException("missing ] in '" + s + "'");
                string tok = s.Substring(i + 1, end - i - 1);
                int colon = tok.IndexOf(':');
                if (colon >= 0) tok = tok.Substring(0, colon);
                i = end + 1;
                return Lookup(tok.Trim(), vars);
            }
            if (char.IsDigit(c) || c == '.')
            {
                int start = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                // Invariant culture, so '.' is the decimal point whatever the PC's regional
                // settings.
                return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
            }
            if (char.IsLetter(c))
            {
                int start = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]))) i++;
                return Lookup(s.Substring(start, i - start), vars);
            }
            throw new FormatException("unexpected '" + c + "' in '" + s + "'");
        }

        static double Lookup(string name, IDictionary<string, double> vars)
        {
            double v;
            // A null table fails the same way as a missing name.
            if (vars == null || !vars.TryGetValue(name, out v))
                throw new KeyNotFoundException("no value for '" + name + "'");
            return v;
        }
    }

    public class Sample
    {
        public long TimeMs;
        public readonly Dictionary<string, double> Values = new Dictionary<string, double>();
        public bool AfrValid;
        /// <summary>
        /// NaN rather than 0 when no reading is stored, so it cannot pass for a real value.
        /// </summary>
        public double Afr = double.NaN;
        public string AfrStatus = "no meter";
        public string AfrName = "";

        // GPS carries its own record, its own validity and its own status.
        public NavPvt Gps;
        public bool GpsValid;
        public string GpsStatus = "no gps";
        // Whether every command behind this row was answered.
        public bool ReplyClean = true;

        public double PollMs;
        public bool AuxValid;
        public string AuxStatus = "no sensor box";

        // Columns flagged as out of range on this row. Null when there are none.
        public HashSet<string> BelowRange;

        // Which meter the Values above came from this row. Null where no meter was asked for.
        public string DaSource;

        public Sample() { }
    }
}
