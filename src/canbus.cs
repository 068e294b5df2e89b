using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZendeRio
{
    // One received CAN frame.
    public struct CanFrame
    {
        /// <summary>
        /// Up to 3 hex digits for a standard frame and 8 for an extended one. The parser checks
        /// nothing beyond that.
        /// </summary>
        public uint Id;
        public bool Extended;
        public byte[] Data;   // 0-8 bytes
        /// <summary>
        /// A default(CanFrame) has null Data and reads as DLC 0.
        /// </summary>
        public int Dlc { get { return Data == null ? 0 : Data.Length; } }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Standard id 0x123 with data AA BB prints "123 [2] AA BB". Extended ids are padded to
            // 8 digits.
            sb.Append(Extended ? Id.ToString("X8") : Id.ToString("X3")).Append(" [").Append(Dlc).Append("]");
            for (int i = 0; i < Dlc; i++) sb.Append(' ').Append(Data[i].ToString("X2"));
            return sb.ToString();
        }
    }

    // An adapter speaking the slcan line protocol over a serial port, optionally opened listen-only.
    public sealed class SlcanBus : ICanBus
    {
        /// <summary>
        /// Null when built by the test constructor, and PortName and Down then report null.
        /// </summary>
        private readonly ComPort _port;
        private readonly Func<byte> _next;
        private readonly Action<byte[]> _write;
        private readonly string _name;
        private Thread _thread;
        private volatile bool _stop;
        public string Version { get; private set; }
        public string PortName { get { return _port == null ? null : _name; } }
        public string Down { get { return _port == null ? null : _port.Down; } }

        // ---- frames ----
        private const int FrameCap = 2048;
        /// <summary>
        /// Bounds each command sent to an adapter that never answers, so opening one waits about
        /// 100 ms in all.
        /// </summary>
        private const int MuteMs = 50;
        private readonly System.Collections.Generic.Queue<CanFrame> _frames = new System.Collections.Generic.Queue<CanFrame>();
        private readonly System.Collections.Generic.Queue<string> _replies = new System.Collections.Generic.Queue<string>();
        private readonly object _lock = new object();
        private volatile string _lost;   // the reading thread's words, handed to the polling one

        /// <summary>
        /// 115200 baud with a 200 ms read timeout. The reader starts before any command is sent, so
        /// no reply is missed.
        /// </summary>
        public SlcanBus(string portName)
        {
            ComPort port = new ComPort(portName, 115200, 200);
            _port = port; _name = portName;
            _next = port.ReadByte;
            _write = port.Write;
            StartReader();
        }

        // Tests: frames typed into the adapter's side of a virtual port, with no port at all.
        public SlcanBus(Func<byte> next, Action<byte[]> write, string name)
        {
            _next = next; _write = write; _name = name;
            StartReader();
        }

        private void StartReader()
        {
            _thread = new Thread(Reader); _thread.IsBackground = true; _thread.Name = "slcan " + _name;
            _thread.Start();
        }

        // "t" + 3 hex id + 1 digit dlc + 2 hex per byte. 'T' is an extended frame. Anything else isn't a frame.
        public static bool TryParseFrame(string line, out CanFrame f)
        {
            // "t1232AABB" gives id 0x123, DLC 2, data AA BB. Characters after the data, such as a
            // timestamp, are ignored.
            f = default(CanFrame);
            if (string.IsNullOrEmpty(line)) return false;
            char type = line[0];
            bool ext;
            if (type == 't') ext = false;
            else if (type == 'T') ext = true;
            else return false;
            int idLen = ext ? 8 : 3;
            if (line.Length < 1 + idLen + 1) return false;
            uint id;
            if (!uint.TryParse(line.Substring(1, idLen), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id)) return false;
            // A non-digit DLC character falls outside 0-8 and is rejected.
            int dlc = line[1 + idLen] - '0';
            if (dlc < 0 || dlc > 8) return false;
            if (line.Length < 1 + idLen + 1 + dlc * 2) return false;
            byte[] data = new byte[dlc];
            for (int i = 0; i < dlc; i++)
            {
                byte b;
                if (!byte.TryParse(line.Substring(2 + idLen + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b)) return false;
                data[i] = b;
            }
            f.Id = id; f.Extended = ext; f.Data = data;
            return true;
        }

        // The adapter sends whole lines: a read that times out keeps the line built so far.
        private void Reader()
        {
            StringBuilder line = new StringBuilder();
            while (!_stop)
            {
                byte b;
                try { b = _next(); }
                catch (TimeoutException) { continue; }
                catch (Exception x)
                {
                    if (_stop) break;   // closing the port is how Dispose unblocks this thread
                    line.Length = 0;
                    // The partial line is dropped. Any waiter is woken, and TryRead turns the
                    // message into an IOException.
                    lock (_lock) { _lost = x.Message; Monitor.PulseAll(_lock); }
                    Thread.Sleep(100);
                    continue;
                }
                byte c = b;
                // The bell is the adapter's error answer. No CR follows it, so it counts as a
                // whole reply at once.
                if (c == 0x07) { Reply("\u0007"); line.Length = 0; continue; }
                // Lines past 64 characters are cut, not split. The longest frame line is 26.
                if (c != '\r') { if (line.Length < 64) line.Append((char)c); continue; }
                string l = line.ToString();
                line.Length = 0;
                CanFrame f;
                if (TryParseFrame(l, out f))
                {
                    lock (_lock)
                    {
                        // Once FrameCap frames are queued, new ones are dropped and the oldest are
                        // kept until the reader of frames catches up.
                        if (_frames.Count < FrameCap) _frames.Enqueue(f);
                        Monitor.PulseAll(_lock);
                    }
                }
                else if (l.Length == 0 || (l[0] != 'r' && l[0] != 'R'))
                {
                    // Remote-frame lines (r/R) are not replies to a command.
                    Reply(l);
                }
            }
        }

        // One line of the conversation the next command (or probe) is waiting for. Several can stack
        // up when the adapter has nothing to say and the wait times out, so only a caller that knows
        // which ones it solicited may clear them.
        private void Reply(string s)
        {
            lock (_lock)
            {
                // No more than 32 replies stack up, and further ones are dropped.
                if (_replies.Count < 32) _replies.Enqueue(s);
                Monitor.PulseAll(_lock);
            }
        }

        // Send a command and take its reply; null when none came within timeoutMs.
        private string Command(string cmd, int timeoutMs)
        {
            // Stale replies are cleared before sending, so the answer taken belongs to this
            // command.
            lock (_lock) _replies.Clear();
            _write(Encoding.ASCII.GetBytes(cmd + "\r"));
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lock)
            {
                // Loops because frames and errors pulse the lock too. Only a reply or the deadline
                // ends the wait.
                while (_replies.Count == 0)
                {
                    int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) return null;
                    Monitor.Wait(_lock, left);
                }
                return _replies.Dequeue();
            }
        }

        // Close any open channel, then ask for the version: true when the adapter identifies itself.
        public bool Probe()
        {
            // Sent first so that an adapter left open accepts V. Its answer is not checked.
            Command("C", 300);
            string v = Command("V", 1000);
            // No reply or the bell means no adapter; a version is at least two characters.
            if (v == null || v == "\u0007") return false;
            v = v.Trim();
            if (v.Length < 2) return false;
            Version = v;
            return true;
        }

        // The adapter sets its bit rate with "S4"/"S5"/"S6"/"S8". Anything else has no code.
        public static string RateCode(int kbps)
        {
            switch (kbps)
            {
                case 125: return "S4";
                case 250: return "S5";
                case 500: return "S6";
                case 1000: return "S8";
                default: return null;
            }
        }

        // Closed -> configure -> open.
        public void Open(int kbps, bool listenOnly)
        {
            string rate = RateCode(kbps);
            if (rate == null) throw new ArgumentException(kbps + " kbit/s is not a rate this adapter has (125, 250, 500, 1000)");
            // A reopen closes first, because the adapter takes a rate and an open command only
            // while closed.
            if (_open) Close();
            // Frames from an earlier session and a pending error are discarded.
            lock (_lock) { _frames.Clear(); _lost = null; }
            string head = Command(rate, 500);
            // A refusal is the adapter telling us it won't do this rate. Surface it.
            if (head == "\u0007") throw new IOException("the adapter refused " + kbps + " kbit/s");
            // No answer to the rate: the adapter gets its orders without waiting for replies.
            _mute = head == null;
            if (_mute)
            {
                // With a silent adapter, listen-only is chosen with M1 or M0 before O, and none of
                // the answers are checked.
                Command(listenOnly ? "M1" : "M0", MuteMs);
                Command("O", MuteMs);
            }
            else
            {
                string o = Command(listenOnly ? "L" : "O", 500);
                if (o == null) throw new IOException("no answer from the adapter to " + (listenOnly ? "L" : "O"));
                if (o == "\u0007") throw new IOException(listenOnly
                    ? "the adapter refused to listen only (L) - name the bit rate (wideband_can_kbps) and it is opened normally"
                    : "the adapter refused to open the bus");
            }
            // Set only after every step has succeeded, so a throw leaves the bus closed.
            _kbps = kbps; _open = true;
        }

        public void Close()
        {
            if (!_open) return;
            _open = false;
            // _open is already cleared, so a close that fails still leaves the bus marked closed.
            try { Command("C", _mute ? MuteMs : 300); } catch { }
        }

        public bool TryRead(out CanFrame frame, int timeoutMs)
        {
            lock (_lock)
            {
                // One wait, not a loop. Any pulse, a command reply included, ends it, so false can
                // come before timeoutMs has passed.
                if (_frames.Count == 0 && _lost == null) Monitor.Wait(_lock, timeoutMs);
                string lost = _lost;
                // The error is reported once and then cleared. The bus then counts as closed and
                // has to be opened again.
                if (lost != null) { _lost = null; _open = false; throw new IOException(lost); }
                if (_frames.Count == 0) { frame = default(CanFrame); return false; }
                frame = _frames.Dequeue();
                return true;
            }
        }

        public string Describe()
        {
            return "slcan adapter on " + _name + (Version == null ? "" : " (" + Version + ")") +
                (_open ? " @ " + _kbps + " kbit/s" : "");
        }

        private int _kbps;
        private bool _open;
        private bool _mute;

        public void Dispose()
        {
            // Set first so that the read failure caused by closing the port ends the reader
            // instead of being reported.
            _stop = true;
            try { Close(); } catch { }
            try { if (_port != null) _port.Dispose(); } catch { }
            lock (_lock) Monitor.PulseAll(_lock);   // wake a poll still waiting, so it sees the stop
        }
    }
}
