using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace ZendeRio
{
    /// <summary>
    /// A serial port whose device can be taken away and put back - a cable bumped loose, the
    /// meter unplugged - without everything that held it having to be rebuilt.
    ///
    /// A read that fails drops the port, and the next read reopens it after <see cref="RetryMs"/>,
    /// so whatever reads through it carries on once the device is back.
    /// </summary>
    /// <remarks>
    /// WHY IT POLLS THE NAMES:
    ///   On .NET Framework a removed device often shows up only as read timeouts, the same as
    ///   a port that is simply quiet. So on a timeout Windows is asked, at most once a second,
    ///   whether the port is still listed, and the port is dropped the moment it is not.
    /// </remarks>
    public sealed class ComPort : IDisposable
    {
        /// <summary>Where connection messages go when no log was given to the constructor.</summary>
        public static Action<string> Log;
        /// <summary>How long a dropped port is left alone before the next attempt to open it.</summary>
        public static int RetryMs = 2000;
        // Replaces the default SerialPort when set: gets the port name, baud rate and read timeout.
        public static Func<string, int, int, IRaw> Opener;
        public bool ListenOnly;
        private readonly Object _gate = new Object();
        // Writes come from callers' threads while the reader runs on its own; one write at a time.
        private readonly Object _writing = new Object();
        private readonly string _name;
        private readonly Func<IRaw> _open;
        private readonly Action<string> _log;
        private readonly bool _listed;
        private byte[] _buf = new byte[256];
        private volatile IRaw _port;
        private volatile bool _stop;
        private volatile string _down;
        private int _pos, _len;
        private long _lookedMs;
        public ComPort(string portName, int baud, int readTimeoutMs)
        {
            _name = portName;
            _open = delegate()
            {
                Func<string, int, int, IRaw> o = Opener;
                return o == null ? (IRaw)new SerialRaw(portName, baud, readTimeoutMs) : o(portName, baud, readTimeoutMs);
            };
            _port = _open();
            // Polling for removal is armed only when Windows listed the name at open. A name it
            // did not list, or could not be asked about, is never dropped just for going quiet.
            _listed = Look() == 1;
        }
        /// <summary>
        /// This constructor leaves _listed false, so a port made through it is dropped only by a
        /// failing read, never by a timeout.
        /// </summary>
        internal ComPort(string name, Func<IRaw> open, Action<string> log)
        {
            _name = name;
            _open = open;
            _log = log;
            _port = open();
        }
        /// <summary>What this port is called - the name passed in, not one fetched again from the device.</summary>
        public string PortName
        {
            get { return _name; }
        }
        /// <summary>null while the port is there; otherwise why it is not.</summary>
        public string Down
        {
            get { return _down; }
        }
        private void Say(string s)
        {
            Action<string> log = _log ?? Log;
            if (log == null) return;
            try { log(s); }
            catch { }
        }
        // 1 = Windows lists the name, 0 = it does not, -1 = Windows could not be asked.
        private int Look()
        {
            try
            {
                foreach (string n in SerialPort.GetPortNames())
                    if (string.Equals(n, _name, StringComparison.OrdinalIgnoreCase)) return 1;
                return 0;
            }
            catch { return -1; }
        }
        // True only when the name was listed when the port was opened and Windows no longer
        // lists it. Windows is asked at most once a second.
        private bool Gone()
        {
            if (!_listed) return false;
            long now = MonoClock.NowMs();
            if (now - _lookedMs < 1000) return false;
            _lookedMs = now;
            return Look() == 0;
        }
        /// <summary>Put the port down, and say so once. Set under the same lock that Up() waits on,
        /// so the two always agree about which port is there. If it is already down - the reading
        /// thread and another caller can both notice the cable go - nothing is said twice.</summary>
        /// <param name="why">The reason shown in <see cref="Down"/> and in the log.</param>
        private void Drop(IRaw p, string why)
        {
            // Built before the lock. With RetryMs 2000 this reads "every 2 s", and 1500 gives "1.5
            // s".
            string d = _name + " dropped (" + why + ") - trying it again every "
                + (RetryMs / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s";
            lock (_gate)
            {
                // Only the port this caller read through is dropped. If another thread has already
                // dropped it, or Up() has since opened a new one, the newer state is kept and
                // nothing is logged.
                if (_port != p) return;
                _port = null;
                _down = d;
            }
            _pos = _len = 0;
            // Closed outside the lock so a slow close does not hold up Up() or Dispose().
            try { p.Dispose(); } catch { }
            Say("serial: " + d);
        }
        /// <summary>The open port. When there is none, waits out RetryMs, then tries to open again.</summary>
        private IRaw Up()
        {
            IRaw p = _port;
            if (p != null) return p;
            if (_stop) throw new IOException(_name + " is closed");
            // Dispose() pulses _gate, so this wait ends early on shutdown. _stop is checked again
            // inside the lock, so a Dispose() that has already pulsed is not waited out for the
            // full RetryMs.
            lock (_gate) { if (!_stop) Monitor.Wait(_gate, RetryMs); }
            if (_stop) throw new IOException(_name + " is closed");
            // ?? binds looser than +, so a failed open reports _down, or else the name followed by
            // "is not open".
            try { p = _open(); }
            catch (Exception) { throw new IOException(_down ?? _name + " is not open"); }
            lock (_gate)
            {
                // Dispose() can land while this thread is inside _open: without this check
                // the port it just reopened would stay open for the life of the process.
                if (_stop) { try { p.Dispose(); } catch { } throw new IOException(_name + " is closed"); }
                _port = p;
                _down = null;
            }
            _pos = _len = 0;
            Say("serial: " + _name + " is back - reading it again");
            return p;
        }
        /// <summary>
        /// Reads from the port, reopening it first when it is down. A read that fails, or that
        /// times out after Windows has stopped listing the port, drops the port and throws
        /// IOException; a plain timeout is passed on as it is.
        /// </summary>
        public int Read(byte[] buf, int offset, int count)
        {
            IRaw p = Up();
            // A timeout is passed on unless Windows has stopped listing the port. After Dispose()
            // any failure is rethrown as it is rather than turned into a drop.
            try { return p.Read(buf, offset, count); }
            catch (TimeoutException) { if (_stop || !Gone()) throw; Drop(p, "Windows no longer lists it"); }
            catch (Exception e) { if (_stop) throw; Drop(p, e.Message); }
            // Reached only after a drop, so the caller sees IOException and the next call goes
            // through Up().
            throw new IOException(_down ?? _name + " is not open");
        }
        /// <summary>One byte at a time, served from a buffer that is refilled through <see cref="Read"/>.</summary>
        public byte ReadByte()
        {
            if (_pos >= _len)
            {
                // Emptied before the read so that a Read that throws leaves no stale bytes counted
                // as unread.
                _pos = _len = 0;
                _len = Read(_buf, 0, _buf.Length);
            }
            return _buf[_pos++];
        }
        public void Write(byte[] bytes)
        {
            if (ListenOnly)
                throw new NotSupportedException(_name + " is only listened to: nothing is written to it");
            // Writes never reopen or wait: while the port is down they fail at once, and only a
            // read brings it back.
            IRaw p = _port;
            if (p == null) throw new IOException(_down ?? _name + " is closed");
            // Only writes are serialized with each other; a read on the reader's thread can run
            // alongside one.
            lock (_writing) p.Write(bytes, 0, bytes.Length);
        }
        /// <summary>Throws away everything that has not been read yet.</summary>
        public void Discard()
        {
            // Bytes already buffered for ReadByte go as well as those held by the device.
            _pos = _len = 0;
            IRaw p = _port;
            if (p != null) p.Discard();
        }
        public void Dispose()
        {
            IRaw p;
            // Done under _gate so that an Up() waiting there wakes to see _stop, and one caught
            // between open and store disposes what it opened.
            lock (_gate) { _stop = true; p = _port; _port = null; Monitor.PulseAll(_gate); }
            if (p != null) try { p.Dispose(); } catch { }
        }
        // ---------------------------------------------------------------- device level

        /// <summary>One COM port, behind the three calls this class makes on it.</summary>
        public interface IRaw : IDisposable
        {
            int Read(byte[] buf, int offset, int count);
            void Write(byte[] buf, int offset, int count);
            void Discard();
        }

        private sealed class SerialRaw : IRaw
        {
            private readonly SerialPort _p;
            public SerialRaw(string name, int baud, int readTimeoutMs)
            {
                _p = new SerialPort(name, baud, Parity.None, 8, StopBits.One);
                _p.Handshake = Handshake.None;
                _p.ReadTimeout = readTimeoutMs;
                _p.WriteTimeout = 500;
                // If Open fails the SerialPort is disposed here, because the caller never gets it
                // to dispose.
                try { _p.Open(); }
                catch { _p.Dispose(); throw; }
            }
            public int Read(byte[] buf, int offset, int count) { return _p.Read(buf, offset, count); }
            public void Write(byte[] buf, int offset, int count) { _p.Write(buf, offset, count); }
            public void Discard() { _p.DiscardInBuffer(); }
            public void Dispose() { _p.Close(); }
        }
    }

    /// <summary>
    /// One serial port, broadcast to anything that wants to listen.
    ///
    /// Exactly one thread reads the port; every listener is handed its own byte queue,
    /// so a second SerialPort is never opened on the device.
    /// </summary>
    /// <remarks>
    /// A listener's queue is capped: bytes beyond the cap are dropped rather than held,
    /// so a listener that stopped reading cannot eat memory for the whole session.
    /// </remarks>
    public class SerialTap : IDisposable
    {
        // Most bytes a single listener's queue holds.
        private const int QueueCap = 8192;
        private readonly ComPort _port;
        private readonly string _name;
        private readonly int _baud;
        private readonly Thread _thread;
        private volatile bool _stop;
        /// <summary>The name of the port being read.</summary>
        public string PortName
        {
            get { return _name; }
        }
        public int Baud
        {
            get { return _baud; }
        }
        public SerialTap(string portName) : this(portName, 19200) { }
        /// <summary>
        /// The one-second read timeout is also the longest Run() can take to notice Dispose().
        /// </summary>
        public SerialTap(string portName, int baud) : this(new ComPort(portName, baud, 1000), portName, baud) { }
        /// <summary>For a port that is only listened to: writes to it are refused.</summary>
        public SerialTap(string portName, int baud, bool listenOnly) : this(portName, baud) { _port.ListenOnly = listenOnly; }
        private readonly List<Queue<byte>> _queues = new List<Queue<byte>>();
        private readonly Dictionary<Func<byte>, Queue<byte>> _bySupplier = new Dictionary<Func<byte>, Queue<byte>>();
        internal SerialTap(ComPort port, string portName, int baud)
        {
            _port = port;
            _name = portName;
            _baud = baud;
            // A background thread, so a tap that is never disposed does not keep the process
            // alive.
            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Name = "serial " + portName;
            _thread.Start();
        }
        // ---------------------------------------------------------------- fan out

        /// <summary>Registers a listener. Read() on the returned supplier blocks until a
        /// byte arrives from the port, and throws TimeoutException if none does within
        /// one second - the same contract SerialPort.Read had, so existing protocol
        /// readers work unchanged. While the port is down it throws IOException instead.</summary>
        public Func<byte> Subscribe()
        {
            Queue<byte> q = new Queue<byte>();
            string port = _name;
            Func<byte> supplier = delegate()
            {
                lock (q)
                {
                    while (q.Count == 0)
                    {
                        // Wait returns false when the second passes with nothing queued. After
                        // Dispose() an empty queue throws TimeoutException at once, because Down
                        // is not consulted once _stop is set.
                        if (_stop || !Monitor.Wait(q, 1000))
                        {
                            string down = _stop ? null : _port.Down;
                            if (down != null) throw new IOException(down);
                            throw new TimeoutException("no data on " + port);
                        }
                    }
                    return q.Dequeue();
                }
            };
            lock (_queues) { _queues.Add(q); _bySupplier[supplier] = q; }
            return supplier;
        }
        /// <summary>Removes a listener and wakes its blocked Read().</summary>
        public void Unsubscribe(Func<byte> supplier)
        {
            if (supplier == null) return;
            Queue<byte> q;
            lock (_queues)
            {
                if (!_bySupplier.TryGetValue(supplier, out q)) return;
                _bySupplier.Remove(supplier);
                _queues.Remove(q);
                // The lock order is _queues then the queue; nothing here takes them the other way
                // round.
                lock (q) Monitor.PulseAll(q);
            }
        }
        /// <summary>For listeners that take what has arrived in batches rather than a byte at a time.</summary>
        public Ear Listen()
        {
            Ear e = new Ear();
            // An Ear's queue is filled by Run() and capped like any other, so one Take() returns
            // at most QueueCap bytes.
            lock (_queues) _queues.Add(e.Bytes);
            return e;
        }
        public void Unlisten(Ear e)
        {
            if (e == null) return;
            lock (_queues) _queues.Remove(e.Bytes);
        }
        public sealed class Ear
        {
            internal readonly Queue<byte> Bytes = new Queue<byte>();
            /// <summary>Everything that has arrived since the last call.</summary>
            public byte[] Take()
            {
                lock (Bytes)
                {
                    byte[] r = Bytes.ToArray();
                    Bytes.Clear();
                    return r;
                }
            }
        }

        /// <summary>Null while the port is there; otherwise why it is not,
        /// and how long it will be left alone before one more try.</summary>
        public string Down
        {
            get { return _port.Down; }
        }
        /// <summary>
        /// Writes to the port. Throws when the port is only listened to or is down.
        /// </summary>
        public void Write(byte[] bytes)
        {
            _port.Write(bytes);
        }
        // ---------------------------------------------------------------- the one thread

        /// <summary>
        /// Reads the port and gives each chunk to every listener.
        ///
        /// The device going away is absorbed below this - the port reopens itself - so a
        /// dropped cable reaches here as failed reads until the port is back.
        /// </summary>
        private void Run()
        {
            byte[] chunk = new byte[256];
            while (!_stop)
            {
                int n;
                try { n = _port.Read(chunk, 0, chunk.Length); }
                // No data within the read timeout: just read again.
                catch (TimeoutException) { continue; }
                catch (Exception)
                {
                    // The port is down or could not be reopened: pause briefly
                    // so a port that stays gone does not spin this loop.
                    if (!_stop) Thread.Sleep(250);
                    continue;
                }
                if (n <= 0) continue;
                List<Queue<byte>> snapshot;
                // Copied under the lock and used outside it. _queues is never held while a queue
                // is locked here, and a listener added or removed mid fan-out does not disturb the
                // loop.
                lock (_queues) snapshot = new List<Queue<byte>>(_queues);
                foreach (Queue<byte> q in snapshot)
                {
                    lock (q)
                    {
                        // Bytes past QueueCap are dropped one by one, so a full queue keeps its
                        // oldest bytes and loses the newest. At 19200 baud with 8N1 framing about
                        // 1920 bytes arrive a second, so a full queue holds roughly 4.3 s.
                        for (int i = 0; i < n; i++)
                            if (q.Count < QueueCap) q.Enqueue(chunk[i]);
                        Monitor.PulseAll(q);
                    }
                }
            }
        }
        /// <summary>Closes the port and wakes every waiting listener. The thread ends within a read timeout.</summary>
        public void Dispose()
        {
            // Set first so that Run(), seeing its read fail as the port closes, leaves the loop
            // without the 250 ms pause.
            _stop = true;
            try { _port.Dispose(); } catch { }
            Queue<byte>[] all;
            lock (_queues) all = _queues.ToArray();
            foreach (Queue<byte> b in all) lock (b) Monitor.PulseAll(b);
        }
    }

    /// <summary>
    /// A stand-in wideband that reports the simulated pull model's AFR, always valid,
    /// for running without a meter attached.
    /// </summary>
    public class SimAfrSource : IAfrSource
    {
        private readonly PullModel _model;
        public SimAfrSource(PullModel model) { _model = model; }
        public double Afr { get { return _model.Afr; } }
        /// <summary>
        /// 14.7 is the stoichiometric AFR of gasoline: an AFR of 13.2 gives a lambda of about
        /// 0.898.
        /// </summary>
        public double Lambda { get { return _model.Afr / 14.7; } }
        public bool Valid { get { return true; } }
        public string Status { get { return "simulated"; } }
        public string Name { get { return "simulated"; } }
        public string Describe() { return "simulated wideband (no meter attached)"; }
        public void Dispose() { }
    }
}
