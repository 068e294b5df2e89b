/*
 * Runs an HTTP listener whose background accept thread gives each /events request its own thread
 * and sends every other request to the thread pool. Serve answers the JSON endpoints from
 * callbacks, checks /record through MayControl, and otherwise serves files kept inside the web
 * root. The producer calls Publish with each new sample. Publish stores it as the only pending
 * sample on every registered viewer and wakes that viewer's thread, which writes it out as a
 * server-sent event. The viewer list is the shared state and is always used under its own lock;
 * Dispose sets the stop flag, wakes every viewer and stops the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZendeRio
{
    /// <summary>
    /// The phone page's server: the files of web/, the JSON the program builds (/meta, /state),
    /// the live samples as a text/event-stream (/events; Mono's HttpListener has no WebSockets),
    /// and /record and /reset. Only this PC, or a device paired with the token while control is
    /// on, may start and stop a recording.
    /// </summary>
    public sealed class DashServer : IDisposable
    {
        /// <summary>A viewer this many samples behind (about two seconds) is dropped.</summary>
        private const int SlowSamples = 50;

        /// <summary>
        /// Started in the constructor and stopped in Dispose; stopping it is what ends the blocking
        /// GetContext call in Accept.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _webRoot;
        private readonly Func<string> _metaJson;
        private readonly Func<bool, string> _toggleRecord;
        private readonly bool _control;
        private readonly List<Viewer> _viewers = new List<Viewer>();
        private readonly Thread _accept;
        private volatile bool _stop;

        /// <summary>
        /// These public fields are read per request rather than captured at start, so they may be
        /// set or changed while the server runs.
        /// </summary>
        public string PairToken;
        public Action OnReset;
        public Func<string> StateJson;

        public DashServer(int port, string webRoot, Func<string> metaJson, Func<bool, string> toggleRecord, bool lan, bool control)
        {
            // Made absolute so the containment check in Serve compares two full paths.
            _webRoot = Path.GetFullPath(webRoot);
            _metaJson = metaJson;
            _toggleRecord = toggleRecord;
            _control = control;
            // With lan the wildcard host accepts requests on every address of the machine;
            // otherwise only requests to the loopback address are accepted.
            _listener.Prefixes.Add(lan ? "http://+:" + port + "/" : "http://127.0.0.1:" + port + "/");
            _listener.Start();
            // A background thread, so it does not keep the process alive after the main thread
            // ends.
            _accept = new Thread(Accept) { IsBackground = true, Name = "web" };
            _accept.Start();
        }

        public int ClientCount { get { lock (_viewers) return _viewers.Count; } }

        /// <summary>Hands the newest sample to every viewer; never blocks.</summary>
        public void Publish(string json)
        {
            lock (_viewers)
            {
                // Walks backwards so that RemoveAt(i) does not shift viewers that are still to be
                // visited.
                for (int i = _viewers.Count - 1; i >= 0; i--)
                {
                    Viewer v = _viewers[i];
                    // A non-null Pending means the viewer has not yet taken the previous sample,
                    // so Behind grows only while it lags. A viewer stuck for 50 publishes reaches
                    // Behind 50 and is dropped; one that keeps up is reset to 0 in Stream.
                    if (v.Pending != null && ++v.Behind >= SlowSamples)
                    {
                        // Dropped: its connection is closed off this thread, which unblocks a write stuck on it.
                        v.Slow = true;
                        _viewers.RemoveAt(i);
                        // Abort runs on a pool thread so Publish never waits on the network while
                        // holding the lock; Wake is set afterwards so the viewer thread sees Slow
                        // and leaves its loop.
                        ThreadPool.QueueUserWorkItem(delegate { try { v.Context.Response.Abort(); } catch { } v.Wake.Set(); });
                        continue;
                    }
                    // Overwrites any sample still pending, so a lagging viewer skips stale samples
                    // instead of queueing them.
                    v.Pending = json;
                    v.Wake.Set();
                }
            }
        }

        /// <summary>The web_token setting, made and saved when empty.</summary>
        public static string EnsureToken(Settings s)
        {
            // An existing token is returned trimmed and is never replaced.
            string t = s.Get("web_token", "").Trim();
            if (t.Length > 0) return t;
            // Twelve random bytes become 24 lowercase hex characters once the dashes from
            // BitConverter.ToString are removed.
            var bytes = new byte[12];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            t = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            // Saved so later calls return the same token and a link already paired with it keeps
            // working.
            s.Set("web_token", t);
            return t;
        }

        /// <summary>This PC's address on the local network, or null.</summary>
        public static string LanAddress()
        {
            try
            {
                // Returns the first IPv4 address of the first interface that is up and not
                // loopback, in the order the system lists them.
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)) return a.Address.ToString();
                }
            }
            catch { }
            // A failure while querying interfaces gives null, the same result as having no usable
            // interface.
            return null;
        }

        private void Accept()
        {
            while (!_stop)
            {
                HttpListenerContext c;
                // GetContext blocks until a request arrives. Once Dispose stops the listener it
                // throws and _stop ends the loop; any other error pauses 100 ms so the loop does
                // not spin.
                try { c = _listener.GetContext(); }
                catch { if (_stop) return; Thread.Sleep(100); continue; }
                // Event streams stay open indefinitely, so each one gets a dedicated thread
                // instead of holding a pool thread.
                if (c.Request.Url.AbsolutePath == "/events") new Thread(() => Stream(c)) { IsBackground = true, Name = "web viewer" }.Start();
                else ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
            }
        }

        /// <summary>This PC always; another device only while control is on and with the pairing token.</summary>
        public static bool MayControl(IPAddress remote, string token, bool control, string pairToken)
        {
            // A loopback caller passes whatever the control flag and token are.
            if (IPAddress.IsLoopback(remote)) return true;
            // An unset pairing token never matches, so a request without a token cannot pass while
            // PairToken is empty. Example: control on and PairToken "abc" give true for token
            // "abc" and false for a null token.
            return control && !string.IsNullOrEmpty(pairToken) && token == pairToken;
        }

        private void Serve(HttpListenerContext c)
        {
            try
            {
                string path = c.Request.Url.AbsolutePath;
                if (path == "/meta") { Send(c, 200, "application/json", _metaJson()); return; }
                // The field is copied to a local so a concurrent change cannot null it between the
                // check and the call; with no callback the page receives an empty object.
                if (path == "/state") { Func<string> f = StateJson; Send(c, 200, "application/json", f == null ? "{}" : f()); return; }
                if (path == "/record" || path == "/reset")
                {
                    // The method is checked before anything else, so a GET gets 405 even from this
                    // PC.
                    if (c.Request.HttpMethod != "POST") { Send(c, 405, "application/json", "{\"error\":\"POST only\"}"); return; }
                    // The reset handler, when one is set, runs before the reply is written.
                    if (path == "/reset") { Action a = OnReset; if (a != null) a(); Send(c, 200, "application/json", "{\"reset\":true}"); return; }
                    // The token is taken from the query string first and from the X-Token header
                    // only when the query has none.
                    if (!MayControl(c.Request.RemoteEndPoint.Address, c.Request.QueryString["token"] ?? c.Request.Headers["X-Token"], _control, PairToken))
                    {
                        Send(c, 403, "application/json", "{\"error\":" + Json.Str(_control ? "this device is not paired: open the link from Logger > Copy Phone Page Link" : "recording is started and stopped on the PC only") + "}");
                        return;
                    }
                    // Only on=1 starts recording; any other value, or none, stops it. The
                    // callback's return value is sent as the JSON body.
                    Send(c, 200, "application/json", _toggleRecord(c.Request.QueryString["on"] == "1"));
                    return;
                }
                // The path is unescaped, joined to the root and normalised, so any ".." segment is
                // resolved before the check below; "/" maps to index.html.
                string file = Path.GetFullPath(Path.Combine(_webRoot, path == "/" ? "index.html" : Uri.UnescapeDataString(path.TrimStart('/'))));
                // The resolved file must lie strictly under the root plus a separator, so a path
                // that resolves to the root itself or anywhere outside it gets the same 404 as a
                // missing file.
                if (!file.StartsWith(_webRoot + Path.DirectorySeparatorChar) || !File.Exists(file)) { Send(c, 404, "text/plain", "not found"); return; }
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Any extension not listed is sent as application/octet-stream.
                string type = ext == ".html" ? "text/html; charset=utf-8" : ext == ".js" ? "application/javascript" : ext == ".css" ? "text/css" : ext == ".png" ? "image/png" : "application/octet-stream";
                byte[] body = File.ReadAllBytes(file);
                c.Response.StatusCode = 200;
                c.Response.ContentType = type;
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
            catch (Exception ex)
            {
                // Any failure is answered with 500 and its message; the send is itself guarded
                // because the response may already be partly written or closed.
                try { Send(c, 500, "application/json", "{\"error\":" + Json.Str(ex.Message) + "}"); } catch { }
            }
        }

        private static void Send(HttpListenerContext c, int status, string type, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            c.Response.StatusCode = status;
            // A charset is added only to plain text and JSON; the HTML type set in Serve already
            // carries one.
            c.Response.ContentType = type.StartsWith("text/plain") || type.Contains("json") ? type + "; charset=utf-8" : type;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        /// <summary>
        /// One connected event-stream client, shared between Publish (under the viewer lock) and
        /// the viewer's own thread.
        /// </summary>
        private sealed class Viewer
        {
            public HttpListenerContext Context;
            public readonly AutoResetEvent Wake = new AutoResetEvent(false);
            /// <summary>
            /// At most one sample waits here: the newest one not yet written.
            /// </summary>
            public volatile string Pending;
            public int Behind;
            public volatile bool Slow;
        }

        /// <summary>One viewer's event stream: only its newest sample is ever waiting.</summary>
        private void Stream(HttpListenerContext c)
        {
            var v = new Viewer { Context = c };
            try
            {
                c.Response.StatusCode = 200;
                c.Response.ContentType = "text/event-stream";
                c.Response.Headers["Cache-Control"] = "no-cache";
                c.Response.SendChunked = true;
                Stream o = c.Response.OutputStream;
                // An event-stream comment line, ignored by the browser. It is sent at once to push
                // the headers out and sent again later to keep an idle connection open.
                byte[] hello = Encoding.UTF8.GetBytes(": hello\n\n");
                o.Write(hello, 0, hello.Length);
                o.Flush();
                // Registered only after the headers have gone out, so Publish never targets a
                // stream that has not started.
                lock (_viewers) _viewers.Add(v);
                while (!_stop && !v.Slow)
                {
                    // After 15 s without a sample the comment is resent as a keep-alive; a client
                    // that has gone away shows up as a write error, which ends the loop.
                    if (!v.Wake.WaitOne(15000))
                    {
                        o.Write(hello, 0, hello.Length);
                        o.Flush();
                        continue;
                    }
                    string json;
                    // Pending is taken and cleared and Behind is reset in one locked step, so
                    // Publish's lag count always matches what is still unwritten.
                    lock (_viewers) { json = v.Pending; v.Pending = null; v.Behind = 0; }
                    // Pending is null after a wake from Dispose or from being dropped; Slow means
                    // Publish has already removed this viewer.
                    if (json == null || v.Slow) continue;
                    byte[] b = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
                    o.Write(b, 0, b.Length);
                    o.Flush();
                }
            }
            catch { }
            finally
            {
                // Removing is harmless when Publish has already removed it.
                lock (_viewers) _viewers.Remove(v);
                // Abort ends the connection without completing the chunked body.
                try { c.Response.Abort(); } catch { }
            }
        }

        public void Dispose()
        {
            _stop = true;
            // _stop is set before the wakes, so every woken viewer loop exits instead of waiting
            // again.
            lock (_viewers) foreach (Viewer v in _viewers) v.Wake.Set();
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
        }
    }
}
