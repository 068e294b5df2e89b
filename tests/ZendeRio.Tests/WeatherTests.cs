/*
 * Checks the weather source against a local Python service that serves station reports. Service
 * starts the script on a free port and waits for it to accept connections. Source builds a
 * WeatherSource whose settings point at that service and whose position callback the test
 * supplies. Tests either start the source and poll Latest, or call Fetch with fixed coordinates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ZendeRio.Tests
{
    public class WeatherTests
    {
        /// <summary>stubs/weather-server.py on a free port of this machine.</summary>
        private sealed class Service : IDisposable
        {
            private readonly Process _p;
            public readonly string Url;
            public Service()
            {
                int port = App.FreePort();
                Url = "http://127.0.0.1:" + port;
                // Runs the script with the port as its only argument and without the shell, so _p
                // is the python3 process itself.
                _p = Process.Start(new ProcessStartInfo("python3", Path.Combine(App.Root(), "stubs", "weather-server.py") + " " + port) { UseShellExecute = false });
                // Tries to connect up to 50 times, 100 ms apart, so the service is listening
                // before a test asks it anything. After about 5 s it carries on regardless.
                for (int i = 0; i < 50; i++)
                {
                    try { using (var c = new TcpClient("127.0.0.1", port)) break; } catch { Thread.Sleep(100); }
                }
            }
            /// <summary>
            /// Errors from the kill are swallowed, such as when the process has already ended.
            /// </summary>
            public void Dispose() { try { _p.Kill(); _p.WaitForExit(); } catch { } }
        }

        private static WeatherSource Source(string url, Func<double[]> position)
        {
            var s = new Settings(Path.GetTempFileName());
            s.Set("weather_url", url);
            // Each source gets its own temporary settings file, so tests never see each other's
            // settings.
            return new WeatherSource(s, position, null);
        }

        [Fact]
        public void TheNearestStationsReportGivesADensityAltitudeWithItsDewPointBorrowed()
        {
            using (var svc = new Service())
            {
                var w = Source(svc.Url, () => new[] { 28.5, -81.3 });
                w.Start();
                // Polls up to 100 times, 100 ms apart, which gives about 10 s for the first
                // observation to arrive.
                for (int i = 0; i < 100 && w.Latest == null; i++) Thread.Sleep(100);
                w.Dispose();
                WeatherObs o = w.Latest;
                Assert.NotNull(o);
                Assert.Equal("KORL", o.StationId);
                Assert.True(o.DewPointBorrowed);
                // The last argument is the number of decimal places that are compared.
                Assert.Equal(21.0, o.DewPointC, 6);
                Assert.Equal(1016.3, o.AltimeterHpa, 6);
                Assert.InRange(o.DistanceMiles, 3, 4);
                Assert.InRange(o.DensityAltitudeFt, 1000, 3000);
                Assert.Contains("KORL", w.Status);
            }
        }

        [Fact]
        public void AStationWhoseReportIsTooOldIsPassedOver()
        {
            using (var svc = new Service())
            {
                // Kissimmee is nearest, but its report is five hours old.
                WeatherObs o = Source(svc.Url, null).Fetch(28.29, -81.43);
                Assert.Equal("KMCO", o.StationId);
                Assert.False(o.DewPointBorrowed);
            }
        }

        [Fact]
        public void OutsideTheUnitedStatesTheStatusSaysSo()
        {
            using (var svc = new Service())
            {
                var w = Source(svc.Url, null);
                Assert.Null(w.Fetch(51.5, -0.1));
                Assert.Contains("United States only", w.Status);
            }
        }

        [Fact]
        public void WithoutAPositionNothingIsAsked()
        {
            // Nothing listens at this address: a request would turn the status into its failure.
            var w = Source("http://127.0.0.1:9", () => null);
            w.Start();
            // Even after Poke and a 1.5 s wait, the status must still be the waiting text. That
            // shows no request went out.
            w.Poke();
            Thread.Sleep(1500);
            w.Dispose();
            Assert.Equal("weather: waiting for a GPS position", w.Status);
            Assert.Null(w.Latest);
        }

        [Fact]
        public void TheWindowUnderSimWithWeatherLogsTheStationAndItsDensityAltitude()
        {
            using (var svc = new Service())
            using (var app = new App())
            {
                app.Settings("weather_url=" + svc.Url + "\n");
                string shot = Path.Combine(app.Data, "shot.png");
                var r = app.Run("--sim --weather --no-intro --shot " + shot + " --shot-delay 6000");
                Assert.Contains("weather: KMCO 35 mi", r.Output);
                Assert.Contains(", DA ", r.Output);
                Assert.True(File.Exists(shot), r.ToString());
            }
        }
    }
}
