/*
 * Runs the program from its start through App to check refusals, fault handling, the simulated
 * window and the tools that work on a recorded pull. Each test keeps one App, so a later run can
 * use files written by an earlier run, as the replay test does with its pull.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ZendeRio.Tests
{
    /// <summary>The program's start: its window, its locks, its fault handling and the tools on recorded pulls.</summary>
    public class StartTests
    {
        [Fact]
        public void TuneStaysLockedAndABadArgumentStartsNothing()
        {
            using (var app = new App())
            {
                var tune = app.Run("--tune");
                // Both refusals end with exit code 2. A bad --seconds value stops the run before
                // anything starts.
                Assert.Equal(2, tune.Code);
                Assert.Contains("TUNE is locked in the Logger Edition", tune.Output);
                var bad = app.Run("--console --sim --seconds x");
                Assert.Equal(2, bad.Code);
                Assert.Contains("--seconds wants a whole number, not 'x'.", bad.Output);
                Assert.Contains("Nothing was started.", bad.Output);
            }
        }

        [Fact]
        public void AFaultOnAThreadEndsWithSeventyAndIsLogged()
        {
            using (var app = new App())
            {
                var r = app.Run("--sim --no-intro --crash thread --crash-after 2000");
                Assert.Equal(70, r.Code);
                Assert.Contains("--crash thread: deliberate test fault", File.ReadAllText(Path.Combine(app.DataDir, "logs", "app.log")));
            }
        }

        [Fact]
        public void ARecordedPullIsReplayedJudgedAndCopiedForTheTuner()
        {
            using (var app = new App())
            {
                app.Run("--console --sim", "~3500|r|~3000|q", keys: true);
                // Single also checks that the console run left exactly one simulated pull. The
                // path is quoted in each later command so that spaces in it do not split the
                // argument.
                string pull = Directory.GetFiles(Path.Combine(app.DataDir, "logs"), "sim-*.csv").Single();
                string shot = Path.Combine(app.Data, "replay.png");
                var replay = app.Run("--replay \"" + pull + "\" --shot " + shot + " --shot-delay 2000");
                Assert.True(File.Exists(shot), replay.ToString());
                Assert.Contains("fbk < -0.5", app.Run("--rules \"" + pull + "\"").Output);
                string copy = Path.Combine(app.Data, "ap.csv");
                Assert.Contains("for the tuner -> " + copy, app.Run("--export-accessport \"" + pull + "\" " + copy).Output);
                Assert.StartsWith("Time (sec),", File.ReadAllLines(copy)[0]);
                Assert.Contains("spec written: ", app.Run("--spec").Output);
            }
        }

        [Fact]
        public void TheWindowUnderSimOpensTheDashboard()
        {
            using (var app = new App())
            {
                string shot = Path.Combine(app.Data, "dash.png");
                var r = app.Run("--sim --shot " + shot + " --section listen");
                Assert.Contains("Link       SIMULATED ECU - no vehicle attached", r.Output);
                // Lines are compared after TrimEnd, so a trailing carriage return does not matter.
                Assert.Contains(r.Output.Split('\n'), l => l.TrimEnd() == "4 danger rules loaded from danger.txt");
                Assert.True(new FileInfo(shot).Length > 10000, r.ToString());
            }
        }
    
        [Fact]
        public void CtrlCStopsTheConsoleCleanly()
        {
            using (var app = new App())
            {
                var stopper = new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(5000);
                    // After 5 s, pkill sends SIGINT to the process whose full command line
                    // matches. The pattern must therefore keep the exact arguments given to Run
                    // below, and the test needs a system that has pkill.
                    System.Diagnostics.Process.Start("pkill", "-INT -f \"" + Path.Combine(app.ExeDir, "ZendeRio.exe") + " --console --sim --no-http\"").WaitForExit();
                });
                stopper.Start();
                // The 30 s limit leaves room for the 5 s wait. Exit code 0 and the log line show
                // that the interrupt stopped the console cleanly.
                var r = app.Run("--console --sim --no-http", timeoutMs: 30000);
                stopper.Join();
                Assert.Equal(0, r.Code);
                Assert.Contains("Ctrl+C: stopping", File.ReadAllText(Path.Combine(app.DataDir, "logs", "app.log")));
            }
        }
    }
}
