using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZendeRio
{
    // OBD-II mode 01 - the half of the tool that speaks to cars that are not Subaru.
    //
    // Where the SSM2 links read a channel from a RAM address, this takes a set of PIDs from
    // defs\obd-pids.txt and reads them. The rest of the app never sees the difference - a channel
    // is still one ParamDef with a key, a value and a rate.
    //
    // Two things make a PID not what SSM2 asks for:
    //
    //   - One request carries up to six PIDs and the answer carries them all. If an ECU does not
    //     answer that way, one PID per request is used instead and the log says so.
    //
    //   - The answer to several PIDs is each PID followed by its data, end to end, with no length
    //     between them, so every PID's data length has to be the one defs\obd-pids.txt gives it.
    //     An answer that does not keep to its own PIDs and their lengths is not decoded; one that
    //     answers another request, or comes late, is passed over and counted.
    public static class ObdPids
    {
        // An address that says what it means: 0x01 above the PID and the data byte read from it
        // (0x01ppii).
        public const int AddressBase = 65536;

        internal const string FileName = "obd-pids.txt";

        // The address a PID's data reads from.
        public static int Address(int pid, int index)
        {
            // Example: PID 0x0C, data byte 1 is 0x10000 | 0x0C00 | 0x01 = 0x010C01.
            return AddressBase | (pid << 8) | index;
        }

        // True for an address that is a PID rather than a RAM address - the form a channel in
        // obd-pids.txt turns into once it is loaded.
        public static bool IsAddress(int a)
        {
            // Only bits 16 and up are compared. A RAM address below 0x10000, or anything at
            // 0x020000 or above, is not a PID address.
            return (a & ~0xFFFF) == AddressBase;
        }

        public static int PidOf(int a) { return (a >> 8) & 0xFF; }
        public static int IndexOf(int a) { return a & 0xFF; }

        // A PID's place in a support map: the byte and the bit.
        public static int ByteIndex(int pid) { return (pid - 1) / 8; }
        /// <summary>
        /// Example: PID 0x0C is byte (12 - 1) / 8 = 1 and bit 7 - 3 = 4, mask 0x10. PID 0x20 is
        /// byte 3, bit 0, the "more listed" bit. PID 0x21 is byte 4, the first byte of the next
        /// page.
        /// </summary>
        public static int Bit(int pid) { return 7 - ((pid - 1) % 8); }

        // A PID that lists which PIDs after it are supported: 00, 20, 40 ...
        public static bool IsListPid(int pid) { return pid % 0x20 == 0; }

        // The table of the car's channels from defs\obd-pids.txt. A problem says what was left
        // out and why, and never stops the rest from reading. The problems are accumulated here
        // and written to the log by the caller, which owns the log. A file that cannot be read at
        // all is a problem too: an OBD-II session with no PID table reads nothing, and that has
        // to say so.
        public static ObdPid[] Load(string path, List<string> problems)
        {
            // A null list is replaced, so the caller sees the problems only when it passes a list
            // of its own.
            if (problems == null) problems = new List<string>();
            try
            {
                if (!File.Exists(path))
                {
                    problems.Add("defs\\" + FileName + " is missing - an OBD-II session has no channels to read without it");
                    return new ObdPid[0];
                }
                return Parse(File.ReadAllLines(path), problems);
            }
            catch (Exception e)
            {
                problems.Add("defs\\" + FileName + " could not be read: " + e.Message);
                return new ObdPid[0];
            }
        }

        // The same parse without the file: the tests are run against the table's own text, since
        // a host run carries no folder of defs. A row with a bad number, a second one that
        // disagrees with the first, and a key that is already somebody else's are left out with a
        // line in problems rather than decoded wrong; a row that reuses a key from the app's own
        // channels must carry that channel's name and units.
        public static ObdPid[] Parse(IEnumerable<string> lines, List<string> problems)
        {
            if (problems == null) problems = new List<string>();
            List<ObdPid> list = new List<ObdPid>();
            Dictionary<string, ParamDef> defined = new Dictionary<string, ParamDef>();
            foreach (ParamDef d in Params.Raw) defined[d.Key] = d;
            Dictionary<string, string> reserved = Reserved();
            Dictionary<string, string> headings = Headings();
            Dictionary<int, ObdPid> byPid = new Dictionary<int, ObdPid>();
            Dictionary<string, ObdPid> byKey = new Dictionary<string, ObdPid>();
            CultureInfo inv = CultureInfo.InvariantCulture;
            int line = 0;
            foreach (string raw in lines)
            {
                line++;
                string text = raw.Trim();
                // Blank lines and lines starting with # are skipped but still counted, so line
                // numbers in problems match the file.
                if (text.Length == 0 || text.StartsWith("#")) continue;
                string where = FileName + " line " + line + ": ";

                string[] f = text.Split('|');
                for (int i = 0; i < f.Length; i++) f[i] = f[i].Trim();
                // Columns 6 to 8 (tier, lo, hi) are optional. Fewer than six columns is refused.
                if (f.Length < 6)
                {
                    problems.Add(where + "needs pid | key | name | units | bytes | formula - left out: " + text);
                    continue;
                }
                // HexNumber does not accept a 0x prefix, so it is cut off first. That way "0x0C"
                // and "0C" read the same.
                string pidText = f[0].StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? f[0].Substring(2) : f[0];
                int pid;
                // PID 00 and anything above FF are refused here. The list PIDs 20, 40 ... are
                // refused just below.
                if (!int.TryParse(pidText, NumberStyles.HexNumber, inv, out pid) || pid < 1 || pid > 0xFF)
                {
                    problems.Add(where + "\"" + f[0] + "\" is not a PID in hex from 01 to FF - left out");
                    continue;
                }
                if (IsListPid(pid))
                {
                    problems.Add(where + "PID " + pid.ToString("X2") + " is a list of supported PIDs, which the app asks for itself; it is not a channel - left out");
                    continue;
                }
                string key = f[1];
                if (!IsKey(key))
                {
                    problems.Add(where + "\"" + key + "\" is not a key (small letters, digits and _, starting with a letter) - left out");
                    continue;
                }
                string name = f[2];
                if (name.Length == 0)
                {
                    problems.Add(where + key + " has no name - left out");
                    continue;
                }
                string units = f[3];
                string taken;
                if (reserved.TryGetValue(key, out taken))
                {
                    problems.Add(where + "the key " + key + " is " + taken + " - left out; give the row a key of its own");
                    continue;
                }
                int bytes;
                int offset;
                int count;
                string why;
                if (!ParseBytes(f[4], out bytes, out offset, out count, out why))
                {
                    problems.Add(where + key + ": " + why + " - left out");
                    continue;
                }
                ObdPid seen;
                // byPid holds the first row seen for each PID. Later rows may take other letters
                // of the same PID, but they must give it the same total length, because Take
                // splits an answer with one length per PID.
                if (byPid.TryGetValue(pid, out seen) && seen.Bytes != bytes)
                {
                    problems.Add(where + key + ": PID " + pid.ToString("X2") + " is given " + bytes + " data byte(s) here and " + seen.Bytes + " on line " + seen.Line + " - left out");
                    continue;
                }
                string formula = f[5];
                try
                {
                    Dictionary<string, double> probe = new Dictionary<string, double>();
                    probe["x"] = 1.0;
                    // The formula is evaluated once with x = 1, so a formula that cannot be read
                    // is caught at load and not on every sample.
                    if (formula.Length == 0) throw new FormatException("it is empty");
                    Expr.Eval(formula, probe);
                }
                catch (Exception e)
                {
                    problems.Add(where + key + ": its formula \"" + formula + "\" cannot be read (" + e.Message + "). It may use numbers, a lower-case x, + - * / and brackets - left out");
                    continue;
                }
                bool slow = false;
                if (f.Length > 6 && f[6].Length > 0)
                {
                    string t = f[6].ToLowerInvariant();
                    if (t == "slow") slow = true;
                    else if (t != "fast")
                    {
                        problems.Add(where + key + ": the tier is fast or slow, not \"" + f[6] + "\" - left out");
                        continue;
                    }
                }
                double lo = double.NaN, hi = double.NaN;
                if (f.Length > 7 && (f[7].Length > 0 || (f.Length > 8 && f[8].Length > 0)))
                {
                    // A single lo or hi is refused too. !(hi > lo) also rejects a NaN typed as
                    // either bound. The row is still read, only without a span.
                    if (f.Length <= 8 || !double.TryParse(f[7], NumberStyles.Float, inv, out lo)
                        || !double.TryParse(f[8], NumberStyles.Float, inv, out hi) || !(hi > lo))
                    {
                        lo = double.NaN; hi = double.NaN;
                        problems.Add(where + key + ": lo and hi want two numbers, the second the larger - the row is read, without a span for its bar");
                    }
                }
                // A row that uses a key the app's own channels already have is the same channel -
                // it keeps that channel's id - but a row that merely reuses the key with a
                // different name or unit is this file's mistake.
                string rrId = "OBD" + pid.ToString("X2") + (count == bytes ? "" : Letters(offset, count));
                ParamDef mine;
                if (defined.TryGetValue(key, out mine))
                {
                    if (mine.Label != name || mine.Units != units)
                    {
                        problems.Add(where + "the key " + key + " is the app's \"" + mine.Label + "\" in \"" + mine.Units + "\"; a row that reuses it must carry that name and those units, not \"" + name + "\" in \"" + units + "\" - left out");
                        continue;
                    }
                    // A row reusing one of the app's own keys keeps that channel's id, not the OBD
                    // one.
                    rrId = mine.RrId;
                }
                else if (key == "ethanol" && (name != "Ethanol Concentration" || units != "%"))
                {
                    problems.Add(where + "the key ethanol is the app's \"Ethanol Concentration\" in \"%\"; a row that reuses it must carry that name and those units - left out");
                    continue;
                }
                string heading = name + " (" + units + ")";
                ObdPid already;
                // A later row for a key already in the table is the same channel read from another
                // PID. It must match the first row's name and units, and its heading is not
                // registered again.
                if (byKey.TryGetValue(key, out already))
                {
                    if (already.Def.Label != name || already.Def.Units != units)
                    {
                        problems.Add(where + "the key " + key + " is \"" + already.Def.Label + "\" in \"" + already.Def.Units + "\" on line " + already.Line + "; a second row for it is the same channel from another PID and must carry the same name and units - left out");
                        continue;
                    }
                    bool same = false;
                    foreach (ObdPid o in list) if (o.Key == key && o.Pid == pid) same = true;
                    if (same) { problems.Add(where + key + " is already read from PID " + pid.ToString("X2") + " - left out"); continue; }
                }
                else
                {
                    string taker;
                    // A heading may be shared only by the key that already owns it. A row for one
                    // of the app's own keys carries that key's heading by the check above.
                    if (headings.TryGetValue(heading, out taker) && taker != key && mine == null)
                    {
                        problems.Add(where + key + ": \"" + heading + "\" is already the heading of " + taker + ", and a pull cannot have two columns of one name - left out; change the name");
                        continue;
                    }
                    headings[heading] = key;
                }
                ObdPid entry = new ObdPid(pid, key, name, units, bytes, offset, count, formula, rrId, slow, lo, hi, line);
                list.Add(entry);
                // Only the first row for a PID or a key is kept in these maps, so later
                // comparisons always name the first line.
                if (!byPid.ContainsKey(pid)) byPid[pid] = entry;
                if (!byKey.ContainsKey(key)) byKey[key] = entry;
            }
            return list.ToArray();
        }

        static bool IsKey(string s)
        {
            // Only ASCII a-z, 0-9 and _, with a letter first. Upper case and other scripts fail.
            if (s.Length == 0 || s[0] < 'a' || s[0] > 'z') return false;
            foreach (char c in s) if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }

        // "4" is all four data bytes; "4 A" or "4 AB" is a named group of them, in the lettering
        // J1979 uses (A the first data byte, B the second ...).
        static bool ParseBytes(string text, out int bytes, out int offset, out int count, out string why)
        {
            bytes = 0; offset = 0; count = 0; why = null;
            string[] p = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 1 || p.Length > 2 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out bytes) || bytes < 1 || bytes > 0xFF)
            {
                why = "bytes is how many data bytes the car sends for the PID, 1 or more (and then, optionally, which of them: 4 AB), not \"" + text + "\"";
                return false;
            }
            // A bare count takes all the data bytes, and count > 4 below then refuses any PID of
            // more than four bytes that has no letters.
            if (p.Length == 1) { offset = 0; count = bytes; }
            else
            {
                string sel = p[1].ToUpperInvariant();
                for (int i = 0; i < sel.Length; i++)
                {
                    // Letters must rise by one each. Example: "AB" and "CD" pass, "AC" and "BA"
                    // fail. Lower case is accepted after ToUpperInvariant.
                    if (sel[i] < 'A' || sel[i] > 'Z' || (i > 0 && sel[i] != sel[i - 1] + 1))
                    {
                        why = "\"" + p[1] + "\" does not name data bytes the way J1979 does: letters that follow on from each other, A the first (AB, CD, B)";
                        return false;
                    }
                }
                offset = sel[0] - 'A'; count = sel.Length;
                // Example: "2 BC" is offset 1 and count 2, which reaches byte 3 of 2, so the row
                // is refused.
                if (offset + count > bytes) { why = "\"" + p[1] + "\" reaches past the " + bytes + " data byte(s) the PID is given"; return false; }
            }
            if (count > 4)
            {
                why = p.Length == 1
                    ? "a PID of " + bytes + " data bytes is not one number: say which of them the channel is (" + bytes + " AB, " + bytes + " CD ...)"
                    : "a channel is at most four bytes, not " + count;
                return false;
            }
            return true;
        }

        static string Letters(int offset, int count)
        {
            StringBuilder sb = new StringBuilder();
            // Example: offset 2 and count 2 give "CD".
            for (int i = 0; i < count; i++) sb.Append((char)('A' + offset + i));
            return sb.ToString();
        }

        // Every key a row may not take, and whose it is: the channels the app works out for
        // itself, the Subaru ones, the oil gauge's, the GPS meter's, the wideband's, the weather
        // station's and the app's own clock.
        static Dictionary<string, string> Reserved()
        {
            Dictionary<string, string> r = new Dictionary<string, string>();
            // Keys of Params.Raw are not in this map. A row may reuse them, as long as it carries
            // the same name and units.
            foreach (DerivedDef d in Params.Derived) r[d.Key] = "a channel the app works out for itself (" + d.Label + ")";
            foreach (ParamDef d in ParamsExt.Extended) r[d.Key] = "a Subaru channel read from one of COBB's RAM addresses (" + d.Label + ")";
            foreach (AuxChannel a in AuxDefs.Current) r[a.Key] = "the oil gauge's (defs\\aux-gauge.txt)";
            for (int i = 0; i < LogSet.GpsColumns.GetLength(0); i++) r[LogSet.GpsColumns[i, 0]] = "the GPS meter's";
            r["afr"] = "the wideband's";
            r["lambda"] = "the wideband's";
            r["da"] = "the weather station's density altitude";
            r["sidrive"] = "the Subaru SI-DRIVE switch's";
            r["run_s"] = "the app's own engine-running clock";
            return r;
        }

        // The heading every log column already gives itself, and the key it belongs to.
        static Dictionary<string, string> Headings()
        {
            Dictionary<string, string> h = new Dictionary<string, string>();
            foreach (ParamDef d in Params.Raw) h[d.Label + " (" + d.Units + ")"] = d.Key;
            foreach (ParamDef d in ParamsExt.Extended) h[d.Label + " (" + d.Units + ")"] = d.Key;
            foreach (DerivedDef d in Params.Derived) h[d.Label + " (" + d.Units + ")"] = d.Key;
            foreach (AuxChannel a in AuxDefs.Current) h[a.Label + " (" + a.Units + ")"] = a.Key;
            // Column 0 of a GPS row is its key and column 1 its heading. A heading given twice
            // here keeps the later key.
            for (int i = 0; i < LogSet.GpsColumns.GetLength(0); i++) h[LogSet.GpsColumns[i, 1]] = LogSet.GpsColumns[i, 0];
            h["Wideband AFR (AFR)"] = "afr";
            h["Wideband Lambda (lambda)"] = "lambda";
            h["Density Altitude (ft)"] = "da";
            h["Ethanol Concentration (%)"] = "ethanol";
            return h;
        }

        // The channel entries the table reads with, in row order, one per key. A key the table
        // reads from more than one PID is read from the first of them the ECU supports, or the
        // first row where it supports none.
        public static ParamDef[] For(ObdPid[] table, EcuInfo info)
        {
            List<ParamDef> defs = new List<ParamDef>();
            Dictionary<string, int> seen = new Dictionary<string, int>();
            Dictionary<string, bool> supported = new Dictionary<string, bool>();
            foreach (ObdPid o in table)
            {
                // A null info counts as supporting nothing, so each key takes its first row.
                bool yes = info != null && info.Supports(o.Def);
                int at;
                if (!seen.TryGetValue(o.Key, out at))
                {
                    seen[o.Key] = defs.Count;
                    defs.Add(o.Def);
                    if (yes) supported[o.Key] = true;
                }
                else if (yes && !supported.ContainsKey(o.Key))
                {
                    // The entry stays where the key first appeared; only which row fills it
                    // changes. Example: a key in rows for PIDs 10 and 22, when the car supports
                    // only 22, is read from 22 in the 10 row's place.
                    defs[at] = o.Def;
                    supported[o.Key] = true;
                }
            }
            return defs.ToArray();
        }
    }

    // The OBD-II link. One CAN id out (0x7DF, the broadcast), one id in (0x7E8 for an ECU that
    // answers alone); a stand-in board for the host tests, like the others.
    public class ObdLink : IEcuLink, IDisposable
    {
        public const byte MODE_DATA = 0x01;
        public const byte MODE_INFO = 0x09;
        public const byte PID_VIN = 0x02;
        public const byte REPLY_OFFSET = 0x40;     // positive reply = request + this

        // The most PIDs one request carries, and the most bytes one answer may hold.
        public const int MaxPidsPerRequest = 6;
        public const int MaxReplyBytes = 65;

        // Timeouts, in milliseconds.
        const uint FirstMs = 2000;    // the first answer after the adapter is opened
        const uint ProbeMs = 300;     // one PID at a time
        public string Name;
        const int Whole = 0;          // the answer read through without fault
        const int Unusable = 1;       // an answer given, but of no use: carried why
        const int NotOurs = 2;        // reads that are not this request's answers at all

        public bool LastReplyClean { get { return true; } }

        // Answers that came late or answered another request and were passed over: counted
        // rather than decoded, since a later request's answer is never mistaken for this one's.
        public int DiscardedReplies { get { return _discarded; } }

        // The most PIDs the next read packs into one request, fixed when the ECU is opened.
        public int PidsPerRequest { get { return _perRequest; } }

        public ObdLink(J2534Device dev, uint txId, uint rxId, ObdPid[] table, Action<string> log)
            : this((ISsm2Port)dev, txId, rxId, table, log) { _dev = dev; }

        public ObdLink(ISsm2Port port, uint txId, uint rxId, ObdPid[] table, Action<string> log)
        {
            _port = port;
            _txId = txId;
            _rxId = rxId;
            // A null log becomes a no-op, so _log is always safe to call.
            _log = log ?? delegate { };
            _table = table ?? new ObdPid[0];
            // Parse gives every row of one PID the same Bytes, so which row is written last makes
            // no difference.
            foreach (ObdPid o in _table) _bytes[o.Pid] = o.Bytes;
        }

        public string Describe()
        {
            string ids = string.Format("  [CAN {0:X3}/{1:X3}]", _txId, _rxId);
            return _dev == null ? Name ?? "OBD-II mode 01 over a stand-in port" + ids : "OBD-II mode 01 - " + _dev.VendorName + " via " + _dev.DllPath + ids;
        }

        public double BatteryVolts() { return _dev != null ? _dev.BatteryVolts() : StandInVolts; }

        // One request out: mode, then the PIDs.
        void Send(byte mode, byte[] pids, uint timeoutMs)
        {
            // Only the two requests this link ever makes: mode 01 over a read's PIDs and mode 09
            // PID 02 for the VIN at the end of Init. Anything else going out to a working engine
            // ECU is a mistake that cannot be undone.
            bool data = (mode == MODE_DATA) && pids.Length >= 1 && pids.Length <= MaxPidsPerRequest;
            bool info = (mode == MODE_INFO) && pids.Length == 1 && pids[0] == PID_VIN;
            // The check is made before the buffers are cleared, so a refused send leaves the port
            // untouched.
            if (!data && !info)
                throw new InvalidOperationException("the OBD-II link sends mode 01 requests and the one for the VIN, nothing else");
            byte[] msg = new byte[1 + pids.Length];
            msg[0] = mode;
            Array.Copy(pids, 0, msg, 1, pids.Length);
            // Replies still waiting from before are dropped here. Ones that arrive after the write
            // are counted by Discard instead.
            _port.ClearBuffers();
            _port.Write(_txId, msg, timeoutMs);
        }

        // A negative response to a mode: 7F, the mode, then the reason. The reason 78 is the
        // ECU's "still working on it", which is waited out rather than reported.
        static bool IsRefusal(byte[] r, byte mode) { return r.Length >= 2 && r[0] == 0x7F && r[1] == mode; }
        /// <summary>
        /// Only the reason byte is read here. Callers test IsRefusal first, so this applies only to
        /// a 7F for the mode in hand.
        /// </summary>
        static bool IsPending(byte[] r) { return r.Length >= 3 && r[2] == 0x78; }

        // The data of the answer to one request for one PID, or null when nothing answered in
        // time. Anything that is not the answer to that exact request is passed over, never
        // folded in.
        byte[] Single(byte mode, byte pid, uint timeoutMs)
        {
            Send(mode, new[] { pid }, timeoutMs);
            Stopwatch sw = Stopwatch.StartNew();
            long left = timeoutMs;
            while (left > 0)
            {
                byte[] r = _port.Read(_rxId, (uint)left);
                if (r == null) break;
                // The reply must echo the mode plus 40 and the same PID. A positive answer to any
                // other PID is only counted.
                if (r.Length >= 2 && r[0] == (byte)(mode + REPLY_OFFSET) && r[1] == pid)
                {
                    byte[] d = new byte[r.Length - 2];
                    Array.Copy(r, 2, d, 0, d.Length);
                    return d;
                }
                if (IsRefusal(r, mode))
                {
                    // Waiting on after 78 uses the same deadline; it is not restarted.
                    if (IsPending(r)) { /* not an answer: wait on */ }
                    else throw new ObdException("the ECU refused " + mode.ToString("X2") + " " + pid.ToString("X2") + ": " + DtcOps.Refusal(r));
                }
                else Discard(r);
                // left is worked out again from the time that has passed, so a pending 78 or a
                // passed-over reply does not stretch the wait past timeoutMs.
                left = timeoutMs - sw.ElapsedMilliseconds;
            }
            return null;
        }

        // One request out, up to PidsPerRequest PIDs, one answer back. Returns true when an ECU
        // answered, filling `got` with every (PID, data) pair the answer carries. An answer that
        // does not carry exactly this request's PIDs is passed over until one that does, and the
        // first unusable answer's reason is the one reported when none does.
        bool Exchange(int[] pids, uint timeoutMs, Dictionary<int, byte[]> got)
        {
            byte[] request = new byte[pids.Length];
            for (int i = 0; i < pids.Length; i++) request[i] = (byte)pids[i];
            Send(MODE_DATA, request, timeoutMs);
            Stopwatch sw = Stopwatch.StartNew();
            long left = timeoutMs;
            string report = null;
            while (left > 0)
            {
                byte[] r = _port.Read(_rxId, (uint)left);
                if (r == null) break;
                if (IsRefusal(r, MODE_DATA))
                {
                    if (IsPending(r)) { }   // not an answer: wait on
                    else throw new ObdException("the ECU refused the request for " + Names(pids) + ": " + DtcOps.Refusal(r));
                }
                else
                {
                    string why = null;
                    int takes = (r.Length >= 1 && r[0] == (byte)(MODE_DATA + REPLY_OFFSET)) ? Take(r, pids, got, out why) : NotOurs;
                    if (takes == Whole) return true;
                    // Only the first unusable reason is kept. Unusable answers are still passed
                    // over and the wait goes on, so a Whole answer arriving later still wins.
                    if (takes == Unusable && report == null) report = why;   // the closest the ECU comes to saying why
                    Discard(r);              // another request's answer, or one that came late
                }
                left = timeoutMs - sw.ElapsedMilliseconds;
            }
            // A request that got only unusable answers throws. One that got nothing at all returns
            // false, and ReadAddresses turns that into null.
            if (report != null) throw new ObdException(report);
            return false;
        }

        // Takes an answer apart into its PIDs and their data.
        //
        // The answer is each PID followed by its data, end to end, with nothing between them, so
        // the data length defs\obd-pids.txt gives a PID is what finds the next one. An answer that
        // does not start with one of the request's PIDs is NotOurs. One that then has a PID the
        // request did not ask for, or a PID twice, runs short of a PID's data, or leaves out a
        // PID that was asked for is Unusable, with why, and nothing in it is kept. Only a Whole
        // answer is copied into `got`.
        int Take(byte[] r, int[] pids, Dictionary<int, byte[]> got, out string why)
        {
            why = null;
            Dictionary<int, byte[]> now = new Dictionary<int, byte[]>();
            int at = 1;
            int done = -1;     // the last PID the answer carried: named when the answer goes out of step
            // at starts past the 41 reply byte. Example, asking for 0C (2 bytes) and 0D (1 byte):
            // 41 0C 1A F8 0D 32 gives 0C = 1A F8 and 0D = 32, and the answer is Whole.
            while (at < r.Length)
            {
                int p = r[at];
                if (Array.IndexOf(pids, p) < 0 || now.ContainsKey(p))
                {
                    // Out of step before any PID was taken means the answer starts with a PID this
                    // request did not ask for, so it belongs to another request and is only
                    // counted. Out of step later is an answer to this request that cannot be
                    // split.
                    if (now.Count == 0) return NotOurs;
                    why = "the answer to " + Names(pids) + " goes out of step after PID " + done.ToString("X2") + " (" + Ssm2CanLink.Hex(r) + "): a PID in it does not carry the number of data bytes defs\\" + ObdPids.FileName + " gives it";
                    return Unusable;
                }
                // Every PID here was checked against the request, and Plan only sends PIDs that
                // are in _bytes, so the lookup finds a length. That one length per PID is also why
                // Parse refuses two rows that give one PID different byte counts.
                int len = _bytes[p];    // the data bytes defs\obd-pids.txt gives this PID
                if (at + 1 + len > r.Length)
                {
                    why = "PID " + p.ToString("X2") + " came " + (at + 1 + len - r.Length) + " byte(s) short of the " + len + " defs\\" + ObdPids.FileName + " gives it, in the answer to " + Names(pids) + " (" + Ssm2CanLink.Hex(r) + ")";
                    return Unusable;
                }
                byte[] data = new byte[len];
                Array.Copy(r, at + 1, data, 0, len);
                now[p] = data;
                done = p;
                at += 1 + len;
            }
            if (now.Count == 0) return NotOurs;
            if (now.Count < pids.Length)
            {
                // Every PID asked for has to come back; name the ones that did not.
                StringBuilder lost = new StringBuilder();
                foreach (int p in pids) if (!now.ContainsKey(p))
                    lost.Append(lost.Length > 0 ? ", " : "").Append(p.ToString("X2"));
                why = "the answer to " + Names(pids) + " left out PID " + lost + " (" + Ssm2CanLink.Hex(r) + ")";
                return Unusable;
            }
            foreach (KeyValuePair<int, byte[]> v in now) got[v.Key] = v.Value;
            return Whole;
        }

        static string Names(int[] pids)
        {
            // The 01 shown first is the mode, so the text reads like the request on the wire.
            StringBuilder sb = new StringBuilder("01");
            foreach (int p in pids) sb.Append(' ').Append(p.ToString("X2"));
            return sb.ToString();
        }

        void Discard(byte[] r)
        {
            _discarded++;
            if (!_saidDiscard)
            {
                _saidDiscard = true;
                _log("OBD-II     a reply was passed over: " + Ssm2CanLink.Hex(r) + " - it is not the answer to the request in hand (another tester on the same ids, or an earlier answer arriving late). Such replies are counted and never decoded.");
            }
            else for (int next = 10; _discarded >= next && next > 0; next *= 10)
                if (_discarded == next) _log("OBD-II     " + _discarded + " replies passed over so far on this connection (not the answer to the request in hand)");
        }

        // Opens the link: lists the PIDs the car supports (00, 20, 40 ...), asks each PID both
        // the car and defs\obd-pids.txt know once on its own, finds whether the ECU answers
        // several PIDs in one request, and reads the VIN if it is there. A PID the car does not
        // list, or answers wrongly, is struck from the map and not asked of it again.
        public EcuInfo Init()
        {
            if (_table.Length == 0) throw new ObdException("ecu_protocol=obd2, and defs\\" + ObdPids.FileName + " gave no PIDs to read (logs\\app.log says why) - nothing was asked of the car");
            byte[] page = List(0x00, FirstMs);
            if (page == null) throw new ObdException(string.Format("no answer to OBD-II mode 01 PID 00 on CAN {0:X3}/{1:X3}. "
                + "This build reaches an OBD-II car only on CAN with 11-bit ids at 500 kbit/s: a car that uses 29-bit ids or 250 kbit/s, or a K-line car, "
                + "cannot be reached yet (ecu_protocol=obd2 in settings.txt).", _txId, _rxId));
            // Opened already: the same answer as the first time.
            if (_info != null) return _info;
            List<byte> supported = new List<byte>(page);
            _log("OBD-II     PIDs 01-20 the car lists: " + Ssm2CanLink.Hex(page));
            // The lowest bit of the last byte of each page is the list PID 20 above it. Example:
            // page 00 ending in 0x01 means PID 20 is listed, so PIDs 21-40 are asked for next. The
            // loop stops after page E0.
            for (int pid = 0x20; pid <= 0xE0 && (supported[supported.Count - 1] & 0x01) != 0; pid += 0x20)
            {
                byte[] more = null;
                string why = "did not answer it";
                try { more = List((byte)pid, 1000); }
                catch (ObdException e) { why = e.Message; }
                if (more == null) { _log(string.Format("OBD-II     the car says it has PIDs above {0:X2} and then {1}: nothing above {0:X2} is read", pid, why)); break; }
                supported.AddRange(more);
                _log(string.Format("OBD-II     PIDs {0:X2}-{1:X2} the car lists: {2}", pid + 1, pid + 0x20, Ssm2CanLink.Hex(more)));
            }
            byte[] map = supported.ToArray();
            string raw = Ssm2CanLink.Hex(map);

            // The PIDs this table asks for and the car lists. A PID the car lists and then does
            // not answer properly is struck for the session.
            List<int> wanted = new List<int>();
            HashSet<int> asked = new HashSet<int>();
            foreach (ObdPid o in _table)
            {
                // A PID read by several rows is probed only once.
                if (!asked.Add(o.Pid)) continue;
                // A PID past the pages read counts as not listed, since Listed checks the index
                // against the map length.
                if (!Listed(map, o.Pid)) continue;
                string why = null;
                byte[] probe = null;
                try
                {
                    probe = Single(MODE_DATA, (byte)o.Pid, ProbeMs);
                    if (probe == null) why = "did not answer when asked for it";
                }
                catch (ObdException e) { why = e.Message; }
                // A probe that answers with a different length than the table gives would put
                // every packed answer out of step in Take, so the PID is struck instead.
                if (why == null && probe.Length != o.Bytes) why = "answered with " + probe.Length + " data byte(s) where defs\\" + ObdPids.FileName + " says " + o.Bytes;
                if (why == null) wanted.Add(o.Pid);
                else
                {
                    // Struck PIDs are cleared in the map that Init returns as InitBytes, so the
                    // rest of the session sees them as unsupported.
                    Strike(map, o.Pid);
                    _log(string.Format("OBD-II     PID {0:X2} ({1}) is not read: the car lists it and {2}", o.Pid, o.Def.Label, why));
                }
            }
            _perRequest = MaxPidsPerRequest;
            int[] probeSet = null;
            // The first planned request with two or more PIDs is the test. When none holds two,
            // packing is never tried and stays at six.
            foreach (int[] r in Requests(wanted, _bytes, MaxPidsPerRequest, MaxReplyBytes))
                if (r.Length >= 2) { probeSet = r; break; }
            if (probeSet != null)
            {
                // A packed request is tried twice; a timeout, a refusal or a bad answer both
                // times sets the link to one PID a request.
                string why = null;
                for (int tries = 0; tries < 2; tries++)
                {
                    // The answer is thrown away; only whether a whole answer came back matters.
                    try { why = Exchange(probeSet, 500, new Dictionary<int, byte[]>()) ? null : "it did not answer"; }
                    catch (ObdException e) { why = e.Message; }
                    if (why == null) break;
                }
                if (why != null)
                {
                    _perRequest = 1;
                    _log("OBD-II     this ECU does not answer several PIDs in one request (" + why + "): one PID a request from here on, which is slower");
                }
            }

            string vin = null;
            // Every exception is swallowed. The ECU id is then plain OBD2.
            try { vin = Vin(); } catch (Exception) { } // a missing VIN is not a fault
            return _info = new EcuInfo { BitmapOffset = 0, InitBytes = map, RawHex = raw,
                                         EcuId = vin == null ? "OBD2" : "OBD2 " + vin };
        }

        // One request for a set of supported PIDs, validated: the first four bytes of the answer.
        byte[] List(byte pid, uint timeoutMs)
        {
            byte[] r = Single(MODE_DATA, pid, timeoutMs);
            if (r == null) return null;
            // Only the first four bytes are kept, so every page adds exactly four bytes to the map
            // and ByteIndex lines up across pages.
            if (r.Length < 4) throw new ObdException("PID " + pid.ToString("X2") + ", a list of supported PIDs, answered with " + r.Length + " byte(s) and not 4");
            byte[] map = new byte[4];
            Array.Copy(r, 0, map, 0, 4);
            return map;
        }

        static bool Listed(byte[] map, int pid)
        {
            int i = ObdPids.ByteIndex(pid);
            // The index check keeps a PID beyond the pages read from indexing past the map.
            return i < map.Length && ((map[i] & (1 << ObdPids.Bit(pid))) != 0);
        }

        static void Strike(byte[] map, int pid)
        {
            int i = ObdPids.ByteIndex(pid);
            if (i < map.Length) map[i] &= (byte)~(1 << ObdPids.Bit(pid));
        }

        // The VIN: mode 09 PID 02, the last seventeen bytes of its answer; null where they are
        // not there or are not capital letters and digits.
        string Vin()
        {
            byte[] r = Single(MODE_INFO, PID_VIN, 1000);
            // Fewer than seventeen bytes, or any byte outside 0-9 and A-Z, gives null rather than
            // a partial VIN.
            if (r == null || r.Length < 17) return null;
            StringBuilder sb = new StringBuilder(17);
            for (int i = r.Length - 17; i < r.Length; i++)
            {
                char c = (char)r[i];
                if ((c < '0' || c > '9') && (c < 'A' || c > 'Z')) return null;
                sb.Append(c);
            }
            return sb.ToString();
        }

        // The PIDs packed into the requests one read sends: in order, a request taking PIDs
        // until it has `maxPids` of them or its answer would pass `maxReply` bytes, and never
        // one that holds none. Pure, so the tests pin the packing without a board.
        public static List<int[]> Requests(IList<int> pids, IDictionary<int, int> bytes, int maxPids, int maxReply)
        {
            List<int[]> groups = new List<int[]>();
            List<int> group = new List<int>();
            int answer = 1;     // the ECU answers 41 + one echo per PID;
            int len;            // an answer carries each PID's OWN data - its length in the table
            foreach (int pid in pids)
            {
                // A PID with no length in the map counts only its echo byte.
                if (!bytes.TryGetValue(pid, out len)) len = 0;
                // The group is cut only when it already holds a PID, so a single PID whose answer
                // passes maxReply still goes out in a request of its own. Example with 0C of 2
                // bytes, 0D of 1 and 05 of 1, maxPids 2: [0C, 0D] then [05].
                if (group.Count > 0 && (group.Count >= maxPids || answer + 1 + len > maxReply))
                {
                    groups.Add(group.ToArray());
                    group.Clear();
                    answer = 1;
                }
                group.Add(pid);
                answer += 1 + len;
            }
            if (group.Count > 0) groups.Add(group.ToArray());
            return groups;
        }

        // The requests a set of addresses comes to: each PID once, packed. Fills in which PID
        // and which data byte each address is, when asked to.
        int[][] Plan(int[] addresses, int[] pidOf, int[] indexOf)
        {
            List<int> pids = new List<int>();
            for (int i = 0; i < addresses.Length; i++)
            {
                int a = addresses[i];
                // Every address is checked before anything is sent, so a bad address throws with
                // nothing asked of the car.
                if (!ObdPids.IsAddress(a))
                    throw new ObdException(string.Format("0x{0:X6} is a Subaru SSM2 address and this is an OBD-II session "
                        + "(ecu_protocol=obd2 in settings.txt), which reads PIDs only - nothing was asked of the car", a));
                int pid = ObdPids.PidOf(a);
                int idx = ObdPids.IndexOf(a);
                int len;
                if (!_bytes.TryGetValue(pid, out len))
                    throw new ObdException("PID " + pid.ToString("X2") + " is not in defs\\" + ObdPids.FileName + ", so how many bytes it answers with is not known - nothing was asked of the car");
                // idx counts from 0, so the message's byte number is idx + 1.
                if (idx >= len)
                    throw new ObdException("PID " + pid.ToString("X2") + " has " + len + " data byte(s) in defs\\" + ObdPids.FileName + ", and byte " + (idx + 1) + " of it was asked for");
                if (pidOf != null) { pidOf[i] = pid; indexOf[i] = idx; }
                // Each PID is asked once, in the order its first address came.
                if (!pids.Contains(pid)) pids.Add(pid);
            }
            // After Init finds no packing, _perRequest is 1 and every PID goes in its own request.
            return Requests(pids, _bytes, _perRequest, MaxReplyBytes).ToArray();
        }

        // The number of requests one read sends.
        public int RequestCount(int[] addresses) { return Plan(addresses, null, null).Length; }

        // Reads the data bytes the addresses name, one per address in the order asked. Null when
        // an exchange did not answer, which the caller drops the channels on rather than
        // trusting a part of them.
        public byte[] ReadAddresses(int[] addresses)
        {
            return ReadAddresses(addresses, 500);
        }

        public byte[] ReadAddresses(int[] addresses, uint timeoutMs)
        {
            int[] pidOf = new int[addresses.Length];
            int[] indexOf = new int[addresses.Length];
            int[][] groups = Plan(addresses, pidOf, indexOf);
            Dictionary<int, byte[]> got = new Dictionary<int, byte[]>();
            foreach (int[] group in groups)
                if (!Exchange(group, timeoutMs, got)) return null;
            byte[] data = new byte[addresses.Length];
            // Every PID in got came from a Whole answer of the length the table gives, and Plan
            // kept idx below that length. Each address gives one byte, so a channel of several
            // bytes is several addresses.
            for (int i = 0; i < data.Length; i++) data[i] = got[pidOf[i]][indexOf[i]];
            return data;
        }

        // Says how many replies were passed over, and closes the board this link opened.
        public void Dispose()
        {
            if (_discarded > 0)
            {
                // A log that throws here must not stop the board from being closed.
                try { _log("OBD-II     " + _discarded + " repl" + (_discarded == 1 ? "y" : "ies") + " passed over on this connection (not the answer to the request in hand)"); }
                catch { }
            }
            if (_dev != null) _dev.Dispose();
        }

        bool _saidDiscard;
        int _discarded;
        int _perRequest = MaxPidsPerRequest;
        readonly Dictionary<int, int> _bytes = new Dictionary<int, int>();
        J2534Device _dev;        // only when the other constructor opened a board
        ISsm2Port _port;         // the port in use: a J2534 board, or a stand-in in the host tests
        uint _txId;              // the CAN id requests go out on
        uint _rxId;              // and the id the answer comes back on (usually 0x7E8)
        Action<string> _log;
        public double StandInVolts = double.NaN;   // host tests only
        ObdPid[] _table;
        EcuInfo _info;          // what Init found, kept for a second call
    }
}
