/*
 * Records received CAN frames to a timestamped CSV in outDir and counts frames per ID, then prints
 * the twelve busiest IDs and the follow-up script to run. Recording stops on the time limit, the Q
 * key, ConsoleStop.Asked, a read error, or the end of the optional schedule. The code only reads
 * from the device. With a schedule, the duration comes from the schedule, Tick is called on every
 * pass with the time since start, and the windows are saved next to the CSV afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZendeRio
{
    // Sit on the bus without speaking and write down every frame. Optionally
    // windowed for the SI-DRIVE mode byte hunt (tools/find-sidrive.py does the
    // looking afterwards).
    public static class Sniff
    {
        // With a schedule, the recording runs for the schedule's length and the
        // schedule tells the driver when to change mode, clocked from the same
        // moment the recording starts.
        public static void Run(J2534Device dev, string outDir, int seconds, Action<string> say,
                               Hunt.Schedule sched = null)
        {
            Directory.CreateDirectory(outDir);
            string path = Path.Combine(outDir, "sniff-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
            say("Listening on raw CAN at 500k. Nothing is transmitted.");
            if (sched != null)
            {
                // The schedule's length overrides --seconds, rounded up: 45.2 s becomes 46.
                seconds = (int)Math.Ceiling(sched.Total);
                say("Windowed for the SI-DRIVE hunt: start in I and change the mode only when told.");
            }
            else say("Start the Accessport logging now, with the parameters you want on its list.");
            // Zero seconds means run until Q, which cannot be pressed when input is redirected, so
            // the run is refused.
            if (seconds <= 0 && Console.IsInputRedirected) { say("There is no console to press Q at, so --seconds is required here."); return; }
            say(seconds > 0 ? "Recording for " + seconds + " s." : "Press Q to stop.");
            say("");
            DateTime start = DateTime.UtcNow;
            long frames = 0;
            Dictionary<uint, long> ids = new Dictionary<uint, long>();
            using (StreamWriter w = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                w.WriteLine("time_s,can_id,len,data");
                while (!ConsoleStop.Asked)
                {
                    // Console.KeyAvailable throws when input is redirected, hence the guard in
                    // front of it.
                    if (!Console.IsInputRedirected && Console.KeyAvailable)
                        { if (Console.ReadKey(true).Key == ConsoleKey.Q) break; }
                    if (seconds > 0 && (DateTime.UtcNow - start).TotalSeconds > seconds) break;
                    // Tick returning false ends the recording.
                    if (sched != null && !sched.Tick((DateTime.UtcNow - start).TotalSeconds, say)) break;
                    int n;
                    try
                    {
                        // The callback writes one CSV row per frame: seconds since start with four
                        // decimals, the ID as at least three hex digits, the length, then the data
                        // as unbroken hex, e.g. 2.5000,0D0,3,0A0B0C.
                        n = dev.ReadFrames(1, 1, (uint id, byte[] data, uint ts) =>
                        {
                            frames++;
                            long c;
                            // A new ID leaves c at 0, so its first frame counts as 1.
                            ids.TryGetValue(id, out c);
                            ids[id] = c + 1;
                            w.Write((DateTime.UtcNow - start).TotalSeconds.ToString("0.0000", CultureInfo.InvariantCulture));
                            w.Write(",{0:X3},{1},", id, data.Length);
                            for (int i = 0; i < data.Length; i++) w.Write(data[i].ToString("X2"));
                            w.WriteLine();
                        });
                    }
                    catch (Exception e) { say("read error: " + e.Message); break; }
                    // Skipping empty reads stops a count that sits on a multiple of 2000,
                    // including 0, from flushing and printing on every idle pass.
                    if (n == 0) continue;
                    if (frames % 2000 == 0)
                    {
                        w.Flush();
                        say(string.Format("  {0} frames, {1} distinct ids, {2:0.0} s", frames, ids.Count, (DateTime.UtcNow - start).TotalSeconds));
                    }
                }
            }
            // Saved after the CSV is closed, under the same name with .windows.txt in place of
            // .csv.
            if (sched != null) sched.Save(Path.ChangeExtension(path, ".windows.txt"));
            say("");
            say(string.Format("{0} frames from {1} distinct ids -> {2}", frames, ids.Count, path));
            say("");
            say("Busiest ids:");
            List<KeyValuePair<uint, long>> top = new List<KeyValuePair<uint, long>>(ids);
            // Sorted by count, descending, so the first entries are the busiest IDs.
            top.Sort((a, b) => b.Value.CompareTo(a.Value));
            for (int i = 0; i < Math.Min(12, top.Count); i++) say(string.Format("  {0:X3}  {1} frames", top[i].Key, top[i].Value));
            say("");
            say(sched != null ? "Next: python tools\\find-sidrive.py " + path : "Next: python tools\\decode-sniff.py " + path);
        }
    }
}
