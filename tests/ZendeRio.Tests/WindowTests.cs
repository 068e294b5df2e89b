/*
 * Checks window features in two ways: by running the program under the simulator and reading the
 * CSV logs it writes, and in process by opening LogsForm, switching DisplayUnits and calling
 * ListenDecode directly. The in-process tests change shared state (environment variables, Paths,
 * DisplayUnits) and restore it in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZendeRio.Tests
{
    /// <summary>The window's parts, from the program's start under Xvfb, and in process where a form is enough.</summary>
    public class WindowTests
    {
        [Fact]
        public void ListenUnderSimRecordsEngineSpeedFromTheSimulator()
        {
            using (var app = new App())
            {
                string shot = Path.Combine(app.Data, "listen.png");
                var r = app.Run("--sim --no-intro --shot " + shot + " --shot-open listenrec --shot-delay 3000");
                // The screenshot file exists only if the run got as far as the delayed shot of
                // listenrec.
                Assert.True(File.Exists(shot), r.ToString());
                string csv = Directory.GetFiles(Path.Combine(app.DataDir, "logs"), "listen-sim-*.csv").Single();
                string[] rows = File.ReadAllLines(csv);
                Assert.StartsWith(ListenSession.Header, rows[0]);
                Assert.True(rows.Length > 10, rows.Length + " rows");
                // At least one data row must have a second column above 500.
                Assert.Contains(rows.Skip(1), l => int.Parse(l.Split(',')[1]) > 500);
            }
        }

        [Fact]
        public void TheLogListShowsARecordedPullWithItsSummary()
        {
            using (var app = new App())
            {
                app.Run("--console --sim", "~3500|r|~2500|q", keys: true);
                // Single enforces that the console run left exactly one sim-*.csv in the logs
                // folder.
                string pull = Directory.GetFiles(Path.Combine(app.DataDir, "logs"), "sim-*.csv").Single();
                Environment.SetEnvironmentVariable("ZENDERIO_PROGRAM_READONLY", "1");
                Environment.SetEnvironmentVariable("LOCALAPPDATA", app.Data);
                // Paths.Reset follows each change to the variables: here so the form looks under
                // app.Data, and in finally so later tests do not.
                Paths.Reset();
                try
                {
                    using (var form = new LogsForm(new Engine()))
                    {
                        form.Show();
                        ListBox list = form.Controls.OfType<ListBox>().Single();
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        // Pumps messages for up to 10 s while the list is empty or its first row
                        // still starts with reading, which means the summary has not arrived yet.
                        while (sw.ElapsedMilliseconds < 10000 && (list.Items.Count == 0 || list.Items[0].ToString().StartsWith("reading")))
                        {
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(20);
                        }
                        string row = list.Items[0].ToString();
                        Assert.StartsWith(Path.GetFileName(pull), row);
                        // The row holds the summary on one line, so the expected text has CRLF
                        // replaced by two spaces and LF by one space.
                        Assert.Contains(LogSummary.Read(pull).Describe().Replace("\r\n", "  ").Replace('\n', ' '), row);
                        form.Close();
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("ZENDERIO_PROGRAM_READONLY", null);
                    Environment.SetEnvironmentVariable("LOCALAPPDATA", null);
                    Paths.Reset();
                }
            }
        }

        [Fact]
        public void MetricShowsTemperaturesInCelsiusAndPressuresInBarOrKpa()
        {
            // DisplayUnits is shared static state, so finally always returns it to imperial. Use
            // accepts surrounding spaces and mixed case.
            try
            {
                DisplayUnits.Use(" Metric ");
                Assert.True(DisplayUnits.Metric);
                Assert.Equal("C", DisplayUnits.Caption("coolant", "F"));
                // 212 °F shows as 100 °C, 14.5038 psi shows as 1.0 bar, and a map end of 14.5038
                // psi is labelled 100 kPa.
                Assert.Equal(100, DisplayUnits.For("coolant").Shown(212), 6);
                Assert.Equal("bar", DisplayUnits.Caption("boost", "psi"));
                Assert.Equal(1.0, DisplayUnits.For("boost").Shown(14.5038), 3);
                Assert.Equal("kPa", DisplayUnits.Caption("map", "psi"));
                Assert.Equal("100", DisplayUnits.EndLabel("map", 14.5038));
                Assert.Equal(2.80, DisplayUnits.For("fuel_press").Shown(40.6), 2);
                // Under metric, For returns null for rpm. Once imperial is back it returns null
                // for coolant too, and the caption keeps the given unit.
                Assert.Null(DisplayUnits.For("rpm"));
                DisplayUnits.Use("imperial");
                Assert.Null(DisplayUnits.For("coolant"));
                Assert.Equal("F", DisplayUnits.Caption("coolant", "F"));
            }
            finally { DisplayUnits.Use("imperial"); }
        }

        [Fact]
        public void EngineSpeedIsReadFromBytesTwoAndThreeAndAShortFrameIsNotBelieved()
        {
            int rpm;
            // An eight-byte frame with 0x2C and 0xC1 in bytes two and three must give 0x012C,
            // while a three-byte frame and null must both be refused.
            Assert.True(ListenDecode.TryRpm(new byte[] { 0, 0, 0x2C, 0xC1, 0, 0, 0, 0 }, out rpm));
            Assert.Equal(0x012C, rpm);
            Assert.False(ListenDecode.TryRpm(new byte[] { 0, 0, 0x2C }, out rpm));
            Assert.False(ListenDecode.TryRpm(null, out rpm));
        }
    }
}
