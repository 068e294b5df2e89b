using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ZendeRio
{
    /// <summary>The logic of the RAM hunt, without the screen: what to ask the ECU for, what the replies mean, and
    /// the custom parameter line that keeps what was found.</summary>
    public static class RamHunt
    {
        /// <summary>
        /// The RAM window, both ends inclusive: 0xC000 addresses, which Requests splits into 768
        /// requests of 64.
        /// </summary>
        public const int RamFirst = 0xFF0000;
        public const int RamLast = 0xFFBFFF;

        /// <summary>
        /// How many requests Run makes per hold of the bus; 12 requests cover 768 addresses.
        /// </summary>
        public const int DefaultSlice = 12;

        /// <summary>
        /// An absolute difference in the target's own units, not a fraction: a target of 95 accepts
        /// 94.85 to 95.15.
        /// </summary>
        public const double DefaultTolerance = 0.15;

        /// <summary>The widths and scalings tried at every offset, best rank first. Kind 1 is a float, 0 unsigned.</summary>
        static readonly Scaling[] Scalings =
        {
            new Scaling(4, 1, "x",           0),
            new Scaling(4, 1, "x*100",       1),
            new Scaling(2, 0, "x/100",       2),
            new Scaling(2, 0, "x/10",        2),
            new Scaling(2, 0, "x*100/65535", 2),
            new Scaling(2, 0, "x",           3),
            new Scaling(2, 0, "x/256",       3),
            new Scaling(1, 0, "x",           4),
            new Scaling(1, 0, "x/2.55",      4),
            new Scaling(1, 0, "x/10",        4),
            new Scaling(1, 0, "x/16",        4),
            new Scaling(1, 0, "x/2",         4),
        };

        /// <summary>
        /// Length is bytes read, Kind picks float or unsigned in Decode, and a lower Rank sorts
        /// first among candidates.
        /// </summary>
        class Scaling
        {
            public readonly int Length, Kind, Rank;
            public readonly string Expr;
            public Scaling(int length, int kind, string expr, int rank)
            { Length = length; Kind = kind; Expr = expr; Rank = rank; }
        }

        public class Candidate
        {
            public int Address, Length, Kind, Rank;
            public double Value;
            public string Expr = "x";
            public string Near = "";

            public string KindText
            { get { return Kind == 1 ? "float32" : "u" + (Length * 8); } }

            /// <summary>
            /// This word is written into the stored line and compared by SameRead, so the two must
            /// stay the same text.
            /// </summary>
            public string Storage
            { get { return Kind == 1 ? "float32" : "unsigned"; } }

            public string Text
            {
                get
                {
                    return string.Format(CultureInfo.InvariantCulture,
                        "0x{0:X6}  {1,-8} {2,-12} = {3,8:0.000}{4}",
                        Address, KindText, Expr, Value, Near.Length > 0 ? "   " + Near : "");
                }
            }
        }

        /// <summary>
        /// Locked when Run is given no bus object, so such runs still wait for one another.
        /// </summary>
        static readonly object NoBus = new object();

        /// <summary>The addresses to ask for, 64 to a request.</summary>
        public static List<int[]> Requests(int first, int last)
        {
            List<int[]> requests = new List<int[]>();
            if (last < first)
                return requests;
            // A long counter, so adding count cannot overflow when last is near int.MaxValue. From
            // 0xFF0000 to 0xFF0080 this gives requests of 64, 64 and 1.
            for (long address = first; address <= last; )
            {
                int count = (int)Math.Min(64L, last - address + 1);
                int[] one = new int[count];
                for (int i = 0; i < count; i++)
                    one[i] = (int)(address + i);
                requests.Add(one);
                address += count;
            }
            return requests;
        }

        /// <summary>What a reply at <paramref name="i"/> holds, most significant byte first. A float that is not a
        /// finite number gives NaN.</summary>
        public static double Decode(byte[] b, int i, int length, int kind)
        {
            // A reply too short for the read gives NaN rather than an index error.
            if (b == null || i < 0 || i + length > b.Length)
                return double.NaN;
            if (kind == 1)
            {
                // A float always reads four bytes whatever length says, so kind 1 must be paired
                // with length 4. The bytes are reversed because BitConverter reads them in the
                // host's order, low byte first on Windows.
                byte[] four = { b[i + 3], b[i + 2], b[i + 1], b[i] };
                float f = BitConverter.ToSingle(four, 0);
                return float.IsNaN(f) || float.IsInfinity(f) ? double.NaN : f;
            }
            // Bytes 0x01 0x2C give 300.
            ulong v = 0;
            for (int k = 0; k < length; k++)
                v = (v << 8) | b[i + k];
            return v;
        }

        /// <summary>Every offset that holds a value within <paramref name="tolerance"/> of the target under one of the
        /// scalings, ranked so the obvious unit comes first. With a second dump the bytes have to be the same in both.</summary>
        public static List<Candidate> Candidates(byte[] dump, byte[] second, int baseAddress,
                                                 double target, double tolerance, ParamDef[] known)
        {
            List<Candidate> found = new List<Candidate>();
            if (dump == null)
                return found;
            var env = new Dictionary<string, double>();
            foreach (Scaling s in Scalings)
            {
                // Every byte offset is tried, unaligned ones included, so the reads of one scaling
                // overlap.
                for (int i = 0; i + s.Length <= dump.Length; i++)
                {
                    if (second != null)
                    {
                        // Once the second dump is too short here, every later offset is too, so
                        // the scan of this scaling stops.
                        if (second.Length < i + s.Length)
                            break;
                        // Bytes that differ between the two dumps were changing, so no value read
                        // from them is kept.
                        bool same = true;
                        for (int k = 0; k < s.Length; k++)
                            if (second[i + k] != dump[i + k])
                            { same = false; break; }
                        if (!same)
                            continue;
                    }
                    double raw = Decode(dump, i, s.Length, s.Kind);
                    if (double.IsNaN(raw))
                        continue;
                    double value;
                    // The plain reading skips the evaluator.
                    if (s.Expr == "x")
                        value = raw;
                    else
                    {
                        // One dictionary is reused for every offset; only x is ever set in it.
                        env["x"] = raw;
                        // An expression that fails drops this offset alone, not the scan.
                        try { value = Expr.Eval(s.Expr, env); }
                        catch { continue; }
                    }
                    if (double.IsNaN(value) || double.IsInfinity(value))
                        continue;
                    if (Math.Abs(value - target) > tolerance)
                        continue;
                    found.Add(new Candidate
                    {
                        Address = baseAddress + i, Length = s.Length, Kind = s.Kind,
                        Expr = s.Expr, Value = value, Rank = s.Rank, Near = Nearest(baseAddress + i, known)
                    });
                }
            }
            // Rank first, then address; one address can appear several times under different
            // scalings.
            found.Sort(delegate (Candidate a, Candidate b)
            {
                int rank = a.Rank.CompareTo(b.Rank);
                return rank != 0 ? rank : a.Address.CompareTo(b.Address);
            });
            return found;
        }

        /// <summary>The catalogued parameter this address lies in or sits next to, so a candidate found by number
        /// says what it is a few bytes from. Empty when nothing is near.</summary>
        public static string Nearest(int address, ParamDef[] known)
        {
            if (known == null)
                return "";
            ParamDef best = null; int bestDistance = int.MaxValue;
            foreach (ParamDef p in known)
            {
                int d = Math.Abs(p.Address - address);
                // Strict less-than keeps the first of two equally distant parameters in catalogue
                // order.
                if (d < bestDistance) { bestDistance = d; best = p; }
            }
            // Further than 4096 bytes counts as unrelated. An address 4 bytes past a parameter
            // gives its label with "+0x4".
            if (best == null || bestDistance > 4096)
                return "";
            int delta = address - best.Address;
            return delta == 0 ? "= " + best.Label : string.Format("{0} {1}0x{2:X}", best.Label, delta > 0 ? "+" : "-", Math.Abs(delta));
        }

        /// <summary>Asks for the range, holding the bus for <paramref name="slice"/> requests at a time, and returns
        /// the bytes, or null when stopped. <paramref name="progress"/> is told how far through it is, between 0 and 1.</summary>
        public static byte[] Run(IEcuLink link, object bus, int first, int last, int slice,
                                 Func<bool> stop, Action<double> progress)
        {
            if (link == null) throw new InvalidOperationException("not connected - CONNECT first and wait for LIVE");
            List<int[]> requests = Requests(first, last);
            // Requests yields every address from first to last in order, so at ends exactly at
            // dump.Length.
            byte[] dump = new byte[last - first + 1];
            int at = 0;
            if (slice < 1) slice = 1;
            // Other readers that lock the same bus object wait while a slice is read and get their
            // turn between slices.
            object lockTarget = bus != null ? bus : NoBus;
            for (int done = 0; done < requests.Count; done += slice)
            {
                // Stop is seen only between slices, so up to slice requests can still finish after
                // it is asked for.
                if (stop != null && stop()) return null;
                int to = Math.Min(done + slice, requests.Count);
                bool held = false;
                try
                {
                    // The ref flag lets finally release the lock only when it was really taken.
                    Monitor.Enter(lockTarget, ref held);
                    for (int r = done; r < to; r++)
                    {
                        int[] one = requests[r];
                        byte[] reply = null;
                        string lastProblem = null;
                        // Up to three tries per request. Only Ssm2Exception is retried, after 40
                        // ms; any other exception leaves Run, with the lock released.
                        for (int went = 0; went < 3 && reply == null; went++)
                        {
                            try { reply = link.ReadAddresses(one); }
                            catch (Ssm2Exception ex) { lastProblem = ex.Message; reply = null; System.Threading.Thread.Sleep(40); }
                            // A short reply counts as a failed try and is asked for again.
                            if (reply != null && reply.Length < one.Length)
                            { lastProblem = "short reply, " + reply.Length + " of " + one.Length + " bytes"; reply = null; }
                        }
                        // Three failures abandon the whole run and everything read so far.
                        if (reply == null)
                            throw new Exception(string.Format("the ECU stopped answering at 0x{0:X6}{1}",
                                one[0], lastProblem != null ? " (" + lastProblem + ")" : ""));
                        // Bytes past what was asked for are ignored.
                        Array.Copy(reply, 0, dump, at, one.Length);
                        at += one.Length;
                    }
                }
                finally { if (held) Monitor.Exit(lockTarget); }
                if (progress != null)
                    progress((double)to / requests.Count);
                // Running outside the lock, this pause gives whoever waits on the bus a chance to
                // take it.
                Thread.Sleep(5);
            }
            return dump;
        }

        /// <summary>Lower-cased, with no punctuation or spaces and at most 20 characters; ethanol readings get a fixed key.</summary>
        public static string KeyFor(string name)
        {
            // "Ethanol Raw %" gives "ethanol_raw"; "Boost Target (psi)" gives "boosttargetpsi".
            // Names that share their first 20 letters and digits give the same key.
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.StartsWith("ethanol"))
                return n.Contains("raw") ? "ethanol_raw" : "ethanol";
            var sb = new StringBuilder();
            foreach (char c in n)
                if (char.IsLetterOrDigit(c) && sb.Length < 20)
                    sb.Append(c);
            return sb.ToString();
        }

        /// <summary>The line that would store this read, without saving it.</summary>
        public static string Entry(string key, string name, string units, Candidate c)
        {
            // Fields: key, name, units, six-digit hex address, length, storage, expression, then a
            // fixed tail. '|' splits fields and ';' splits lines, so both are blanked out of name
            // and units.
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3:X6}|{4}|{5}|{6}|0.0|0|100",
                key, (name ?? "").Trim().Replace("|", " ").Replace(";", " "), (units ?? "").Trim().Replace("|", " ").Replace(";", " "),
                c.Address, c.Length, c.Storage, c.Expr);
        }

        /// <summary>The line already stored under a key, or null.</summary>
        public static string Existing(Settings s, string key)
        {
            string stored = s == null ? null : s.Get("custom_params", null);
            if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(key))
                return null;
            foreach (string raw in stored.Split(';'))
            {
                string one = raw.Trim();
                // Matching with the '|' keeps key "boost" from finding a line stored as
                // "boostpsi".
                if (one.StartsWith(key + "|"))
                    return one;
            }
            return null;
        }

        /// <summary>True when the stored line is a read of exactly this address, width, storage and scaling.</summary>
        public static bool SameRead(string entry, Candidate c)
        {
            if (entry == null || c == null)
                return false;
            string[] f = entry.Split('|');
            // Field positions follow Entry. The hex address is compared ignoring case; storage and
            // expression must match exactly.
            return f.Length >= 7 && string.Equals(f[3].Trim(), c.Address.ToString("X6"), StringComparison.OrdinalIgnoreCase)
                && f[4].Trim() == c.Length.ToString(CultureInfo.InvariantCulture) && f[5].Trim() == c.Storage && f[6].Trim() == c.Expr;
        }

        /// <summary>Stores the read under <paramref name="key"/> in custom_params, replacing whatever line had that key.</summary>
        public static string Save(Settings s, string key, string name, string units, Candidate c)
        {
            var again = new List<string>();
            string stored = s.Get("custom_params", null);
            if (!string.IsNullOrEmpty(stored))
            {
                foreach (string raw in stored.Split(';'))
                {
                    string line = raw.Trim();
                    // Every line with this key is dropped and empty pieces are discarded; the new
                    // line always goes last.
                    if (line.Length > 0 && !line.StartsWith(key + "|"))
                        again.Add(line);
                }
            }
            again.Add(Entry(key, name, units, c));
            string result = string.Join(";", again.ToArray());
            s.Set("custom_params", result);
            return result;
        }

        /// <returns>true also when <paramref name="text"/> is empty, which gives the whole RAM range</returns>
        public static bool ParseRange(string text, out int first, out int last)
        {
            first = RamFirst;
            last = RamLast;
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
                return true;
            // "0x" is removed anywhere in the text and '-' splits the two bounds, as in
            // "FF1000-0xFF1FFF". On false, first and last still hold the whole RAM range.
            string[] bounds = text.Replace("0x", "").Replace("0X", "").Split(new char[] { '-' });
            int a, b;
            if (bounds.Length != 2
                || !int.TryParse(bounds[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a)
                || !int.TryParse(bounds[1].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b)
                || a < 0 || b > 0xFFFFFF || a > b)
                return false;
            first = a; last = b;
            return true;
        }
    }
}
