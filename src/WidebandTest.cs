using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZendeRio
{
    /// <summary>
    /// Proves each wideband decoder against its manufacturer's own document. Two kinds of test, and they are
    /// kept apart: a decoder fed its own documented encoding must give the documented AFR; a meter fed another
    /// meter's bytes must give none. What is here has not been hardware-proven - only the LM-1 and the MTX-D
    /// have been on a real cable.
    /// </summary>
    public static class WidebandTest
    {
        static int fails;
        static Action<string> _say;

        /// <summary>Runs everything. Returns 0 when every case passes.</summary>
        public static int Run(Action<string> say)
        {
            fails = 0;
            _say = say;
            // Zeroed so the polled decoder runs through its fed bytes without waiting between
            // requests.
            FourteenPoint7AfrSource.PollDelayMs = 0;
            say("Wideband self-test: " + WidebandKind.All.Length + " kinds (" + WidebandKind.KeyList + ")");

            // ---- Innovate ---------------------------------------------------------------------------------
            say("Innovate");
            // Lambda word 486 is lambda 0.986 (486 + 500 thousandths), and 14.7 x 0.986 = 14.4942.
            byte[] mts   = Isp2(true, Lc1(0, 147, 486));  // AF 14.7, lambda 0.986
            Case("innovate", "an MTS packet with one wideband: AFR 14.49 from AF 147, lambda 486",
                 mts, 14.7 * 0.986, "ok");
            Case("innovate", "the LM-1's own 16-byte packet, the same numbers", Lm1Frame(147, 486),
                 14.7 * 0.986, "ok");

            // The car's wiring: the LC-2 at the HEAD of the chain, then the MTX-D. The two packets run end to
            // end; the aux words above 1023 are the only thing that tells them apart.
            Case("innovate", "LC-2 at the head of the chain, MTX-D after it (the car's wiring): "
                     + "the wideband's words first",
                 Isp2(true, Lc1(0, 147, 486), Aux(341), Aux(512)), 14.7 * 0.986, "ok");
            Case("innovate", "MTX-D at the head, LC-2 after it: the wideband is found behind the "
                     + "two aux words",
                 Isp2(true, Aux(341), Aux(512), Lc1(0, 147, 486)), 14.7 * 0.986, "ok");
            // These are aux words only, so there is no Lc1 header and no AFR.
            Case("innovate", "the MTX-D alone: no AFR, named as MTS without a wideband",
                 Isp2(true, Aux(160), Aux(416)), double.NaN, "no wideband");
            // 8191 writes 0x3F 0x7F, the largest an aux word can be. Its high byte still lacks the
            // 0x40 an LC-1 header has.
            Case("innovate", "aux words with every data bit set (bit 14 still clear): still no "
                     + "wideband", Isp2(true, Aux(8191), Aux(1023)), double.NaN, "no wideband");
            // While the sensor warms up the lambda field is per mille, so 630 is shown as 63 %.
            Case("innovate", "warming up: no AFR, the percentage in the status",
                 Isp2(true, Lc1(4, 147, 630)), double.NaN, "warming up, 63 %");
            Case("innovate", "an error code: no AFR", Isp2(true, Lc1(6, 147, 3)), double.NaN, "error code 3");
            Case("innovate", "free-air calibration: no AFR",
                 Isp2(true, Lc1(2, 147, 0)), double.NaN, "calibration");
            // With sensorData false the 0x10 bit of the header is clear, which marks a reply
            // rather than sensor data.
            Case("innovate", "a command response (not sensor data) is skipped",
                 Concat(Isp2(false, Lc1(0, 147, 100)), mts), 14.7 * 0.986, "ok");
            // B2 02 is a first header byte followed by a byte without its top bit. That torn
            // header must be passed over, not taken as the start of a packet.
            Case("innovate", "junk, a torn header, then a good packet",
                 Concat(new byte[] { 0x00, 0x55, 0x7F, 0xB2, 0x02 }, mts), 14.7 * 0.986, "ok");

            // A DLG-1 with two widebands logs the first one, and says so in its name.
            var dlg = Feed("innovate", Isp2(true, Lc1(0, 147, 486), Lc1(0, 147, 900)));
            // The second wideband's lambda word, 900, would give a different AFR, so a match
            // proves the first was taken.
            Check(dlg.Valid && Math.Abs(dlg.Afr - 14.7 * 0.986) < 0.001 && dlg.Name == "Innovate x2",
                  "a DLG-1 (two widebands): the first is used, the name says x2 (" + dlg.Name + ")");
            var lm1 = Feed("innovate", Lm1Frame(147, 486));
            Check(lm1.Name == "LM-1", "an LM-1 packet names the meter LM-1 (" + lm1.Name + ")");

            // The AFR scale, and no ceiling: the AF byte is the meter's fuel setting times ten (147 is 14.7 for
            // gasoline); the log's AFR is lambda times 14.7 and is not capped, so a lean mixture is logged as
            // measured.
            say("Innovate: the AFR scale, and no ceiling");
            Case("innovate", "a meter set for E85 (AF 98): the log's AFR is still lambda x 14.7",
                 Isp2(true, Lc1(0, 98, 486)), 14.7 * 0.986,
                 "ok, the meter is set to 9.8; the log's AFR is lambda x 14.7");
            Case("innovate", "the same from an LM-1's own packet", Lm1Frame(98, 486),
                 14.7 * 0.986, "ok, the meter is set to 9.8");
            var e85 = (InnovateAfrSource)Feed("innovate", Lm1Frame(98, 486));
            Check(e85.Describe().Contains("the meter is set to 9.8")
                    && !((InnovateAfrSource)lm1).Describe().Contains("the meter is set"),
                  "Describe names a fuel setting that is not gasoline's, and says nothing for gasoline");
            // Lambda is 0.986 for AF 98 and AF 147 alike. The AFR is lambda x 14.7 either way, not
            // 9.8 x 0.986 = 9.66.
            Check(Math.Abs(e85.Lambda - 0.986) < 1e-12 && Math.Abs(((InnovateAfrSource)lm1).Lambda - 0.986) < 1e-12,
                  "lambda is there beside the AFR, the same for both fuels (" + L(e85.Lambda) + ")");

            // Sweep the whole lambda word the meter can send: every reading of AF 147.
            int af = 147, capped = 0, maxValid = 0;
            double top = 0;
            // Aux keeps six bits of the high byte and seven of the low, so 0..8191 is every lambda
            // word the bytes can carry.
            for (int lam = 0; lam < 8192; lam++)
            {
                var s = Feed("innovate", Lm1Frame(af, lam));
                // The reference AFR is AF tenths times the lambda word offset by 500, in
                // thousandths. For example lam 486 with AF 147 gives 986 x 147 / 10000 = 14.4942.
                double truth = (lam + 500) * af / 10000.0;
                // Exact equality is meant here. The decoder must give this same expression bit for
                // bit, not a value within a tolerance.
                if (s.Valid && s.Afr == truth && s.Lambda == (lam + 500) / 1000.0) maxValid++;
                if (s.Valid && s.Afr > 20.33) capped++;
                if (s.Afr > top) top = s.Afr;
                s.Dispose();
            }
            Check(maxValid == 8192,
                  "AF 147 (gasoline, the car's LM-1): all 8,192 lambda words give the AFR they gave before, "
                  + "to the last bit (" + maxValid + " the same)");
            // Leaner than 20.33 means (lam + 500) x 147 / 10000 > 20.33. That is first true at lam
            // 883 (1383 x 0.0147 = 20.3301), so 8192 - 883 = 7309 words are leaner. The top word,
            // 8191, gives 8691 x 0.0147 = 127.7577.
            Check(capped == 7309 && Math.Abs(top - 127.7577) < 0.0001,
                  capped + " of them are leaner than 20.33: logged as measured and valid, up to " + L(top)
                  + ", where each was written as 20.33");
            // Lambda word 1100 is 1.600, and 14.7 x 1.6 = 23.52.
            Case("innovate", "overrun, lambda 1.60: 23.52 and valid, not 20.33",
                 Lm1Frame(147, 1100), 14.7 * 1.600, "ok");

            // The LM-1's byte 2: function in bits 2..4, the top bit of AF in bit 0.
            say("Innovate: the LM-1's function codes, a lost byte, a meter gone quiet");
            // In function 1 the field is O2 in tenths of a percent, so 209 is 20.9 %.
            Case("innovate", "LM-1 function 1 (O2 %): no AFR",
                 Lm1Frame(1, 147, 209), double.NaN, "reading O2: 20.9 %");
            Case("innovate", "LM-1 function 2: free-air calibration running",
                 Lm1Frame(2, 147, 0), double.NaN, "free-air calibration running");
            Case("innovate", "LM-1 function 3: needs a free-air calibration",
                 Lm1Frame(3, 147, 0), double.NaN, "needs a free-air calibration");
            Case("innovate", "LM-1 function 4: warming up, the lambda field is a percentage",
                 Lm1Frame(4, 147, 480), double.NaN, "warming up, 48 %");
            Case("innovate", "LM-1 function 5: heater calibration",
                 Lm1Frame(5, 147, 12), double.NaN, "heater calibration, 12");
            Case("innovate", "LM-1 function 6: an error code",
                 Lm1Frame(6, 147, 480), double.NaN, "error code 480");
            Case("innovate", "LM-1 function 7 (reserved): no AFR",
                 Lm1Frame(7, 147, 486), double.NaN, "status 7");
            // A reading, then the sensor warms up: the reading must be gone.
            Case("innovate", "a reading, then warm-up: the reading is no longer valid",
                 Concat(Lm1Frame(147, 486), Lm1Frame(4, 147, 480)), double.NaN, "warming up");

            // One lost byte must lose that packet and no other: nothing assembled from the two sides of a hole.
            // For every byte, in all three shapes.
            Check(LostByte(Lm1Frame(147, 486), Lm1Frame(147, 300), Lm1Frame(147, 700), 14.7 * 0.986, 17.64),
                  "LM-1: any one byte lost from the middle packet of three - that packet is dropped, the one "
                  + "after it is read, and no other number is ever made");
            Check(LostByte(Isp2(true, Lc1(0, 147, 486)), Isp2(true, Lc1(0, 147, 300)), Isp2(true, Lc1(0, 147, 700)),
                           14.7 * 0.986, 17.64),
                  "MTS: the same for an LC-2's packet");
            Check(LostByte(Isp2(true, Aux(341), Aux(512), Lc1(0, 147, 486)),
                           Isp2(true, Aux(341), Aux(512), Lc1(0, 147, 300)),
                           Isp2(true, Aux(341), Aux(512), Lc1(0, 147, 700)), 14.7 * 0.986, 17.64),
                  "MTS: and for a chain, the oil gauge's words ahead of the wideband's");

            // A reading stands for half a second after its packet and no longer.
            long clock = 1000;
            var q = WidebandKind.Find("innovate").Make(Supplier(Lm1Frame(147, 486)), null, "test", false);
            q.NowMs = () => clock;
            // NowMs is replaced by the clock above, so Valid is judged against time the test sets:
            // still valid 400 ms after the packet, not valid at 600 ms.
            try { while (true) q.Step(); } catch (TimeoutException) { }
            bool was = q.Valid;
            clock += 400;
            bool atEnd = q.Valid;
            clock += 200;
            Check(was && atEnd && !q.Valid,
                  "a reading stands for half a second after its packet and no longer (it was two): valid at "
                  + "0.4 s, not at 0.6 s");
            q.Dispose();

            // ... and the decoder does it: the read times out, which is what a meter that stops looks like. The
            // reading is taken away then, not kept.
            byte[] once = Lm1Frame(147, 486);
            int oncePos = 0;
            InnovateAfrSource quiet = new InnovateAfrSource(() =>
            {
                if (oncePos < once.Length) return once[oncePos++];
                // Every read after the one frame blocks for 600 ms and then times out, which is
                // longer than the half second a reading stands.
                Thread.Sleep(600);
                throw new TimeoutException();
            }, "test", true);
            // Step is never called on this source, so the readings are waited for rather than
            // stepped.
            bool valid = WaitFor(() => quiet.Valid, 1000);
            bool gone = WaitFor(() => double.IsNaN(quiet.Afr), 3000);
            Check(valid && gone && !quiet.Valid && double.IsNaN(quiet.Lambda) && quiet.Status.StartsWith("no data"),
                  "a meter that goes quiet: when the read times out the reading is taken away, not kept ("
                  + quiet.Status + ")");
            quiet.Dispose();

            // ---- AEM and the other text meters ------------------------------------------------------------
            say("AEM and the other text meters");
            // Two lines are needed, because the first line after a start may be torn and is
            // dropped.
            Case("aem", "X-Series in AFR: \"14.7\\r\\n\" (the first line after a start is thrown away)",
                 Text("14.7\r\n14.7\r\n"), 14.7, "ok");
            Case("aem", "one line alone is not read: it may be torn",
                 Text("14.7\r\n"), double.NaN, null);
            Case("aem", "X-Series in lambda: \"0.998\\r\\n\" -> 14.67",
                 Text("0.998\r\n0.998\r\n"), 0.998 * 14.7, "ok");
            Case("aem", "30-2310: \"1.000\\tReady\\tNo-errors\\r\"",
                 Text("1.000\tReady\tNo-errors\r1.000\tReady\tNo-errors\r"), 14.7, "ok");
            Case("aem", "the gauge showing ---- (full lean): no AFR",
                 Text("----\r\n----\r\n"), double.NaN, "full lean");
            Case("aem", "a Warm flag on the line: no AFR",
                 Text("1.000\tWarm\r\n1.000\tWarm\r\n"), double.NaN, "Warm");
            // None of these lines has a decimal point, and none may be read.
            Case("aem", "a bare integer line is not a reading",
                 Text("1\r\n14\r\n14\r\n"), double.NaN, null);
            Case("aem", "binary junk is not text",
                 new byte[] { 0x00, 0xB2, 0x82, 0x43, 0x13, 0x03, 0x66, 0x0D }, double.NaN, null);
            Case("aem", "a torn first line, then whole ones",
                 Text("4.7\r\n14.6\r\n14.8\r\n"), 14.8, "ok");
            // A sensor tears "11.7" to "1.7" (the start byte lands in its middle), and in range it becomes a
            // lambda of 1.7. A torn line must be refused, not read in the other unit.
            Case("aem", "\"11.7\" torn to \"1.7\" at the start is not read as lambda 1.7",
                 Text("1.7\r\n11.7\r\n11.7\r\n"), 11.7, "ok");
            Case("aem", "an AFR gauge: \"11.7\" torn to \"1.7\" in mid-stream is refused, not logged as "
                 + "lambda 1.7", Text("14.7\r\n11.7\r\n1.7\r\n"), double.NaN, "torn line");
            Case("aem", "and the next whole line reads again",
                 Text("14.7\r\n11.7\r\n1.7\r\n11.8\r\n"), 11.8, "ok");
            // Two lambda lines set the unit, so a lone 14.7 after them is treated as torn.
            Case("aem", "a lambda gauge: one line in AFR's range is refused the same way",
                 Text("0.90\r\n0.95\r\n14.7\r\n"), double.NaN, "torn line");
            // But a display changed on the meter is whole lines, and must still take hold: three running
            // confirm it.
            var flip = Feed("aem", Text("14.7\r\n14.7\r\n0.98\r\n0.98\r\n0.98\r\n"));
            bool flipped = flip.Valid && Math.Abs(flip.Afr - 0.98 * 14.7) < 0.002
                                      && flip.Name == "AEM (lambda)" && flip.GoodFrames == 2;
            Check(flipped, "three lines running in the other unit: the gauge's display was changed, and the "
                  + "third is read (" + flip.Name + ", " + flip.GoodFrames + " readings)");
            flip.Dispose();

            // ---- PLX --------------------------------------------------------------------------------------
            say("PLX iMFD");
            Case("plx", "the application note's example: raw 10 -> lambda 0.707, 10.39 AFR",
                 new byte[] { 0x80, 0, 0, 0, 0, 10, 0x40 }, 10.388, "ok");
            // After the start byte come five-byte records. Address 0 carries 1 x 64 + 55 = 119,
            // which gives 14.66; addresses 18, 25 and 26 are passed over.
            Case("plx", "a Gen4 SM-AFR capture with its extra modules: raw 119 -> 14.66",
                 new byte[] { 0x80, 0, 0, 0, 1, 55, 0, 18, 0, 9, 37, 0, 25, 0, 1, 37, 0, 26, 0, 15, 40, 0x40 },
                 14.6608, "ok");
            Case("plx", "a chain with no wideband module",
                 new byte[] { 0x80, 0, 18, 0, 9, 37, 0x40 }, double.NaN, "without a wideband");
            // 4095 fills both six-bit groups.
            Case("plx", "free air (raw 4095): no AFR", Plx(0, 4095), double.NaN, "free air");
            // A data group never exceeds 0x3F, so 0x80 inside a record can only be a new start
            // byte.
            Case("plx", "a byte above 0x3F inside a record: not a packet",
                 new byte[] { 0x80, 0, 0x80, 0, 0, 10, 0x40 }, double.NaN, null);

            // ---- Zeitronix --------------------------------------------------------------------------------
            say("Zeitronix");
            Case("zeitronix", "a frame with AFR byte 147", Zt(147), 14.7, "ok");
            Case("zeitronix", "AFR byte 0 (warming up): no AFR", Zt(0), double.NaN, "warming up");
            Case("zeitronix", "two frames: the last stands",
                 Concat(Zt(120), Zt(150)), 15.0, "ok");
            // A data byte of 0x00 right before a header must not be taken for the header's own 00
            Case("zeitronix", "begun inside a frame that ends in 00: that 00 is not taken for the header's, "
                 + "the frame after it is read",
                 Concat(new byte[] { 100, 5, 0x00 }, Zt(147)), 14.7, "ok");
            Case("zeitronix", "00 01 and then the real header",
                 Concat(new byte[] { 0x00, 0x01 }, Zt(147)), 14.7, "ok");
            // Several frames in one chunk, every one ending in 00: each must be read.
            var zRun = Feed("zeitronix",
                           Concat(new byte[] { 5, 0x00 },
                                  ZtEnds00(120),
                                  ZtEnds00(130),
                                  ZtEnds00(150)));
            Check(zRun.Valid && zRun.Frames == 3 && Math.Abs(zRun.Afr - 15.0) < 0.001,
                  "a stream begun mid-frame, every frame ending in one 00: all three frames after it are read ("
                  + zRun.Frames + ")");
            zRun.Dispose();

            // ---- Tech Edge --------------------------------------------------------------------------------
            say("Tech Edge");
            Case("techedge", "frame 2.0, Lambda-16 4096 -> lambda 1.000, state warm",
                 Te(4096, 3, 0), 14.7, "ok");
            Case("techedge", "Lambda-16 2048 -> 0.75, 11.03 AFR", Te(2048, 3, 0), 0.75 * 14.7, "ok");
            Case("techedge", "above 36864 the scale changes: 36992 -> lambda 6 (free air)",
                 Te(36992, 3, 0), double.NaN, "free air");
            Case("techedge", "sensor heating up: no AFR", Te(4096, 2, 0), double.NaN, "heating");
            Case("techedge", "heater open circuit: no sensor", Te(4096, 3, 4), double.NaN, "no sensor");
            var broken = Te(4096, 3, 0);
            // This flips one data bit and leaves the checksum byte as it was.
            broken[10] ^= 0x01;
            Case("techedge", "a frame with one bit wrong fails its checksum: nothing",
                 broken, double.NaN, null);
            Case("techedge", "a stray 5A ahead of the frame: 5A 5A A5 is still its header",
                 Concat(new byte[] { 0x5A }, Te(4096, 3, 0)), 14.7, "ok");
            // 5A A5 is followed by the real 5A A5 header. The first 28-byte window fails its
            // checksum, and the search must resume inside it.
            Case("techedge", "a chance 5A A5 ahead of the frame: the bytes that failed its checksum are searched "
                 + "again", Concat(new byte[] { 0x5A, 0xA5 }, Te(4096, 3, 0)), 14.7, "ok");

            // ---- Ecotrons ---------------------------------------------------------------------------------
            say("Ecotrons ALM");
            Case("ecotrons", "a Start-Measuring reply: lambda 0.985, sensor temperature",
                 Alm(985, 42500), 0.985 * 14.7, "ok, sensor 723 C");
            var badAlm = Alm(985, 42500);
            // This flips bit 4 of the checksum byte only.
            badAlm[badAlm.Length - 1] ^= 0x10;
            Case("ecotrons", "a reply with a wrong checksum: nothing", badAlm, double.NaN, null);
            Case("ecotrons", "lambda 0 before the sensor is hot: no AFR",
                 Alm(0, 12000), double.NaN, "no reading");
            Case("ecotrons", "a stray 80 ahead of the reply: 80 80 8F EA is still its header",
                 Concat(new byte[] { 0x80 }, Alm(985, 42500)), 0.985 * 14.7, "ok, sensor 723 C");
            // 80 8F EA 04 is a header that fails its checksum, and the real reply lies in the
            // bytes it swallowed.
            Case("ecotrons", "a chance header ahead of the reply: what failed its checksum is searched again",
                 Concat(new byte[] { 0x80, 0x8F, 0xEA, 4 }, Alm(985, 42500)), 0.985 * 14.7, "ok, sensor 723 C");

            // What the port asks for: the firmware's Start Measuring
            byte[] asked = null;
            var e = new EcotronsAfrSource(() => { throw new TimeoutException(); }, b => asked = b, "test", false);
            // The decoder's byte source throws at once, so the bytes captured are the command it
            // writes without reading anything.
            Check(asked != null && Hex(asked) == "80 8F EA 03 9C 0D 00 A5",
                  "it asks the ALM to start measuring: " + (asked == null ? "nothing sent" : Hex(asked)));
            e.Dispose();

            // ---- 14Point7 SLC Pure Plus -------------------------------------------------------------------
            say("14Point7 SLC Pure Plus");
            // 1.013 x 14.7 = 14.8911, and the PP2 case below is 0.9966 x 14.7 = 14.65.
            Case("14point7", "PP2.1: id packet then Ip 0 -> lambda 1.013 (the rich branch's constant)",
                 Concat(new byte[] { 7, 1, 3 }, Slc(0f)), 14.8911, "ok");
            Case("14point7", "PP2: Ip 0 -> lambda 0.9966",
                 Concat(new byte[] { 6, 1, 1 }, Slc(0f)), 14.65, "ok");
            Case("14point7", "DIY2 reading lean: Ip 0.5 mA",
                 Concat(new byte[] { 5, 1, 1 }, Slc(0.5f)),
                 GasAfr(FourteenPoint7AfrSource.LambdaOf(0.5, 5)), "ok");
            Case("14point7", "an id that is not an SLC: no reading, says so",
                 Concat(new byte[] { 2, 1, 1 }, Slc(0f)), double.NaN, "not an SLC");

            // What the port asks for: the id once, then Ip.
            var sent = new List<string>();
            var s14 = new FourteenPoint7AfrSource(Supplier(Concat(new byte[] { 7, 1, 3 }, Slc(0f))),
                                                  b => sent.Add(((char)b[0]).ToString()), "test", false);
            try { while (true) s14.Step(); } catch (TimeoutException) { }
            // The write callback keeps the first character of each request, so "1" must come
            // first, then "7".
            Check(sent.Count >= 2 && sent[0] == "1" && sent[1] == "7",
                  "it asks \"1\" for the id, then \"7\" for data (" + String.Join("", sent.ToArray()) + ")");
            s14.Dispose();

            // ---- APSX -------------------------------------------------------------------------------------
            say("APSX");
            Case("apsx", "bytes 147 then 150: 15.0 AFR", new byte[] { 147, 150 }, 15.0, "ok");
            Case("apsx", "free air (190) is a number, 19.0", new byte[] { 190 }, 19.0, "ok");

            // ---- No decoder reads another meter's bytes ---------------------------------------------------
            // The wire is shared to one client, so two configured meters can be served the same bytes. A
            // decoder that claimed foreign streams would name a meter that was never asked.
            say("Each decoder refuses the other meters' bytes");
            var streams = new Dictionary<string, byte[]>();
            streams["innovate"] = Concat(mts, mts, Lm1Frame(147, 486),
                                         Isp2(true, Aux(160), Aux(416)));
            streams["aem"] = Text("14.7\r\n14.6\r\n1.000\tReady\tNo-errors\r14.7\r\n");
            streams["plx"] = Concat(Plx(0, 119), Plx(0, 120), Plx(0, 121));
            streams["zeitronix"] = Concat(Zt(147), Zt(148), Zt(149));
            streams["techedge"] = Concat(Te(4096, 3, 0), Te(4100, 3, 0), Te(4090, 3, 0));
            streams["ecotrons"] = Concat(Alm(985, 42500), Alm(990, 42500));
            streams["14point7"] = Concat(new byte[] { 7, 1, 3 }, Slc(0f), Slc(0.2f));
            streams["apsx"] = new byte[] { 147, 150, 146 };
            int refused = 0, leaks = 0;
            foreach (WidebandKind k in WidebandKind.All)
            {
                // APSX reads each single byte as AFR tenths (147 is 14.7, 190 is 19.0), so no
                // stream can be refused by it. Polled kinds are checked on their own below.
                if (k.Key == "apsx" || k.Polled) continue;
                foreach (var owner in streams)
                {
                    if (owner.Key == k.Key) continue;
                    var got = Feed(k.Key, owner.Value);
                    // A valid flag or any AFR at all counts as a leak: a refused stream must also
                    // leave AFR as NaN.
                    if (got.Valid || !double.IsNaN(got.Afr))
                    {
                        leaks++;
                        say("  LEAK  " + k.Key + " read " + owner.Key + "'s bytes as " + got.Afr.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                    else refused++;
                    got.Dispose();
                }
            }
            Check(leaks == 0, refused + " refusals, " + leaks + " leak(s): no passive decoder makes a number "
                  + "of another meter's bytes");

            // A polled decoder is tested apart: its id byte can match by chance, but no data packet may pass.
            var leak14 = Feed("14point7", streams["techedge"]);
            Check(!leak14.Valid, "the SLC decoder on a Tech Edge stream: an id byte can match by chance, but no "
                  + "data packet passes its gates (" + leak14.Status + ")");
            leak14.Dispose();

            // ---- The DIAG scan: recognising a meter from its bytes ---------------------------------------
            say("Recognising a meter from its bytes (the DIAG scan)");
            foreach (var owner in streams)
            {
                WidebandKind want = WidebandKind.Find(owner.Key);
                List<WidebandScan.Finding> got = WidebandScan.Identify(owner.Value);
                if (!want.Scannable)
                {
                    // A kind that is not scannable must not be named: a false name is worse than none.
                    Check(got.Count == 0, owner.Key + " is not scannable, and nothing claims its bytes ("
                                          + got.Count + ")");
                    continue;
                }
                Check(got.Count == 1 && got[0].Kind == want && !double.IsNaN(got[0].Afr),
                      owner.Key + "'s bytes are recognised as " + want.Name + " and nothing else"
                      + " (" + Describe(got) + ")");
            }
            // An MTX-D alone is recognised, and named as unable to log AFR
            var mtx = new[] { Isp2(true, Aux(160), Aux(416)), Isp2(true, Aux(160), Aux(416)), Isp2(true, Aux(161), Aux(416)) };
            List<WidebandScan.Finding> alone = WidebandScan.Identify(Concat(mtx));
            Check(alone.Count == 1 && alone[0].Kind.Key == "innovate"
                  && alone[0].Note != null && alone[0].Note.Contains("no wideband"),
                  "the MTX-D alone is reported as an Innovate chain with no wideband (" + Describe(alone) + ")");
            Check(WidebandScan.Identify(new byte[0]).Count == 0, "silence: nothing");
            // The fixed seed gives the same 4,000 bytes on every run, so a result can be repeated.
            var noise = new Random(7);
            byte[] junk = new byte[4000];
            noise.NextBytes(junk);
            List<WidebandScan.Finding> fromJunk = WidebandScan.Identify(junk);
            bool anyConfident = false;
            foreach (WidebandScan.Finding f in fromJunk) if (f.Confident) anyConfident = true;
            Check(!anyConfident, "4,000 random bytes: no meter is named with confidence (" + Describe(fromJunk) + ")");
            Check(WidebandScan.Identify(Text("14.7\r\n")).Count == 0, "one text line is not enough to call a meter");

            // The speed a meter was heard at is the speed to SAVE, not always the kind's own
            say("The speed a meter was heard at goes with it (USE AS WIDEBAND)");
            WidebandKind aemK = WidebandKind.Find("aem"), inK = WidebandKind.Find("innovate");
            // Going by the zeros expected, Innovate's own speed is 19200 and AEM's is 9600. A null
            // finding also gives 0.
            Check(WidebandScan.BaudToSave(new WidebandScan.Finding { Port = "COM5", Baud = 19200, Kind = aemK }) == 19200
                  && WidebandScan.BaudToSave(new WidebandScan.Finding { Port = "COM5", Baud = 9600, Kind = aemK }) == 0
                  && WidebandScan.BaudToSave(new WidebandScan.Finding { Port = "COM8", Baud = 19200, Kind = inK }) == 0
                  && WidebandScan.BaudToSave(null) == 0,
                  "an AEM heard at 19200 (the 30-2310) is saved as wideband_baud=19200; a meter heard at its "
                  + "kind's own speed as 0, the kind's own");
            // Before BaudUsed is set, Describe shows the kind's own speed.
            SerialAfrSource atSpeed = aemK.Make(Supplier(new byte[0]), null, "COM5", false);
            bool stated = atSpeed.Describe().Contains("COM5 @ 9600 8N1");
            atSpeed.BaudUsed = 19200;
            Check(stated && atSpeed.Describe().Contains("COM5 @ 19200 8N1"),
                  "Describe prints the speed in use, not always the kind's: "
                  + atSpeed.Describe().Substring(0, atSpeed.Describe().IndexOf('(')).Trim());
            atSpeed.Dispose();

            // ---- What the byte streams cannot say ---------------------------------------------------------
            CableTest();
            // CAN failures count toward the same total.
            fails += CanTest.Run(say);

            say(fails == 0 ? "ALL PASS" : fails + " FAILED");
            say("This proves each decoder against its document, not the document against a meter: only the "
                + "LM-1 and the MTX-D have been on a real cable here.");
            // The exit code is 0 only when nothing failed.
            return fails == 0 ? 0 : 1;
        }

        // ---- What the byte streams cannot say -------------------------------------------------------------
        /// <summary>
        /// A port that comes away mid-run and comes back. Driven through the port itself: a
        /// <see cref="ScriptPort"/> throws the same IOException and timeouts a real port does, then comes back
        /// with what it is fed afterwards.
        /// </summary>
        static void CableTest()
        {
            _say("A port that drops and comes back");
            // The retry interval is global. It is shortened for the drop tests and put back in the
            // finally whatever happens.
            var held = ComPort.RetryMs;
            ComPort.RetryMs = 60;
            try
            {
                var log = new List<string>();
                var first = new ScriptPort();
                var second = new ScriptPort();
                int opens = 0;
                // This one-element array is read by the opener on every call, so flipping it
                // decides whether the next open throws.
                var there = new[] { true };
                ComPort mon = new ComPort("COM77", () =>
                {
                    opens++;
                    if (!there[0]) throw new IOException("The port 'COM77' does not exist.");
                    // The first open hands out the first port, and every later open hands out the
                    // second.
                    return opens == 1 ? (ComPort.IRaw)first : second;
                }, s => { lock (log) log.Add(s); });

                // healthy reads, then the port comes away mid-run
                first.Feed(new byte[] { 1, 2, 3 });
                bool fed = mon.ReadByte() == 1 && mon.ReadByte() == 2 && mon.ReadByte() == 3 && mon.Down == null;
                // This is cleared before Kill so that every reopen after the drop fails the way a
                // vanished port does.
                there[0] = false;                 // the port is already gone when the reconnect tries to open it
                first.Kill();
                int lost = 0;
                long t0 = MonoClock.NowMs();
                // All four reads must throw IOException, the first from the dead port and the
                // other three from reopen tries. A timeout here would leave lost short of 4.
                for (int i = 0; i < 4; i++)
                    try { mon.ReadByte(); }
                    catch (IOException) { lost++; }
                    catch (TimeoutException) { }
                long downFor = MonoClock.NowMs() - t0;
                Check(fed && lost == 4 && first.Closed
                      && mon.Down != null && mon.Down.StartsWith("COM77 dropped (the device is gone)"),
                      "a read that fails closes the port (a close that throws is survived) and every read after "
                      + "it says so: " + mon.Down);
                // One open at the start plus three tries makes 4. Three tries 60 ms apart cannot
                // span less than 120 ms.
                Check(opens == 4 && downFor >= 120,
                      "it was tried again once per read and no faster than the retry interval: 3 tries in "
                      + downFor + " ms (" + ComPort.RetryMs + " ms apart), nothing else opened");

                there[0] = true;
                second.Feed(new byte[] { 9 });
                byte back = 0;
                bool readBack = false;
                // Any failure leaves readBack false, so the check below reports it instead of the
                // run ending.
                try { back = mon.ReadByte(); readBack = true; } catch { }
                Check(readBack && back == 9 && mon.Down == null && opens == 5,
                      "when the port is there again it is opened and read, with no restart");
                Check(log.Count == 2 && log[0].Contains("COM77 dropped") && log[1].Contains("COM77 is back"),
                      "app.log gets the loss once and the recovery once, nothing per try (" + String.Join(" / ", log.ToArray()) + ")");
                mon.Dispose();
                bool closedForGood = false;
                try { mon.ReadByte(); } catch (IOException) { closedForGood = true; }
                Check(closedForGood && second.Closed, "Dispose closes it for good");

                // both gauges taken off the one cable when it comes away, and put back on when it is there again
                string oldPacket = AuxDefs.Packet;
                int oldOffset = AuxDefs.WordOffset;
                IList<AuxChannel> oldCurrent = AuxDefs.Current;
                AuxDefs.Packet = "mts";
                AuxDefs.WordOffset = 0;
                var cableLog = new List<string>();
                var p1 = new ScriptPort();
                var p2 = new ScriptPort();
                int tries = 0;
                var plugged = new[] { true };
                ComPort cable = new ComPort("COM78", () =>
                {
                    tries++;
                    if (!plugged[0]) throw new IOException("The port 'COM78' does not exist.");
                    return tries == 1 ? (ComPort.IRaw)p1 : p2;
                }, s => { lock (cableLog) cableLog.Add(s); });
                // One ComPort is shared by the wideband and the oil gauge, so a single drop must
                // reach both.
                SerialTap tap = new SerialTap(cable, "COM78", 19200);
                SerialAfrSource wb = Wideband.OnTap(WidebandKind.Find("innovate"), tap);
                InnovateAuxSource oil = new InnovateAuxSource(tap.Subscribe(), "COM78", s => { }, 0, true);
                byte[] mixedup = Isp2(true, Aux(341), Aux(512));
                p1.Feed(Concat(mixedup, Lm1Frame(147, 486)));
                bool rode = WaitFor(() => wb.Valid && oil.Valid, 1500);
                // With no aux definitions loaded the oil value is not compared. 147 x 0.0986 =
                // 14.4942 is the LM-1 frame's lambda 0.986.
                Check(rode && Math.Abs(wb.Afr - 147 * 0.0986) < 0.001
                      && (oldCurrent.Count == 0 || Math.Abs(oil.Values[0] - oldCurrent[0].Value(341)) < 0.01),
                      "one cable, both gauges: the wideband reads the LM-1's packet and the oil gauge the MTS one "
                      + "(" + wb.Describe() + ")");

                plugged[0] = false;
                p1.Kill();
                bool dropped = WaitFor(() => wb.Status.Contains("COM78 dropped") && oil.Status.Contains("COM78 dropped"), 4000);
                bool noReading = WaitFor(() => double.IsNaN(wb.Afr) && oil.Values.Length == 0, 2000);
                Check(dropped && noReading && !wb.Valid && !oil.Valid,
                      "the cable is pulled: both say the port dropped, not that the gauge is silent, and neither keeps "
                      + "its last reading (" + wb.Status + ")");

                plugged[0] = true;
                bool opened = WaitFor(() => cable.Down == null, 3000);
                // Two aux packets come ahead of an LM-1 frame with lambda word 700, which gives
                // (700 + 500) x 147 / 10000 = 17.64.
                p2.Feed(Concat(mixedup, mixedup, Lm1Frame(147, 700)));
                bool cameBack = WaitFor(() => wb.Valid && oil.Valid, 3000);
                Check(opened && cameBack && Math.Abs(wb.Afr - 17.64) < 0.001,
                      "the cable is pushed back in: AFR and oil are read again without a restart "
                      + "(" + L(wb.Afr) + " AFR, " + wb.Status + " / "
                      + oil.Status + ")");
                int drops = 0, recoveries = 0;
                lock (cableLog) foreach (string s in cableLog) { if (s.Contains("dropped")) drops++; if (s.Contains("is back")) recoveries++; }
                Check(drops == 1 && recoveries == 1 && cableLog.Count == 2,
                      "and app.log holds one line for the loss and one for the recovery ("
                      + cableLog.Count + " lines for " + tries + " opens)");

                wb.Dispose();
                oil.Dispose();
                tap.Dispose();
                AuxDefs.Packet = oldPacket;
                AuxDefs.WordOffset = oldOffset;
            }
            finally { ComPort.RetryMs = held; }
        }

        // ---- Test infrastructure ------------------------------------------------------------------------
        static void Check(bool ok, string what)
        {
            _say("  " + (ok ? "PASS" : "FAIL") + "  " + what);
            if (!ok) fails++;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point from following the machine's locale.
        /// </summary>
        static string L(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>Polls a condition for up to ms - for the reaction to the cable changing, never for a timing of a frame.</summary>
        static bool WaitFor(Func<bool> what, int ms)
        {
            long until = MonoClock.NowMs() + ms;
            while (MonoClock.NowMs() < until)
            {
                if (what()) return true;
                Thread.Sleep(10);
            }
            // A last look after the deadline lets a condition met during the final sleep still
            // count.
            return what();
        }

        /// <summary>
        /// <paramref name="a"/> intact, <paramref name="b"/> with each one byte missing in turn, then
        /// <paramref name="c"/>: the read must give the two packets and no third - so a hole turns one packet into none, never
        /// two numbers made out of its pieces.
        /// </summary>
        static bool LostByte(byte[] a, byte[] b, byte[] c, double wantA, double wantC)
        {
            for (int i = 0; i < b.Length; i++)
            {
                // This is b without byte i: the bytes before i, then the bytes after it shifted
                // down one.
                var holed = new byte[b.Length - 1];
                Array.Copy(b, 0, holed, 0, i);
                Array.Copy(b, i + 1, holed, i, b.Length - 1 - i);
                SerialAfrSource s = WidebandKind.Find("innovate")
                    .Make(Supplier(Concat(a, holed, c)), null, "test", false);
                var reads = new List<double>();
                int seen = 0;
                try
                {
                    while (true)
                    {
                        s.Step();
                        // A rise in GoodFrames marks a new reading. Each reading is recorded once,
                        // and exactly two must appear.
                        if (s.GoodFrames != seen) { seen = s.GoodFrames; reads.Add(s.Afr); }
                    }
                }
                catch (TimeoutException) { }
                bool ok = reads.Count == 2 && Math.Abs(reads[0] - wantA) < 0.001
                       && Math.Abs(reads[1] - wantC) < 0.001 && s.Valid;
                s.Dispose();
                if (!ok)
                {
                    var got = new System.Text.StringBuilder();
                    foreach (double v in reads) got.Append(' ').Append(L(v));
                    _say("        byte " + i + " lost: read" + (got.Length == 0 ? " nothing" : got.ToString()));
                    return false;
                }
            }
            return true;
        }

        /// <summary>A byte source that returns <paramref name="bytes"/> and then goes quiet, the way a meter does.</summary>
        static Func<byte> Supplier(byte[] bytes)
        {
            int pos = 0;
            return delegate
            {
                // Running out raises TimeoutException, the same signal a quiet meter gives, and
                // that ends Feed's loop.
                if (pos >= bytes.Length) throw new TimeoutException();
                return bytes[pos++];
            };
        }

        static SerialAfrSource Feed(string kind, byte[] bytes)
        {
            SerialAfrSource s = WidebandKind.Find(kind).Make(Supplier(bytes), _ => { }, "test", false);
            // Step runs until the supplier times out, so every byte has been seen by the time this
            // returns.
            try { while (true) s.Step(); }
            catch (TimeoutException) { }
            return s;
        }

        static void Case(string kind, string what, byte[] bytes, double wantAfr, string wantStatus)
        {
            SerialAfrSource s = Feed(kind, bytes);
            bool ok;
            // For an expected no-reading, the status is matched anywhere and case-insensitive. For
            // a reading, the status must start with wantStatus and the AFR must be within 0.002.
            if (double.IsNaN(wantAfr))
                ok = !s.Valid && (wantStatus == null || s.Status.IndexOf(wantStatus, StringComparison.OrdinalIgnoreCase) >= 0);
            else
                ok = s.Valid && Math.Abs(s.Afr - wantAfr) < 0.002 && (wantStatus == null || s.Status.StartsWith(wantStatus));
            _say("  " + (ok ? "PASS" : "FAIL") + "  " + what.PadRight(72)
                 + " AFR " + (double.IsNaN(s.Afr) || !s.Valid ? "-" : s.Afr.ToString("0.00", CultureInfo.InvariantCulture))
                 + ", " + s.Frames + " frame(s), status: " + s.Status);
            if (!ok) fails++;
            s.Dispose();
        }

        static string Describe(List<WidebandScan.Finding> f)
        {
            var sb = new StringBuilder();
            foreach (WidebandScan.Finding x in f)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(x.ToString());
            }
            return sb.Length == 0 ? "nothing" : sb.ToString();
        }

        // ---- Byte makers. Each takes the documented byte layout and writes it verbatim --------------------

        /// <summary>The AFR of a lambda on gasoline.</summary>
        static double GasAfr(double lambda) { return lambda * 14.7; }

        /// <summary>AEM over RS232: visible ASCII in sentences of CR LF (AEM UEGO Operation Manual, "RS232 Data")</summary>
        static byte[] Text(string s) { return Encoding.ASCII.GetBytes(s); }

        /// <summary>The bytes as hex pairs, separated by spaces.</summary>
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace('-', ' '); }

        public static byte[] Concat(params byte[][] parts)
        {
            var l = new List<byte>();
            foreach (byte[] p in parts) l.AddRange(p);
            return l.ToArray();
        }

        /// <summary>Wrap Lc1 bytes the way an LC-2 or DLG-1 sends them (LM1_Interface_MTS_ProtocolsA00000_rev3.pdf, MTS header table)</summary>
        public static byte[] Isp2(bool sensorData, params byte[][] parts)
        {
            byte[] body = Concat(parts);
            int n = body.Length / 2;
            // The word count is the body length over two. Its eighth bit rides in bit 0 of the
            // first byte and its low seven bits in the second, so one Lc1 (two words) gives B2 82.
            var h = new[] { (byte)(0xA2 | (sensorData ? 0x10 : 0x00) | ((n >> 7) & 0x01)), (byte)(0x80 | (n & 0x7F)) };
            return Concat(h, body);
        }

        /// <summary>An LC-1 field: func, 13-bit AF tenths, 14-bit lambda ten-thousandths (MTS manual, "LC-1 Header Table")</summary>
        public static byte[] Lc1(int func, int af, int lambda)
        {
            // The header byte has 0x40 set, bit 14 of the word. The lambda's high byte is masked
            // to 0x3F like an aux word's, so only a header ever carries that bit.
            return new[] { (byte)(0x42 | ((func & 0x07) << 2) | ((af >> 7) & 0x01)), (byte)(af & 0x7F),
                           (byte)((lambda >> 7) & 0x3F), (byte)(lambda & 0x7F) };
        }

        /// <summary>One aux word: two 7-bit bytes, high part first</summary>
        public static byte[] Aux(int count)
        {
            return new[] { (byte)((count >> 7) & 0x3F), (byte)(count & 0x7F) };
        }

        /// <summary>16 bytes off an LM-1 in Running mode: the header and AF, the lambda word, then the aux words</summary>
        public static byte[] Lm1Frame(int af, int lambda) { return Lm1Frame(0, af, lambda); }
        public static byte[] Lm1Frame(int func, int af, int lambda)
        {
            // The first byte has its top bit set, with func and AF's eighth bit placed as in Lc1.
            // It is followed by the lambda word, a fixed 700 and five zero words: 16 bytes.
            var lc1 = new[] { (byte)(0x80 | ((func & 0x07) << 2) | ((af >> 7) & 0x01)), (byte)(af & 0x7F) };
            return Concat(lc1, Aux(lambda), Aux(700), Aux(0), Aux(0), Aux(0), Aux(0), Aux(0));
        }

        /// <summary>One PLX record: 0x80 start, 6-bit groups, 0x40 at the end (PLX API, "Protocols")</summary>
        static byte[] Plx(int addr, int data)
        {
            var rec = new[] { (byte)0x80, (byte)((addr >> 6) & 0x3F), (byte)(addr & 0x3F),
                              (byte)0, (byte)((data >> 6) & 0x3F), (byte)(data & 0x3F) };
            return Concat(rec, new byte[] { 0x40 });
        }

        /// <summary>One Zeitronix Gauge Format 1 frame, AFR in tenths (02_Gauge_Format_1.pdf)</summary>
        static byte[] Zt(int afr10)
        {
            return new byte[] { 0x00, 0x01, 0x02, (byte)afr10, 0xE8, 0x03, 0x10, 0x27, 100, 0x00, 0x32, 0x80, 0x00, 0x00 };
        }

        /// <summary>A Zeitronix frame whose last data byte is 00, right before the next frame's header.</summary>
        static byte[] ZtEnds00(int afr10)
        {
            return new byte[] { 0x00, 0x01, 0x02, (byte)afr10, 0xE8, 0x03, 0x10, 0x27, 100, 0x00, 0x32, 0x80, 0x05, 0x00 };
        }

        /// <summary>One Tech Edge dataframe 2.0 (WBC manual, ECU Protocol), with the Lambda-16 word big-endian.
        /// <paramref name="state"/> 3 is "warm", <paramref name="heater"/> 0 is "ok".</summary>
        static byte[] Te(int l16, int state, int heater)
        {
            var f = new byte[28];
            f[0] = 0x5A; f[1] = 0xA5; f[2] = 0x07; f[3] = 0x12; f[4] = 0x34;
            f[5] = (byte)(l16 >> 8); f[6] = (byte)(l16 & 0xFF);
            f[7] = 0x10;
            f[8] = 0x00;
            // The filler varies from byte to byte, so the checksum covers more than zeros.
            for (int i = 9; i < 25; i++) f[i] = (byte)(i * 3);
            f[25] = (byte)state; f[26] = (byte)heater;
            int sum = 0;
            for (int i = 0; i < 27; i++) sum += f[i];
            // The checksum makes the low byte of the sum of all 28 bytes 0xFF.
            f[27] = (byte)(0xFF - (sum & 0xFF));
            return f;
        }

        /// <summary>One Ecotrons ALM reply to Start Measuring: lambda in thousandths, sensor temperature counts,
        /// and a checksum of 539 plus the packet's bytes, low byte</summary>
        static byte[] Alm(int lambda1000, int tempCounts)
        {
            var packet = new byte[34];
            packet[0] = 0xE5; packet[1] = 0x0D;
            packet[2] = (byte)(lambda1000 >> 8); packet[3] = (byte)(lambda1000 & 0xFF);
            packet[4] = 0x03; packet[5] = 0xE8;
            packet[12] = (byte)(tempCounts >> 8); packet[13] = (byte)(tempCounts & 0xFF);
            var msg = new byte[39];
            msg[0] = 0x80; msg[1] = 0x8F; msg[2] = 0xEA; msg[3] = 0x22;
            Array.Copy(packet, 0, msg, 4, 34);
            // The checksum is 539 plus every packet byte, low eight bits. The header and the
            // length byte 0x22 (34, the packet size) are not summed.
            int sum = 539;
            foreach (byte b in packet) sum += b;
            msg[38] = (byte)(sum & 0xFF);
            return msg;
        }

        /// <summary>One 14Point7 SLC data packet: Ip as a float first, the battery byte at 8</summary>
        static byte[] Slc(float ip)
        {
            var p = new byte[21];
            // BitConverter writes the float in machine order, which is little-endian on Windows.
            Array.Copy(BitConverter.GetBytes(ip), 0, p, 0, 4);
            p[8] = 150;                                               // 15.0 of battery
            return p;
        }

        sealed class ScriptPort : ComPort.IRaw, IDisposable
        {
            readonly Queue<byte> _q = new Queue<byte>();
            volatile bool _dead;
            public volatile bool Closed;

            public void Feed(byte[] b)
            {
                lock (_q) { foreach (byte v in b) _q.Enqueue(v); Monitor.PulseAll(_q); }
            }
            /// <summary>The cable is pulled: every read is refused from now on.</summary>
            public void Kill() { _dead = true; lock (_q) Monitor.PulseAll(_q); }
            public int Read(byte[] buf, int offset, int count)
            {
                lock (_q)
                {
                    // Waiting at most 50 ms lets an empty read end as a timeout, the way a real
                    // port's read timeout does.
                    if (_q.Count == 0 && !_dead) Monitor.Wait(_q, 50);
                    // Dead is checked before the queue, so once the port is killed even bytes
                    // already queued are never read.
                    if (_dead) throw new IOException("the device is gone");
                    if (_q.Count == 0) throw new TimeoutException();
                    int n = 0;
                    while (n < count && _q.Count > 0) buf[offset + n++] = _q.Dequeue();
                    return n;
                }
            }
            public void Write(byte[] buf, int offset, int count) { if (_dead) throw new IOException("the device is gone"); }
            public void Discard() { lock (_q) _q.Clear(); }
            /// <summary>
            /// Closed is set before the throw, so a close that fails still shows it was asked for.
            /// </summary>
            public void Dispose() { Closed = true; if (_dead) throw new IOException("closing a port that was pulled"); }
        }
    }
}
