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
                var r = app.Run("--console", "~4000|r|~2500|q", keys: true);
                Assert.Contains("recording -> ", r.Output);
                string[] pulls = Directory.GetFiles(Path.Combine(app.DataDir, "logs"), "pull-*.csv");
                Assert.Single(pulls);
                Assert.True(File.ReadAllLines(pulls[0]).Length > 10, r.ToString());
            }
        }
    }
}
