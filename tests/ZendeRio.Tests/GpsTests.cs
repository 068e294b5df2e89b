/*
 * Checks the BLE GPS meter, with the air the program hears read from a file named by the
 * ZENDERIO_BLE_AIR variable. The first three tests run the whole program and pass the variable to
 * it. The last test builds the meter source inside this process, so it sets the variable on itself
 * and clears it when done.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZendeRio.Tests
{
    public class GpsTests
    {
        private static string Air { get { return Path.Combine(App.Root(), "stubs", "ble-air.txt"); } }

        [Fact]
        public void TheProjectsOwnDragyChecksAllPassFromTheStart()
        {
            using (var app = new App())
            {
                var r = app.Run("--test-dragy");
                Assert.True(r.Code == 0, r.ToString());
                Assert.Contains("ALL PASS", r.Output);
            }
        }

        [Fact]
        public void ScanBleClassifiesWhatIsOnTheAirAndSaysWhenThereIsNoRadio()
        {
            using (var app = new App())
            {
                var r = app.Run("--scan-ble --seconds 2", env: "ZENDERIO_BLE_AIR=" + Air);
                Assert.Contains("C4:7F:0E:12:34:56  DRG70", r.Output);
                Assert.Contains("Dragy GPS meter", r.Output);
                Assert.Contains("the shape a BLE serial OBD2 adapter needs", r.Output);
                var none = app.Run("--scan-ble --seconds 1");
                // Without the variable there is no radio to use, and the scan must end with exit
                // code 2.
                Assert.Equal(2, none.Code);
                Assert.Contains("Bluetooth is unavailable", none.Output);
            }
        }

        [Fact]
        public void TheDragyAtStartFillsTheGpsColumnsOfAPull()
        {
            using (var app = new App())
            {
                // The speed and latitude columns are turned on before the run, so the pull file
                // carries them.
                File.WriteAllText(Path.Combine(app.DataDir, "logcolumns.txt"), "gps_speed=1\ngps_lat=1\n");
                var r = app.Run("--console --dragy C4:7F:0E:12:34:56", "~6000|r|~3000|q", keys: true, env: "ZENDERIO_BLE_AIR=" + Air);
                Assert.Contains("GPS        Dragy C4:7F:0E:12:34:56", r.Output);
                string pull = Directory.GetFiles(Path.Combine(app.DataDir, "logs"), "pull-*.csv").Single();
                string[] lines = File.ReadAllLines(pull);
                // The column is found by its header text, so its position among the other columns
                // does not matter.
                int col = Array.IndexOf(lines[0].Split(','), "GPS Speed (mph)");
                Assert.True(col >= 0, lines[0]);
                Assert.Contains(lines.Skip(1), l => l.Split(',')[col] == "44.74");
            }
        }

        [Fact]
        public void AMeterThatNeverAnswersTheHandshakeIsLeftAloneAfterThreeLinks()
        {
            string air = Path.GetTempFileName();
            // Every line starting with challenge is replaced by one fixed challenge for the
            // meter's address. The rest of the air file is left as it was.
            File.WriteAllLines(air, File.ReadAllLines(Air).Select(l => l.StartsWith("challenge") ? "challenge C4:7F:0E:12:34:56 0F" : l));
            Environment.SetEnvironmentVariable("ZENDERIO_BLE_AIR", air);
            try
            {
                string settings = Path.GetTempFileName();
                var s = new Settings(settings);
                s.Set("dragy_mac", "C4:7F:0E:12:34:56");
                var linked = new System.Collections.Generic.List<long>();
                // Each log line that mentions connecting counts as one link and is timed. The list
                // is locked because the source may call back on its own thread.
                var gps = DragyBleSource.Create(s, line => { if (line.Contains("connecting")) lock (linked) linked.Add(Stopwatch.GetTimestamp()); });
                // The test polls every 100 ms, for up to 40 s, until the status says the meter was
                // left alone.
                var sw = Stopwatch.StartNew();
                while (!gps.Status.Contains("left alone") && sw.ElapsedMilliseconds < 40000) Thread.Sleep(100);
                Assert.Contains("left alone", gps.Status);
                Assert.False(gps.Latest.IsUsable);
                Assert.Equal(3, linked.Count);
                // A link whose handshake never came in is held 4 s before it is let go.
                Assert.True((linked[1] - linked[0]) * 1000 / Stopwatch.Frequency >= 4000);
                gps.Dispose();
                DragyBleSource.CloseAll(2000);
            }
            finally { Environment.SetEnvironmentVariable("ZENDERIO_BLE_AIR", null); }
        }
    }
}
