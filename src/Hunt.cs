using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZendeRio
{
    /// <summary>
    /// Reads a set of ECU addresses over and over while the driver steps SI-DRIVE through a timed
    /// schedule, then looks for a byte, or a single bit, whose value depends only on the mode being
    /// held. Run.Execute drives the capture and calls Narrow whenever a new window starts. Analyse
    /// judges the whole capture afterwards, and Report turns its Result into text.
    /// </summary>
    public static class Hunt
    {
        // the three SI-DRIVE modes, in the order their values are kept: I, S, S#
        public static readonly string[] Modes = { "I", "S", "S#" };

        // a candidate has to be read like this before it is trusted
        public const int MinSamplesPerMode = 4;   // reads of each mode
        /// <summary>
        /// Analyse checks both limits for every mode: reads are summed over all windows of that
        /// mode, and a window counts only if at least one read landed in it after its settling
        /// skip.
        /// </summary>
        public const int MinWindowsPerMode = 2;   // in at least two separate windows

        /// <summary>
        /// Any exception from Console.Beep is swallowed, so a machine without a usable console or
        /// speaker still runs the hunt; the tones are 880 Hz then 1320 Hz, 250 ms each.
        /// </summary>
        public static void Beep()
        {
            try { Console.Beep(880, 250); Console.Beep(1320, 250); } catch { }
        }

        // which of MODES a window belongs to.
        public static int ModeIndex(string mode)
        {
            // A linear search: any string not in Modes, null included, gives -1, and the analysis
            // then counts that window towards no mode.
            for (var i = 0; i < Modes.Length; i++)
                if (Modes[i] == mode) return i;
            return -1;
        }

        // --------------------- the sequence of modes -------------------------
        public class Window
        {
            /// <summary>
            /// Compared by plain string equality with the entries of Modes.
            /// </summary>
            public string Mode;
            /// <summary>
            /// Seconds since the start of the run; the window covers Start up to but not including
            /// End.
            /// </summary>
            public double Start;
            public double End;
        }

        public class Schedule
        {
            /// <summary>
            /// Lays the windows end to end from zero, each starting where the previous one ended:
            /// modes I, S with holds 8, 8 give I 0-8 and S 8-16. holds needs at least as many
            /// entries as modes; extra entries are ignored.
            /// </summary>
            public static Schedule Of(string[] modes, double[] holds)
            {
                var s = new Schedule();
                var t = 0d;
                for (var i = 0; i < modes.Length; i++) { s.Windows.Add(new Window { Mode = modes[i], Start = t, End = t + holds[i] }); t += holds[i]; }
                return s;
            }
            /// <summary>
            /// Of appends the windows in time order, which Narrow and Execute rely on when they
            /// treat the first n entries as the n earliest windows.
            /// </summary>
            public readonly List<Window> Windows = new List<Window>();

            // how many windows, and how many seconds, a mode got in total
            public void Census(string mode, out int windows, out double seconds)
            {
                // Every window of the mode counts, however short it is; Report uses only the
                // window count, which for the quick schedule is I 3, S 2, S# 2.
                windows = 0; seconds = 0;
                foreach (var w in Windows) if (w.Mode == mode) { windows++; seconds += w.End - w.Start; }
            }

            /// <summary>
            /// Compares by reference, so it finds the very Window object that Current returned; a
            /// null argument gives -1.
            /// </summary>
            public int IndexOf(Window w)
            {
                for (var i = 0; i < Windows.Count; i++) if (ReferenceEquals(Windows[i], w)) return i;
                return -1;
            }

            /// <summary>
            /// The end of the last window is the length of the whole run, for example 56 s for the
            /// quick schedule at its default 8 s hold; the list must not be empty.
            /// </summary>
            public double Total => Windows[Windows.Count - 1].End;

            /// <summary>
            /// Because windows are half-open, a t exactly on a boundary belongs to the later
            /// window; at or after Total this returns null.
            /// </summary>
            public Window Current(double t)
            {
                foreach (var w in Windows) if (t >= w.Start && t < w.End) return w;
                return null;
            }

            /// <summary>
            /// Index of the window Cue last reported, starting at -1 so the first window is
            /// reported; Cue and Tick share it, so whichever of them is called first for a window
            /// is the only one to see it.
            /// </summary>
            private int _announced = -1;
            /// <summary>
            /// Returns a window only on the first call whose t falls inside it, then null until t
            /// enters another window: with 8 s windows, calls at 0.1, 0.4 and 8.2 return the first
            /// window, null and the second window.
            /// </summary>
            public Window Cue(double t)
            {
                for (var i = 0; i < Windows.Count; i++)
                    if (t >= Windows[i].Start && t < Windows[i].End)
                    {
                        if (i == _announced) return null;
                        _announced = i;
                        return Windows[i];
                    }
                return null;
            }

            /// <summary>
            /// Returns false once t reaches Total; before that it returns true, and it beeps and
            /// prints the instruction only when Cue reports a new window.
            /// </summary>
            public bool Tick(double t, Action<string> say)
            {
                if (t >= Total) return false;
                var w = Cue(t);
                if (w != null)
                {
                    Hunt.Beep();
                    say("");
                    say("=====>  SI-DRIVE to  " + w.Mode + "  NOW.  Leave it there for " + (w.End - w.Start).ToString("0") + " s.");
                    say("");
                }
                return true;
            }

            /// <summary>
            /// One row per window, times to one decimal in the invariant culture so the decimal
            /// mark is a dot in any locale; an existing file is overwritten.
            /// </summary>
            public void Save(string path)
            {
                using (var o = new StreamWriter(path, false, new System.Text.UTF8Encoding(false)))
                {
                    o.WriteLine("mode,start_s,end_s");
                    foreach (var w in Windows)
                        o.WriteLine("{0},{1},{2}", w.Mode, w.Start.ToString("0.0", CultureInfo.InvariantCulture), w.End.ToString("0.0", CultureInfo.InvariantCulture));
                }
            }
        }

        // --------------------------- the analysis ----------------------------
        public class Candidate
        {
            public int Address;
            /// <summary>
            /// Address 0x00012A with Bit 3 gives "0x00012A bit 3"; a whole-byte candidate gives
            /// just "0x00012A".
            /// </summary>
            public string Name => "0x" + Address.ToString("X6") + (Bit >= 0 ? " bit " + Bit : "");
            public int Bit = -1;     // -1 = the whole byte
            /// <summary>
            /// Indexed like Modes; for a bit candidate each value is 0 or 1.
            /// </summary>
            public int[] Values;     // the value found in each mode: I, S, S#
            /// <summary>
            /// One entry per schedule window, not per mode; Analyse hands every candidate of one
            /// address the same array, and windows with no reads hold 0.
            /// </summary>
            public int[] Counts;     // how many reads each window was judged from
            public string Kind;      // what the three values look like
        }

        public class Result
        {
            public int Addresses;                       // how many were read at all
            /// <summary>
            /// Only these addresses can become candidates: each passed both MinSamplesPerMode and
            /// MinWindowsPerMode in all three modes.
            /// </summary>
            public int SeenEverywhere;                  // read often enough in every mode
            public readonly List<Candidate> Bytes = new List<Candidate>();
            public readonly List<Candidate> Bits = new List<Candidate>();
            /// <summary>
            /// Analyse leaves this empty; Execute fills it from its trail afterwards.
            /// </summary>
            public readonly List<string> Narrowing = new List<string>();  // one line per sweep that cut the list down

            /// <summary>
            /// Rebuilt on every access, keeping the order of Bytes; it picks the Kind that Classify
            /// gives when all three values differ.
            /// </summary>
            public List<Candidate> ThreeState
            {
                get { var l = new List<Candidate>(); foreach (var c in Bytes) if (c.Kind.StartsWith("3-state")) l.Add(c); return l; }
            }
            /// <summary>
            /// Null both when no byte and when two or more bytes separate all three modes.
            /// </summary>
            public Candidate Best { get { var l = ThreeState; return l.Count == 1 ? l[0] : null; } }  // exactly one 3-state byte: the answer
            public bool Found => Best != null;
            public bool Ambiguous => ThreeState.Count > 1;               // more than one really separates I/S/S#: coincidence, repeat
            /// <summary>
            /// Also counts 3-state bytes, so it is true whenever Found is.
            /// </summary>
            public bool AnyFlag => Bytes.Count > 0 || Bits.Count > 0;    // anything at all followed the button
        }

        // One pass down the schedule.  Addresses that stop agreeing are dropped as
        // they go, so each sweep reads fewer and the cycle gets shorter.
        internal static List<int> Narrow(List<int> addrs, Dictionary<int, List<KeyValuePair<double, byte>>> samples, Schedule sched, int completed)
        {
            var seenAll = true;
            for (var i = 0; i < Modes.Length; i++)
            {
                var seen = false;
                for (var j = 0; j < completed; j++) if (ModeIndex(sched.Windows[j].Mode) == i) seen = true;
                if (!seen) seenAll = false;
            }
            // Keeps the order of addrs, so the batches Execute builds from the shortened list
            // follow the same order.
            var keep = new List<int>(addrs.Count);
            foreach (var a in addrs)
            {
                List<KeyValuePair<double, byte>> pts;
                // An address with no reads yet stays in, since having no data does not contradict
                // anything.
                if (!samples.TryGetValue(a, out pts) || pts.Count == 0) { keep.Add(a); continue; }
                if (Plausible(pts, sched, completed, seenAll)) keep.Add(a);
            }
            return keep;
        }

        /// <summary>
        /// Puts each read into the first completed window that contains it, past that window's
        /// settling skip, then tries the whole byte and each bit in turn. The address survives as
        /// soon as one of these nine readings has a single value in every window and the same value
        /// across windows of one mode, and, once all modes have a value, Classify accepts them.
        /// Reads from the window now running are not used.
        /// </summary>
        private static bool Plausible(List<KeyValuePair<double, byte>> pts, Schedule sched, int completed, bool allModesSeen)
        {
            var seen = new HashSet<int>[completed];
            for (var w = 0; w < completed; w++) seen[w] = new HashSet<int>();
            foreach (var pt in pts)
                for (var w = 0; w < completed; w++)
                {
                    var win = sched.Windows[w];
                    // An 8 s window skips its first 2 s, a 10 s window 2.5 s, and a 50 s window 4
                    // s.
                    var skip = Math.Min(4, (win.End - win.Start) / 4);
                    // The break puts each read into one window at most.
                    if (pt.Key >= win.Start + skip && pt.Key < win.End) { seen[w].Add(pt.Value); break; }
                }
            // -1 is the whole byte; 0 to 7 are its single bits.
            for (var bit = -1; bit < 8; bit++)
            {
                var one = new int[Modes.Length];
                var got = new bool[Modes.Length];
                var ok = true;
                for (var w = 0; w < completed && ok; w++)
                {
                    if (seen[w].Count == 0) continue;   // too short a window to read: neither proves nor disproves it
                    var vs = new HashSet<int>();
                    // A read of 0x5A (binary 01011010) gives 1 for bit 1 and 0 for bit 0.
                    foreach (var v in seen[w]) vs.Add(bit < 0 ? v : ((v >> bit) & 1));
                    // Two values inside one window means this reading does not depend on the mode
                    // alone, so it is dropped and the next bit is tried.
                    if (vs.Count != 1) { ok = false; break; }
                    // The set holds exactly one value here; the loop just takes it out.
                    var x = 0; foreach (var v in vs) x = v;
                    var m = ModeIndex(sched.Windows[w].Mode);
                    if (m < 0) continue;
                    if (!got[m]) { got[m] = true; one[m] = x; }
                    else if (one[m] != x) ok = false;
                }
                if (!ok) continue;
                if (!allModesSeen) return true;   // not even one window of each mode yet: every address survives
                // this address has not yet contradicted itself in any mode, so it
                // stays: only contradicting itself, or pointing at nothing, drop one.
                var everyMode = true;
                for (var i = 0; i < Modes.Length; i++) if (!got[i]) everyMode = false;
                if (!everyMode) return true;      // not yet seen in every mode: keep
                // A byte reading 0x12 in every window gives equal I, S and S# for the byte and for
                // each bit, Classify returns null each time, and the address falls through to
                // false.
                if (Classify(one) != null) return true;
            }
            return false;
        }
        /// <summary>
        /// Three values are either all different, all equal, or have exactly one equal pair, so
        /// null comes back only when all three match. With I, S, S# = 0, 1, 2 the byte is 3-state;
        /// 5, 5, 9 is an S# flag; 5, 9, 5 an S flag; 5, 9, 9 a not-I flag. ThreeState and the sort
        /// in Analyse match on the "3-state" prefix.
        /// </summary>
        private static string Classify(int[] v)
        {
            var i = v[0]; var s = v[1]; var sh = v[2];
            if (i != s && i != sh && s != sh) return "3-state (I, S, S# all different)";
            if (s == i && sh != i) return "S# flag (only S# differs)";
            if (sh == i && s != i) return "S flag (only S differs)";
            if (s == sh && s != i) return "not-I flag (S and S# alike, I different)";
            return null;
        }

        /// <summary>
        /// Buckets reads into windows the same way Plausible does, but over the whole schedule and
        /// more strictly: an address must first pass the per-mode limits, then its byte or a bit
        /// must have one value per window, the same value in every window of a mode, and values
        /// Classify accepts. Addresses Narrow dropped are still judged here, on the reads taken
        /// before they were dropped.
        /// </summary>
        public static Result Analyse(Dictionary<int, List<KeyValuePair<double, byte>>> samples, Schedule sched)
        {
            var r = new Result();
            // Counts every key, including addresses whose lists stayed empty.
            r.Addresses = samples.Count;
            var nWin = sched.Windows.Count;

            // which mode each window was held in
            var winMode = new int[nWin];
            for (var w = 0; w < nWin; w++) winMode[w] = ModeIndex(sched.Windows[w].Mode);

            // skip the start of each window, so the ECU has had a beat to switch
            var skip = 4.0;
            foreach (var kv in samples)
            {
                var addr = kv.Key;
                var perWin = new HashSet<int>[nWin];
                // Counts reads, repeats included, while perWin keeps only distinct values; these
                // counts feed the limits below and become Candidate.Counts.
                var cnt = new int[nWin];
                for (var w = 0; w < nWin; w++) perWin[w] = new HashSet<int>();
                foreach (var pt in kv.Value)
                {
                    for (var w = 0; w < nWin; w++)
                    {
                        var win = sched.Windows[w];
                        var s = Math.Min(skip, (win.End - win.Start) / 4);
                        if (pt.Key >= win.Start + s && pt.Key < win.End) { perWin[w].Add(pt.Value); cnt[w]++; break; }
                    }
                }
                // how often each mode was read, and in how many windows
                var nPerMode = new int[Modes.Length];
                var winsPerMode = new int[Modes.Length];
                for (var w = 0; w < nWin; w++)
                {
                    // A window with no reads, because it was too short for the sweep or came after
                    // the address was dropped, neither adds to the limits nor takes part in the
                    // check below.
                    if (winMode[w] < 0 || cnt[w] == 0) continue;
                    nPerMode[winMode[w]] += cnt[w];
                    winsPerMode[winMode[w]]++;
                }
                var everywhere = true;
                // Three S reads in one window and two in another make 5 reads in 2 windows and
                // pass; six reads all in one window fail MinWindowsPerMode.
                for (var m = 0; m < Modes.Length; m++) if (nPerMode[m] < MinSamplesPerMode || winsPerMode[m] < MinWindowsPerMode) everywhere = false;
                if (!everywhere) continue;
                r.SeenEverywhere++;

                // the whole byte first, then each bit
                for (var bit = -1; bit < 8; bit++)
                {
                    var one = new int[Modes.Length];      // the value this address took in each mode
                    var got = new bool[Modes.Length];     // was it read at all in that mode
                    var ok = true;
                    for (var w = 0; w < nWin && ok; w++)
                    {
                        if (cnt[w] == 0 || winMode[w] < 0) continue;
                        var vs = new HashSet<int>();
                        foreach (var v in perWin[w]) vs.Add(bit < 0 ? v : ((v >> bit) & 1));
                        if (vs.Count != 1) { ok = false; break; }   // it contradicts itself in one window
                        var x = 0; foreach (var v in vs) x = v;
                        var m = winMode[w];
                        if (!got[m]) { got[m] = true; one[m] = x; }
                        else if (one[m] != x) { ok = false; break; } // and in another
                    }
                    if (!ok) continue;
                    var kind = Classify(one);
                    if (kind == null) continue;
                    var c = new Candidate { Address = addr, Bit = bit, Values = one, Counts = cnt, Kind = kind };
                    // Once the whole byte is accepted its bits are not looked at; when it is not,
                    // every accepted bit is added, so one address can give several bit candidates.
                    if (bit < 0) { r.Bytes.Add(c); break; }  // a byte supersedes its own bits
                    r.Bits.Add(c);
                }
            }
            // 3-state bytes come before flag bytes, and within each group addresses ascend; Report
            // lists them in this order.
            r.Bytes.Sort((a, b) => {
                var ta = a.Kind.StartsWith("3-state"); var tb = b.Kind.StartsWith("3-state");
                if (ta != tb) return ta ? -1 : 1;
                return a.Address.CompareTo(b.Address);
            });
            // Bits are ordered by address, then by bit number.
            r.Bits.Sort((a, b) => a.Address != b.Address ? a.Address.CompareTo(b.Address) : a.Bit.CompareTo(b.Bit));
            return r;
        }

        // ------------------------------ the run ------------------------------
        // ECU addresses to read: the standard block in the quick phase; otherwise
        // the implemented addresses in scan\map.csv, or without it the whole RAM
        // range FF1300-FFBEFF.
        private static List<int> Addresses(string phase, string mapPath, Action<string> say)
        {
            var addrs = new List<int>();
            if (phase == "quick")
            {
                for (var a = 0x000000; a <= 0x0001FF; a++) addrs.Add(a);   // the standard block: a few seconds
                say("Quick phase: the 512-byte standard block 0x000000-0x0001FF.");
                return addrs;
            }
            if (File.Exists(mapPath))
            {
                // Only lines whose first field starts with "0x" and whose fourth field is "1"
                // after trimming are kept, so a header line is skipped; the digits after "0x" are
                // parsed as hex, and text that is not hex makes Convert.ToInt32 throw.
                foreach (var ln in File.ReadAllLines(mapPath))
                {
                    var f = ln.Split(',');
                    if (f.Length >= 4 && f[0].StartsWith("0x") && f[3].Trim() == "1")
                        addrs.Add(Convert.ToInt32(f[0].Substring(2), 16));
                }
                say("RAM phase: " + addrs.Count + " implemented addresses from " + mapPath + ".");
            }
            else
            {
                // 0xFF1300 to 0xFFBEFF inclusive is 0xAC00, that is 44,032 addresses.
                for (var a = 0xFF1300; a <= 0xFFBEFF; a++) addrs.Add(a);
                say("RAM phase: no scan\\map.csv, so the whole 0xFF1300-0xFFBEFF range (slower).");
            }
            return addrs;
        }

        /// <summary>
        /// Holds one capture: callbacks and Stop are set before Execute, and the path, Sched,
        /// Samples, Result and CouldNotRun fields are read after it.
        /// </summary>
        public class Run
        {
            /// <summary>
            /// Volatile, so a write from another thread is seen by Execute, which checks it before
            /// each sweep and each batch.
            /// </summary>
            public volatile bool Stop;
            /// <summary>
            /// The callbacks start as empty delegates, so Execute can call them without null
            /// checks.
            /// </summary>
            public Action<string> Say = delegate { };
            public Action<Window> Cue = delegate { };
            public Action<double, Window, int, int> Progress = delegate { };

            public string Phase, CsvPath, ReportPath;
            public Schedule Sched;
            // every address, every second it was read, and what was read
            public readonly Dictionary<int, List<KeyValuePair<double, byte>>> Samples = new Dictionary<int, List<KeyValuePair<double, byte>>>();
            public Result Result;
            // set when the hunt could not really be done, rather than was not
            // what the car is: there was nothing to read, or the ECU stopped
            // answering before anything could be judged
            public string CouldNotRun;
            // one line for every sweep that cut the list down, so the report
            // keeps it even after that address is gone
            private readonly List<string> _trail = new List<string>();

            public static Schedule DefaultSchedule(string phase, double hold)
            {
                var h = hold > 0 ? hold : (phase == "quick" ? 8.0 : 50.0);
                if (phase == "quick")
                    return Schedule.Of(new[] { "I", "S", "S#", "I", "S", "S#", "I" }, new[] { h, h, h, h, h, h, h });
                // every mode at least twice, in separate windows, so a candidate
                // has not been judged against a single press of the button
                return Schedule.Of(new[] { "I", "S", "S#", "I", "S", "S#", "I", "S", "S#", "I" },
                                   new[] { h, h, h, h * .8, h * .5, h * .5, h * .5, h * .4, h * .4, h * .4 });
            }

            /// <summary>
            /// Builds the address list and schedule, then sweeps the addresses in batches until the
            /// schedule ends, writing every batch to the CSV and keeping it in Samples. Each time a
            /// new window starts, Narrow drops contradicted addresses from later sweeps. Afterwards
            /// it saves the windows, analyses the capture unless stopped, and writes the report
            /// file.
            /// </summary>
            public void Execute(IEcuLink link, string phase, string outDir, double hold)
            {
                // Checked before any folder or file is created.
                if (phase != "quick" && phase != "ram") throw new ArgumentException("phase must be quick or ram");
                Phase = phase;
                Directory.CreateDirectory(outDir);
                // The stamp is local time to the second, so two runs of one phase in the same
                // second share file names and the later one overwrites.
                var stamp = Path.Combine(outDir, "sidrive-" + phase + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                CsvPath = stamp + ".csv";
                ReportPath = stamp + ".txt";
                var map = Path.Combine(Paths.ToolOut("scan"), "map.csv");

                var addrs = Hunt.Addresses(phase, map, Say);
                // Returns before Sched and Result are set; SiDrive sees Result null and passes
                // this CouldNotRun on.
                if (addrs.Count == 0) { Say("no addresses to read - run --scan-map first, or use the quick phase"); CouldNotRun = "There were no addresses to read: scan\\map.csv lists none as implemented."; return; }

                Sched = DefaultSchedule(phase, hold);
                // Addresses per ReadAddresses call: 512 addresses take 8 requests a sweep, 44,032
                // take 688.
                var per = 64;
                // Every address gets an empty list up front, so adding a sample never misses a key
                // and Analyse counts addresses that were never read.
                foreach (var a in addrs) Samples[a] = new List<KeyValuePair<double, byte>>();
                using (var o = new StreamWriter(stamp + ".addresses.txt", false, new System.Text.UTF8Encoding(false)))
                    foreach (var a in addrs) o.WriteLine(a.ToString("X6"));
                var holds = new System.Text.StringBuilder();
                foreach (var w in Sched.Windows) holds.Append(holds.Length > 0 ? ", " : "").Append(w.Mode).Append(' ').Append((w.End - w.Start).ToString("0"));
                // Total is shown as minutes and seconds, so 325 s prints as "5:25".
                Say(addrs.Count + " addresses per sweep, " + ((addrs.Count + per - 1) / per) + " requests. "
                    + Math.Floor(Sched.Total / 60) + ":" + Math.Floor(Sched.Total % 60).ToString("00") + " in all, holding: " + holds + " s.");
                Say("Start with SI-DRIVE in I. Change it only when told, then leave it alone. Nothing is written to the ECU.");

                // reads counts answered batches, not addresses; bad counts batches whose reply was
                // rejected.
                var sweeps = 0; var reads = 0; var bad = 0;
                var active = true;
                string lastError = null;
                // Index of the window current at the last batch; -1 before the first one, so the
                // first window starts without narrowing.
                var announced = -1;
                // Every t below is seconds since this moment, taken in UTC so a local clock shift
                // cannot move the windows.
                var start = DateTime.UtcNow;
                using (var o = new StreamWriter(CsvPath, false, new System.Text.UTF8Encoding(false)))
                {
                    o.WriteLine("time_s,count,readings");
                    while (active)
                    {
                        // Either flag ends the loop, and the run then counts as stopped and is not
                        // analysed.
                        if (ConsoleStop.Asked) Stop = true;
                        if (Stop) break;
                        if ((DateTime.UtcNow - start).TotalSeconds >= Sched.Total) break;
                        var sweepStart = DateTime.UtcNow;
                        for (var i = 0; i < addrs.Count && active; i += per)
                        {
                            if (ConsoleStop.Asked) Stop = true;
                            if (Stop) { active = false; break; }
                            // Taken once before the read, so all values of one batch carry the
                            // same time.
                            var t = (DateTime.UtcNow - start).TotalSeconds;
                            if (t >= Sched.Total) { active = false; break; }

                            var win = Sched.Cue(t);
                            if (win != null) Cue(win);
                            Progress(t, Sched.Current(t), sweeps, reads);
                            // Never -1 here: t is below Total, and the windows cover 0 to Total
                            // without gaps.
                            var wi = Sched.IndexOf(Sched.Current(t));
                            if (wi != announced)
                            {
                                // On entering a later window, the samples from windows 0 to wi-1
                                // are judged, so wi is passed as the number of completed windows.
                                if (announced >= 0 && wi > announced)
                                {
                                    var before = addrs.Count;
                                    var kept = Hunt.Narrow(addrs, Samples, Sched, wi);
                                    if (kept.Count != before) _trail.Add("  after " + Sched.Windows[announced].Mode + " (" + Sched.Windows[announced].Start.ToString("0") + "-" + Sched.Windows[announced].End.ToString("0") + " s): " + kept.Count + " of " + before + " addresses still in the running");
                                    // Ending early here still leads to the analysis below.
                                    if (kept.Count == 0) { Say("nothing is still in the running - see the report"); active = false; break; }
                                    if (kept.Count != before) Say("   still in the running after " + Sched.Windows[announced].Mode + ": " + kept.Count + " of " + before + " addresses");
                                    addrs = kept;      // drop them as we go: each sweep is shorter
                                    // The shortened list is read again from its start; the rest of
                                    // the interrupted sweep is not continued.
                                    i = 0;
                                }
                                announced = wi;
                            }
                            // The last batch of a sweep can be shorter: 100 addresses go as 64,
                            // then 36.
                            var batch = Math.Min(per, addrs.Count - i);
                            var one = addrs.GetRange(i, batch).ToArray();
                            byte[] vals;
                            // An Ssm2Exception only skips this batch; any other exception ends the
                            // capture, and what was read so far is still analysed.
                            try { vals = link.ReadAddresses(one); }
                            catch (Ssm2Exception) { bad++; continue; }
                            catch (Exception e) { Say("read failed: " + e.Message); lastError = e.Message; active = false; break; }
                            // A reply with fewer values than addresses is also counted as bad, and
                            // the whole batch is dropped.
                            if (vals == null || vals.Length < batch) { bad++; continue; }

                            var sb = new System.Text.StringBuilder(batch * 8);
                            for (var k = 0; k < batch; k++)
                            {
                                // Each reading is eight hex digits, six for the address and two
                                // for the value: 0x00012A reading 0x3F gives "00012A3F".
                                sb.Append(one[k].ToString("X6")).Append(vals[k].ToString("X2"));
                                Samples[one[k]].Add(new KeyValuePair<double, byte>(t, vals[k]));
                            }
                            o.WriteLine("{0},{1},{2}", t.ToString("0.00", CultureInfo.InvariantCulture), batch, sb);
                            reads++;
                        }
                        sweeps++;
                        // Flushed once per sweep, so the file on disk holds every finished sweep.
                        o.Flush();
                        var spent = (int)(DateTime.UtcNow - sweepStart).TotalMilliseconds;
                        // A sweep that took 100 ms sleeps 150 ms; one that took 250 ms or more is
                        // not padded.
                        if (active && spent < 250) Thread.Sleep(250 - spent);   // at most four sweeps a second
                    }
                }
                // Saved even when stopped, so the CSV can still be matched to its windows.
                Sched.Save(stamp + ".windows.txt");
                Say(sweeps + " sweeps, " + reads + " reads" + (bad > 0 ? " (" + bad + " bad replies skipped)" : "") + " -> " + CsvPath);
                // Result stays null, which SiDrive reads as a stopped run.
                if (Stop) { Say("stopped before the end; nothing analysed"); return; }
                // Samples still holds the reads of addresses Narrow dropped, so they are judged
                // too.
                Result = Hunt.Analyse(Samples, Sched);
                Result.Narrowing.AddRange(_trail);
                // nothing could be judged: say so when the link, not the car, was the reason
                if (Result.SeenEverywhere == 0)
                {
                    // Blames the link only when nothing could be judged and either a read threw
                    // something other than Ssm2Exception or bad replies outnumber good ones: 10
                    // reads against 30 bad qualifies.
                    if (lastError != null || bad > reads)
                    {
                        // the ECU stopped answering, so it cannot have judged anything
                        CouldNotRun = lastError != null ? "The reads failed part-way (" + lastError + "), before any address had been read often enough to judge." : "The ECU answered " + reads + " of " + (reads + bad) + " reads, so no address was read often enough to judge.";
                        Say("COULD NOT RUN: " + CouldNotRun);
                    }
                }
                var report = (CouldNotRun != null ? "COULD NOT RUN: " + CouldNotRun + Environment.NewLine + Environment.NewLine : "") + ZendeRio.Hunt.Report(Result, Sched, CsvPath);
                // A failure to write the file is ignored; SiDrive builds the report again from
                // Result for the console.
                try { File.WriteAllText(ReportPath, report, new System.Text.UTF8Encoding(false)); } catch { }
            }
        }

        /// <summary>
        /// Writes the source, the windows, any narrowing trail and the judged count, then why
        /// nothing could be judged if so, then the byte and bit candidates, and last a verdict that
        /// puts ambiguity before a single answer and that before loose flags.
        /// </summary>
        public static string Report(Result r, Schedule sched, string source)
        {
            var s = new System.Text.StringBuilder();
            s.AppendLine(source);
            var wlist = new System.Text.StringBuilder();
            foreach (var w in sched.Windows) wlist.Append(wlist.Length > 0 ? ", " : "").Append(w.Mode).Append(' ').Append(w.Start.ToString("0")).Append('-').Append(w.End.ToString("0")).Append(" s");
            s.AppendLine(r.Addresses + " addresses; windows " + wlist);
            if (r.Narrowing.Count > 0)
            {
                s.AppendLine("Addresses stop being read once they contradict themselves, so the list shrinks:");
                foreach (var line in r.Narrowing) s.AppendLine(line);
            }
            s.AppendLine(r.SeenEverywhere + " of them were read often enough to judge (" + MinSamplesPerMode + "+ reads of each mode, in " + MinWindowsPerMode + "+ separate windows)");
            if (r.SeenEverywhere == 0 && r.Addresses > 0)
            {
                // Say which modes were held too few times to be confirmed, rather
                // than blaming the car: a capture like that is the run's fault.
                var missing = new System.Text.StringBuilder();
                // Counts the windows each mode has in the schedule; the DefaultSchedule layouts
                // give every mode at least two, so they lead to the second explanation.
                foreach (var m in Modes) { int nW; double ns; sched.Census(m, out nW, out ns); if (nW < MinWindowsPerMode) missing.Append(missing.Length > 0 ? ", " : "").Append(m); }
                s.AppendLine();
                s.AppendLine("THIS CAPTURE CANNOT ANSWER EITHER WAY - and that is not the car saying no.");
                if (missing.Length > 0)
                {
                    s.AppendLine("It held " + missing + " only once, so nothing in it can be confirmed against a");
                    s.AppendLine("second press of the button. Run the hunt again; it now cycles the modes.");
                }
                else
                {
                    s.AppendLine("The sweep is too long for the windows, so no address was read often enough.");
                    s.AppendLine("Either hold each mode longer, or narrow the address list.");
                }
            }
            s.AppendLine();

            if (r.Bytes.Count > 0)
            {
                s.AppendLine("=== BYTES that follow the button ===");
                foreach (var b in r.Bytes)
                    s.AppendLine(string.Format("  {0,-12} I={1,3} (0x{1:X2})  S={2,3} (0x{2:X2})  S#={3,3} (0x{3:X2})   reads [{4}]   {5}",
                        b.Name, b.Values[0], b.Values[1], b.Values[2], string.Join(", ", Array.ConvertAll(b.Counts, n => n.ToString())), b.Kind));
                s.AppendLine();
            }
            if (r.Bits.Count > 0)
            {
                s.AppendLine("=== single BITS that follow the button (byte itself not steady) ===");
                var shown = 0;
                foreach (var b in r.Bits)
                {
                    // The 61st bit triggers the summary instead of a line: 75 bits print 60 lines,
                    // then "... and 15 more bits".
                    if (shown++ >= 60) { s.AppendLine("  ... and " + (r.Bits.Count - 60) + " more bits"); break; }
                    s.AppendLine(string.Format("  {0,-18} I={1} S={2} S#={3}   reads [{4}]   {5}",
                        b.Name, b.Values[0], b.Values[1], b.Values[2], string.Join(", ", Array.ConvertAll(b.Counts, n => n.ToString())), b.Kind));
                }
                s.AppendLine();
            }

            var best = r.Best;
            // Checked first; Best is null in this case anyway.
            if (r.Ambiguous)
            {
                s.AppendLine(r.ThreeState.Count + " bytes match all three modes, so none of them is the answer yet.");
                s.AppendLine("Run it again: the real one matches every time, coincidences do not.");
            }
            else if (best != null)
            {
                s.AppendLine("FOUND: " + best.Name + " reads " + best.Values[0] + " in I, " + best.Values[1] + " in S, " + best.Values[2] + " in S#   (fewest reads in a window: " + Fewest(best) + ").");
                s.AppendLine("USE RESULT in the DIAG window saves it to settings.txt (sidrive_address, sidrive_i, sidrive_s, sidrive_sharp);");
                s.AppendLine("after a restart the gauge shows I / S / S#.");
            }
            else if (r.AnyFlag)
            {
                s.AppendLine("No single 3-state byte, but flags matched (above). Two flags can encode three modes;");
                s.AppendLine("check that one pair of them covers S and S#.");
            }
            else
                s.AppendLine("Nothing followed the button in this capture.");
            return s.ToString();
        }
        /// <summary>
        /// Takes the minimum over every window, including windows with no reads, so it can be 0;
        /// int.MaxValue comes back only for an empty Counts.
        /// </summary>
        private static int Fewest(Candidate c)
        {
            var m = int.MaxValue;
            foreach (var n in c.Counts) if (n < m) m = n;   // a candidate is only as well judged as its thinnest window
            return m;
        }

        // Convenience for the CLI verbs: run it over whatever link is connected.
        public static bool SiDrive(IEcuLink link, string phase, string outDir, double hold, Action<string> say)
        {
            // The reason a run could not be judged is thrown away here; only the bool is returned.
            string _;
            return SiDrive(link, phase, outDir, hold, say, out _);
        }
        // couldNotRun comes back when the ECU could not be judged - see Run.CouldNotRun.
        public static bool SiDrive(IEcuLink link, string phase, string outDir, double hold, Action<string> say, out string couldNotRun)
        {
            var r = new Run();
            r.Say = say;
            // The same beep and banner as Schedule.Tick, shown once per window because Execute
            // calls Cue only when Schedule.Cue reports a new one.
            r.Cue = delegate (ZendeRio.Hunt.Window w)
            {
                Beep();
                say("");
                say("=====>  SI-DRIVE to  " + w.Mode + "  NOW.  Leave it there for " + (w.End - w.Start).ToString("0") + " s.");
                say("");
            };
            // Starts at MinValue, so the first progress call always prints.
            var last = DateTime.MinValue;
            r.Progress = delegate (double t, ZendeRio.Hunt.Window w, int sweeps, int reads)
            {
                // At most one progress line every 10 s, and none when no window is current.
                if (w == null || (DateTime.UtcNow - last).TotalSeconds < 10) return;
                last = DateTime.UtcNow;
                say("   " + w.Mode + ": " + (w.End - t).ToString("0") + " s to go   (" + sweeps + " sweeps, " + reads + " reads)");
            };
            r.Execute(link, phase, outDir, hold);
            couldNotRun = r.CouldNotRun;
            // Result is null only when Execute returned before Analyse: with no addresses, where
            // CouldNotRun is already set, or when stopped.
            if (r.Result == null) { if (couldNotRun == null) couldNotRun = "It was stopped before the end; nothing was analysed."; return false; }
            say("");
            var report = Report(r.Result, r.Sched, r.CsvPath);
            // Split on '\n' with '\r' trimmed, so lines joined with "\r\n" come out clean.
            foreach (var line in report.Split('\n')) say(line.TrimEnd('\r'));
            say("Report saved: " + r.ReportPath + "   (tools\\find-sidrive.py gives a second opinion on the CSV)");
            // True only when the link was not blamed and exactly one byte separates all three
            // modes.
            return couldNotRun == null && r.Result.Found;
        }
    }
}
