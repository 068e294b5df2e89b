/*
 * Runs a self-check of the serial CAN adapter driver, the per-format frame decoders and the
 * wideband source, with no hardware. It prints one PASS or FAIL line per case through the supplied
 * callback and returns the number of failures. Fake adapters are lambdas or a Pipe that answer
 * each command `SlcanBus` writes and feed it bytes back. `FakeBus` stands in for a whole bus so
 * the rate search and reconnection of `CanWidebandSource` can be watched through the sequence of
 * opens it records. The static failure count and output callback are shared by `Check`, `CanCase`
 * and `Run`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace ZendeRio
{
    /// <summary>
    /// A developer's check of the adapter-and-meter side of the tuner log, with no hardware: the slcan
    /// lines on a byte stream that says what the adapter says and keeps what we send, and each meter's
    /// decoder on recorded frames - Aemnet on 0x180, Haltech on 0x2B0/0x2B1, ECU-Master, Spartan 3,
    /// Link, MoTeC's LC-1, EcoTrons, Zeitronix, Bosch LT4 and rusEFI's O2 status.
    /// A frame a meter would not send is not one we return a value for.
    /// </summary>
    public static class CanTest
    {
        /// <summary>
        /// Failure tally for the current `Run`; reset at its start so repeated runs count afresh.
        /// </summary>
        private static int fails;
        /// <summary>
        /// Output callback used by `Check` and `CanCase`; `Run` sets it before the first check, so
        /// those helpers must not be called on their own.
        /// </summary>
        private static Action<string> _say;

        public static int Run(Action<string> say)
        {
            fails = 0;
            _say = say;
            say("CAN: the slcan adapter's lines");

            CanFrame f;
            // `f` is reused as the out target by every parse and read below; each check inspects
            // it only right after the call that filled it.
            Check(!SlcanBus.TryParseFrame("t180827100000A0C0800", out f), "an 11-bit line with the wrong length (15 hex digits for 8 bytes) is refused");
            Check(SlcanBus.TryParseFrame("t05A82710000000000000", out f) && !f.Extended && f.Id == 0x5A && f.Dlc == 8 && f.Data[0] == 0x27 && f.Data[1] == 0x10, "t05A8 2710...: 11-bit id 0x5A, 8 bytes");
            Check(SlcanBus.TryParseFrame("T00000180827100000A0008200", out f) && f.Extended && f.Id == 0x180 && f.Dlc == 8 && f.Data[6] == 0x82, "T000001808 ...: 29-bit id 0x180, 8 bytes");
            // Each of the four inputs must be refused: a remote-request line, an empty string, a
            // version answer, and an id containing the non-hex digit G.
            Check(!SlcanBus.TryParseFrame("r1800", out f) && !SlcanBus.TryParseFrame("", out f) && !SlcanBus.TryParseFrame("V1013", out f) && !SlcanBus.TryParseFrame("t18G8", out f), "remote frames, answers and junk are not frames");
            Check(SlcanBus.RateCode(500) == "S6" && SlcanBus.RateCode(1000) == "S8" && SlcanBus.RateCode(250) == "S5" && SlcanBus.RateCode(125) == "S4" && SlcanBus.RateCode(800) == null, "the rate codes: 125 S4, 250 S5, 500 S6, 1000 S8, nothing else");

            // An adapter on a pipe: what we send comes out, the adapter's lines are read back. Ack
            // adapters accept and answer \r; a fake that answers nothing must cost the wait, not hang.
            List<string> sent = new List<string>();
            // Bytes the fake adapter has sent toward the host, guarded by `qlock` because the
            // driver may read from another thread while commands are answered.
            var toHost = new Queue<byte>();
            object qlock = new object();
            Action<string> adapterSays = s =>
            {
                lock (qlock) { foreach (char c in s) toHost.Enqueue((byte)c); Monitor.PulseAll(qlock); }
            };
            // Blocks until a byte is queued, waiting at most 300 ms per wake-up and throwing
            // `TimeoutException` when a wait expires with nothing to read.
            Func<byte> pipeIn = () =>
            {
                lock (qlock)
                {
                    while (toHost.Count == 0) if (!Monitor.Wait(qlock, 300)) throw new TimeoutException();
                    return toHost.Dequeue();
                }
            };
            // Every command the driver writes is recorded without its trailing CR, then answered:
            // V gets a version line, S7 a non-acknowledgement byte, anything else a bare CR. Open
            // and listen commands additionally put one extended frame on the wire so `TryRead` has
            // something to return.
            Action<byte[]> pipeOut = b =>
            {
                string s = Encoding.ASCII.GetString(b).TrimEnd('\r');
                sent.Add(s);
                if (s == "V") adapterSays("V1013\r");
                else if (s == "S7") adapterSays("\x07"); // an answer that is not an acknowledgement, to be read past
                else adapterSays("\r");
                if (s == "O" || s == "L") adapterSays("T00000180827100000A0008200\r");
            };
            var bus = new SlcanBus(pipeIn, pipeOut, "fake");
            // `Version` is concatenated before `Check` runs, so a failed probe still shows what
            // was kept.
            Check(bus.Probe() && bus.Version == "V1013", "Probe asks V and keeps the version (" + bus.Version + ")");
            bus.Open(500, listenOnly: true);
            // The sent list is joined into the message so a failing run shows the exact command
            // sequence.
            Check(bus.TryRead(out f, 1000) && f.Extended && f.Id == 0x180, "open listen-only at 500 k: S6 then L, and the frame comes through (" + string.Join(" ", sent.ToArray()) + ")");
            // O must be absent because a listen-only open on this adapter uses L instead.
            Check(sent.Contains("S6") && sent.Contains("L") && !sent.Contains("O"), "nothing but C, V, S6 and L was written to the adapter");
            bus.Close();
            // Looks only at the last command, so it holds however many commands `Close` writes
            // before it.
            Check(sent[sent.Count - 1] == "C", "Close sends C");
            bool refused = false;
            // `Open` signals an unsupported rate with `ArgumentException`; any other exception
            // type would escape `Run`.
            try { bus.Open(800, false); } catch (ArgumentException) { refused = true; }
            Check(refused, "800 kbit/s is not a rate the adapter has: refused before anything is sent");
            bus.Dispose();

            // A canable acknowledges nothing and stays silent on the bus until it is told to listen:
            // S6, then M1, then O - no L, which it does not have. Opening for real is the same with M0
            // in place of M1, which would otherwise leave it in listen-only.
            var candable = new Pipe();
            List<string> told = new List<string>();
            bool silent = false, onBus = false;
            // This fake never acknowledges a command. It models a silent/on-bus pair: M1 and M0
            // only change the silent flag while the bus is closed, C takes it off the bus, and O
            // puts it on and emits one frame.
            var canable2 = new SlcanBus(candable.Next, b =>
            {
                string s = Encoding.ASCII.GetString(b).TrimEnd('\r');
                told.Add(s);
                if (s == "V") candable.Says("b0ce7a8 github.com/normaldotcom/canable-fw.git\r");
                else if (s == "M1" && !onBus) silent = true;
                else if (s == "M0" && !onBus) silent = false;
                else if (s == "C") onBus = false;
                else if (s == "O") { onBus = true; candable.Says("T00000180827100000A0008200\r"); }
            }, "fake canable");
            Check(canable2.Probe() && canable2.Version.StartsWith("b0ce7a8"), "an adapter that acknowledges nothing and answers V without a V in front is still an adapter (" + canable2.Version + ")");
            canable2.Open(500, listenOnly: true);
            bool up = canable2.TryRead(out f, 1000) && f.Extended && f.Id == 0x180;
            // Passes only if the listen-only open left the fake both silent and on the bus, and L
            // was never sent.
            Check(up && silent && onBus && !told.Contains("L"), "listen-only on it: S6, then M1 and O - no L, which it does not have (" + string.Join(" ", told.ToArray()) + ")");
            canable2.Open(500, listenOnly: false);
            up = canable2.TryRead(out f, 1000) && f.Id == 0x180;
            // `n` indexes the tail of the command log; the `n >= 4` guard keeps the four
            // look-backs in range.
            int n = told.Count;
            // The last four commands must be exactly C, S6, M0, O, so reopening an already open
            // bus closes it first and clears silent mode before going on the bus.
            Check(up && !silent && onBus && n >= 4 && told[n - 4] == "C" && told[n - 3] == "S6" && told[n - 2] == "M0" && told[n - 1] == "O", "opened for real: C, S6, M0 (it would otherwise stay silent and the meter go bus-off), O");
            canable2.Dispose();

            // A port that speaks nothing slcan and answers nothing at all fails the probe - there is
            // no acknowledgement to read the version from either.
            var mute = new Pipe();
            // Writes are discarded and nothing is ever queued, so every read on this pipe ends in
            // `TimeoutException` after 100 ms.
            var notAdapter = new SlcanBus(mute.Next, b => { }, "not an adapter");
            Check(!notAdapter.Probe(), "a port that answers nothing to V is still not an adapter");
            notAdapter.Dispose();

            // A port that fails under the adapter: TryRead reports it rather than sitting out its wait.
            var flaky = new Pipe();
            // Answers every command with a CR and, after O, sends one 11-bit frame with id 0x2B1.
            var der = new SlcanBus(flaky.Next, b =>
            {
                string s = Encoding.ASCII.GetString(b).TrimEnd('\r');
                flaky.Says("\r");
                if (s == "O") flaky.Says("t2B180004000000000000\r");
            }, "fake");
            der.Open(1000, false);
            bool first = der.TryRead(out f, 1000) && f.Id == 0x2B1;
            // Arms a single `IOException` on the pipe's next read; `Pipe.Next` clears it as it
            // throws.
            flaky.FailOnce = "the device is gone";
            bool reported = false;
            // Up to 20 reads of 100 ms each; the thrown exception leaves the loop through the
            // catch, and `reported` is set only if the message came through unchanged.
            try { for (int i = 0; i < 20 && !reported; i++) der.TryRead(out f, 100); }
            catch (IOException e2) { reported = e2.Message.Contains("the device is gone"); }
            // Reopening after the failure must give a working bus again, shown by the final read
            // returning the same id.
            der.Open(1000, false);
            Check(first && reported && der.TryRead(out f, 1000) && f.Id == 0x2B1, "a port that fails under the adapter is reported by TryRead, and opening the bus again reads it again");
            der.Dispose();

            say("CAN: each meter's frame");
            // Each `CanCase` builds a fresh decoder, so no state carries over between these rows;
            // status is matched as a case-insensitive substring.
            CanCase("aem", Frame(0x180, ext: true, 0x27, 0x10, 0, 0, 0xA0, 0x00, 0x82, 0x00), 1.0, true, "ok");
            CanCase("aem", Frame(0x180, ext: true, 0x27, 0x10, 0, 0, 0xA0, 0x00, 0x02, 0x00), 1.0, false, "warming");   // bit 1
            CanCase("aem", Frame(0x180, ext: true, 0x27, 0x10, 0, 0, 0xA0, 0x00, 0x82, 0x40), 1.0, false, "fault");     // bit 6
            CanCase("aem", Frame(0x183, ext: true, 0x23, 0x28, 0, 0, 0xA0, 0x00, 0x82, 0x00), 0.9, true, "ok");
            CanCase("haltech", Frame(0x2B1, ext: false, 0x00, 0x04, 0, 0, 0, 0, 0, 0xC0), 1.0, true, "ok");
            CanCase("haltech", Frame(0x2B0, ext: false, 0x00, 0x03, 0x80, 0, 0, 0, 0, 0xC0), 0.875, true, "ok");
            CanCase("haltech", Frame(0x2B1, ext: false, 0x00, 0x7F, 0xFF, 0, 0, 0, 0, 0xC0), 31.999, false, "free air");
            CanCase("ecumaster", Frame(0x664, ext: false, 0x05, 0x46, 0x80, 0xC3, 0x03, 0xD9, 0x08, 0x00), 0.985, true, "ok, sensor 780 C, 13.5 V");
            CanCase("ecumaster", Frame(0x664, ext: false, 0x05, 0x46, 0x80, 0xC3, 0x03, 0xD9, 0x08, 0x01), 0.985, false, "fault");
            CanCase("ecumaster", Frame(0x664, ext: false, 0x05, 0x46, 0x80, 0x10, 0x03, 0xD9, 0x04, 0x00), 0.985, false, "calibrating");
            CanCase("spartan", Frame(0x400, ext: false, 0x03, 0xE8, 0x4E, 0x03), 1.0, true, "ok, sensor 780 C");
            CanCase("spartan", Frame(0x400, ext: false, 0x03, 0xE8, 0x1E, 0x02), 1.0, false, "heating");
            CanCase("spartan", Frame(0x400, ext: false, 0x03, 0xE8, 0x4E, 0x05), 1.0, false, "error 5");
            CanCase("link", Frame(0x3E8, ext: false, 0, 0, 0x03, 0xE8, 0x03, 0x0C, 0, 0), 1.0, true, "ok, sensor 780 C");
            CanCase("link", Frame(0x3E8, ext: false, 0, 0x07, 0x03, 0xE8, 0x03, 0x0C, 0, 0), 1.0, false, "error code 7");
            CanCase("motec", Frame(0x460, ext: false, 0x00, 0x03, 0xE8, 0, 0, 0, 0, 0x32), 1.0, true, "ok, heater 50 %");

            // MoTeC: seven bytes on air is not one of the eight the manual defines, and the state frame
            // is what tells a meter that is heating its element from one that is reading.
            var motecD = new CanDecoder(CanFormat.Find("motec"));
            // A 7-byte frame at the right id must make `Feed` return false, not merely produce an
            // invalid reading.
            Check(!motecD.Feed(Frame(0x460, ext: false, 0, 3, 0xE8, 0, 0, 0, 0), out double _, out bool _, out string _), "MoTeC: a 7-byte frame is not read (the heater byte is the 8th)");
            var aem = new CanDecoder(CanFormat.Find("aem"));
            // The same id must match only with the extended flag set, and a neighbouring extended
            // id must not match.
            Check(aem.Matches(Frame(0x183, ext: true, 0, 0, 0, 0, 0, 0, 0, 0)) && !aem.Matches(Frame(0x183, ext: false, 0, 0, 0, 0, 0, 0, 0, 0)) && !aem.Matches(Frame(0x190, ext: true, 0, 0, 0, 0, 0, 0, 0, 0)),
                "named aem: a gauge on 0x183 (29-bit) matches in the rate search as it does in the decoder; 11-bit 0x183 and 0x190 do not");
            // A single decoder is reused here because the state frame's effect on the following
            // reading frame is what is being tested.
            var state = new CanDecoder(CanFormat.Find("motec"));
            state.Feed(Frame(0x460, ext: false, 0x01, 0x06, 0x05, 0x46, 0, 0, 0, 0), out _, out _, out _);   // HEATING
            bool heating = state.Feed(Frame(0x460, ext: false, 0x00, 0x03, 0xE8, 0, 0, 0, 0, 0x32), out _, out bool hv, out string hs);
            Check(heating && !hv && hs.Contains("heating"), "MoTeC: a state frame saying HEATING makes the next reading not valid (" + hs + ")");
            state.Feed(Frame(0x460, ext: false, 0x01, 0x07, 0x05, 0x46, 0, 0, 0, 0), out _, out _, out _);   // RUNNING
            bool running = state.Feed(Frame(0x460, ext: false, 0x00, 0x03, 0xE8, 0, 0, 0, 0, 0x32), out _, out hv, out _);
            Check(running && hv, "MoTeC: RUNNING, and the reading is valid again");
            // 218038273 is 0x0CFF0001, the same extended id used for this format in the id table
            // below.
            CanCase("ecotrons", Frame(218038273u, ext: true, 0, 0, 1, 0x10, 0xEA, 0xA7, 0, 0), 0.999668, true, "ok, sensor 735 C");
            CanCase("ecotrons", Frame(218038273u, ext: true, 0, 0, 1, 0x10, 0xEA, 0xA7, 10, 0), 0.999668, false, "fault 10");
            CanCase("zeitronix", Frame(0x5A, ext: false, 0x03, 0xE8, 100, 0x93, 0, 0, 0, 0), 1.0, true, "ok");
            CanCase("zeitronix", Frame(0x5A, ext: false, 0x03, 0xE8, 100, 0x93, 0, 0, 0, 0x01), 1.0, false, "cold");
            CanCase("zeitronix", Frame(0x5A, ext: false, 0x03, 0xE8, 100, 0x93, 0, 0, 0, 0x0C), 1.0, false, "heater circuit open, heater circuit shorted");
            // Fresh decoder, so no status frame has been seen and the reading stands on its own.
            CanCase("bosch", Frame(0x770, ext: false, 2, 16, 2, 16, 2, 16, 2, 16), 0.999912, true, "ok (no status frame yet)");
            // The status frame is fed first on the same decoder, so the reading that follows
            // carries its cleared bit.
            var lt4 = new CanDecoder(CanFormat.Find("bosch"));
            lt4.Feed(Frame(0x774, ext: false, 0, 0, 0, 0), out _, out _, out _);
            bool lt4v = lt4.Feed(Frame(0x770, ext: false, 2, 16, 2, 16, 2, 16, 2, 16), out _, out bool lt4ok, out string lt4s);
            Check(lt4v && !lt4ok && lt4s.Contains("not OK"), "Bosch LT4: the status frame's lam1ok bit clear makes the reading not valid (" + lt4s + ")");
            CanCase("rusefi", Frame(0x190, ext: false, 0xA0, 0x01, 0x10, 0x27, 0x0C, 0x03, 0, 0), 1.0, true, "ok, sensor 780 C");
            CanCase("rusefi", Frame(0x190, ext: false, 0xA0, 0, 0, 0, 0x2C, 0x01, 0, 0), 0.0, false, "not valid");
            CanCase("rusefi", Frame(0x192, ext: false, 0xA0, 0x01, 0x10, 0x27, 0x0C, 0x03, 0, 0), 1.0, true, "ok");

            say("CAN: which meter an id belongs to");
            // Each entry is expected-key:hex-id, with an X prefix meaning a 29-bit id; an empty
            // key means `ByFrame` must return null.
            string[] idCases = { "aem:X180", "aem:X18F", "haltech:2B0", "haltech:2B1", "ecumaster:664", "spartan:400", "link:3E8", "motec:460", "ecotrons:X0CFF0001", "zeitronix:5A", "bosch:770", "bosch:774", "rusefi:190", "rusefi:192", ":7E8", ":180", ":X664", ":191" };
            int matched = 0;
            foreach (string tc in idCases)
            {
                string[] p = tc.Split(':');
                bool ext = p[1].StartsWith("X");
                uint id = uint.Parse(ext ? p[1].Substring(1) : p[1], System.Globalization.NumberStyles.HexNumber);
                // Data is eight zero bytes in every case, so the cases differ only in id and
                // extended flag.
                CanFormat m = CanFormat.ByFrame(new CanFrame { Id = id, Extended = ext, Data = new byte[8] });
                // A null result maps to "", which is how the empty-key cases count as matched.
                string got = m == null ? "" : m.Key;
                if (got == p[0]) matched++;
                else say("  wrong: " + tc + " -> " + (m == null ? "none" : m.Key));
            }
            Check(matched == idCases.Length, matched + " of " + idCases.Length + " ids go to the right meter (the car's 0x7E8, a standard 0x180 and an extended 0x664 to none)");

            // The source over a bus that needs its bit rate found by listening: 1 Mbit/s is where this
            // Haltech is; it is listened for read-only at 500 k first, then at 1 M, before the bus is
            // opened for real.
            say("CAN: the source over a fake bus");
            var fake = new FakeBus();
            fake.Rates[1000] = new[] { Frame(0x2B1, ext: false, 0x00, 0x04, 0, 0, 0, 0, 0, 0xC0) };
            // Shortens each per-rate listen so the search over two rates fits in the 6 s wait
            // below; set back to 1200 after this section, since the field is static and would
            // otherwise affect later sources.
            CanWidebandSource.DetectMs = 150;
            // `runThread: true` starts the source's own thread, which performs the rate search;
            // the test only polls its properties.
            var src = new CanWidebandSource(fake, "auto", 0, 0, s => { }, runThread: true);
            // `until` holds the start time; the loop polls every 50 ms until `Valid` or until 6 s
            // have passed.
            DateTime until = DateTime.UtcNow;
            while (!src.Valid && (DateTime.UtcNow - until).TotalSeconds < 6) Thread.Sleep(50);
            Check(src.Valid && Math.Abs(src.Afr - 14.7) < 0.01 && src.Name == "Haltech" && src.Rate == 1000,
                "a Haltech on a bus at 1 Mbit/s: found after 500 k is silent, named, 14.70 AFR (" + src.Status + ", " + src.Rate + " kbit/s)");
            // Opens[0] and Opens[1] must be the two listen-only probes in that order, and the last
            // entry the real open at the found rate.
            Check(fake.Opens.Count >= 2 && fake.Opens[0] == "500 listen" && fake.Opens[1] == "1000 listen" && fake.Opens[fake.Opens.Count - 1] == "1000 open",
                "it listened read-only at 500 k, then 1 M, then opened 1 M for real (" + string.Join(", ", fake.Opens) + ")");

            // The adapter goes away: the bit rate is searched again for, and found again. No manual
            // step, no restart.
            int opensBefore = fake.Opens.Count;
            // Makes exactly one `TryRead` throw; later reads behave normally again.
            fake.FailReads = 1;
            // The source must drop `Valid` and expose the bus error text in `Status` within 2 s.
            bool sawDown = WaitFor(() => !src.Valid && src.Status.Contains("the adapter is gone"), 2000);
            // Recovery needs both a new open and a valid reading, allowing up to 8 s for the
            // search to run again.
            bool cameBack = WaitFor(() => src.Valid && fake.Opens.Count > opensBefore, 8000);
            Check(sawDown && cameBack && fake.Opens[fake.Opens.Count - 1] == "1000 open" && Math.Abs(src.Afr - 14.7) < 0.01,
                "the adapter drops and returns: the bit rate is found and the bus opened again with no restart (" + string.Join(", ", fake.Opens) + ")");
            src.Dispose();
            CanWidebandSource.DetectMs = 1200;

            // A meter's id set with the byte layout left on automatic is refused and the status says
            // why; with the format named, the frame is read at the row's id and not at the maker's.
            say("CAN: a meter moved off its maker's id");
            var motecBad = new FakeBus();
            var canLog = new List<string>();
            // With the format on auto and a custom id, the logger is expected to be called exactly
            // once and the bus never opened.
            var badId = new CanWidebandSource(motecBad, "auto", 0, 0x123, s => canLog.Add(s), runThread: true);
            // `FeedForTest` hands the frame straight to the source, bypassing the bus; the 150 ms
            // sleep then gives the source's thread time to run.
            badId.FeedForTest(Frame(0x123, ext: false, 0x00, 0x04, 0, 0, 0, 0, 0, 0xC0));
            System.Threading.Thread.Sleep(150);
            Check(!badId.Valid && double.IsNaN(badId.Afr) && badId.Status.Contains("wideband_can_id=0x123") && badId.Status.Contains("wideband_can_format") && badId.Describe().Contains("NOT READ")
                && canLog.Count == 1 && motecBad.Opens.Count == 0,
                "an id with the format left on auto: nothing is read and the status says what is missing (" + badId.Status + ")");
            badId.Dispose();

            var haltechBad = new FakeBus();
            // No thread and no logger: frames arrive only through `FeedForTest`, so each check
            // sees the result synchronously.
            var moved = new CanWidebandSource(haltechBad, "haltech", 0, 0x123, null, runThread: false);
            // A frame at the format's usual id must be ignored once the id is set to 0x123.
            moved.FeedForTest(Frame(0x2B1, ext: false, 0x00, 0x03, 0x80, 0, 0, 0, 0, 0xC0));
            bool before = !moved.Valid;
            moved.FeedForTest(Frame(0x123, ext: false, 0x00, 0x04, 0, 0, 0, 0, 0, 0xC0));
            Check(before && moved.Valid && Math.Abs(moved.Afr - 14.7) < 0.01 && Math.Abs(moved.Lambda - 1.0) < 0.001 && moved.Name == "Haltech",
                "the same id with the format named (haltech): read at 0x123, and not at the maker's 0x2B1 (" + moved.Status + ")");
            moved.Dispose();

            // The misspelt format name must surface as a status message naming the unknown value.
            var badName = new CanWidebandSource(new FakeBus(), "haltec", 0, 0, null, runThread: false);
            badName.FeedForTest(Frame(0x2B1, ext: false, 0x00, 0x04, 0, 0, 0, 0, 0, 0xC0));
            Check(!badName.Valid && badName.Status.Contains("wideband_can_format=haltec is not a format"), "a format name this app does not have is said too, not listened for in silence (" + badName.Status + ")");
            badName.Dispose();

            say(fails == 0 ? "CAN: ALL PASS" : "CAN: " + fails + " FAILED");
            // Zero means every check passed; the caller can use the count as an exit code.
            return fails;
        }

        private static void Check(bool ok, string what)
        {
            _say((ok ? "  PASS  " : "  FAIL  ") + what);
            // A failing check is counted but does not stop the run, so all later checks still
            // report.
            if (!ok) fails++;
        }

        /// <summary>
        /// Public helper: the data array is used as given, so its length is the frame's byte count
        /// as the decoders see it.
        /// </summary>
        public static CanFrame Frame(uint id, bool ext, params byte[] data) { return new CanFrame { Id = id, Extended = ext, Data = data }; }

        private static void CanCase(string format, CanFrame f, double wantLambda, bool wantValid, string wantStatus)
        {
            // A fresh decoder per case, so each frame is judged with no earlier state.
            var d = new CanDecoder(CanFormat.Find(format));
            bool ok = d.Feed(f, out double lam, out bool valid, out string status);
            // All must hold: `Feed` accepted the frame, lambda is within 0.002 (0.9985 passes for
            // 1.0, 0.997 does not), validity matches, and the status contains the wanted text. A
            // null status is treated as empty.
            bool pass = ok && Math.Abs(lam - wantLambda) < 0.002 && valid == wantValid && (status ?? "").IndexOf(wantStatus, StringComparison.OrdinalIgnoreCase) >= 0;
            // Prints the decoded lambda to three decimals in invariant culture, so output is the
            // same on any machine locale.
            _say((pass ? "  PASS  " : "  FAIL  ") + (format + " " + f).PadRight(60) + " lambda " + lam.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + (valid ? " valid" : " not valid") + ", " + status);
            if (!pass) fails++;
        }

        private static bool WaitFor(Func<bool> what, int ms)
        {
            // Uses the monotonic clock so a wall-clock change cannot stretch or cut the wait.
            long until = MonoClock.NowMs() + ms;
            while (MonoClock.NowMs() < until) { if (what()) return true; Thread.Sleep(10); }
            // One last evaluation after the deadline, so a condition that turned true during the
            // final sleep still counts.
            return what();
        }

        /// <summary>Bytes going one way and the other: <see cref="Says"/> writes what the adapter says, <see cref="Next"/> reads what it is asked.</summary>
        private sealed class Pipe
        {
            /// <summary>
            /// Locked directly and used as the monitor for `Says` and `Next`, so a waiting reader
            /// is woken on each write.
            /// </summary>
            private readonly Queue<byte> _q = new Queue<byte>();
            public void Says(string s) { lock (_q) { foreach (char c in s) _q.Enqueue((byte)c); Monitor.PulseAll(_q); } }
            public byte Next()
            {
                lock (_q)
                {
                    // Read once into a local so a value set from another thread is thrown at most
                    // once.
                    string f = FailOnce;
                    if (f != null) { FailOnce = null; throw new IOException(f); }
                    // Waits up to 100 ms for a write; an expired wait throws `TimeoutException`
                    // rather than blocking the driver.
                    if (_q.Count == 0 && !Monitor.Wait(_q, 100)) throw new TimeoutException();
                    // Checked again because a wake-up does not guarantee a byte is still queued,
                    // for example after `Says` with an empty string.
                    if (_q.Count == 0) throw new TimeoutException();
                    return _q.Dequeue();
                }
            }
            public volatile string FailOnce;
        }

        /// <summary>A bus that holds a given frame for each bit rate it is opened at and goes silent at any other - how the scan over 500 k and 1 M is seen without an adapter.</summary>
        private sealed class FakeBus : ICanBus
        {
            /// <summary>
            /// Frames per bit rate in kbit/s; a rate with no entry, or an empty array, reads as
            /// silence.
            /// </summary>
            public readonly Dictionary<int, CanFrame[]> Rates = new Dictionary<int, CanFrame[]>();
            /// <summary>
            /// One entry per `Open` as "rate listen" or "rate open"; `Close` adds nothing, so the
            /// tests read only the open sequence.
            /// </summary>
            public readonly List<string> Opens = new List<string>();
            /// <summary>
            /// Count of reads still to fail; each `TryRead` decrements it and throws until it
            /// reaches zero.
            /// </summary>
            public volatile int FailReads;
            private int _rate;
            private bool _open;
            public void Open(int kbps, bool listenOnly) { _rate = kbps; _open = true; Opens.Add(kbps + (listenOnly ? " listen" : " open")); }
            public void Close() { _open = false; }
            public bool TryRead(out CanFrame frame, int timeoutMs)
            {
                if (FailReads > 0) { FailReads--; frame = default(CanFrame); throw new IOException("the adapter is gone"); }
                // While open at a rate that has frames, returns the first one after 10 ms, so a
                // running source sees a steady stream of the same frame.
                if (_open && Rates.TryGetValue(_rate, out CanFrame[] fs) && fs.Length > 0) { Thread.Sleep(10); frame = fs[0]; return true; }
                // Silence costs at most 50 ms per call even with a longer timeout, which keeps the
                // rate search fast.
                Thread.Sleep(Math.Min(timeoutMs, 50));
                frame = default(CanFrame);
                return false;
            }
            public string Describe() { return "fake bus"; }
            public void Dispose() { }
        }
    }
}
