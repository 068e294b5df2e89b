using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZendeRio {
    // A diagnostic trouble code. 'Kind' says which ECU list it came from: a code can be held by
    // more than one of them at once.
    public class Dtc {
        public string Code;      // P0301
        public string Kind;      // stored | pending | permanent
        public override string ToString() { return Code + "  (" + Kind + ")"; }
    }

    // What the ECU's check-engine status reports (service 01 PID 01).
    public class EcuStatus {
        public bool Read;                               // did we get an answer at all?
        public bool MilOn;                              // is the check engine lamp commanded on?
        public int DtcCount;                            // how many stored codes the ECU itself counts
        public string Raw;                              // the reply bytes, for the log
        public List<string> MonitorsIncomplete = new List<string>();
    }

    // Reads Subaru's own name for each code, from defs\dtc-sti-2015.tsv - the trouble code list
    // of the 2015 WRX STI factory service manual. That file is code / name / the manual page,
    // one tab-separated line each.
    public static class DtcNames {

        // Where the file has to be - one path, here and nowhere else.
        public static string FilePath {
            get { return Paths.Defs("dtc-sti-2015.tsv"); }
        }

        private static Dictionary<string, string[]> _names;

        public static int Count { get { Ensure(); return _names.Count; } }

        public static void Load(string path) {
            // Keys are matched ignoring case, so "p0301" finds "P0301". If a code appears twice,
            // its later line wins.
            Dictionary<string, string[]> map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            try {
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path)) {
                        string[] p = line.Split('\t');
                        if (p.Length < 2) continue;
                        string c = p[0].Trim();
                        if (c.Length != 5 || c == "code") continue;     // the header row isn't a code
                        map[c] = new string[] { p[1].Trim(), p.Length > 2 ? p[2].Trim() : "" };
                    }
            } catch { }
            _names = map;
        }

        private static void Ensure() { if (_names == null) Load(FilePath); }

        public static bool TryGet(string code, out string name, out string page) {
            Ensure();
            string[] e;
            if (code != null && _names.TryGetValue(code, out e)) { name = e[0]; page = e[1]; return true; }
            name = page = null;
            return false;
        }

        public static string Describe(string code) {
            string n, p;
            if (TryGet(code, out n, out p))
                return n + (String.IsNullOrEmpty(p) ? "" : "   (manual " + p + ")");
            // A count of zero is taken to mean the file is missing. An empty or unreadable file is
            // reported the same way.
            return Count == 0 ? "no names: defs\\dtc-sti-2015.tsv is missing"
                              : "not in the 2015 STI manual's list - look it up";
        }
    }

    // Reads and clears trouble codes over the OBD services 03 / 07 / 0A and 04.
    public static class DtcOps {

        /// <summary>
        /// Request's wording for a 7F 11 / 12 reply must start with exactly this text, because Read
        /// tells "not kept" apart from other refusals by the prefix.
        /// </summary>
        private const string NotKept = "this ECU does not keep that list";

        // --- check engine status (service 01 PID 01) ---------------

        public static EcuStatus ReadStatus(ISsm2Port dev, uint txId, uint rxId) {
            return ReadStatus(dev, txId, rxId, 1500);
        }

        // readMs is how long to wait for the ECU's 41 01. A caller that is rechecking repeatedly
        // can pass a shorter one.
        public static EcuStatus ReadStatus(ISsm2Port dev, uint txId, uint rxId, int readMs) {
            string why;
            return ParseStatus(Request(dev, txId, rxId, new byte[] { 0x01, 0x01 }, 0x41, readMs, out why));
        }

        // Byte A: bit 7 = MIL on, bits 0-6 = number of stored codes.
        // Byte B: support bit i and incomplete bit i+4 per monitor - both set = not yet complete.
        public static EcuStatus ParseStatus(byte[] d) {
            EcuStatus s = new EcuStatus();
            // After the 41 is stripped, d[0] must be the PID echo 01 and four data bytes must
            // follow. Otherwise Read stays false and the status is not shown.
            if (d == null || d.Length < 5 || d[0] != 0x01) return s;   // not our reply
            byte a = d[1], b = d[2];
            // C says which of the other monitors are supported, D which of them are not complete.
            byte c = d[3], e = d[4];
            s.Raw = BitConverter.ToString(d, 0, Math.Min(d.Length, 5)).Replace('-', ' ');
            s.MilOn = (a & 0x80) != 0;
            // For example, A = 0x83 gives the lamp on and 3 stored codes.
            s.DtcCount = a & 0x7f;
            // For example, B = 0x11 means bit 0 is supported and bit 4 is set, so Misfire is
            // incomplete. A supported monitor with its bit i+4 clear is complete.
            for (int i = 0; i < MONITORS_B.Length; i++) if ((b & (1 << i)) != 0 && (b & (1 << (i + 4))) != 0) s.MonitorsIncomplete.Add(MONITORS_B[i]);
            for (int i = 0; i < MONITORS_C.Length; i++) if ((c & (1 << i)) != 0 && (e & (1 << i)) != 0) s.MonitorsIncomplete.Add(MONITORS_C[i]);
            s.Read = true;
            return s;
        }

        // --- read all lists (03 / 07 / 0A) -------------------------

        // Whether every list asked for actually answered - so an empty result can be met as
        // "none", and a failed read as a failure.
        public static bool LastReadComplete { get; private set; }

        // What the lists said that is not a code: lists the ECU does not keep, failed reads and
        // counts that disagree with the codes sent.
        public static List<string> LastReadNotes { get { return new List<string>(_notes); } }

        /// <summary>
        /// The notes and the completion flag are replaced only after all three lists are read.
        /// Describe reads them, so call it after the ReadAll that produced its codes.
        /// </summary>
        public static List<Dtc> ReadAll(ISsm2Port dev, uint txId, uint rxId) {
            List<Dtc> all = new List<Dtc>();
            List<string> notes = new List<string>();
            bool complete = true;
            all.AddRange(Read(dev, txId, rxId, 0x03, "stored",    ref complete, notes));
            all.AddRange(Read(dev, txId, rxId, 0x07, "pending",   ref complete, notes));
            all.AddRange(Read(dev, txId, rxId, 0x0A, "permanent", ref complete, notes));
            _notes = notes;
            LastReadComplete = complete;
            return all;
        }

        /// <summary>
        /// The state check below relies on the text Request builds for 7F xx 11 / 12 starting with
        /// NotKept. If the two strings stop matching, a list the ECU does not keep is counted as a
        /// failed read.
        /// </summary>
        private static List<Dtc> Read(ISsm2Port dev, uint txId, uint rxId, byte mode, string kind, ref bool ok, List<string> notes) {
            List<Dtc> list = new List<Dtc>();
            string why;
            byte[] r = Request(dev, txId, rxId, new byte[] { mode }, (byte)(mode + 0x40), 1500, out why);
            string pre = kind + " codes (mode " + mode.ToString("X2") + "): ";
            if (r == null || r.Length < 1) {
                // An ECU that says it does not keep this list is only noted; any other failure
                // leaves the read incomplete.
                if (why == null)        { ok = false; notes.Add(pre + "the ECU did not answer"); }
                else if (why.StartsWith(NotKept)) notes.Add(pre + why);
                else                    { ok = false; notes.Add(pre + why); }
                return list;
            }
            // The count comes first, then two bytes per code. The loop reads at most n entries,
            // and an odd trailing byte is never read.
            int n = r[0];                                       // reply: how many codes follow, then 2 bytes each
            // Zero entries inside the first n are skipped but still use up a slot, so they are not
            // counted as missing.
            for (int i = 1; i + 1 < r.Length && ((i - 1) / 2) < n; i += 2) {
                int raw = (r[i] << 8) | r[i + 1];
                if (raw == 0) continue;                         // padding - what the protocol uses to fill a
                                                                // message, so a zero entry is never a code
                list.Add(new Dtc { Code = Decode(raw), Kind = kind });
            }

            // Check that the count agrees with the codes sent. A count beyond what was sent is a
            // reply cut short, so what is missing has to be said rather than left out.
            int sent = (r.Length - 1) / 2;
            if (sent < n) {
                ok = false;
                int cut = n - sent;
                notes.Add(pre + "the ECU said " + n + " and sent " + sent
                    + " - the reply was cut short, and " + cut + " code" + (cut == 1 ? " is" : "s are") + " missing here");
            } else {
                int shown = 0;
                // This scans only the entries after the first n. Nonzero ones are reported but not
                // listed, and they make the read incomplete.
                for (int i = 1 + 2 * n; i + 1 < r.Length; i += 2)
                    if (((r[i] << 8) | r[i + 1]) != 0) shown++;
                if (shown > 0) {
                    ok = false;
                    notes.Add(pre + "the ECU said " + n + " and sent " + shown + " more after " + (n == 1 ? "it" : "them")
                        + " - not shown, as nothing says " + (shown == 1 ? "it is a code" : "they are codes"));
                }
            }
            return list;
        }

        // SAE J1979 DTC encoding: 2 bits of system letter, 2 bits of first digit, 12 bits of the rest.
        public static string Decode(int raw) {
            // For example, 0x0301 gives P (the top bits are 00), d1 = 0 and the rest is 301, which
            // makes "P0301". 0x4123 gives C0123.
            char letter = "PCBU"[(raw >> 14) & 0x3];
            int d1 = (raw >> 12) & 0x3;
            int rest = raw & 0xFFF;
            return string.Format("{0}{1}{2:X3}", letter, d1, rest);
        }

        // --- clear ---------------------------------------------------

        // Dangerous: wipes freeze-frame data and readiness, and is only valid with the engine
        // off. The caller owns the confirmation. Returns true only on a positive 44 response.
        public static bool Clear(ISsm2Port dev, uint txId, uint rxId, out string detail) {
            string why;
            byte[] r = Request(dev, txId, rxId, new byte[] { 0x04 }, 0x44, 1500, out why);
            // Any non-null result means a 44 matched. A refusal or a timeout leaves r null.
            if (r != null) { detail = "ECU acknowledged the clear (44)."; return true; }
            detail = (why == null ? "No positive acknowledgement."
                                  : "The ECU did not acknowledge the clear: " + why + ".")
                     + " Codes may not have been cleared - read them back.";
            return false;
        }

        // A negative response reported in words: the raw bytes followed by the name of the NRC.
        public static string Refusal(byte[] r) {
            string raw = BitConverter.ToString(r, 0, Math.Min(r.Length, 3)).Replace('-', ' ');
            // A reply shorter than three bytes has no NRC to name, so only its bytes are shown.
            if (r.Length < 3) return raw;
            string name;
            switch (r[2]) {
                case 0x10: name = "general reject"; break;
                case 0x11: name = "service not supported"; break;
                case 0x12: name = "sub-function not supported"; break;
                case 0x13: name = "wrong message length or format"; break;
                case 0x21: name = "busy - repeat the request"; break;
                case 0x22: name = "conditions not correct"; break;
                case 0x31: name = "request out of range"; break;
                case 0x33: name = "security access denied"; break;
                case 0x78: name = "received - the answer is still to come"; break;
                case 0x7f: name = "service not supported in this session"; break;
                default:   name = "code " + r[2].ToString("X2"); break;
            }
            return raw + " (" + name + ")";
        }

        // --- shared plumbing -----------------------------------------

        // Sends a request and returns the positive response's data with the service id stripped, or
        // null. Looks through every answer to the right address: frames from other traffic on the
        // same id pair can arrive first, and reading only the next one would misreport the response.
        // 0x78 (response pending) means keep waiting; 0x11 / 0x12 mean the ECU does not keep that
        // list; any other negative response is reported as a refusal.
        private static byte[] Request(ISsm2Port dev, uint txId, uint rxId, byte[] payload, byte expect, int readMs, out string said) {
            said = null;
            try {
                // Frames left over from earlier traffic are dropped before sending, so they can't
                // be taken as the answer to this request.
                dev.ClearBuffers();
                dev.Write(txId, payload, 1000);
                Stopwatch sw = Stopwatch.StartNew();
                bool pending = false;
                int junk = 0;
                string junkFirst = null;
                while (true) {
                    // The time left is counted from the single Write, not from the last frame.
                    // Other frames and 78 replies never extend the wait beyond readMs.
                    long left = readMs - sw.ElapsedMilliseconds;
                    byte[] f = left > 0 ? dev.Read(rxId, (uint)left) : null;
                    if (f == null) {
                        if (pending) said = "it said the answer was still to come (7F " + payload[0].ToString("X2") + " 78) and none had come " + readMs + " ms later";
                        else if (junk > 0) said = "no answer to this request; " + junk + " other repl" + (junk == 1 ? "y" : "ies") + " came instead, the first: " + junkFirst;
                        return null;
                    }
                    // For a two-byte request such as 01 01, the reply must also echo the PID. A
                    // one-byte service like 03 is matched on its response id only, e.g. 43 for 03.
                    if (f.Length >= 1 && f[0] == expect
                        && (payload.Length < 2 || (f.Length >= 2 && f[1] == payload[1]))) {
                        byte[] data = new byte[f.Length - 1];
                        Array.Copy(f, 1, data, 0, data.Length);
                        return data;
                    }
                    // Only a refusal of this service counts. A 7F naming another service is
                    // treated as other traffic below.
                    if (f.Length >= 2 && f[0] == 0x7f && f[1] == payload[0]) {
                        if (f.Length >= 3 && f[2] == 0x78) { pending = true; continue; }   // still working on it
                        bool notKept = f.Length >= 3 && (f[2] == 0x11 || f[2] == 0x12);
                        said = (notKept ? "this ECU does not keep that list - it answered "
                                        : "the ECU refused it: ") + Refusal(f);
                        return null;
                    }
                    junk++;                                                       // some other frame - keep looking
                    if (junkFirst == null)
                        junkFirst = BitConverter.ToString(f, 0, Math.Min(f.Length, 8)).Replace('-', ' ');
                }
            } catch { return null; }
        }

        public static string Describe(List<Dtc> codes, EcuStatus st) {
            StringBuilder sb = new StringBuilder();
            List<string> notes = LastReadNotes;

            // A read that did not complete is said first, with what went wrong.
            if (!LastReadComplete) {
                sb.AppendLine("THE ECU DID NOT GIVE EVERY LIST - what follows is incomplete.");
                foreach (string n in notes) sb.AppendLine("  " + n);
                sb.AppendLine("Check the adapter and the key, then read them again.").AppendLine();
            }

            if (st != null && st.Read) {
                sb.AppendLine("Check engine light: " + (st.MilOn ? "ON" : "off"));
                sb.AppendLine("ECU reports " + st.DtcCount + " stored code(s)");
                if (st.MonitorsIncomplete.Count > 0)
                    sb.AppendLine("Readiness monitors not complete: " + String.Join(", ", st.MonitorsIncomplete.ToArray()));
            }
            string there = "";
            // When the read is complete, the only notes left are lists the ECU does not keep.
            if (LastReadComplete) foreach (string n in notes) there += "Not read: " + n + Environment.NewLine;
            if (codes.Count == 0) {
                sb.AppendLine();
                sb.AppendLine("No trouble codes.");
                if (there.Length > 0) sb.AppendLine().Append(there);
                return sb.ToString();
            }
            sb.AppendLine();
            foreach (Dtc d in codes) sb.AppendLine("  " + d.Code + "  (" + d.Kind + ")   " + DtcNames.Describe(d.Code));
            if (there.Length > 0) sb.AppendLine().Append(there);
            if (codes.Exists(delegate (Dtc d) { return d.Kind == "permanent"; })) {
                sb.AppendLine();
                sb.AppendLine("Permanent codes cannot be cleared by any tool. The ECU erases them");
                sb.AppendLine("itself once the fault has stayed away over a full drive cycle.");
            }
            sb.AppendLine();
            sb.AppendLine("Names are Subaru's, from the 2015 WRX STI factory service manual's list of");
            sb.AppendLine("trouble codes; the page is where its diagnostic procedure starts. A code not");
            sb.AppendLine("in that list is shown as a number only - never with a guessed name.");
            return sb.ToString();
        }

        // Readiness monitors by bit. Byte B holds the first three (support bit i, incomplete bit i+4).
        // Bytes C and D hold the rest: bit i of C = supported, bit i of D = not complete.
        private static readonly string[] MONITORS_B = { "Misfire", "Fuel system", "Components" };
        private static readonly string[] MONITORS_C = { "Catalyst", "Heated catalyst", "Evaporative system",
            "Secondary air", "A/C refrigerant", "Oxygen sensor", "Oxygen sensor heater", "EGR system" };

        // The last read's notes.
        private static List<string> _notes = new List<string>();
    }
}
