using System.Collections.Generic;
using System.IO;

namespace ZendeRio.Tune {
    // A made-up capture with a made-up car in it, so the recorder and the analyser can
    // be tried without either. Every id and value is invented. Written to a folder on
    // request, so it shows up like any other file.
    public static class SyntheticCapture {
        /// <summary>
        /// 100 rounds of four frames plus the two diagnostic frames: 100 × 4 + 2 = 402. It must
        /// match Frames().
        /// </summary>
        public const int FrameCount = 402;

        public static List<CanLogFrame> Frames() {
            var l = new List<CanLogFrame>();
            for (int i = 0; i < 100; i++) {
                // Ten milliseconds apart.
                uint t = (uint)(i * 10000);
                // Runs linearly from 0 at i = 0 to 255 at i = 99.
                byte map = (byte)(i * 255 / 99);
                // The MAP byte, repeated at byte 5.
                l.Add(new CanLogFrame(t, 0x140, new byte[] { map, 0, 0, 0, 0, map, 0, 0 }));
                // 0 to 1040 tenths, stored low byte first. At i = 50 it is 525, which is 52.5
                // degrees.
                int coolant = (int)(i * 1040 / 99.0); // tenths of a degree
                // Byte 2 becomes 0x53 from i = 81 on.
                l.Add(new CanLogFrame(t + 500, 0xD1, new byte[] { (byte)(coolant & 0xFF), (byte)(coolant >> 8),
                    i > 80 ? (byte)0x53 : (byte)0, 0, 0, 0, 0, 0 }));
                // Three agreeing coolant words and a fourth two higher.
                l.Add(new CanLogFrame(t + 1000, 0xD4, new byte[] {
                    (byte)(coolant & 0xFF), (byte)(coolant >> 8), (byte)(coolant & 0xFF), (byte)(coolant >> 8),
                    (byte)(coolant & 0xFF), (byte)(coolant >> 8), (byte)((coolant + 2) & 0xFF), (byte)((coolant + 2) >> 8) }));
                // Byte 6 is 0x08 for the first ten rounds only. Byte 7 is 0x10 for ten rounds,
                // then 0 for ten, in turn.
                l.Add(new CanLogFrame(t + 1500, 0x152, new byte[] {
                    0, 0, 0, 0, 0, 0,
                    (byte)(i < 10 ? 0x08 : 0),
                    (byte)(i % 20 < 10 ? 0x10 : 0) }));
            }
            // A security access request and its reply with a seed.
            l.Add(new CanLogFrame(1000000, 0x7E0, new byte[] { 2, 0x27, 1, 0, 0, 0, 0, 0 }));
            // 0x67 is 0x27 + 0x40, the positive reply to the security access request.
            l.Add(new CanLogFrame(1000500, 0x7E8, new byte[] { 4, 0x67, 1, 0xAB, 0xCD, 0, 0, 0 }));
            return l;
        }

        // Returns the path of the file it made, so the caller can open it.
        // Nothing is overwritten that is already there.
        public static string Write(string folder) {
            Directory.CreateDirectory(folder);
            // The name is fixed, so a second call finds the file and returns its path without
            // writing.
            string path = Path.Combine(folder, "20261015-120000-synthetic_desk_capture.canlog");
            if (File.Exists(path)) return path;
            var meta = new CanLogSidecar("synthetic desk capture", "synthetic", 500000) { Notes = "Made up by SyntheticCapture - every number invented, nothing from a car.", SignalTable = SignalTable.VaDefault.Name };
            using (var w = new CanLogWriter(path, meta)) {
                foreach (var f in Frames()) w.Append(f);
                w.Finish();
            }
            return path;
        }
    }
}
