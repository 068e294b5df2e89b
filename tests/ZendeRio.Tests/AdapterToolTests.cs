/*
 * Runs the adapter tools end to end: each test starts the program through App with arguments and,
 * where needed, typed input, then checks the printed output and the files left under the data
 * folder. One App is kept for all the runs of a test, so a later run sees what an earlier one
 * changed or wrote. Nothing is shared between tests.
 */
using System.IO;
using Xunit;

namespace ZendeRio.Tests
{
    /// <summary>The adapter tools, each from the program's start against the stand-in Openport and car.</summary>
    public class AdapterToolTests
    {
        [Fact]
        public void ListOpensTheRegisteredAdapter()
        {
            using (var app = new App())
            {
                var r = app.Run("--list");
                Assert.Contains("[OK  ] Openport 2.0 (stand-in)", r.Output);
            }
        }

        [Fact]
        public void ProbeShowsTheEcuAnsweringBothProtocols()
        {
            using (var app = new App())
            {
                var r = app.Run("--probe");
                Assert.Contains("Pin 16     13.80 V", r.Output);
                Assert.Contains("SSM2 AA     -> EA", r.Output);
                Assert.Contains("OBD2 01 0C  -> 41 0C", r.Output);
            }
        }

        [Fact]
        public void DtcListsStoredAndPendingCodesAndAClearNeedsTheWords()
        {
            using (var app = new App())
            {
                var r = app.Run("--dtc");
                Assert.Contains("Check engine light: ON", r.Output);
                Assert.Contains("P0420  (stored)", r.Output);
                Assert.Contains("P0301  (pending)", r.Output);
                // Plain agreement is refused. Only the exact phrase on standard input lets the
                // clear go ahead, and the same run must then report no codes at all.
                var refused = app.Run("--clear-dtc", "yes\n");
                Assert.Contains("nothing was cleared", refused.Output);
                var cleared = app.Run("--clear-dtc", "clear codes\n");
                Assert.DoesNotContain("nothing was cleared", cleared.Output);
                Assert.Contains("No trouble codes.", cleared.Output);
            }
        }

        [Fact]
        public void VerifyComparesSsm2WithObd()
        {
            using (var app = new App())
            {
                var r = app.Run("--verify");
                Assert.Contains("match exactly", r.Output);
                // This is a regular expression, so the parentheses around the percent sign are
                // escaped. Because the dot does not match a newline, PASS must come later on the
                // same line as the throttle row.
                Assert.Matches(@"Throttle position \(%\) .*  PASS", r.Output);
            }
        }

        [Fact]
        public void SniffRecordsTheBroadcastFrames()
        {
            using (var app = new App())
            {
                var r = app.Run("--sniff --seconds 1");
                Assert.Contains("from 3 distinct ids", r.Output);
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(app.DataDir, "sniff"), "sniff-*.csv"));
            }
        }

        [Fact]
        public void ConsoleOnTheAdapterRecordsAPull()
        {
            using (var app = new App())
            {
                // The keys are passed with keys: true. The run must leave exactly one pull CSV
                // with more than ten lines, and if it does not, the whole run result becomes the
                // failure message.
                var r = app.Run("--console", "~4000|r|~2500|q", keys: true);
                Assert.Contains("recording -> ", r.Output);
                string[] pulls = Directory.GetFiles(Path.Combine(app.DataDir, "logs"), "pull-*.csv");
                Assert.Single(pulls);
                Assert.True(File.ReadAllLines(pulls[0]).Length > 10, r.ToString());
            }
        }
    
        [Fact]
        public void ScansWriteTheMapTheLiveListAndTheCapture()
        {
            using (var app = new App())
            {
                // These runs share one App and must stay in this order, since the last run reads
                // what the map scan left behind.
                var map = app.Run("--scan-map --from 0 --to 0x200");
                // The range is inclusive: 0 to 0x200 is 0 to 512, which makes 513 addresses.
                Assert.Matches("[0-9]+ of 513 addresses are implemented", map.Output);
                Assert.Contains("-> ", app.Run("--scan-live --seconds 1").Output);
                Assert.True(File.Exists(Path.Combine(app.DataDir, "scan", "live.csv")));
                Assert.Contains("rows -> ", app.Run("--scan-capture --seconds 1").Output);
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(app.DataDir, "scan"), "capture-*.csv"));
                // The SI-DRIVE hunt reads the addresses the map scan found, where the scan wrote them.
                var hunt = app.Run("--hunt-sidrive");
                Assert.DoesNotContain("run --scan-map first", hunt.Output);
                Assert.Contains("Report saved: ", hunt.Output);
            }
        }

        [Fact]
        public void HuntAndPeekReadTheEcusMemory()
        {
            using (var app = new App())
            {
                Assert.Contains("pass 2: 100%", app.Run("--hunt 3000").Output);
                string targets = Path.Combine(app.Data, "peek.txt");
                // Each target line is a hex address, with an optional colon and count. The count 2
                // on 00000E must show up as 2b in the peek output.
                File.WriteAllText(targets, "00000E:2\n000008\n");
                var peek = app.Run("--peek " + targets + " --seconds 1");
                Assert.Contains("0x00000E 2b", peek.Output);
                Assert.Contains("rows -> ", peek.Output);
            }
        }

        [Fact]
        public void ObdModeReadsCodesAndLogsMode01()
        {
            using (var app = new App())
            {
                // The protocol is set in the settings file before any run, so both the code read
                // and the console run below use OBD-II.
                app.Settings("ecu_protocol=obd2\n");
                Assert.Contains("P0420  (stored)", app.Run("--dtc").Output);
                var r = app.Run("--console", "~4000|r|~2500|q", keys: true);
                Assert.Contains("12 of 12 OBD-II channels supported", r.Output);
                Assert.Contains("recording -> ", r.Output);
            }
        }
    }
}
