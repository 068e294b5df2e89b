/*
 * Polls a chosen list of raw ECU addresses together with a reference decoder's addresses in one
 * request per sample. It writes each sample as a CSV row: the target bytes in hex, then a float
 * reading for 4-byte targets, then selected decoded reference values. Load turns an
 * Address[:Width] text file into the targets that Run expects. Every two seconds Run also prints a
 * summary line and one line per target built by Show. The loop ends after the given number of
 * seconds or when ConsoleStop is asked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ZendeRio {
    // Reads a list of raw ECU memory addresses (Address[:Width] lines) for a while and writes
    // their bytes, with several interpretations, beside a reference decode into a CSV file.
    public static class Peek {
        public class Target {
            public int Address;
            public int Width;   // 1, 2 or 4
        }

        public static List<Target> Load(string path) {
            List<Target> r = new List<Target>();
            int line = 0;
            // Blank lines and lines starting with # are skipped, but they still count towards the
            // line number quoted in errors.
            foreach (string raw in File.ReadAllLines(path)) {
                line++;
                string t = raw.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                string[] p = t.Split(':');
                int addr, width = 1;
                // Convert.ToInt32 with base 16 takes the address with or without a 0x prefix.
                // Anything that cannot be read is reported with the file name and line.
                try { addr = Convert.ToInt32(p[0], 16); }
                catch { throw new Exception(Path.GetFileName(path) + " line " + line
                    + ": '" + p[0] + "' is not a hex address"); }
                // A missing width defaults to 1. Anything after a second colon is ignored.
                if (p.Length > 1 && !Int32.TryParse(p[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out width))
                    throw new Exception(Path.GetFileName(path) + " line " + line
                        + ": '" + p[1] + "' is not a width");
                if (width < 1 || width > 4)
                    throw new Exception(Path.GetFileName(path) + " line " + line
                        + ": width must be 1, 2 or 4, not " + width);
                Target d = new Target();
                d.Address = addr;
                d.Width = width;
                r.Add(d);
            }
            return r;
        }

        // A big-endian IEEE float32.
        static float BeFloat(byte[] b, int i) {
            // The bytes are reversed so the most significant one comes last, which is how
            // BitConverter.ToSingle reads them on a little-endian machine.
            byte[] le = new byte[] { b[i + 3], b[i + 2], b[i + 1], b[i] };
            return BitConverter.ToSingle(le, 0);
        }

        static string Show(byte[] raw, int i, int w) {
            var sb = new System.Text.StringBuilder();
            for (int k = 0; k < w; k++) sb.Append(raw[i + k].ToString("X2"));
            sb.Append("  ");
            // Shows the raw hex, then interpretations by width. For example, bytes 3F 80 00 00
            // read as float 1 and u32 and i32 1065353216. A single byte 90 reads as u8 144, i8
            // -112 and x-128 16.
            if (w == 4) {
                float f = BeFloat(raw, i);
                uint u = (uint)raw[i] << 24 | (uint)raw[i + 1] << 16 | (uint)raw[i + 2] << 8 | raw[i + 3];
                sb.Append(String.Format(CultureInfo.InvariantCulture,
                    "float {0,12:0.####}   u32 {1,10}   i32 {2,11}", f, u, (int)u));
            } else if (w == 2) {
                int u = raw[i] << 8 | raw[i + 1];
                sb.Append(String.Format("u16 {0,6}   i16 {1,7}", u, (short)u));
            } else {
                sb.Append(String.Format("u8 {0,4}   i8 {1,5}   x-128 {2,5}",
                    raw[i], (sbyte)raw[i], raw[i] - 128));
            }
            return sb.ToString();
        }

        // The whole reference decode of the same sample rides along.
        public static void Run(Ssm2CanLink link, Decoder refDecoder, List<Target> targets,
                               int seconds, string outDir, Action<string> say) {
            Directory.CreateDirectory(outDir);
            string file = Path.Combine(outDir, "peek-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");

            List<int> all = new List<int>();
            // Each target is expanded into Width consecutive addresses, so the reply carries
            // target bytes first, in target order. For example, targets FF6B90:2 and FF64C8:4 take
            // reply bytes 0 to 5, and the reference bytes start at offset tgt, here 6.
            foreach (Target t in targets) for (int k = 0; k < t.Width; k++) all.Add(t.Address + k);
            int tgt = all.Count;
            // The reference decode's addresses ride at the end.
            all.AddRange(refDecoder.Addresses);
            say("Reading " + targets.Count + " extended parameters (" + tgt + " bytes) + "
                + refDecoder.Active.Count + " reference parameters, " + all.Count + " bytes per request");
            say("");

            string[] show = new string[] { "rpm", "accel_pos", "tps", "map",
                "boost", "maf", "dam_ext", "fine_knock", "ign_timing", "coolant",
                "intake_temp", "tgv_l", "tgv_r", "inj_pw", "baro" };

            DateTime t0 = DateTime.UtcNow, lastShow = DateTime.MinValue;
            // The link's discarded-reply count is recorded at the start so that only replies
            // dropped during this run are reported.
            int rows = 0, refused = 0, dropped = 0, baseline = link.DiscardedReplies;
            StreamWriter w = new StreamWriter(file, false, new System.Text.UTF8Encoding(false));
            try {
                var head = new System.Text.StringBuilder("time_s");
                // The header must follow the same order as each row: one hex column per target,
                // then a float column only for 4-byte targets, then the show names.
                foreach (Target x in targets) head.Append(",x").Append(x.Address.ToString("X6")).Append("_hex");
                foreach (Target x in targets) if (x.Width == 4)
                    head.Append(",x").Append(x.Address.ToString("X6")).Append("_float");
                foreach (string n in show) head.Append(",").Append(n);
                w.WriteLine(head.ToString());

                while ((DateTime.UtcNow - t0).TotalSeconds < seconds && !ConsoleStop.Asked) {
                    byte[] raw;
                    // A refusal by the ECU is counted and retried after 60 ms. A null reply is
                    // retried after 100 ms without being counted.
                    try { raw = link.ReadAddresses(all.ToArray(), 800u); }
                    catch (Ssm2Exception) { refused++; Thread.Sleep(60); continue; }
                    if (raw == null) { Thread.Sleep(100); continue; }

                    // The reference decoder is given only its own slice of the reply, copied from
                    // offset tgt onwards.
                    byte[] refRaw = new byte[refDecoder.Addresses.Length];
                    Array.Copy(raw, tgt, refRaw, 0, refRaw.Length);
                    Sample d = refDecoder.Decode(refRaw);
                    double s = (DateTime.UtcNow - t0).TotalSeconds;
                    var sb = new System.Text.StringBuilder(s.ToString("0.00", CultureInfo.InvariantCulture));
                    int at = 0;
                    foreach (Target x in targets) {
                        sb.Append(',');
                        for (int k = 0; k < x.Width; k++) sb.Append(raw[at + k].ToString("X2"));
                        at += x.Width;
                    }
                    at = 0;
                    // This float pass walks the same offsets as the hex pass, skipping over
                    // targets narrower than 4 bytes.
                    foreach (Target x in targets) {
                        if (x.Width == 4) sb.Append(',').Append(BeFloat(raw, at)
                            .ToString("0.####", CultureInfo.InvariantCulture));
                        at += x.Width;
                    }
                    foreach (string n in show) {
                        double v;
                        // A reference value the decode did not produce leaves its CSV cell empty.
                        sb.Append(',').Append(d.Values.TryGetValue(n, out v)
                            ? v.ToString("0.###", CultureInfo.InvariantCulture) : "");
                    }
                    w.WriteLine(sb.ToString());
                    rows++;

                    // lastShow starts at DateTime.MinValue, so the first row is printed at once
                    // and later rows at most every two seconds.
                    if ((DateTime.UtcNow - lastShow).TotalSeconds >= 2) {
                        lastShow = DateTime.UtcNow;
                        say(String.Format(CultureInfo.InvariantCulture,
                            "--- {0:0}s   rpm {1:0}  pedal {2:0.0}%  tps {3:0.0}%  MAP {4:0.00}  boost {5:0.00}  "
                            + "MAF {6:0.0}  DAM {7:0.00}  FKL {8:0.00}  tgv {9:0.0}/{10:0.0}",
                            (DateTime.UtcNow - t0).TotalSeconds,
                            V(d,"rpm"), V(d,"accel_pos"), V(d,"tps"), V(d,"map"),
                            V(d,"boost"), V(d,"maf"), V(d,"dam_ext"), V(d,"fine_knock"),
                            V(d,"tgv_l"), V(d,"tgv_r")));
                        int o = 0;
                        foreach (Target x in targets) {
                            say("  0x" + x.Address.ToString("X6") + " " + x.Width + "b  "
                                + Show(raw, o, x.Width));
                            o += x.Width;
                        }
                    }
                    Thread.Sleep(150);
                }
            } finally {
                // The writer is closed even when the link throws, so the rows written so far are
                // kept.
                w.Dispose();
            }
            say("");
            dropped = link.DiscardedReplies - baseline;
            say(rows + " rows -> " + file
                + (refused > 0 ? "   (" + refused + " requests refused by the ECU)" : "")
                + (dropped > 0 ? "   (" + dropped + " replies that were another tool's were passed over, none used - "
                    + "another tool is polling this ECU)" : ""));
        }

        /// <summary>
        /// A missing value comes back as NaN, so the printed summary still formats when a parameter
        /// was not decoded.
        /// </summary>
        static double V(Sample s, string k) { double v; return s.Values.TryGetValue(k, out v) ? v : Double.NaN; }
    }
}
