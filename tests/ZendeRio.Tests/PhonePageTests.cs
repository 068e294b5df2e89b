/*
 * Checks the dashboard web server and its access rules. Two tests run DashServer directly on a
 * free port with a data callback and a recording callback. Two call the static rules MayControl
 * and PhonePage.Resolve with no server at all. The last runs the whole program under simulation
 * and posts to its fixed port while the window is open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ZendeRio.Tests
{
    public class PhonePageTests
    {
        /// <summary>
        /// Sends a POST with no body and returns the whole reply as text. HttpWebRequest throws a
        /// WebException on an error status, and the simulation test turns that into its result
        /// string.
        /// </summary>
        private static string Post(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentLength = 0;
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream())) return r.ReadToEnd();
        }

        [Fact]
        public void AViewerReadsAPublishedSampleAndThisPcTogglesRecording()
        {
            int port = App.FreePort();
            bool? asked = null;
            // The recording callback notes the flag it was asked for and answers with matching
            // JSON. The POST below can therefore be checked both from its reply and from asked.
            using (var server = new DashServer(port, Path.Combine(App.Root(), "web"), () => "{\"params\":[]}", on => { asked = on; return "{\"recording\":" + (on ? "true" : "false") + "}"; }, false, false))
            {
                string url = "http://127.0.0.1:" + port;
                string page = new WebClient().DownloadString(url + "/");
                Assert.Contains("EventSource(\"/events\")", page);
                Assert.Contains("m.derived", page);
                var req = (HttpWebRequest)WebRequest.Create(url + "/events");
                using (var resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream()))
                {
                    // Waits up to 5 s for the server to count this viewer, so the sample is
                    // published to it and not before it joined.
                    var sw = Stopwatch.StartNew();
                    while (server.ClientCount == 0 && sw.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(20);
                    server.Publish("{\"v\":{\"rpm\":3000}}");
                    string line;
                    // Skips any lines before the first data line. A null line means the stream
                    // ended, which fails the assert below.
                    do line = r.ReadLine(); while (line != null && !line.StartsWith("data: "));
                    Assert.Equal("data: {\"v\":{\"rpm\":3000}}", line);
                }
                Assert.Equal("{\"recording\":true}", Post(url + "/record?on=1"));
                Assert.True(asked == true);
            }
        }

        [Fact]
        public void AnotherDeviceRecordsOnlyWhenPairedWithTheToken()
        {
            IPAddress phone = IPAddress.Parse("192.0.2.7");
            // From loopback, no token or pairing flag is needed. From any other address, the flag
            // must be on and the token must equal the expected one; a matching token with the flag
            // off is still refused.
            Assert.True(DashServer.MayControl(IPAddress.Loopback, null, false, null));
            Assert.False(DashServer.MayControl(phone, "abc", false, "abc"));
            Assert.False(DashServer.MayControl(phone, "abd", true, "abc"));
            Assert.False(DashServer.MayControl(phone, null, true, "abc"));
            Assert.True(DashServer.MayControl(phone, "abc", true, "abc"));
        }

        [Fact]
        public void ASlowViewerNeverHoldsUpPublishAndIsDropped()
        {
            int port = App.FreePort();
            using (var server = new DashServer(port, Path.Combine(App.Root(), "web"), () => "{}", on => "{}", false, false))
            using (var client = new TcpClient("127.0.0.1", port))
            {
                byte[] ask = Encoding.ASCII.GetBytes("GET /events HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n\r\n");
                client.GetStream().Write(ask, 0, ask.Length);
                var sw = Stopwatch.StartNew();
                while (server.ClientCount == 0 && sw.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(20);
                Assert.Equal(1, server.ClientCount);
                // Each sample is about 60 KB, so 2000 of them come to about 120 MB, sent to a
                // socket that is never read. Publish must still return within 2 s and drop the
                // stuck viewer.
                string big = "{\"pad\":\"" + new string('x', 60000) + "\"}";
                sw.Restart();
                for (int i = 0; i < 2000; i++) server.Publish(big);       // never read by the client
                Assert.True(sw.ElapsedMilliseconds < 2000, sw.ElapsedMilliseconds + " ms");
                Assert.Equal(0, server.ClientCount);
            }
        }

        [Fact]
        public void ThePagesLevelAndTheFlagsDecideWhoMayReachIt()
        {
            bool lan, control;
            var s = new Settings(Path.GetTempFileName());
            // With no settings, the page is served to this PC only, without control. With fresh
            // settings, all three flags together refuse it. At level 0, only the second flag
            // brings it back, on the LAN but without control.
            Assert.True(PhonePage.Resolve(null, false, false, false, out lan, out control) && !lan && !control);
            Assert.False(PhonePage.Resolve(s, true, true, true, out lan, out control));
            s.Set("http", 0);
            Assert.False(PhonePage.Resolve(s, false, false, false, out lan, out control));
            Assert.True(PhonePage.Resolve(s, false, true, false, out lan, out control) && lan && !control);
            // http and http_lan together give level 2. Control then comes either from the third
            // flag or from http_lan_control, with no flag at all.
            s.Set("http", 1); s.Set("http_lan", 1);
            Assert.Equal(2, PhonePage.Level(s));
            Assert.True(PhonePage.Resolve(s, false, false, true, out lan, out control) && lan && control);
            s.Set("http_lan_control", 1);
            Assert.True(PhonePage.Resolve(s, false, false, false, out lan, out control) && lan && control);
        }

        [Fact]
        public void UnderSimThePagesServerRecordsAndResetsForThisPc()
        {
            using (var app = new App())
            {
                string shot = Path.Combine(app.Data, "shot.png");
                string got = null;
                // Posts after 5 s, while the 9 s shot delay keeps the program running. The first
                // post turns recording on and the second resets; both replies are joined into got.
                var worker = new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(5000);
                    try { got = Post("http://127.0.0.1:8733/record?on=1") + Post("http://127.0.0.1:8733/reset"); } catch (Exception ex) { got = ex.Message; }
                });
                worker.Start();
                var r = app.Run("--sim --no-intro --shot " + shot + " --shot-delay 9000");
                worker.Join();
                Assert.Contains("Dashboard also at http://127.0.0.1:8733/", r.Output);
                Assert.Contains("\"recording\":true", got);
                Assert.Contains("{\"reset\":true}", got);
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(app.DataDir, "logs"), "sim-*.csv"));
                // A second run with --no-http must start no server, so no dashboard address is
                // printed.
                Assert.DoesNotContain("Dashboard also at", app.Run("--sim --no-intro --no-http --shot " + shot + " --shot-delay 500").Output);
            }
        }
    }
}
