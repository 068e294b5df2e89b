using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZendeRio
{
    /// <summary>
    /// Mapping the addresses this ECU holds. The sweep reads a range a batch at a time,
    /// twice, and writes nothing but what it found: an address the ECU does not implement
    /// answers 0xFF filler both times. A second file, live.csv, samples every implemented
    /// address repeatedly so that signals which move with the engine (Requested Torque, TGV,
    /// Idle Airflow Target, knock) can be told apart from ones which do not. A capture then
    /// streams the candidates alongside a reference set of known parameters.
    /// </summary>
    public static class Scan
    {
        /// <summary>
        /// Both passes start every address at this value, and an address that reads it in both
        /// passes is written as not implemented.
        /// </summary>
        private const byte FILLER = 0xFF;
        /// <summary>
        /// Counts crowded-out retries in a row, across every ReadChunk call. An answered batch or a
        /// quiet failure sets it back to 0.
        /// </summary>
        private static int _crowded;

        /// <summary>One batch, safely. An exception is reported as a failure rather than
        /// thrown, and the batch size is halved for the ones that follow.
        ///
        /// Failing here is not always the ECU's fault: the interface returns every reply it
        /// hears, so another tester on the bus can crowd out this tool's answers. A batch is
        /// asked again, up to five times in a row, while replies that were not its answer
        /// keep arriving; only a quiet one is taken as "the ECU will not give this".</summary>
        private static byte[] ReadChunk(Ssm2CanLink link, int[] addrs, ref int batch, Action<string> say)
        {
            // Taken before the read, so the difference below counts only replies passed over
            // during this batch.
            int passedOver = link.DiscardedReplies;
            try
            {
                // The timeout grows with the batch, so a large batch on a slower ECU still
                // gets a proportionate read budget.
                uint timeoutMs = (uint)Math.Max(600, addrs.Length * 4);
                byte[] got = link.ReadAddresses(addrs, timeoutMs);
                if (got != null)
                {
                    // Only a batch that answered clears the crowding count.
                    _crowded = 0;
                    return got;
                }
            }
            catch (Exception ex)
            {
                say("  batch of " + addrs.Length + " failed: " + ex.Message);
            }

            int stray = link.DiscardedReplies - passedOver;
            // Returning null with batch unchanged tells the caller to ask for the same chunk
            // again. The sixth crowded failure in a row falls through and shrinks the batch like a
            // quiet failure.
            if (stray > 0 && ++_crowded <= 5)
            {
                say("  no answer among " + stray + " replies that were another tester's - asking again");
                return null;
            }
            _crowded = 0;

            // Batch 0 is the caller's sign to give up: a chunk of 8 or fewer that fails quietly is
            // not asked again.
            if (addrs.Length <= 8)
            {
                batch = 0;
                return null;
            }
            // Halved from this chunk's length, not the configured size. A 256 batch goes to 128,
            // then 64, 32, 16, 8, and a short last chunk of 40 goes to 20.
            batch = Math.Max(8, addrs.Length / 2);
            say("  reducing batch to " + batch);
            return null;
        }

        /// <summary>
        /// Batch is forced into 1..512 before any sweep reads with it.
        /// </summary>
        static void ClampBatch(Options o) { if (o.Batch > 512) o.Batch = 512; if (o.Batch < 1) o.Batch = 1; }

        /// <summary>Replies that were for another tester's request are never handed to this one,
        /// so an answer measured over a window that contained any of them is that ECU talking
        /// to someone else. Saying so lets the results be read with that in mind.</summary>
        private static void SayPassedOver(Ssm2CanLink link, int before, Action<string> say)
        {
            int impostors = link.DiscardedReplies - before;
            if (impostors > 0)
                say(impostors + " repl" + (impostors == 1 ? "y" : "ies") +
                    " that were not the answer to a request here were passed over (another tester is on the bus); none was used");
        }

        public class Options
        {
            public int From = 0;
            public int To = 0x7FF;
            public int Stride = 1;
            public int Batch = 256;
            public int LiveSamples = 40;
            public int LiveIntervalMs = 150;
            public int MaxCapture = 900;
            public int CaptureSeconds = 0;   // 0 = until Q or Ctrl+C; otherwise stop after that many seconds
            public string OutDir = Paths.ToolOut("scan");
            public bool IncludeZeros = true;   // zero-pinned addresses fill the capture after the varying ones
        }

        // ---------- map the valid range ----------

        /// <summary>Every address twice, writing nothing but the answers</summary>
        public static bool Map(Ssm2CanLink link, Options o, Action<string> say)
        {
            ClampBatch(o);
            // A range that ends before it begins would sweep nothing; say so and leave map.csv alone.
            if (o.To < o.From)
            {
                say(string.Format("The range ends (0x{0:X6}) before it starts (0x{1:X6}): nothing swept, " +
                    "map.csv left as it was. Give both --from and --to.", o.To, o.From));
                return false;
            }
            Directory.CreateDirectory(o.OutDir);
            // Both ends count: 0 to 0x7FF is 2048 addresses.
            int span = o.To - o.From + 1;
            say(string.Format("Mapping 0x{0:X6}-0x{1:X6}  ({2} addresses, batch {3})", o.From, o.To, span, o.Batch));

            var addrs = new List<int>();
            // The counter is a long so a += stride cannot overflow when To is near int.MaxValue,
            // and a stride below 1 is taken as 1. For example, 0..0x7FF with stride 4 gives 512
            // addresses.
            for (long a = o.From; a <= o.To; a += Math.Max(1, o.Stride)) addrs.Add((int)a);
            if (o.Stride > 1) say(string.Format("  stride {0}: sampling {1} of them", o.Stride, addrs.Count));

            var results = new Dictionary<int, byte[]>();   // addr -> [pass1, pass2]
            int strayBefore = link.DiscardedReplies;       // replies that were not this sweep's answer

            // Two passes over the whole range, each starting from the chosen batch size.
            // A pass that cannot finish ends the sweep.
            bool complete = false;
            string incomplete = null;
            for (int pass = 0; pass < 2 && incomplete == null; pass++)
            {
                // Each pass restarts at the chosen batch, so a shrink forced in pass 1 does not
                // slow pass 2.
                int batch = o.Batch;
                var tPass = DateTime.UtcNow;
                int lastReport = 0;
                for (int i = 0; i < addrs.Count; )
                {
                    int n = Math.Min(batch, addrs.Count - i);
                    var chunk = addrs.GetRange(i, n).ToArray();

                    // Once Ctrl+C is asked, no further read is made and the pass ends as
                    // incomplete.
                    byte[] got = ConsoleStop.Asked ? null : ReadChunk(link, chunk, ref batch, say);
                    if (got == null)
                    {
                        // The same i is read again with the smaller batch, or the unchanged one if
                        // the bus was crowded.
                        if (batch > 0 && !ConsoleStop.Asked) continue;   // try again smaller
                        incomplete = string.Format("pass {0} stopped at 0x{1:X6}, {2} of {3} addresses in - {4}",
                            pass + 1, chunk[0], i, addrs.Count,
                            ConsoleStop.Asked ? "stopped with Ctrl+C" : "the ECU stopped answering");
                        break;
                    }

                    for (int k = 0; k < n; k++)
                    {
                        byte[] pair;
                        // A new entry starts as filler in both passes, so an address read only in
                        // pass 1 shows 0xFF for pass 2.
                        if (!results.TryGetValue(chunk[k], out pair)) { pair = new byte[2] { FILLER, FILLER }; results[chunk[k]] = pair; }
                        pair[pass] = got[k];
                    }
                    i += n;

                    if (i >= lastReport)
                    {
                        // Progress is reported every max(2048, count/12) addresses, so 100,000
                        // addresses report about every 8,333. The first chunk always reports.
                        lastReport = i + Math.Max(2048, addrs.Count / 12);
                        say(string.Format("  pass {0}: {1:0}%  0x{2:X6}  ({3:0.0}s)",
                            pass + 1, 100.0 * i / addrs.Count, chunk[n - 1],
                            (DateTime.UtcNow - tPass).TotalSeconds));
                    }
                }
                // Both passes must be complete before the result counts as the map.
                complete = incomplete == null;
            }

            int implemented = 0;
            // Written to a temporary file first, so the target is only ever swapped for a finished
            // file.
            string tmp = Path.Combine(o.OutDir, "map.csv.tmp");
            using (var w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
            {
                w.WriteLine("address,pass1,pass2,implemented");
                foreach (var kv in results)
                {
                    // An address counts as implemented if either pass gave something other than
                    // 0xFF.
                    bool impl = kv.Value[0] != FILLER || kv.Value[1] != FILLER;
                    if (impl) implemented++;
                    w.WriteLine("0x{0:X6},0x{1:X2},0x{2:X2},{3}", kv.Key, kv.Value[0], kv.Value[1], impl ? 1 : 0);
                }
            }

            string csv = Path.Combine(o.OutDir, "map.csv");
            string stash = complete ? csv : Path.Combine(o.OutDir, "map-incomplete.csv");
            // An unfinished sweep goes to map-incomplete.csv, so map.csv only ever holds a whole map.
            if (File.Exists(stash))
            {
                // File.Replace needs the destination to exist, hence the File.Exists branch. If it
                // throws, the file is copied over and the temporary one removed.
                try { File.Replace(tmp, stash, null); }
                catch (Exception) { File.Copy(tmp, stash, true); File.Delete(tmp); }
            }
            else File.Move(tmp, stash);

            SayPassedOver(link, strayBefore, say);

            // It is written but NOT promoted: a sweep that gave up part way must not leave a
            // map.csv that lists the unread addresses as filler.
            if (!complete)
            {
                say("INCOMPLETE: " + incomplete + ".");
                say((File.Exists(csv) ? csv + " was left as it was" : "No " + csv + " was written") +
                    "; what this sweep did read is in " + stash + ".");
                say("Key on, check the cable, and run the sweep again.");
                return false;
            }
            // Both passes finished, so results.Count is every address swept.
            say(string.Format("{0} of {1} addresses are implemented (the rest answer 0xFF filler)", implemented, results.Count));
            say("-> " + csv);
            return true;
        }

        // ---------- sample each implemented address repeatedly ----------

        /// <summary>Every implemented address, repeatedly: which ones move with the engine.
        /// A changing byte is a candidate for Requested Torque, TGV Map Ratio or Idle
        /// Airflow Target.</summary>
        public static void Live(Ssm2CanLink link, Options o, Action<string> say)
        {
            ClampBatch(o);
            string mapCsv = Path.Combine(o.OutDir, "map.csv");
            if (!File.Exists(mapCsv)) { say("no map.csv - run --scan-map first"); return; }

            var addrs = new List<int>();
            foreach (string line in File.ReadAllLines(mapCsv))
            {
                string[] p = line.Split(',');
                // The header and any line not starting with 0x are skipped, and only rows marked 1
                // in the implemented column are sampled.
                if (p.Length >= 4 && p[0].StartsWith("0x") && p[3].Trim() == "1")
                    addrs.Add(Convert.ToInt32(p[0].Substring(2), 16));
            }
            say(string.Format("Sampling {0} implemented addresses, {1} times at {2} ms", addrs.Count, o.LiveSamples, o.LiveIntervalMs));

            var samples = new Dictionary<int, List<byte>>();
            foreach (int a in addrs) samples[a] = new List<byte>(o.LiveSamples);
            int strayBefore = link.DiscardedReplies;       // replies that were not this sampling's answer

            // Samples are gathered first and live.csv is written once at the end, only when
            // every sample was taken, so a stopped run leaves the old file as it was.
            for (int s = 0; s < o.LiveSamples; s++)
            {
                // Batch resets every sample, so a shrink forced in one sample does not carry into
                // the next.
                int batch = o.Batch;
                for (int i = 0; i < addrs.Count; )
                {
                    int n = Math.Min(batch, addrs.Count - i);
                    var chunk = addrs.GetRange(i, n).ToArray();
                    byte[] got = ConsoleStop.Asked ? null : ReadChunk(link, chunk, ref batch, say);
                    if (got == null)
                    {
                        if (batch <= 0 || ConsoleStop.Asked)
                        {
                            say(string.Format("INCOMPLETE: stopped in sample {0} of {1} at 0x{2:X6} - {3}. live.csv was left as it was.",
                                s + 1, o.LiveSamples, chunk[0],
                                ConsoleStop.Asked ? "stopped with Ctrl+C" : "the ECU stopped answering"));
                            return;
                        }
                        // The same i is read again.
                        continue;
                    }
                    // One full sample adds one byte to every address, in time order.
                    for (int k = 0; k < n; k++) samples[chunk[k]].Add(got[k]);
                    i += n;
                }
                // Reports samples 1, 11, 21 and so on.
                if (s % 10 == 0) say(string.Format("  sample {0}/{1}", s + 1, o.LiveSamples));
                // The pause follows every sample, the last one included.
                Thread.Sleep(o.LiveIntervalMs);
            }

            // Another tester's traffic during the sampling could look like a byte that moves
            // with the engine, which is what this sweep is hunting for.
            SayPassedOver(link, strayBefore, say);

            int varying = 0, pinnedZero = 0;
            using (var w = new StreamWriter(Path.Combine(o.OutDir, "live.csv"), false, new UTF8Encoding(false)))
            {
                w.WriteLine("address,distinct,min,max,constant_zero,samples");
                foreach (var kv in samples)
                {
                    List<byte> v = kv.Value;
                    // An address with no samples (LiveSamples 0) gets no row.
                    if (v.Count == 0) continue;
                    // Starting at the opposite extremes lets the first byte set both.
                    byte min = 255, max = 0;
                    var seen = new Dictionary<byte, bool>();
                    foreach (byte b in v) { if (b < min) min = b; if (b > max) max = b; seen[b] = true; }
                    bool zero = min == 0 && max == 0;
                    // Varying means more than one distinct value. Samples 0, 0, 3 give distinct 3,
                    // min 0, max 3.
                    if (seen.Count > 1) varying++;
                    if (zero) pinnedZero++;
                    w.WriteLine("0x{0:X6},{1},{2},{3},{4},{5}", kv.Key, seen.Count, min, max, zero ? 1 : 0, v.Count);
                }
            }
            say(string.Format("{0} addresses vary, {1} are pinned at zero", varying, pinnedZero));
            say("-> " + Path.Combine(o.OutDir, "live.csv"));
            say("");
            say("Varying addresses are candidates for Requested Torque, TGV Map Ratio and");
            say("Idle Airflow Target. The zero-pinned ones are where Feedback Knock will be");
            say("hiding, since it reads zero until the engine actually knocks.");
        }

        // ---------- long captures for identification ----------

        /// <summary>Candidates plus a reference set, streamed to CSV at whatever rate the ECU
        /// will give, until Q, Ctrl+C or the chosen number of seconds.</summary>
        public static void Capture(Ssm2CanLink link, Decoder refDecoder, Options o, Action<string> say)
        {
            ClampBatch(o);
            string liveCsv = Path.Combine(o.OutDir, "live.csv");
            if (!File.Exists(liveCsv)) { say("no live.csv - run --scan-live first"); return; }

            var varying = new List<int>();
            var zeros = new List<int>();
            foreach (string line in File.ReadAllLines(liveCsv))
            {
                string[] p = line.Split(',');
                // Skips the header and any short line.
                if (p.Length < 6 || !p[0].StartsWith("0x")) continue;
                int a = Convert.ToInt32(p[0].Substring(2), 16);
                // Columns 1 and 4 are distinct and constant_zero as Live wrote them. A varying
                // address is never also taken as zero-pinned.
                if (int.Parse(p[1]) > 1) varying.Add(a);
                else if (p[4].Trim() == "1") zeros.Add(a);
            }

            var candidates = new List<int>(varying);
            if (o.IncludeZeros)
                for (int i = 0; i < zeros.Count && candidates.Count < o.MaxCapture; i++) candidates.Add(zeros[i]);
            // When there are more varying addresses than MaxCapture, only the first ones in
            // live.csv order are kept.
            if (candidates.Count > o.MaxCapture) candidates = candidates.GetRange(0, o.MaxCapture);

            say(string.Format("Capturing {0} candidate addresses ({1} varying, {2} zero-pinned) plus {3} reference parameters",
                candidates.Count, varying.Count, candidates.Count - varying.Count, refDecoder.Active.Count));
            say("Drive it: idle, blips, part throttle, a pull. The more the engine does, the");
            say("more each candidate reveals about itself.");
            say("Press Q to stop.");
            say("");

            string path = Path.Combine(o.OutDir, "capture-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
            // Candidates come first and reference addresses after, and got is split at
            // candidates.Count the same way.
            var addrs = new int[candidates.Count + refDecoder.Addresses.Length];
            candidates.CopyTo(addrs, 0);
            Array.Copy(refDecoder.Addresses, 0, addrs, candidates.Count, refDecoder.Addresses.Length);

            var t0 = DateTime.UtcNow;
            int rows = 0;
            // The batch carries from row to row, so a shrink lasts for the rest of the capture.
            int batch = Math.Min(o.Batch, 512);
            using (var w = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                var header = new StringBuilder("time_s");
                foreach (int a in candidates) header.Append(",addr_").Append(a.ToString("X6"));
                // A comma in a label is replaced so it cannot add a column.
                foreach (ParamDef p in refDecoder.Active) header.Append(',').Append(p.Label.Replace(',', ' '));
                w.WriteLine(header.ToString());

                while (!ConsoleStop.Asked)
                {
                    // Console.KeyAvailable throws when input is redirected, so Q is only checked
                    // at an interactive console.
                    if (!Console.IsInputRedirected && Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.Q) break;
                    if (o.CaptureSeconds > 0 && (DateTime.UtcNow - t0).TotalSeconds > o.CaptureSeconds) break;

                    var got = new byte[addrs.Length];
                    bool ok = true;
                    for (int i = 0; i < addrs.Length && ok; )
                    {
                        int n = Math.Min(batch, addrs.Length - i);
                        var chunk = new int[n];
                        Array.Copy(addrs, i, chunk, 0, n);
                        byte[] g = ReadChunk(link, chunk, ref batch, say);
                        // A crowded or shrunk read asks for the same chunk again. Batch 0, from a
                        // failing chunk of 8 or fewer, ends the capture.
                        if (g == null) { if (batch >= 8) continue; ok = false; break; }
                        Array.Copy(g, 0, got, i, n);
                        i += n;
                    }
                    if (!ok) { say("read failed, stopping"); break; }

                    var refBytes = new byte[refDecoder.Addresses.Length];
                    Array.Copy(got, candidates.Count, refBytes, 0, refBytes.Length);
                    Sample reference = refDecoder.Decode(refBytes);

                    // Invariant culture keeps '.' as the decimal point, so numbers never collide
                    // with the CSV's commas.
                    var row = new StringBuilder((DateTime.UtcNow - t0).TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture));
                    for (int i = 0; i < candidates.Count; i++) row.Append(',').Append(got[i]);
                    foreach (ParamDef p in refDecoder.Active)
                        row.Append(',').Append(reference.Values.TryGetValue(p.Key, out double v) ? v.ToString("0.###", CultureInfo.InvariantCulture) : "");
                    w.WriteLine(row.ToString());

                    rows++;
                    if (rows % 50 == 0)
                    {
                        // Flushing every 50 rows means an abrupt stop loses only the rows written
                        // since. The rate shown is rows over elapsed time: 500 rows in 100 s shows
                        // 5.0 Hz.
                        w.Flush();
                        say(string.Format("  {0} rows, {1:0.0} s, {2:0.0} Hz", rows, (DateTime.UtcNow - t0).TotalSeconds,
                            rows / (DateTime.UtcNow - t0).TotalSeconds));
                    }
                }
            }
            say(string.Format("{0} rows -> {1}", rows, path));
            say("Now run: python tools\\analyze-scan.py " + path);
        }
    }
}
