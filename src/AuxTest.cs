/*
 * Runs a self-test over made-up byte streams. Helpers build two-byte words and packets, and each
 * case feeds them one byte at a time to an InnovateAuxSource or InnovateAfrSource through a reader
 * that throws TimeoutException at the end. The case then checks Values, Valid, Status and the
 * logged lines against figures taken from the first two channel definitions. Run overwrites the
 * shared AuxDefs.Packet and AuxDefs.WordOffset settings between groups of cases and then puts the
 * saved values back, so the cases depend on the order they run in. Each case returns 0 or 1, and
 * Run adds them up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ZendeRio
{
    // Feeds the aux gauge's decoder (and the wideband's, on the same bytes) with
    // made-up packets and checks what comes out of them.
    public static class AuxTest
    {
        /// <summary>
        /// Returns 0 when no case fails and 1 otherwise, including when fewer than two channels are
        /// defined; say receives each report line.
        /// </summary>
        public static int Run(Action<string> say)
        {
            int failed = 0;
            IList<AuxChannel> defs = AuxDefs.Current;
            say("Aux self-test - defs/aux-gauge.txt: " + defs.Count + " channels" +
                (AuxDefs.Device.Length > 0 ? " on the " + AuxDefs.Device : "") +
                ", packet " + AuxDefs.Packet + ", word_offset " + AuxDefs.WordOffset);
            if (defs.Count < 2)
            {
                say("  needs at least two channels in defs/aux-gauge.txt");
                return 1;
            }
            AuxChannel first = defs[0];
            AuxChannel second = defs[1];
            say("  " + first.Key + ": word " + first.Word + ", " + first.Lo + ".." + first.Hi + " " + first.Units +
                "    " + second.Key + ": word " + second.Word + ", " + second.Lo + ".." + second.Hi + " " + second.Units);
            // Expected readings come from each channel's own Value mapping, so the cases hold
            // whatever ranges the definitions file gives; counts 341 and 512 are fed in most cases
            // below.
            double wantA = first.Value(341);
            double wantB = second.Value(512);
            // Packet and WordOffset are static settings the decoder reads; they are saved here so
            // the offset and LM-1 cases can change them and hand them back afterwards.
            string packet = AuxDefs.Packet;
            int wordOffset = AuxDefs.WordOffset;
            AuxDefs.Packet = "mts";

            say("The oil gauge's decoder");
            failed += Case(say, "MTS packet: header, two aux words", Mts(Word(341), Word(512)), wantA, wantB, 1);
            failed += Case(say, "junk and a broken header before a good packet",
                Concat(new byte[] { 0, 85, 127, 178, 2 }, Mts(Word(341), Word(512))), wantA, wantB, 1);
            failed += Case(say, "three packets: the last reading stands",
                Concat(Mts(Word(0), Word(0)), Mts(Word(1023), Word(1023)), Mts(Word(341), Word(512))), wantA, wantB, 3);
            failed += Case(say, "four-word packet, first two mapped", Mts(Word(341), Word(512), Word(7), Word(8)), wantA, wantB, 1);
            // The gauge's words sit after two other words; with the offset at 2 the decoder is
            // expected to take the third and fourth words.
            AuxDefs.WordOffset = 2;
            failed += Case(say, "word_offset 2: behind another aux box's two words", Mts(Word(1), Word(2), Word(341), Word(512)), wantA, wantB, 1);
            AuxDefs.WordOffset = wordOffset;
            // Count 0 maps to the low end and 1023 to the high end of a channel's range. A first
            // range not starting at 0 gives the bottom stop at count 0 (checked below), so it is fed 1023.
            failed += Case(say, "0 and 1023 decode to the ends of the ranges", Mts(Word(first.Lo == 0d ? 0 : 1023), Word(1023)),
                first.Lo == 0d ? first.Lo : first.Hi, second.Hi, 1);
            // Mts writes 178, 130 as the header for two words, so this header announces four body
            // bytes and the stream delivers only one before it ends.
            failed += Case(say, "a lone header with no body: no reading, no crash", new byte[] { 178, 130, 2 }, double.NaN, double.NaN, 0);
            failed += BottomStop(say, first, second);

            say("A wideband in the same chain (word_offset 0 either way round)");
            AuxDefs.WordOffset = 0;
            // Mts counts every two body bytes as a word, so the LC-2 bytes raise the header's word
            // count and share one packet with the gauge's words.
            byte[] lc2 = WidebandTest.Lc1(0, 147, 486);
            failed += Case(say, "LC-2 ahead of the gauge: its words are stepped over", Mts(lc2, Word(341), Word(512)), wantA, wantB, 1);
            failed += Case(say, "the gauge ahead of the LC-2", Mts(Word(341), Word(512), lc2), wantA, wantB, 1);
            failed += Case(say, "an LC-2 still warming up is stepped over too", Mts(WidebandTest.Lc1(4, 147, 630), Word(341), Word(512)), wantA, wantB, 1);

            say("A byte lost on the way, a count that cannot be, a gauge gone quiet");
            failed += LostByte(say, first, second);
            failed += TooHigh(say);
            failed += AfterSilence(say, first);
            failed += GoesQuiet(say);
            AuxDefs.WordOffset = wordOffset;

            say("The other packet shape");
            // Passing a status makes Case also require Status to name the refused kind and
            // ForeignPackets to be exactly 1.
            failed += Case(say, "an LM-1's packet is refused, not read as oil", Lm1Frame(147, 486, 0, 0), double.NaN, double.NaN, 0, "LM-1 packets");
            AuxDefs.Packet = "lm1";
            // In Lm1Frame the aux words follow the lambda word and one fixed word; with Packet set
            // to lm1 they are expected to land in the first two channels.
            failed += Case(say, "with packet = lm1, the LM-1's aux 1 and 2 are read", Lm1Frame(147, 486, 341, 512), wantA, wantB, 1);
            failed += Case(say, "with packet = lm1, an MTS packet is refused", Mts(Word(341), Word(512)), double.NaN, double.NaN, 0, "MTS packets");
            AuxDefs.Packet = packet;

            say("The wideband's decoder on the same bytes");
            // The last argument is the expected MtsPackets count; this overload also expects
            // Status to contain MTS, which is only checked when no AFR is wanted.
            failed += Lm1Case(say, "an LM-1 packet: AFR 14.49 from AF 147, lambda 486", Lm1Frame(147, 486, 0, 0), 14.4942, 0);
            failed += Lm1Case(say, "the oil gauge's MTS packet: no AFR, named as MTS", Mts(Word(160), Word(416)), double.NaN, 1);
            failed += Lm1Case(say, "MTS then LM-1 on one cable: the LM-1 packet still decodes",
                Concat(Mts(Word(160), Word(416)), Lm1Frame(147, 486, 0, 0)), 14.4942, 1);
            // Index 0 stays null because function 0 is the reading frame that the other cases use;
            // each other entry is a substring the AFR decoder's Status must contain for that
            // function.
            string[] functionStatus = new string[8];
            functionStatus[1] = "reading O2";
            functionStatus[2] = "free-air calibration running";
            functionStatus[3] = "needs a free-air calibration";
            functionStatus[4] = "warming up, 48 %";
            functionStatus[5] = "heater calibration";
            functionStatus[6] = "error code 480";
            functionStatus[7] = "status 7";
            for (int function = 1; function <= 7; function++)
            {
                failed += Lm1Case(say, "an LM-1 packet with function " + function + ": no AFR",
                    Lm1Frame(function, 147, 480, 0, 0), double.NaN, 0, functionStatus[function]);
            }
            // hadReading lets Afr keep the earlier value, so only Valid and Status decide whether
            // this case passes.
            failed += Lm1Case(say, "a reading, then a warm-up packet: valid no longer",
                Concat(Lm1Frame(147, 486, 0, 0), Lm1Frame(4, 147, 480, 0, 0)), double.NaN, 0, "warming up", true);

            say(failed == 0 ? "ALL PASS" : failed + " FAILED");
            say("This proves the plumbing. Which word the " + (AuxDefs.Device.Length > 0 ? AuxDefs.Device : "gauge") +
                " puts each reading in, and what its counts span, is the gauge's face against the aux: lines in logs\\app.log (aux_raw=20).");
            return failed != 0 ? 1 : 0;
        }

        static int Case(Action<string> say, string what, byte[] stream, double wantA, double wantB, int wantPackets)
        {
            return Case(say, what, stream, wantA, wantB, wantPackets, null);
        }

        /// <summary>
        /// Drains the whole stream through Step and counts logged lines without NOT USED as decoded
        /// packets. When packets are expected, the first two values must match within 0.01 and
        /// Status must be ok. When none are expected, Values must be empty and Valid false. A
        /// wantStatus also requires exactly one foreign packet.
        /// </summary>
        static int Case(Action<string> say, string what, byte[] stream, double wantA, double wantB, int wantPackets, string wantStatus)
        {
            int pos = 0;
            List<string> raw = new List<string>();
            // The reader hands out the bytes in order and throws TimeoutException past the end,
            // which is the only way out of the Step loop below.
            InnovateAuxSource source = new InnovateAuxSource(() =>
            {
                if (pos >= stream.Length) throw new TimeoutException();
                return stream[pos++];
            }, "test", s => raw.Add(s), 99, false);
            try
            {
                while (true) source.Step();
            }
            catch (TimeoutException)
            {
            }

            int packets = 0;
            foreach (string line in raw)
            {
                if (!line.Contains("NOT USED")) packets++;
            }

            double[] values = source.Values;
            bool pass = packets == wantPackets;
            if (wantPackets > 0)
            {
                pass &= values.Length >= 2 && Math.Abs(values[0] - wantA) < 0.01 && Math.Abs(values[1] - wantB) < 0.01 && source.Status == "ok";
            }
            else
            {
                pass &= values.Length == 0 && !source.Valid;
            }
            if (wantStatus != null)
            {
                pass &= source.Status.Contains(wantStatus) && source.ForeignPackets == 1L;
            }
            // The last column shows both values when at least two were decoded, otherwise the
            // status when one was asked for.
            say(string.Format(CultureInfo.InvariantCulture, "  {0,-54} {1}  {2} packet(s){3}",
                what, pass ? "PASS" : "FAIL", packets,
                values.Length >= 2
                    ? ", " + values[0].ToString("0.0", CultureInfo.InvariantCulture) + " / " + values[1].ToString("0.0", CultureInfo.InvariantCulture)
                    : wantStatus != null ? ", status: " + source.Status : ""));
            // Echoes the last logged raw line so a failure shows what the decoder saw.
            if (raw.Count > 0) say("        " + raw[raw.Count - 1]);
            return pass ? 0 : 1;
        }

        /// <summary>
        /// Feeds count 0 on both words and expects 0 on a range starting at 0 and negative infinity
        /// otherwise; the report prints the latter as below the range's low end.
        /// </summary>
        static int BottomStop(Action<string> say, AuxChannel first, AuxChannel second)
        {
            byte[] stream = Mts(Word(0), Word(0));
            int pos = 0;
            InnovateAuxSource source = new InnovateAuxSource(() =>
            {
                if (pos >= stream.Length) throw new TimeoutException();
                return stream[pos++];
            }, "test", s => { }, 0, false);
            try
            {
                while (true) source.Step();
            }
            catch (TimeoutException)
            {
            }

            double[] values = source.Values;
            bool firstOk = first.Lo == 0d ? values.Length >= 1 && values[0] == 0d : values.Length >= 1 && double.IsNegativeInfinity(values[0]);
            bool secondOk = second.Lo == 0d ? values.Length >= 2 && values[1] == 0d : values.Length >= 2 && double.IsNegativeInfinity(values[1]);
            bool pass = firstOk && secondOk && source.Valid;
            say(string.Format(CultureInfo.InvariantCulture, "  {0,-54} {1}  {2} = {3}, {4} = {5}",
                "count 0: a real 0 on 0-based ranges, the bottom stop otherwise", pass ? "PASS" : "FAIL",
                first.Key,
                values.Length > 0 ? (double.IsNegativeInfinity(values[0]) ? "<" + first.Lo : values[0].ToString("0.0", CultureInfo.InvariantCulture)) : "-",
                second.Key,
                values.Length > 1 ? (double.IsNegativeInfinity(values[1]) ? "<" + second.Lo : values[1].ToString("0.0", CultureInfo.InvariantCulture)) : "-"));
            return pass ? 0 : 1;
        }

        /// <summary>
        /// Drops each of the middle packet's six bytes in turn (a two-byte header and two words of
        /// two bytes) and expects only the packets before and after it to be read. That means
        /// exactly four values in order, so the torn packet must yield no number, not even a
        /// misaligned one. On failure, each lost-byte position is listed with the readings it
        /// produced.
        /// </summary>
        static int LostByte(Action<string> say, AuxChannel first, AuxChannel second)
        {
            byte[] before = Mts(Word(288), Word(531));
            byte[] middle = Mts(Word(300), Word(540));
            byte[] after = Mts(Word(341), Word(512));
            int failures = 0;
            string published = "";
            for (int lost = 0; lost < middle.Length; lost++)
            {
                byte[] torn = new byte[middle.Length - 1];
                Array.Copy(middle, 0, torn, 0, lost);
                // Shifts the bytes after the dropped one down by one place; for lost = 2, the
                // bytes [h0 h1 a1 a2 b1 b2] become [h0 h1 a2 b1 b2].
                Array.Copy(middle, lost + 1, torn, lost, middle.Length - 1 - lost);
                byte[] stream = Concat(before, torn, after);
                int pos = 0;
                List<string> raw = new List<string>();
                InnovateAuxSource source = new InnovateAuxSource(() =>
                {
                    if (pos >= stream.Length) throw new TimeoutException();
                    return stream[pos++];
                }, "test", s => raw.Add(s), 99, false);
                List<double> readings = new List<double>();
                try
                {
                    while (true)
                    {
                        // Only Steps that added a log line are sampled, so each logged packet's
                        // values are recorded once rather than once per Step.
                        int logged = raw.Count;
                        source.Step();
                        if (raw.Count != logged && source.Values.Length >= 2)
                        {
                            readings.Add(source.Values[0]);
                            readings.Add(source.Values[1]);
                        }
                    }
                }
                catch (TimeoutException)
                {
                }

                bool pass = readings.Count == 4 &&
                    Math.Abs(readings[0] - first.Value(288)) < 0.01 &&
                    Math.Abs(readings[1] - second.Value(531)) < 0.01 &&
                    Math.Abs(readings[2] - first.Value(341)) < 0.01 &&
                    Math.Abs(readings[3] - second.Value(512)) < 0.01 &&
                    source.Status == "ok";
                if (!pass)
                {
                    failures++;
                    published = published + " [byte " + lost + ":";
                    foreach (double reading in readings)
                    {
                        published = published + " " + reading.ToString("0.0", CultureInfo.InvariantCulture);
                    }
                    published += "]";
                }
            }
            say(string.Format("  {0,-54} {1}  {2}", "one byte lost from the middle packet of three",
                failures == 0 ? "PASS" : "FAIL",
                failures == 0 ? "for each of its 6 bytes: dropped, the next packet read, no other number" : "published:" + published));
            return failures != 0 ? 1 : 0;
        }

        /// <summary>
        /// Word(2000) gives bytes 15 and 80, which still fit the word's 6 and 7 bits, so the
        /// decoded count is 2000. The packet must be refused with one NOT USED log line and no
        /// values.
        /// </summary>
        static int TooHigh(Action<string> say)
        {
            byte[] stream = Mts(Word(2000), Word(512));
            int pos = 0;
            List<string> raw = new List<string>();
            InnovateAuxSource source = new InnovateAuxSource(() =>
            {
                if (pos >= stream.Length) throw new TimeoutException();
                return stream[pos++];
            }, "test", s => raw.Add(s), 0, false);
            try
            {
                while (true) source.Step();
            }
            catch (TimeoutException)
            {
            }

            bool pass = !source.Valid && source.Values.Length == 0 && source.Status.Contains("above 1023") &&
                raw.Count == 1 && raw[0].Contains("NOT USED");
            say(string.Format("  {0,-54} {1}  status: {2}", "a count of 2000: the packet is not used", pass ? "PASS" : "FAIL", source.Status));
            return pass ? 0 : 1;
        }

        /// <summary>
        /// An injected clock means time moves only where the test adds to now, and each Step is
        /// expected to consume one whole packet.
        /// </summary>
        static int AfterSilence(Action<string> say, AuxChannel first)
        {
            byte[] stream = Concat(Mts(Word(341), Word(512)), Mts(Word(0), Word(0)), Mts(Word(652), Word(512)));
            int pos = 0;
            long now = 5000L;
            List<string> raw = new List<string>();
            InnovateAuxSource source = new InnovateAuxSource(() =>
            {
                if (pos >= stream.Length) throw new TimeoutException();
                return stream[pos++];
            }, "test", s => raw.Add(s), 0, false);
            source.SetClock(() => now);

            source.Step();
            bool firstRead = source.Valid && Math.Abs(source.Values[0] - first.Value(341)) < 0.01;
            // Valid must still hold 400 ms after the packet and be gone by 600 ms.
            now += 400L;
            bool validAt400 = source.Valid;
            now += 200L;
            bool validAt600 = source.Valid;
            // The clock is now 1500 ms past the first packet. The next packet, with all-zero
            // words, must be refused as following 1.5 s of silence, and its words must be quoted
            // in the log line.
            now += 900L;
            source.Step();
            bool notUsed = !source.Valid && raw.Count == 1 && raw[0].Contains("NOT USED") &&
                raw[0].Contains("1.5 s of silence") && raw[0].Contains("words: 0 0");
            // 82 ms later the third packet must be used; raw staying at one line shows it was not
            // logged as refused.
            now += 82L;
            source.Step();
            bool nextRead = source.Valid && Math.Abs(source.Values[0] - first.Value(652)) < 0.01 && raw.Count == 1;
            bool pass = firstRead && validAt400 && !validAt600 && notUsed && nextRead;

            say(string.Format("  {0,-54} {1}  {2}", "valid 0.4 s after a packet, not at 0.6 s (it was 2 s)",
                firstRead && validAt400 && !validAt600 ? "PASS" : "FAIL", ""));
            say(string.Format("  {0,-54} {1}  {2}", "the first packet after 1.5 s of silence is not used",
                notUsed && nextRead ? "PASS" : "FAIL", raw.Count > 0 ? "" : "nothing logged"));
            if (raw.Count > 0) say("        " + raw[0]);
            return pass ? 0 : 1;
        }

        /// <summary>
        /// Passes true as the last constructor argument and never calls Step; the test only polls.
        /// It expects one reading within a second, then Values emptied within three seconds while
        /// the reader keeps timing out every 600 ms.
        /// </summary>
        static int GoesQuiet(Action<string> say)
        {
            byte[] stream = Mts(Word(341), Word(512));
            int pos = 0;
            InnovateAuxSource source = new InnovateAuxSource(() =>
            {
                if (pos < stream.Length) return stream[pos++];
                Thread.Sleep(600);
                throw new TimeoutException();
            }, "test", null, 0, true);
            bool read = Wait(() => source.Valid && source.Values.Length >= 2, 1000);
            bool cleared = Wait(() => source.Values.Length == 0, 3000);
            bool pass = read && cleared && !source.Valid && source.Status.Contains("no data");
            // Dispose runs before the report, which then reads the status the quiet gauge left.
            source.Dispose();
            say(string.Format("  {0,-54} {1}  status: {2}", "a gauge gone quiet: its last reading is taken away",
                pass ? "PASS" : "FAIL", source.Status));
            return pass ? 0 : 1;
        }

        /// <summary>
        /// Polls every 10 ms on the monotonic clock until the deadline, then checks once more so a
        /// condition met at the last moment still counts.
        /// </summary>
        static bool Wait(Func<bool> what, int ms)
        {
            long until = MonoClock.NowMs() + ms;
            while (MonoClock.NowMs() < until)
            {
                if (what()) return true;
                Thread.Sleep(10);
            }
            return what();
        }

        static int Lm1Case(Action<string> say, string what, byte[] stream, double wantAfr, int wantMts)
        {
            return Lm1Case(say, what, stream, wantAfr, wantMts, "MTS", false);
        }

        static int Lm1Case(Action<string> say, string what, byte[] stream, double wantAfr, int wantMts, string wantStatus)
        {
            return Lm1Case(say, what, stream, wantAfr, wantMts, wantStatus, false);
        }

        /// <summary>
        /// Drains the stream through the AFR decoder and first checks the MTS packet count. When no
        /// AFR is wanted, Valid must be false, Status must contain wantStatus, and Afr must be NaN
        /// unless hadReading allows an earlier value to remain. Otherwise Afr must match within
        /// 0.001.
        /// </summary>
        static int Lm1Case(Action<string> say, string what, byte[] stream, double wantAfr, int wantMts, string wantStatus, bool hadReading)
        {
            int pos = 0;
            InnovateAfrSource source = new InnovateAfrSource(() =>
            {
                if (pos >= stream.Length) throw new TimeoutException();
                return stream[pos++];
            }, "test", false);
            try
            {
                while (true) source.Step();
            }
            catch (TimeoutException)
            {
            }

            bool pass = source.MtsPackets == wantMts;
            if (double.IsNaN(wantAfr))
            {
                pass &= !source.Valid && (hadReading || double.IsNaN(source.Afr)) && source.Status.Contains(wantStatus);
            }
            else
            {
                pass &= source.Valid && Math.Abs(source.Afr - wantAfr) < 0.001;
            }
            say(string.Format(CultureInfo.InvariantCulture, "  {0,-54} {1}  AFR {2}, {3} MTS packet(s), status: {4}",
                what, pass ? "PASS" : "FAIL",
                double.IsNaN(source.Afr) ? "-" : source.Afr.ToString("0.00", CultureInfo.InvariantCulture),
                source.MtsPackets, source.Status));
            return pass ? 0 : 1;
        }

        /// <summary>
        /// Splits a count into two 7-bit bytes, with the high part masked to 6 bits: 341 gives 2,
        /// 85 and 1023 gives 7, 127. Bits above the thirteenth are dropped.
        /// </summary>
        static byte[] Word(int count)
        {
            return new byte[] { (byte)(count >> 7 & 63), (byte)(count & 127) };
        }

        /// <summary>
        /// Prefixes the parts with a header holding the word count, which is the body length
        /// divided by 2. Bit 7 of the count goes into the first byte and the low 7 bits into the
        /// second, so two words give 178, 130. An odd body length leaves its last byte out of the
        /// count.
        /// </summary>
        static byte[] Mts(params byte[][] parts)
        {
            byte[] body = Concat(parts);
            int words = body.Length / 2;
            byte[] header = new byte[] { (byte)(178 | words >> 7 & 1), (byte)(128 | words & 127) };
            return Concat(header, body);
        }

        static byte[] Lm1Frame(int af, int lambda, int aux1, int aux2)
        {
            return Lm1Frame(0, af, lambda, aux1, aux2);
        }

        /// <summary>
        /// Builds a 16-byte frame: a header with function in bits 2 to 4 of the first byte and af
        /// split across both bytes, then lambda, a fixed 700 word, the two aux words and three zero
        /// words. Function 0 with af 147 gives the header 129, 19.
        /// </summary>
        static byte[] Lm1Frame(int function, int af, int lambda, int aux1, int aux2)
        {
            byte[] header = new byte[] { (byte)(128 | (function & 7) << 2 | af >> 7 & 1), (byte)(af & 127) };
            return Concat(header, Word(lambda), Word(700), Word(aux1), Word(aux2), Word(0), Word(0), Word(0));
        }

        /// <summary>
        /// Joins the arrays, in argument order, into one new array.
        /// </summary>
        static byte[] Concat(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts) all.AddRange(part);
            return all.ToArray();
        }
    }
}
