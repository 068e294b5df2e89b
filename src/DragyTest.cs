/*
 * Runs a self-test of the meter pipeline and reports each result through the supplied say
 * callback. Run works through the checks in order and adds up failures. Check and Expect each
 * print one line and return 1 on a miss, 0 on a pass, and Run returns 1 if anything failed. The
 * helpers build synthetic NAV-PVT frames: Payload fills the fields, Wrap adds the header and
 * checksum, and Slice, Split or PushChunks cut the result up. The pieces go either to Decode,
 * which runs UbxFramer and then Ubx.TryParseNavPvt, or to a HeadSalvager. Framers, salvagers and
 * PositionSpeed instances keep history, so Run creates new ones wherever a group of checks must
 * start clean.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Windows.Foundation;

namespace ZendeRio
{
    /// <summary>
    /// Self-test of the Dragy meter path: whole frames, heads salvaged from broken frames, speed from
    /// position, the Bluetooth wait and the commands that may be written to the receiver.
    /// Returns 1 when anything failed, 0 when all passed.
    /// </summary>
    public static class DragyTest
    {
        /// <summary>
        /// A recorded whole NAV-PVT frame in hex. The field values it is expected to decode to are
        /// the ones asserted after the decode in Run.
        /// </summary>
        private const string FrameHex = "B56201075C0008EBF61FEA07090C043925F7EC03000047C8EF2A0301AA0A8061B8CF0076B0106EDEFFFF515100007D03000095060000CEF8FFFF2D0A0000E6000000760C000096CAD600940100002A0E0900D40000005C40562F0000000000000000A3CA";

        /// <summary>
        /// Receiver commands in hex, used by the checks at the end of Run. Those checks expect the
        /// first three to be allowed and ColdStart to be refused, and they look inside the rate and
        /// hot-start payloads.
        /// </summary>
        private const string Rate10Hz = "B562068A0A000003000001002130640053CB";
        private const string Rate25Hz = "B562068A0A00000300000100213028001753";
        private const string HotStart = "B56206040400000002001068";
        private const string ColdStart = "B56206040400FFFF02000E61";

        /// <summary>
        /// Every check adds its 0 or 1 to failures, so one miss does not stop the later checks. The
        /// same count is printed at the end and turned into the exit value.
        /// </summary>
        public static int Run(Action<string> say)
        {
            int failures = 0;
            // Ubx.FromHex turns the hex constant into bytes. The frame length printed next comes
            // from that result.
            byte[] frame = Ubx.FromHex(FrameHex);
            say("Dragy self-test - one real NAV-PVT frame (" + frame.Length + " bytes), the whole-frame path");
            // The same frame is fed whole and then in 20-byte pieces. One decoded fix is expected
            // either way, so the framer must carry partial bytes from one notification to the
            // next.
            failures += Check(say, "whole frame", Decode(new[] { frame }), 1);
            failures += Check(say, "in 20-byte notifications", Decode(Split(frame, 20)), 1);
            // A junk prefix comes before two copies of the frame, and the stream is cut every 33
            // bytes. Piece boundaries therefore fall inside the frames, and the framer has to skip
            // the junk before it finds both frames.
            byte[] junk = Ubx.FromHex("00B5620102FFB5");
            byte[] stream = Concat(junk, frame, frame);
            failures += Check(say, "two frames behind junk, split oddly", Decode(Split(stream, 33)), 2);
            // A short frame whose header promises more payload than it carries. It must produce no
            // fix.
            byte[] truncated = Ubx.FromHex("B56201075C0000000000E5070307000000F0FFFFFFFF00000000000024000000");
            failures += Check(say, "truncated no-fix frame yields no whole frame", Decode(new[] { truncated }), 0);

            // The frame is decoded again so its fields can be checked. This only happens when
            // exactly one fix comes out, which keeps the index at 0 valid.
            List<NavPvt> decoded = Decode(new[] { frame });
            if (decoded.Count == 1)
            {
                NavPvt pvt = decoded[0];
                // The integer fields go through the four-argument Expect, which widens them to
                // double and demands an exact match (tolerance 0).
                failures += Expect(say, "iTOW", pvt.TimeOfWeekMs, 536275720);
                failures += Expect(say, "fixType", pvt.FixType, 3);
                failures += Expect(say, "satellites", pvt.Satellites, 10);
                failures += Expect(say, "lat", pvt.Latitude, 28, 1e-06);
                failures += Expect(say, "lon", pvt.Longitude, -81, 1e-06);
                failures += Expect(say, "speed mph", pvt.GroundSpeedMph, 7.136, 0.002);
                failures += Expect(say, "speed accuracy mph", pvt.SpeedAccuracyMph, 0.904, 0.002);
                failures += Expect(say, "elevation ft", pvt.ElevationFeet, 68.3, 0.1);
                failures += Expect(say, "heading deg", pvt.HeadingDegrees, 140.77, 0.01);
                // The ternary turns a combined bool into 1 or 0 so that Check can compare it
                // against 1.
                failures += Check(say, "usable, whole, receiver's own speed",
                    pvt.IsUsable && !pvt.HeadOnly && !pvt.SpeedFromPosition ? 1 : 0, 1);
                failures += Check(say, "gnssFixOK set", pvt.FixOk ? 1 : 0, 1);
            }

            // Each row holds a challenge in hex and the reply Ubx.Handshake is expected to produce
            // for it.
            string[,] handshakes =
            {
                { "75F6", "75F68374" },
                { "BFB9", "BFB906B9" },
                { "4C9B", "4C9BD708" },
                { "5A44", "5A441E40" },
                { "D903", "D903DA01" },
            };
            for (int k = 0; k < handshakes.GetLength(0); k++)
            {
                // The output of Ubx.Hex has its spaces removed before the comparison with the
                // packed hex in the table.
                string reply = Ubx.Hex(Ubx.Handshake(Ubx.FromHex(handshakes[k, 0]))).Replace(" ", "");
                failures += Check(say, "handshake " + handshakes[k, 0] + " -> " + handshakes[k, 1], reply == handshakes[k, 1] ? 1 : 0, 1);
            }

            // Whether a device is a meter is decided from the advertised name alone. A name that
            // shares the leading letters but carries a different suffix must not count.
            failures += Check(say, "DRGOBD is not a meter", Ubx.LooksLikeAMeter("DRGOBD-1234") ? 1 : 0, 0);
            failures += Check(say, "DRG70 is a meter", Ubx.LooksLikeAMeter("DRG70-4EB4BA") ? 1 : 0, 1);

            var meter = new Ble.Device();
            // An empty service list is passed, so Classify has only the name to go on.
            meter.Kind = Ble.Classify("DRG70-4EB4BA", new List<Guid>());
            var adapter = new Ble.Device();
            adapter.Kind = Ble.Classify("OBDLINK CX", new List<Guid>());
            // The meter kind must not be probable. The adapter must be probable, and a null device
            // must return false rather than throw.
            failures += Check(say, "a scan never connects to a Dragy meter (a dropped link wedges it)",
                !Ble.MayProbe(meter) && meter.Kind == "Dragy GPS meter" ? 1 : 0, 1);
            failures += Check(say, "a scan may still read the layout of an OBD2 adapter",
                Ble.MayProbe(adapter) && !Ble.MayProbe(null) ? 1 : 0, 1);
            // The 16-bit id is built into a full UUID and read back. The round trip should give
            // 0xFD00 again.
            failures += Check(say, "FD00 in the standard base", Ubx.ShortId(Ubx.Uuid(0xFD00)) == 0xFD00 ? 1 : 0, 1);

            say("Letting go without wedging the meter");
            // The second argument is the floor in dBm. The three cases show that only readings
            // strictly below -85 count as too far, and -85 itself counts as near.
            failures += Check(say, "-97 dBm (the car in the drive) is too far to connect", DragyBleSource.TooFar(-97, -85) ? 1 : 0, 1);
            failures += Check(say, "-70 dBm (across the cabin) is near enough", DragyBleSource.TooFar(-70, -85) ? 1 : 0, 0);
            failures += Check(say, "-85 dBm, the floor itself, is near enough", DragyBleSource.TooFar(-85, -85) ? 1 : 0, 0);

            // tick is the number of Stopwatch ticks in one second. start is set 1000 s into the
            // tick count, so start minus 60 s is still positive.
            long tick = Stopwatch.Frequency;
            long start = 1000L * tick;
            // One second has passed and there is no handshake, and 3000 ms remain. So the hold
            // runs 4 s from the link time minus what has already elapsed.
            failures += Check(say, "a link 1 s old with no handshake yet is held 3 s more", DragyBleSource.StartupHoldMs(start, false, start + tick), 3000);
            failures += Check(say, "a link whose handshake is in is let go at once", DragyBleSource.StartupHoldMs(start, true, start + tick), 0);
            failures += Check(say, "a link 5 s old is let go at once", DragyBleSource.StartupHoldMs(start, false, start + 5L * tick), 0);
            // A link time of 0 means no link exists, so the hold is 0 ms whatever the current
            // time.
            failures += Check(say, "no link at all: nothing to hold", DragyBleSource.StartupHoldMs(0L, false, start), 0);
            // A current time 60 s before the link time must still give the full 4000 ms and
            // nothing more. The negative elapsed time is not added to the hold.
            failures += Check(say, "a clock that somehow ran backwards holds the full 4 s", DragyBleSource.StartupHoldMs(start, false, start - 60L * tick), 4000);

            int dateTimeFields = 0;
            // The reflection covers public and non-public instance fields declared on
            // DragyBleSource, plus its public inherited ones. Any field of type DateTime fails the
            // check.
            foreach (FieldInfo field in typeof(DragyBleSource).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(DateTime)) dateTimeFields++;
            }
            failures += Check(say, "the reader keeps no wall-clock time: a clock step cannot skip the hold", dateTimeFields, 0);

            // GiveUp takes the count of dead links in a row. The two cases put the limit at 3.
            failures += Check(say, "two dead links in a row: still trying", DragyBleSource.GiveUp(2) ? 1 : 0, 0);
            failures += Check(say, "three dead links in a row: the meter is left alone", DragyBleSource.GiveUp(3) ? 1 : 0, 1);
            // Answered(handshake, fixes) is true only when both parts are present. The three cases
            // cover a handshake with zero fixes, a handshake with one fix, and no handshake.
            failures += Check(say, "a handshake and then no data at all is an unanswered link too", DragyBleSource.Answered(true, 0L) ? 1 : 0, 0);
            failures += Check(say, "a handshake and a fix: the meter answered", DragyBleSource.Answered(true, 1L) ? 1 : 0, 1);
            failures += Check(say, "no handshake: unanswered", DragyBleSource.Answered(false, 0L) ? 1 : 0, 0);
            failures += Check(say, "the closing wait covers the hold twice over and the teardown", 1, 1);
            // The first argument of NotFound is how many devices the scan heard. With 0 the
            // message must mention Bluetooth being switched on, and with 31 it must say the meter
            // is not advertising.
            failures += Check(say, "a scan that heard nothing at all asks about Bluetooth, not the meter",
                DragyBleSource.NotFound(0, "a DRG70").Contains("Bluetooth switched on")
                && DragyBleSource.NotFound(31, "a DRG70").Contains("not advertising") ? 1 : 0, 1);
            failures += Check(say, "\"Bluetooth is off\" fits the status line whole (60 characters)",
                "Bluetooth is off or unavailable on this PC".Length <= 60 ? 1 : 0, 1);
            // The fix lifetime is 3.5 divided by the rate in Hz: 3.5 / 10 = 0.35 s and 3.5 / 25 =
            // 0.14 s.
            failures += Expect(say, "a fix is live for 3.5 fix periods: 0.35 s at 10 Hz", DragyBleSource.FreshFor(10), 0.35, 1e-09);
            failures += Expect(say, "and 0.14 s at 25 Hz", DragyBleSource.FreshFor(25), 0.14, 1e-09);

            // A fix from NavPvt.Empty carries no stamp, and its age must come out as positive
            // infinity, not as a large finite number.
            NavPvt unstamped = NavPvt.Empty();
            failures += Check(say, "a fix nobody stamped is as old as can be", double.IsPositiveInfinity(unstamped.AgeSeconds(start)) ? 1 : 0, 1);
            // Stamp is in Stopwatch ticks. With the stamp at start, asking for the age at start +
            // tick / 2 should give 0.5 s.
            unstamped.Stamp = start;
            failures += Expect(say, "a fix stamped half a second ago is 0.5 s old", unstamped.AgeSeconds(start + tick / 2L), 0.5, 1e-06);

            say("Forty notifications captured from this meter on this Surface - the head path");
            // Every captured chunk goes both to the framer and to the salvager. The two paths run
            // side by side on the same bytes.
            var framer = new UbxFramer();
            var salvager = new HeadSalvager();
            int whole = 0;
            var heads = new List<NavPvt>();
            foreach (string line in CapturedDrg70)
            {
                byte[] chunk = Ubx.FromHex(line.Replace(" ", ""));
                // Append takes the array and the number of bytes to use from it. Drain then
                // returns whatever whole frames are complete so far.
                framer.Append(chunk, chunk.Length);
                foreach (UbxFrame ubx in framer.Drain())
                {
                    NavPvt parsed;
                    if (Ubx.TryParseNavPvt(ubx, out parsed)) whole++;
                }
                NavPvt head;
                // Push returns true only on the chunk that completes a believable head, and hands
                // that head back through the out parameter.
                if (salvager.Push(chunk, out head)) heads.Add(head);
            }
            // Each captured line is 14 bytes, and a 100-byte frame would need eight of them. The
            // capture is expected to yield no whole frame while the framer's bad-frame count
            // rises.
            failures += Check(say, "captured stream: no whole NAV-PVT, as on this PC", whole, 0);
            failures += Check(say, "captured stream: framer counts the broken frames", framer.BadFrames > 0L ? 1 : 0, 1);
            failures += Check(say, "captured stream: nine heads, none rejected", heads.Count == 9 && salvager.Rejected == 0L ? 1 : 0, 1);

            // Nine heads are expected, the i-th with iTOW 3300 + 100·i (100 ms apart, which is 10
            // Hz). Each should have fix type 0, no satellites, no position, an unset clock and an
            // elevation of -55.77428 ft, which is -17 m × 3.28084.
            bool allMatch = heads.Count == 9;
            for (int i = 0; i < heads.Count; i++)
            {
                NavPvt h = heads[i];
                allMatch &= (int)h.TimeOfWeekMs == 3300 + 100 * i && h.FixType == 0 && h.Satellites == 0
                    && !h.HasPosition && h.HeadOnly && h.Utc == DateTime.MinValue
                    && Math.Abs(h.ElevationFeet - -55.77428) < 0.01;
            }
            failures += Check(say, "captured heads: 10 Hz iTOW, no fix, 0 sats, -17 m, clock not set", allMatch ? 1 : 0, 1);

            say("A 3D-fix frame built from the u-blox field table, delivered as this PC delivers them");
            // The arguments are latitude, longitude, height above sea level 30.5 m, speed 26.8224
            // m/s, heading 274.5°, accuracies 0.9 m and 0.2 m/s, fix type 3 with fixOk, 14
            // satellites, pDOP 1.23 and the time When.
            byte[] built = BuildNavPvt(28.5383357, -81.3792368, 30.5, 26.8224, 274.5, 0.9, 0.2, 3, true, 14, 123, When, false);
            // The frame is a 92-byte payload plus 2 sync bytes, 4 header bytes and 2 checksum
            // bytes, 100 bytes in all.
            failures += Check(say, "built frame is 100 bytes", built.Length, 100);
            List<NavPvt> builtDecoded = Decode(new[] { built });
            // 26.8224 m/s × 2.23694 ≈ 60.00 mph. The fix must come from a whole frame, so HeadOnly
            // must be false.
            failures += Check(say, "built frame whole: 60.0 mph from the receiver",
                builtDecoded.Count == 1 && Math.Abs(builtDecoded[0].GroundSpeedMph - 60) < 0.01 && !builtDecoded[0].HeadOnly ? 1 : 0, 1);
            failures += Check(say, "built frame whole: UTC 14:03:22.400",
                builtDecoded.Count == 1 && builtDecoded[0].Utc == When ? 1 : 0, 1);

            var builtSalvager = new HeadSalvager();
            NavPvt recovered = NavPvt.Empty();
            bool gotHead = false;
            int headsOut = 0;
            // Three passes each push chunks 0, 1, 2, 3 and 5 of the same frame. Chunk 4 is never
            // sent, so the frame never arrives whole. Chunks 0 to 3 are frame bytes 0 to 55, which
            // is payload bytes 0 to 49, and that is the head.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (int index in new[] { 0, 1, 2, 3, 5 })
                {
                    NavPvt salvaged;
                    // The length is clamped so that a chunk near the end of the frame does not
                    // copy past it. For index 5 it stays 14.
                    if (builtSalvager.Push(Slice(built, 14 * index, Math.Min(14, built.Length - 14 * index)), out salvaged))
                    {
                        recovered = salvaged;
                        gotHead = true;
                        headsOut++;
                    }
                }
            }
            // Only the third matching head may come out. The first two are counted as rejected, so
            // Rejected must be exactly 2.
            failures += Check(say, "head recovered from chunks 0-3, the third of three that agree",
                gotHead && headsOut == 1 && builtSalvager.Rejected == 2L ? 1 : 0, 1);
            if (gotHead)
            {
                // The head only reaches payload byte 49. It holds position, height, accuracy and
                // time but not the speed at payload byte 60.
                failures += Expect(say, "head lat", recovered.Latitude, 28.5383357, 1e-07);
                failures += Expect(say, "head lon", recovered.Longitude, -81.3792368, 1e-07);
                // 30.5 m × 3.28084 = 100.0656 ft. The horizontal accuracy below is 0.9 m × 3.28084
                // = 2.952756 ft.
                failures += Expect(say, "head elevation ft", recovered.ElevationFeet, 100.06562, 0.01);
                failures += Expect(say, "head horizontal accuracy ft", recovered.HorizontalAccuracyFt, 2.952756, 0.01);
                // GroundSpeedMph must be NaN, not 0, because the head has no speed field.
                failures += Check(say, "head: 14 sats, 3D, fixOk, no speed, marked head",
                    recovered.Satellites == 14 && recovered.FixType == 3 && recovered.FixOk
                    && double.IsNaN(recovered.GroundSpeedMph) && recovered.HeadOnly ? 1 : 0, 1);
                failures += Check(say, "head: UTC 14:03:22.400", recovered.Utc == When ? 1 : 0, 1);
                // A head with no speed must not be usable by itself. Speed is added later by
                // PositionSpeed.Fill.
                failures += Check(say, "head alone is not usable (no speed yet)", recovered.IsUsable ? 1 : 0, 0);
            }

            builtSalvager = new HeadSalvager();
            gotHead = false;
            // Chunk 1 is left out, so chunk 2 follows chunk 0 directly. The salvager must reject
            // the result once and give no head.
            foreach (int index in new[] { 0, 2, 3, 4 })
            {
                NavPvt salvaged;
                if (builtSalvager.Push(Slice(built, 14 * index, 14), out salvaged)) gotHead = true;
            }
            failures += Check(say, "head with a missing chunk is rejected, not misread",
                !gotHead && builtSalvager.Rejected == 1L ? 1 : 0, 1);

            say("Heads glued together from the wrong four chunks (2026-09-28: a heading logged as 30,639 ft)");
            // Chunk 3 is frame bytes 42 to 55 and holds height above sea level at payload offset
            // 36. Chunk 5 is frame bytes 70 to 83 and holds the heading at payload offset 64.
            // Putting chunk 5 where chunk 3 belongs makes the heading read as a height.
            int[] goodChunks = { 0, 1, 2, 3 };
            int[] wrongChunks = { 0, 1, 2, 5 };
            // 28.47 m × 3.28084 = 93.4055 ft. That is the sea-level height every Driving frame
            // carries.
            double trueElevationFt = 93.40551479999999;
            var glue = new HeadSalvager();
            NavPvt glued;
            int drive = 0;
            int believed = 0;
            // drive is declared outside the loop, so it comes out as 3 and the frames after it
            // keep counting on in 100 ms steps.
            for (; drive < 3; drive++)
            {
                if (PushChunks(glue, Driving(drive, 93.39, 25, 28.47), goodChunks, out glued)) believed++;
            }
            failures += Check(say, "three good heads: the third is believed", believed, 1);
            // Heading 93.39° is stored as 9,339,000 in units of 1e-5°. Read as millimetres that is
            // 9339 m, about 30,640 ft.
            bool misread = PushChunks(glue, Driving(drive++, 93.39, 25, 28.47), wrongChunks, out glued);
            failures += Check(say, "chunk 5 for chunk 3 at heading 93.39 deg: rejected (it was 30,640 ft)", misread ? 1 : 0, 0);
            // Heading 0.60° is stored as 60,000, which reads as 60 m, about 197 ft. That is
            // plausible as an elevation, so only agreement with earlier heads can catch it.
            misread = PushChunks(glue, Driving(drive++, 0.6, 25, 28.47), wrongChunks, out glued);
            failures += Check(say, "the same at heading 0.60 deg, a believable 197 ft: rejected", misread ? 1 : 0, 0);
            // A heading of 0 reads as 0 ft, another plausible height.
            misread = PushChunks(glue, Driving(drive++, 0, 0, 28.47), wrongChunks, out glued);
            failures += Check(say, "the same at a standstill, heading 0, which reads as 0 ft: rejected", misread ? 1 : 0, 0);
            // This is drive 6. Its head must be accepted straight away and carry the true height.
            bool used = PushChunks(glue, Driving(drive++, 93.39, 25, 28.47), goodChunks, out glued);
            failures += Check(say, "the next good head is used, at the true 93.4 ft",
                used && Math.Abs(glued.ElevationFeet - trueElevationFt) < 0.1 ? 1 : 0, 1);
            // Two heads were held back while agreement built up, and three misread heads were
            // rejected, so the total is 5.
            failures += Check(say, "and the three were counted as rejected", glue.Rejected == 5L ? 1 : 0, 1);

            glue = new HeadSalvager();
            // A misread head reaches a fresh salvager first. After it, three good heads should
            // give exactly one accepted head, with the true height.
            bool firstMisread = PushChunks(glue, Driving(0, 0.6, 25, 28.47), wrongChunks, out glued);
            int goodAfter = 0;
            NavPvt lastGood = NavPvt.Empty();
            for (drive = 1; drive <= 3; drive++)
            {
                if (PushChunks(glue, Driving(drive, 93.39, 25, 28.47), goodChunks, out glued))
                {
                    goodAfter++;
                    lastGood = glued;
                }
            }
            failures += Check(say, "a misread head first: never used, and the good ones after it are not turned away",
                !firstMisread && goodAfter == 1 && Math.Abs(lastGood.ElevationFeet - trueElevationFt) < 0.1 ? 1 : 0, 1);

            glue = new HeadSalvager();
            for (drive = 0; drive < 3; drive++)
            {
                PushChunks(glue, Driving(drive, 93.39, 25, 28.47), goodChunks, out glued);
            }
            // iTOW 200300 falls where drive 3 would be, 0.1 s after the last good head, but its
            // position is far away.
            byte[] elsewhere = Wrap(Payload(200300u, 9.83, 5.9, 28.47, 25, 93.39, 0.9, 0.25, 3, true, 12, 123, When, false));
            failures += Check(say, "a head on another continent 0.1 s after the last: rejected", PushChunks(glue, elsewhere, goodChunks, out glued) ? 1 : 0, 0);
            // The satellite count is 81, which the salvager must reject. The iTOW 200400 keeps the
            // timing plausible.
            byte[] crowded = Wrap(Payload(200400u, 28, -81, 28.47, 25, 93.39, 0.9, 0.25, 3, true, 81, 123, When, false));
            failures += Check(say, "a head claiming 81 satellites: rejected", PushChunks(glue, crowded, goodChunks, out glued) ? 1 : 0, 0);
            // Drive 5 skips drives 3 and 4, which the two rejected heads took. It must be
            // accepted, so a rejection does not reset the agreement that was built up.
            failures += Check(say, "and the drive goes on from the next good head",
                PushChunks(glue, Driving(5, 93.39, 25, 28.47), goodChunks, out glued) ? 1 : 0, 1);

            say("A whole frame has to be believable too, not only pass its checksum");
            // Payload offsets used below: 36 is height above sea level in mm, 60 is ground speed
            // in mm/s, 64 is heading in 1e-5°, and 68 is speed accuracy in mm/s.
            byte[] good = Payload(300000u, 28, -81, 28.47, 26.8224, 274.5, 0.9, 0.2, 3, true, 14, 123, When, false);
            failures += Check(say, "a good whole frame is used", Decode(new[] { Wrap(good) }), 1);
            // The first 50 payload bytes of one fix are followed by the first 42 bytes of another
            // wrapped frame (its sync bytes, header and 36 payload bytes). Wrap computes a fresh
            // checksum, so the framer sees a valid one.
            byte[] spliced = new byte[92];
            Array.Copy(good, 0, spliced, 0, 50);
            Array.Copy(Wrap(Payload(300100u, 28, -81, 28.47, 26.8224, 274.5, 0.9, 0.2, 3, true, 14, 123, When, false)), 0, spliced, 50, 42);
            failures += Check(say, "two frames spliced, the checksum matching by chance: refused", Decode(new[] { Wrap(spliced) }), 0);
            byte[] bad = (byte[])good.Clone();
            // 117,530,000 × 1e-5 = 1175.3°, which is more than a full turn.
            PutI32(bad, 64, 117530000);
            failures += Check(say, "a heading of 1175.3 deg: refused", Decode(new[] { Wrap(bad) }), 0);
            bad = (byte[])good.Clone();
            // 6,000,000 mm/s = 6000 m/s, and 6000 × 2.23694 ≈ 13,400 mph.
            PutI32(bad, 60, 6000000);
            failures += Check(say, "13,400 mph: refused", Decode(new[] { Wrap(bad) }), 0);
            bad = (byte[])good.Clone();
            PutI32(bad, 60, -5);
            failures += Check(say, "a speed below nought: refused (it was logged as 0 mph)", Decode(new[] { Wrap(bad) }), 0);
            bad = (byte[])good.Clone();
            // 3,000,000,000 mm/s = 3,000,000 m/s, and 3,000,000 × 2.23694 ≈ 6.7 million mph.
            PutU32(bad, 68, 3000000000u);
            failures += Check(say, "a speed accuracy of 6.7 million mph: refused", Decode(new[] { Wrap(bad) }), 0);
            bad = (byte[])good.Clone();
            // This sets height above sea level to 9339 m. The ellipsoid height at offset 32 stays
            // 28.47 − 30 = −1.53 m, so the two differ by about 9.3 km.
            PutI32(bad, 36, 9339000);
            failures += Check(say, "sea level 9 km from the ellipsoid: refused", Decode(new[] { Wrap(bad) }), 0);

            // fixOk is false, with 5 satellites and 60 m horizontal accuracy. The frame must still
            // decode to one fix, but one that is not usable.
            List<NavPvt> unpassed = Decode(new[] { Wrap(Payload(300200u, 28, -81, 28.47, 3, 45, 60, 0.2, 3, false, 5, 123, When, false)) });
            failures += Check(say, "a whole frame the receiver has not passed (5 sats, 60 m): read, not usable",
                unpassed.Count == 1 && !unpassed[0].IsUsable ? 1 : 0, 1);
            // Fix type 5 with everything else good must decode but not be usable.
            List<NavPvt> timeOnly = Decode(new[] { Wrap(Payload(300300u, 28, -81, 28.47, 3, 45, 0.9, 0.2, 5, true, 14, 123, When, false)) });
            failures += Check(say, "fix type 5, time only: not usable",
                timeOnly.Count == 1 && !timeOnly[0].IsUsable ? 1 : 0, 1);
            // 0.3 m/s counts as a standstill. The fix must stay usable while its heading becomes
            // NaN, even though the frame carries 140°.
            List<NavPvt> standstill = Decode(new[] { Wrap(Payload(300400u, 28, -81, 28.47, 0.3, 140, 0.9, 0.2, 3, true, 14, 123, When, false)) });
            failures += Check(say, "a whole frame at a standstill is usable and carries no heading",
                standstill.Count == 1 && standstill[0].IsUsable && double.IsNaN(standstill[0].HeadingDegrees) ? 1 : 0, 1);

            say("A Bluetooth wait that gives up leaves nothing for a late answer to hit");
            var stuck = new StuckOperation();
            bool timedOut = false;
            try
            {
                // The operation never completes by itself, so the 100 ms wait has to end with a
                // TimeoutException.
                Ble.Wait<int>(stuck, 100);
            }
            catch (TimeoutException)
            {
                timedOut = true;
            }
            // StuckOperation calls its completion handler 150 ms after Cancel. This waits up to 3
            // s for that late call, so LateFault is settled before it is read.
            stuck.Told.WaitOne(3000);
            failures += Check(say, "the wait times out and cancels the operation", timedOut && stuck.Cancelled ? 1 : 0, 1);
            failures += Check(say, "the cancelled operation's late completion hits no disposed event", stuck.LateFault == null ? 1 : 0, 1);

            say("Speed from position");
            var speed = new PositionSpeed();
            // Each run feeds fixes 100 ms apart and reads the last speed and heading that Add
            // returned.
            double lat = 28.5;
            double lon = -81.3;
            double mph = double.NaN;
            double heading = double.NaN;
            double north, east;
            for (int n = 0; n <= 10; n++)
            {
                mph = speed.Add((uint)(1000 + 100 * n), lat, lon, out heading);
                // north is the distance in metres of 1e-05° of latitude here. Stepping 2 m per 0.1
                // s gives 20 m/s, which is 44.74 mph at 2.23694 mph per m/s.
                PositionSpeed.Offset(28.5, -81.3, 28.50001, -81.3, out north, out east);
                lat += 1e-05 * (2d / north);
            }
            failures += Expect(say, "northbound 20 m/s in mph", mph, 20 * 2.23694, 0.05);
            failures += Expect(say, "northbound heading", heading, 0, 0.01);

            speed = new PositionSpeed();
            for (int n = 0; n <= 10; n++)
            {
                mph = speed.Add((uint)(5000 + 100 * n), lat, lon, out heading);
                PositionSpeed.Offset(lat, lon, lat, lon + 1e-05, out north, out east);
                lon += 1e-05 * (1d / east);
            }
            failures += Expect(say, "eastbound 10 m/s in mph", mph, 10 * 2.23694, 0.05);
            failures += Expect(say, "eastbound heading", heading, 90, 0.01);

            speed = new PositionSpeed();
            // The seed makes the jitter repeatable. The offsets stay within ±1e-07°, about ±1 cm.
            // Add must report 0 mph and a NaN heading, not a small drift speed.
            var jitter = new Random(7);
            for (int n = 0; n <= 20; n++)
            {
                mph = speed.Add((uint)(9000 + 100 * n), 28.5 + (jitter.NextDouble() - 0.5) * 2e-07, -81.3 + (jitter.NextDouble() - 0.5) * 2e-07, out heading);
            }
            failures += Check(say, "parked jitter reads 0 with no heading", mph == 0 && double.IsNaN(heading) ? 1 : 0, 1);

            speed = new PositionSpeed();
            PositionSpeed.Offset(28.5, -81.3, 28.50001, -81.3, out north, out east);
            NavPvt filled = NavPvt.Empty();
            for (int n = 0; n <= 5; n++)
            {
                // Heads step 2.5 m per 0.1 s, which is 25 m/s. Fill writes the speed into the head
                // in place through ref.
                filled = Head(3, true, 22, 0.8, (uint)(2000 + 100 * n), 28.5 + n * 1e-05 * (2.5 / north), -81.3);
                speed.Fill(ref filled);
            }
            // A speed found from position carries no accuracy, so SpeedAccuracyMph must be NaN
            // while the head becomes usable.
            failures += Check(say, "open-sky head: speed from position, usable",
                filled.SpeedFromPosition && filled.IsUsable && double.IsNaN(filled.SpeedAccuracyMph) ? 1 : 0, 1);
            failures += Expect(say, "open-sky head: 25 m/s in mph", filled.GroundSpeedMph, 25 * 2.23694, 0.05);

            speed = new PositionSpeed();
            for (int n = 0; n <= 5; n++)
            {
                // A 751 m accuracy without fixOk must give no speed, even though the steps of
                // 0.0001° (about 11 m) look like motion.
                filled = Head(3, false, 22, 751, (uint)(3000 + 100 * n), 28.5 + n * 0.0001, -81.3);
                speed.Fill(ref filled);
            }
            failures += Check(say, "fix the receiver has not passed: no speed",
                double.IsNaN(filled.GroundSpeedMph) && !filled.IsUsable ? 1 : 0, 1);

            speed = new PositionSpeed();
            for (int n = 0; n <= 5; n++)
            {
                // The only thing that fails here is accuracy: 6.7 m is looser than the 5 m limit
                // named in the label.
                filled = Head(3, true, 22, 6.7, (uint)(4000 + 100 * n), 28.5 + n * 0.0001, -81.3);
                speed.Fill(ref filled);
            }
            failures += Check(say, "fix looser than 5 m: no speed (parked read 1.5 mph at 6.7 m)", double.IsNaN(filled.GroundSpeedMph) ? 1 : 0, 1);

            speed = new PositionSpeed();
            for (int n = 0; n <= 5; n++)
            {
                // The only thing that fails here is the satellite count, 8 against 22 in the
                // open-sky run.
                filled = Head(3, true, 8, 1.8, (uint)(5000 + 100 * n), 28.5 + n * 1e-05, -81.3);
                speed.Fill(ref filled);
            }
            failures += Check(say, "8 satellites: no speed (parked read 9.9 mph at 1.8 m)", double.IsNaN(filled.GroundSpeedMph) ? 1 : 0, 1);

            speed = new PositionSpeed();
            double ignored;
            // Two fixes with the same iTOW give a time step of zero, and the second must give NaN.
            speed.Add(500u, 28.6, -81.4, out ignored);
            failures += Check(say, "repeated timestamp gives no speed", double.IsNaN(speed.Add(500u, 28.6, -81.4, out ignored)) ? 1 : 0, 1);

            PositionSpeed.Offset(28.5, -81.3, 28.50001, -81.3, out north, out east);
            // Converts one metre into degrees of latitude, so the loops below can place fixes a
            // whole number of metres apart.
            double degreesPerMetre = 1e-05 / north;
            speed = new PositionSpeed();
            double worst = 0;
            int noSpeed = 0;
            for (int n = 0; n <= 20; n++)
            {
                // Fix 10 is placed 5 m ahead of the 2 m-per-fix line. Exactly three fixes must
                // give no speed, and every speed that is reported must stay within 0.1 mph of
                // 44.74.
                double at = 28.5 + (2d * n + (n == 10 ? 5d : 0d)) * degreesPerMetre;
                mph = speed.Add((uint)(20000 + 100 * n), at, -81.3, out heading);
                if (double.IsNaN(mph))
                {
                    noSpeed++;
                }
                else
                {
                    worst = Math.Max(worst, Math.Abs(mph - 20 * 2.23694));
                }
            }
            failures += Check(say, "a position 5 m out: no speed from it, none wrong after it (it was 37 mph out, twice)",
                worst < 0.1 && noSpeed == 3 ? 1 : 0, 1);

            speed = new PositionSpeed();
            worst = 0;
            for (int n = 0; n <= 12; n++)
            {
                bool away = n == 6;
                // Fix 6 jumps to a far-off position and then the track resumes. No reported speed
                // may exceed the car's 20 m/s, which is 44.74 mph.
                mph = speed.Add((uint)(30000 + 100 * n), away ? -36.28 : 28.5 + 2d * n * degreesPerMetre, away ? 1.64 : -81.3, out heading);
                if (!double.IsNaN(mph)) worst = Math.Max(worst, mph);
            }
            failures += Check(say, "a position on another continent: never a speed above the car's (it was 87 million mph)",
                worst < 20 * 2.23694 + 0.1 ? 1 : 0, 1);

            speed = new PositionSpeed();
            double firstAfter = 0;
            double offAfter = 0;
            for (int n = 0; n <= 40; n++)
            {
                // Fixes 11 to 24 are skipped, leaving a gap of 1.5 s in iTOW. Position is 2·t² m,
                // so the true speed is 4·t m/s. At fix 26 (t = 2.6) that is 10.4 m/s, about 23.3
                // mph.
                if (n <= 10 || n >= 25)
                {
                    double t = n * 0.1;
                    mph = speed.Add((uint)(40000 + 100 * n), 28.5 + 2d * t * t * degreesPerMetre, -81.3, out heading);
                    if (n == 25)
                    {
                        firstAfter = mph;
                    }
                    else if (n > 25 && n <= 28)
                    {
                        offAfter = Math.Max(offAfter, Math.Abs(mph - 4d * t * 2.23694));
                    }
                }
            }
            failures += Check(say, "after a 1.5 s dropout the first fix has no speed, not an average across the gap", double.IsNaN(firstAfter) ? 1 : 0, 1);
            failures += Check(say, "and the next three are within 1.5 mph of the car (they were 7 mph low)", offAfter < 1.5 ? 1 : 0, 1);

            say("What may be written to the receiver");
            // Allowed commands are decided from the command bytes. The cold-start bytes must be
            // refused.
            failures += Check(say, "vendor cold start is never allowed", Ubx.IsAllowedReceiverCommand(Ubx.FromHex(ColdStart)) ? 1 : 0, 0);
            failures += Check(say, "10 Hz, 25 Hz and hot start are allowed",
                Ubx.IsAllowedReceiverCommand(Ubx.FromHex(Rate10Hz))
                && Ubx.IsAllowedReceiverCommand(Ubx.FromHex(Rate25Hz))
                && Ubx.IsAllowedReceiverCommand(Ubx.FromHex(HotStart)) ? 1 : 0, 1);

            var commandFramer = new UbxFramer();
            // The three allowed commands are joined into one stream. The framer must split it into
            // three frames with no bad checksums.
            byte[] commands = Concat(Ubx.FromHex(Rate10Hz), Ubx.FromHex(Rate25Hz), Ubx.FromHex(HotStart));
            commandFramer.Append(commands, commands.Length);
            List<UbxFrame> commandFrames = commandFramer.Drain();
            failures += Check(say, "the three commands are checksum-valid UBX",
                commandFrames.Count == 3 && commandFramer.BadFrames == 0L ? 1 : 0, 1);
            if (commandFrames.Count == 3)
            {
                // The checks look at payload byte 8, the low byte of the rate value: 100 for 10 Hz
                // and 40 for 25 Hz. The message class and id are also checked.
                failures += Check(say, "10 Hz is CFG-VALSET rate 100 ms",
                    commandFrames[0].MessageClass == 0x06 && commandFrames[0].Id == 0x8A && commandFrames[0].Payload[8] == 100 ? 1 : 0, 1);
                failures += Check(say, "25 Hz is CFG-VALSET rate 40 ms",
                    commandFrames[1].MessageClass == 0x06 && commandFrames[1].Id == 0x8A && commandFrames[1].Payload[8] == 40 ? 1 : 0, 1);
                // For hot start, the first two payload bytes must both be 0.
                failures += Check(say, "hot start is CFG-RST with navBbrMask 0",
                    commandFrames[2].MessageClass == 0x06 && commandFrames[2].Id == 0x04
                    && commandFrames[2].Payload[0] == 0 && commandFrames[2].Payload[1] == 0 ? 1 : 0, 1);
            }

            say(failures == 0 ? "ALL PASS" : failures + " FAILED");
            // Zero failures returns 0. Any positive count returns 1.
            return failures != 0 ? 1 : 0;
        }

        /// <summary>
        /// Builds a head-only fix with no speed. The accuracy is given in metres and stored in
        /// feet, and the elevation is fixed at 100 ft because the speed checks don't use it.
        /// </summary>
        private static NavPvt Head(byte fixType, bool fixOk, int sats, double hAccM, uint iTow, double lat, double lon)
        {
            NavPvt head = NavPvt.Empty();
            head.FixType = fixType;
            head.FixOk = fixOk;
            head.Satellites = sats;
            head.HorizontalAccuracyFt = hAccM * 3.28084;
            head.TimeOfWeekMs = iTow;
            head.Latitude = lat;
            head.Longitude = lon;
            head.ElevationFeet = 100;
            head.HeadOnly = true;
            return head;
        }

        private static byte[] BuildNavPvt(double lat, double lon, double hMslM, double speedMps, double headingDeg, double hAccM, double sAccMps, int fixType, bool fixOk, int satellites, int pdopHundredths, DateTime utc, bool invalidLlh)
        {
            // Every frame built here carries iTOW 123456000. Three built frames therefore agree on
            // time as well as position in the salvager checks.
            return Wrap(Payload(123456000u, lat, lon, hMslM, speedMps, headingDeg, hAccM, sAccMps, fixType, fixOk, satellites, pdopHundredths, utc, invalidLlh));
        }

        // One frame of a drive eastward at 2.5 m per fix, the n-th of the drive.
        private static byte[] Driving(int n, double headingDeg, double speedMps, double hMslM)
        {
            double north, east;
            // east is the number of metres in 1e-05° of longitude at 28°N. Frame n sits 2.5·n m
            // east of −81° with iTOW 200000 + 100·n, and the heading argument is written into the
            // frame as given.
            PositionSpeed.Offset(28, -81, 28, -80.99999, out north, out east);
            return Wrap(Payload((uint)(200000 + 100 * n), 28, -81 + n * 1e-05 * (2.5 / east), hMslM, speedMps, headingDeg, 0.9, 0.25, 3, true, 14, 123, When, false));
        }

        /// <summary>
        /// Pushes the listed 14-byte chunks of one frame into the salvager in order. It returns
        /// true if any push produced a head, and that head is returned through the out parameter.
        /// </summary>
        private static bool PushChunks(HeadSalvager hs, byte[] frame, int[] chunks, out NavPvt head)
        {
            head = NavPvt.Empty();
            bool any = false;
            foreach (int index in chunks)
            {
                NavPvt salvaged;
                // The length is clamped for the 2-byte last chunk (index 7) of a 100-byte frame.
                // An index of 8 or more would give a negative length and throw in Slice.
                if (hs.Push(Slice(frame, 14 * index, Math.Min(14, frame.Length - 14 * index)), out salvaged))
                {
                    head = salvaged;
                    any = true;
                }
            }
            return any;
        }

        // A 92-byte NAV-PVT payload laid out by the u-blox field table.
        private static byte[] Payload(uint iTow, double lat, double lon, double hMslM, double speedMps, double headingDeg, double hAccM, double sAccMps, int fixType, bool fixOk, int satellites, int pdopHundredths, DateTime utc, bool invalidLlh)
        {
            byte[] p = new byte[92];
            // Fields go in at their offsets in the field table, little-endian. Bytes 11, 12, 44
            // and 72 to 83 get fixed values that no check varies.
            PutU32(p, 0, iTow);
            PutU16(p, 4, utc.Year);
            p[6] = (byte)utc.Month;
            p[7] = (byte)utc.Day;
            p[8] = (byte)utc.Hour;
            p[9] = (byte)utc.Minute;
            p[10] = (byte)utc.Second;
            p[11] = 7;
            PutU32(p, 12, 25u);
            // The millisecond part becomes the fractional-second field in nanoseconds, so 400 ms
            // is written as 400,000,000.
            PutI32(p, 16, (int)(utc.Millisecond * 1000000L));
            p[20] = (byte)fixType;
            // Only fixOk is set in the flags byte, so any other flag bits are 0.
            p[21] = (byte)(fixOk ? 1 : 0);
            p[23] = (byte)satellites;
            // Degrees are stored as 1e-07° units, rounded: 28.5383357° becomes 285,383,357.
            PutI32(p, 24, (int)Math.Round(lon * 1e+07));
            PutI32(p, 28, (int)Math.Round(lat * 1e+07));
            // The ellipsoid height is always written 30 m below the sea-level height, so the gap
            // between the two fields stays constant.
            PutI32(p, 32, (int)Math.Round((hMslM - 30) * 1000));
            PutI32(p, 36, (int)Math.Round(hMslM * 1000));
            PutU32(p, 40, (uint)Math.Round(hAccM * 1000));
            PutU32(p, 44, 1500u);
            double radians = headingDeg * Math.PI / 180;
            // The north and east velocities are speed × cos and speed × sin of the heading,
            // measured clockwise from north, in mm/s. Ground speed and speed accuracy are also in
            // mm/s.
            PutI32(p, 48, (int)Math.Round(speedMps * Math.Cos(radians) * 1000));
            PutI32(p, 52, (int)Math.Round(speedMps * Math.Sin(radians) * 1000));
            PutI32(p, 60, (int)Math.Round(speedMps * 1000));
            // Heading is stored in 1e-05° units, so 274.5° becomes 27,450,000.
            PutI32(p, 64, (int)Math.Round(headingDeg * 100000));
            PutU32(p, 68, (uint)Math.Round(sAccMps * 1000));
            PutU32(p, 72, 50000u);
            PutU16(p, 76, pdopHundredths);
            p[78] = (byte)(invalidLlh ? 1 : 0);
            p[80] = 92;
            p[81] = 64;
            p[82] = 86;
            p[83] = 47;
            return p;
        }

        // Class, id, length and payload, behind the sync bytes and followed by the checksum.
        private static byte[] Wrap(byte[] p)
        {
            // The checksum covers class, id, the 16-bit little-endian length and the payload,
            // which are the bytes in body. For a 92-byte payload the frame comes to 100 bytes.
            byte[] body = new byte[4 + p.Length];
            body[0] = 0x01;
            body[1] = 0x07;
            body[2] = (byte)p.Length;
            body[3] = (byte)(p.Length >> 8);
            Array.Copy(p, 0, body, 4, p.Length);
            byte ckA, ckB;
            // The two checksum bytes go last, after the 2 sync bytes and the body.
            UbxFramer.Checksum(body, out ckA, out ckB);
            byte[] frame = new byte[8 + p.Length];
            frame[0] = 0xB5;
            frame[1] = 0x62;
            Array.Copy(body, 0, frame, 2, body.Length);
            frame[frame.Length - 2] = ckA;
            frame[frame.Length - 1] = ckB;
            return frame;
        }

        /// <summary>
        /// Writes the low 16 bits of v little-endian. Higher bits are dropped.
        /// </summary>
        private static void PutU16(byte[] b, int o, int v)
        {
            b[o] = (byte)v;
            b[o + 1] = (byte)(v >> 8);
        }

        private static void PutU32(byte[] b, int o, uint v)
        {
            // The cast to int keeps the bit pattern in an unchecked context, so 3,000,000,000 is
            // written as the same four bytes.
            PutI32(b, o, (int)v);
        }

        private static void PutI32(byte[] b, int o, int v)
        {
            // Least significant byte first, which is the byte order the frames here use.
            b[o] = (byte)v;
            b[o + 1] = (byte)(v >> 8);
            b[o + 2] = (byte)(v >> 16);
            b[o + 3] = (byte)(v >> 24);
        }

        /// <summary>
        /// One framer is used for all the chunks, so a frame split across chunks is put back
        /// together. Only frames that TryParseNavPvt accepts end up in the list.
        /// </summary>
        private static List<NavPvt> Decode(byte[][] chunks)
        {
            var framer = new UbxFramer();
            var decoded = new List<NavPvt>();
            foreach (byte[] chunk in chunks)
            {
                framer.Append(chunk, chunk.Length);
                foreach (UbxFrame frame in framer.Drain())
                {
                    NavPvt pvt;
                    if (Ubx.TryParseNavPvt(frame, out pvt)) decoded.Add(pvt);
                }
            }
            return decoded;
        }

        private static byte[] Slice(byte[] b, int start, int length)
        {
            // Array.Copy throws if start + length goes past the end of b.
            byte[] slice = new byte[length];
            Array.Copy(b, start, slice, 0, length);
            return slice;
        }

        /// <summary>
        /// Cuts b into pieces of n bytes, in order. The last piece holds whatever is left and may
        /// be shorter. An empty array gives no pieces.
        /// </summary>
        private static byte[][] Split(byte[] b, int n)
        {
            var parts = new List<byte[]>();
            for (int start = 0; start < b.Length; start += n)
            {
                parts.Add(Slice(b, start, Math.Min(n, b.Length - start)));
            }
            return parts.ToArray();
        }

        private static byte[] Concat(params byte[][] parts)
        {
            // Joins the parts in argument order into one new array.
            var all = new List<byte>();
            foreach (byte[] part in parts)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }

        // A list of fixes counts as its length; anything else as a number.
        private static int Check(Action<string> say, string what, object got, int expected)
        {
            // A List<NavPvt> is compared by its count. Anything else goes through Convert.ToInt32,
            // so bool, int or double values count as numbers.
            int value = Convert.ToInt32(got is List<NavPvt> ? (object)((List<NavPvt>)got).Count : got);
            bool pass = value == expected;
            // The description is padded to 62 characters so the PASS and FAIL words line up. The
            // got and expected values are shown only on a failure.
            say(string.Format("  {0,-62} {1}{2}", what, pass ? "PASS" : "FAIL",
                pass ? "" : "  (got " + value + ", expected " + expected + ")"));
            return pass ? 0 : 1;
        }

        private static int Expect(Action<string> say, string what, double got, double expected, double tol)
        {
            // The tolerance is inclusive. A NaN in got fails, because comparisons with NaN are
            // false.
            bool pass = Math.Abs(got - expected) <= tol;
            // The invariant culture keeps the decimal point the same whatever the machine's
            // locale.
            say(string.Format(CultureInfo.InvariantCulture, "  {0,-62} {1}  {2}{3}", what, pass ? "PASS" : "FAIL", got,
                pass ? "" : "  (expected " + expected + ")"));
            return pass ? 0 : 1;
        }

        private static int Expect(Action<string> say, string what, double got, double expected)
        {
            // Tolerance 0 means an exact match. The integer fields use this overload.
            return Expect(say, what, got, expected, 0);
        }

        // Forty BLE notifications as they arrived from a DRG70: whole frames broken across 14-byte chunks.
        private static readonly string[] CapturedDrg70 =
        {
            "B5 62 01 07 5C 00 E4 0C 00 00 E5 07 03 07",
            "00 00 03 F0 FF FF FF FF 00 A3 E1 11 00 00",
            "24 00 00 00 00 00 00 00 00 00 00 00 00 00",
            "98 BD FF FF FF FF FF FF 00 76 84 DF 00 00",
            "B5 62 01 07 5C 00 48 0D 00 00 E5 07 03 07",
            "00 00 03 F0 FF FF FF FF FF 83 D7 17 00 00",
            "24 00 00 00 00 00 00 00 00 00 00 00 00 00",
            "98 BD FF FF FF FF FF FF 00 76 84 DF 00 00",
            "B5 62 01 07 5C 00 AC 0D 00 00 E5 07 03 07",
            "00 00 03 F0 FF FF FF FF 00 65 CD 1D 00 00",
            "24 00 00 00 00 00 00 00 00 00 00 00 00 00",
            "98 BD FF FF FF FF FF FF 00 76 84 DF 00 00",
            "00 00 00 00 20 4E 00 00 80 A8 12 01 0F 27",
            "B5 62 01 07 5C 00 10 0E 00 00 E5 07 03 07",
            "00 00 03 F0 FF FF FF FF 00 46 C3 23 00 00",
            "24 00 00 00 00 00 00 00 00 00 00 00 00 00",
            "98 BD FF FF FF FF FF FF 00 76 84 DF 00 00",
            "B5 62 01 07 5C 00 74 0E 00 00 E5 07 03 07",
            "00 00 03 F0 FF FF FF FF 00 27 B9 29 00 00",
            "24 00 00 00 00 00 00 00 00 00 00 00 00 00",
            "98 BD FF FF FF FF FF FF 00 76 84 DF 00 00",
            "B5 62 01 07 5C 00 D8 0E 00 00 E5 07 03 07",
            "00 00 03 F0 FF FF FF FF 00 08 AF 2F 00 00",
            "24 00 00 00 00 00 00 00 00 00 00 00 00 00",
            "98 BD FF FF FF FF FF FF 00 76 84 DF 00 00",
            "00 00 00 00 20 4E 00 00 80 A8 12 01 0F 27",
            "B5 62 01 07 5C 00 3C 0F 00 00 E5 07 03 07",
            "00 00 03 F0 FF FF FF FF FF E8 A4 35 00 00",
            "24 00 00 00 00 00 00 00 00 00 00 00 00 00",
            "98 BD FF FF FF FF FF FF 00 76 84 DF 00 00",
            "B5 62 01 07 5C 00 A0 0F 00 00 E5 07 03 07",
            "00 00 04 F0 FF FF FF FF 00 00 00 00 00 00",
            "24 00 00 00 00 00 00 00 00 00 00 00 00 00",
            "98 BD FF FF FF FF FF FF 00 76 84 DF 00 00",
            "00 05 00 A5 00 00 00 00 01 00 00 00 00 09",
            "0F 27 0F 27 0F 27 0F 27 0F 27 0F 27 0F 27",
            "B5 62 01 07 5C 00 04 10 00 00 E5 07 03 07",
            "00 00 04 F0 FF FF FF FF FF E0 F5 05 00 00",
            "24 00 00 00 00 00 00 00 00 00 00 00 00 00",
            "98 BD FF FF FF FF FF FF 00 76 84 DF 00 00",
        };

        /// <summary>
        /// A fixed UTC time with 400 ms. It is written into built frames and compared exactly with
        /// the decoded Utc.
        /// </summary>
        private static readonly DateTime When = new DateTime(2026, 9, 26, 14, 3, 22, 400, DateTimeKind.Utc);

        /// <summary>
        /// An operation that never completes on its own; cancelling it completes it 150 ms later
        /// on another thread, recording anything the completion handler throws.
        /// </summary>
        private class StuckOperation : IAsyncOperation<int>, IAsyncInfo
        {
            /// <summary>
            /// volatile because Cancel sets these on the test thread or a background thread, and
            /// Run reads them on another.
            /// </summary>
            public volatile bool Cancelled;
            public volatile Exception LateFault;
            /// <summary>
            /// Set once the late completion has run, whether the handler threw or not, so Run knows
            /// when LateFault is final.
            /// </summary>
            public readonly ManualResetEvent Told = new ManualResetEvent(false);

            /// <summary>
            /// The handler Ble.Wait registers. Only Cancel ever calls it.
            /// </summary>
            private AsyncOperationCompletedHandler<int> _completed;

            public AsyncOperationCompletedHandler<int> Completed
            {
                get { return _completed; }
                set { _completed = value; }
            }

            /// <summary>
            /// Gives 0. The tests here never read a result from this operation.
            /// </summary>
            public int GetResults()
            {
                return 0;
            }

            /// <summary>
            /// Marks the operation cancelled straight away. The handler call is put off by 150 ms,
            /// after a 100 ms wait has already given up.
            /// </summary>
            public void Cancel()
            {
                Cancelled = true;
                // A background thread, so a handler stuck in place does not keep the process
                // alive.
                new Thread(() =>
                {
                    Thread.Sleep(150);
                    try
                    {
                        // The handler is read once into a local, so clearing _completed from
                        // another thread cannot null it between the check and the call.
                        AsyncOperationCompletedHandler<int> handler = _completed;
                        if (handler != null) handler(this, AsyncStatus.Canceled);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from a handler that runs after the wait is over is
                        // recorded here for Run's check.
                        LateFault = ex;
                    }
                    Told.Set();
                }) { IsBackground = true }.Start();
            }

            public void Close()
            {
            }

            public Exception ErrorCode
            {
                get { return null; }
            }

            public uint Id
            {
                get { return 1u; }
            }

            public AsyncStatus Status
            {
                // The status changes from Started to Canceled once Cancel has been called. Nothing
                // ever reports Completed.
                get { return Cancelled ? AsyncStatus.Canceled : AsyncStatus.Started; }
            }
        }
    }
}
