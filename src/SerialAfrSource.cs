using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ZendeRio
{
    /// <summary>
    /// The part every serial wideband decoder shares: bytes in (with push-back, so a decoder that
    /// finds itself out of step can hand bytes back to be scanned again), the reading and its
    /// age, the status line, and one reader thread that steps the decoder until disposed.
    /// </summary>
    public abstract class SerialAfrSource : IAfrSource
    {
        public const double GasolineStoich = 14.7;
        /// <summary>How long a reading stands after its packet.</summary>
        public const int ValidMs = 500;

        private readonly Func<byte> _next;
        private readonly List<byte> _back = new List<byte>();
        private readonly object _gate = new object();
        private ComPort _port;
        private Thread _thread;
        private volatile bool _disposed;
        private double _afr = double.NaN, _lambda = double.NaN;
        private long _readAt;
        private bool _held;
        private volatile string _status = "no data yet";

        /// <summary>Writes to the meter, for the kinds that answer only when asked; null on a listen-only tap.</summary>
        protected readonly Action<byte[]> Send;
        public Func<long> NowMs = MonoClock.NowMs;
        public Action OnDisposed;
        public int BaudUsed;
        public readonly string PortName;
        public int Frames;
        public int GoodFrames;

        protected SerialAfrSource(Func<byte> next, Action<byte[]> send, string portName)
        {
            _next = next;
            Send = send;
            PortName = portName;
        }

        public abstract void Step();
        public abstract string Name { get; }
        public abstract WidebandKind Kind { get; }

        protected virtual void OnSilence() { }

        public virtual int OwnFrames { get { return Frames; } }

        protected string Port { get { return PortName; } }
        protected int Speed { get { return BaudUsed > 0 ? BaudUsed : Kind != null ? Kind.Baud : 0; } }

        public virtual string Describe()
        {
            return Name + " wideband on " + Port + " @ " + Speed + " 8N1 (" + (Kind != null ? Kind.Meters : "serial") + ")";
        }

        public double Afr { get { lock (_gate) return _afr; } }
        public double Lambda { get { lock (_gate) return _lambda; } }
        public bool Valid { get { lock (_gate) return _held && NowMs() - _readAt < ValidMs; } }
        public string Status { get { return _status; } }

        /// <summary>The source closes this port when it is disposed.</summary>
        public void OwnPort(ComPort port) { _port = port; }

        /// <summary>One background reader: Step until disposed.</summary>
        public void StartThread()
        {
            if (_thread != null) return;
            _thread = new Thread(Loop) { IsBackground = true, Name = "wideband " + PortName };
            _thread.Start();
        }

        private void Loop()
        {
            while (!_disposed)
            {
                try { Step(); }
                catch (TimeoutException)
                {
                    if (_disposed) return;
                    TakeAway("no data from " + PortName + " (is the meter on and set to send?)");
                    try { OnSilence(); } catch { }
                }
                catch (Exception ex)
                {
                    if (_disposed) return;
                    TakeAway(ex.Message);
                    Thread.Sleep(250);
                }
            }
        }

        private void TakeAway(string why)
        {
            lock (_gate) { _held = false; _afr = _lambda = double.NaN; }
            _status = why;
        }

        // ---- bytes in ----

        /// <summary>Pushed-back bytes first, then the port's.</summary>
        protected byte Next()
        {
            lock (_back)
            {
                if (_back.Count > 0) { byte b = _back[0]; _back.RemoveAt(0); return b; }
            }
            return _next();
        }

        /// <summary>Puts a byte back ahead of everything already pushed back.</summary>
        protected void Unread(byte b)
        {
            lock (_back) _back.Insert(0, b);
        }

        /// <summary>Puts a block back, in order, ahead of everything already pushed back.</summary>
        protected void Unread(byte[] buf, int offset, int count)
        {
            var block = new byte[count];
            Array.Copy(buf, offset, block, 0, count);
            lock (_back) _back.InsertRange(0, block);
        }

        protected void ReadExactly(byte[] buf) { ReadExactly(buf, 0, buf.Length); }

        protected void ReadExactly(byte[] buf, int offset, int count)
        {
            for (int i = 0; i < count; i++) buf[offset + i] = Next();
        }

        /// <summary>Drops what was pushed back and what an owned port holds unread; reads nothing.</summary>
        protected void Drain()
        {
            lock (_back) _back.Clear();
            ComPort p = _port;
            if (p != null) try { p.Discard(); } catch { }
        }

        // ---- state ----

        /// <summary>A whole packet was heard.</summary>
        protected void Seen() { Frames++; }

        protected void Reading(double lambda, double afr) { Reading(lambda, afr, null); }

        protected void Reading(double lambda, double afr, string note)
        {
            lock (_gate) { _lambda = lambda; _afr = afr; _readAt = NowMs(); _held = true; }
            _status = note == null ? "ok" : "ok, " + note;
            GoodFrames++;
        }

        /// <summary>The meter speaks but has no reading: the values linger, not valid.</summary>
        protected void NoReading(string why)
        {
            lock (_gate) _held = false;
            _status = why;
        }

        protected void Note(string text) { _status = text; }

        public static bool Plausible(double lambda) { return lambda >= 0.5 && lambda <= 2.0; }

        public static double GasolineAfr(double lambda) { return lambda * GasolineStoich; }

        public static string L(double v, string format) { return v.ToString(format, CultureInfo.InvariantCulture); }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { if (_port != null) _port.Dispose(); } catch { }
            try { Action a = OnDisposed; if (a != null) a(); } catch { }
        }
    }
}
