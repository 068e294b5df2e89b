/*
 * Runs the built program as a child process to check its own self-tests, a listen-only wideband
 * scan and a wideband port that appears late, feeding meters through socat ptys written by a
 * Python script with libptyshim.so preloaded. Probe, a minimal SerialAfrSource subclass, reaches
 * the base class's byte pushback, reading expiry and reader-thread timeout directly, with the
 * clock or meter silence injected where timing matters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZendeRio.Tests
{
    public class WidebandTests
    {
        [Fact]
        public void TheProjectsOwnWidebandAndAuxChecksAllPassFromTheStart()
        {
            using (var app = new App())
            {
                // Each run must exit with code 0 and print "ALL PASS"; the result's ToString is
                // the assertion message, so a failure shows what the program printed.
                var wb = app.Run("--test-wideband");
                Assert.True(wb.Code == 0, wb.ToString());
                Assert.Contains("ALL PASS", wb.Output);
                var aux = app.Run("--test-aux");
                Assert.True(aux.Code == 0, aux.ToString());
                Assert.Contains("ALL PASS", aux.Output);
                // A gauge whose first range does not start at 0 reads count 0 as its bottom stop.
                Directory.CreateDirectory(Path.Combine(app.DataDir, "defs"));
                // The third --test-aux run repeats the check with this packet definition in the
                // data directory's defs folder.
                File.WriteAllText(Path.Combine(app.DataDir, "defs", "aux-gauge.txt"),
                    "packet = mts\nboost|0|-15|30|Boost|psi\noil_psi|1|0|100|Oil Pressure|psi\n");
                var offset = app.Run("--test-aux");
                Assert.True(offset.Code == 0 && offset.Output.Contains("ALL PASS"), offset.ToString());
            }
        }

        [Fact]
        public void AScanOfAPtyFedByTheMeterStandInNamesTheMeter()
        {
            using (var app = new App())
            using (var meter = new MeterOnPty("/dev/ttyUSB9", "innovate"))
            {
                // The scan runs for 2 seconds and must report the port, 19200 (the Innovate baud
                // in WidebandKind.All) and the kind's name.
                var r = app.Run("--scan-wideband --seconds 2", env: "LD_PRELOAD=" + Path.Combine(app.ExeDir, "libptyshim.so"));
                Assert.Contains("/dev/ttyUSB9 @ 19200: Innovate", r.Output);
            }
        }

        [Fact]
        public void AWidebandPortPluggedInWhileTheOilGaugeIsAwaitedIsOpenedAsSet()
        {
            using (var app = new App())
            using (var oil = new MeterOnPty("/dev/ttyUSB9", null))
            {
                MeterOnPty wideband = null;
                // The oil gauge's pty is created with no kind, so nothing writes into it and it
                // stays silent, while /dev/ttyUSB8 does not exist yet.
                app.ListPort("/dev/ttyUSB9");
                app.Settings("wideband=apsx\nwideband_port=/dev/ttyUSB8\naux_port=/dev/ttyUSB9\n");
                // The wideband's port appears once it has failed to open, inside the 3 s the silent oil gauge is waited for.
                var r = app.Run("--console", "~14000|q", keys: true, env: "LD_PRELOAD=" + Path.Combine(app.ExeDir, "libptyshim.so"), onLine: line =>
                {
                    // The null check makes the first "would not open" line the only one that
                    // creates the meter and lists its port.
                    if (wideband != null || !line.Contains("/dev/ttyUSB8 would not open")) return;
                    wideband = new MeterOnPty("/dev/ttyUSB8", "apsx");
                    app.ListPort("/dev/ttyUSB8");
                });
                // A using on a null variable disposes nothing, so the assertion still runs and
                // reports the output if the trigger line never came.
                using (wideband)
                    Assert.True(r.Output.Contains("wideband on /dev/ttyUSB8 now that the port is there"), r.ToString());
            }
        }

        /// <summary>socat's pty linked at a port name, with stubs/meter.py of a kind, if one is given, writing into its other end.</summary>
        internal sealed class MeterOnPty : IDisposable
        {
            private readonly Process _socat, _meter;
            private readonly string _port;
            public MeterOnPty(string port, string kind)
            {
                _port = port;
                string other = Path.Combine(Path.GetTempPath(), "meter-" + Guid.NewGuid().ToString("N"));
                // socat joins two raw ptys without echo, one linked at the port name and the other
                // at a unique temp path where the meter script writes.
                _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0,link=" + other) { UseShellExecute = false });
                // Waits up to 50 × 100 ms = 5 s for socat to create the other link.
                for (int i = 0; i < 50 && !File.Exists(other); i++) Thread.Sleep(100);
                if (kind != null) _meter = Process.Start(new ProcessStartInfo("python3", Path.Combine(App.Root(), "stubs", "meter.py") + " " + kind + " " + other + " --aux") { UseShellExecute = false });
                Thread.Sleep(500);
            }
            public void Dispose()
            {
                // With no kind, _meter is null; the exception from it lands in the empty catch,
                // and _socat is still killed.
                foreach (Process p in new[] { _meter, _socat }) try { p.Kill(); p.WaitForExit(); } catch { }
                try { File.Delete(_port); } catch { }
            }
        }

        /// <summary>Just enough of a decoder to reach SerialAfrSource's rules.</summary>
        private sealed class Probe : SerialAfrSource
        {
            public Func<bool> Quiet = () => false;
            public Probe(Func<byte> next) : base(next, null, "test") { }
            /// <summary>
            /// While Quiet returns true, each step sleeps 20 ms and throws TimeoutException;
            /// otherwise it reports lambda 1.0.
            /// </summary>
            public override void Step() { if (Quiet()) { Thread.Sleep(20); throw new TimeoutException(); } Read(1.0); Thread.Sleep(20); }
            public override string Name { get { return "probe"; } }
            public override WidebandKind Kind { get { return WidebandKind.Find("apsx"); } }
            public byte Take() { return Next(); }
            public void Back(byte b) { Unread(b); }
            public void Back(byte[] b) { Unread(b, 0, b.Length); }
            public void Read(double lambda) { Reading(lambda, GasolineAfr(lambda)); }
            public void None(string why) { NoReading(why); }
        }

        [Fact]
        public void APushedBackBlockComesBackInOrderAheadOfWhatWasPushedBackBefore()
        {
            // The source returns 0x55 once every pushed-back byte has been taken.
            var p = new Probe(() => 0x55);
            p.Back(9);
            p.Back(new byte[] { 1, 2, 3 });
            // The block pushed last comes out first and in its own order (1, 2, 3), then the
            // earlier 9, then the source.
            Assert.Equal(new byte[] { 1, 2, 3, 9, 0x55 }, new[] { p.Take(), p.Take(), p.Take(), p.Take(), p.Take() });
        }

        [Fact]
        public void AReadingStandsHalfASecondAndANoReadingKeepsTheValue()
        {
            long now = 1000;
            // NowMs replaces the clock, so validity is checked at exact times: a reading made at
            // 1000 is valid at 1499 and no longer at 1501.
            var p = new Probe(() => 0) { NowMs = () => now };
            p.Read(0.9);
            now += 499;
            Assert.True(p.Valid);
            now += 2;
            Assert.False(p.Valid);
            p.Read(1.1);
            // NoReading clears Valid but keeps the last value, so Afr stays 1.1 × 14.7 = 16.17.
            p.None("warming up");
            Assert.False(p.Valid);
            Assert.Equal(1.1 * 14.7, p.Afr, 6);
            Assert.Equal("warming up", p.Status);
        }

        [Fact]
        public void TheReaderThreadTakesTheReadingAwayWhenTheMeterGoesQuiet()
        {
            bool quiet = false;
            var p = new Probe(() => 0) { Quiet = () => quiet };
            p.StartThread();
            // Polls up to 50 × 20 ms = 1 s for the thread's first reading.
            for (int i = 0; i < 50 && !p.Valid; i++) Thread.Sleep(20);
            Assert.True(p.Valid);
            quiet = true;
            // Once Step starts throwing, the thread sets Afr to NaN and Status to a "no data"
            // message within a second.
            for (int i = 0; i < 50 && !double.IsNaN(p.Afr); i++) Thread.Sleep(20);
            Assert.True(double.IsNaN(p.Afr));
            Assert.StartsWith("no data", p.Status);
            p.Dispose();
        }
    }
}
