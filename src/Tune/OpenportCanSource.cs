using System;
using System.Threading;

namespace ZendeRio.Tune {
    // The capture's own link to the bus through an Openport, listening at 500000 bit/s.
    // It either shares the logger's device (under the logger's bus lock, when given one)
    // or opens an adapter of its own.
    public sealed class OpenportCanSource : ICanSource {
        public const uint Bitrate = 500000;

        private readonly J2534Device _shared;
        private readonly object _bus;                      // the logger's bus lock, when shared
        private readonly Func<J2534Device> _opener;
        private J2534Device _own;
        private J2534RawCanChannel _chan;
        private Func<uint, Action<uint, bool, byte[], uint>, int> _read; // timeout, take, fired
        private Func<long> _overflowsNow;
        private Thread _reader;
        private volatile bool _stop;
        private long _frames;
        private long _overflows = -1;

        public System.Action<CanLogFrame> OnFrame { get; set; }
        public System.Action<CanSourceEvent> OnEvent { get; set; }

        // Sharing the logger's device without a lock.
        public OpenportCanSource(J2534Device shared) : this(shared, null) { }

        // Sharing the logger's device; every touch of the interface is taken under the
        // given lock, so the capture's reads do not interleave with the logger's.
        public OpenportCanSource(J2534Device shared, object bus) { _shared = shared; _bus = bus; }

        // Opening an adapter of its own when started.
        public OpenportCanSource(Func<J2534Device> opener) { _opener = opener; }

        // Reading through the given functions rather than a channel of its own.
        internal OpenportCanSource(Func<uint, Action<uint, bool, byte[], uint>, int> read, object bus, Func<long> overflows) {
            // With the read given here, Start opens no device and announces nothing.
            _read = read; _bus = bus; _overflowsNow = overflows;
        }

        public string Description {
            get { return _shared != null ? "openport (shared with the logger)" : "openport " + (_own != null ? _own.VendorName : "(J2534)") + " standalone"; }
        }

        public void Start() {
            if (_read == null) {
                J2534Device dev = _shared;
                if (dev == null) {
                    if (_opener == null)
                        throw new InvalidOperationException("no adapter: the logger is not connected and nothing can open one");
                    // Kept in _own, so Stop or a failed open disposes it.
                    _own = _opener();
                    if (_own == null)
                        throw new InvalidOperationException("no Tactrix Openport found");
                    dev = _own;
                }
                try {
                    // A shared bus is touched under the logger's own lock.
                    if (_bus != null) {
                        lock (_bus) _chan = dev.OpenListenOnlyCan(Bitrate);
                    } else {
                        _chan = dev.OpenListenOnlyCan(Bitrate);
                    }
                } catch {
                    // An interface opened here is closed again if the channel fails.
                    if (_own != null) { _own.Dispose(); _own = null; }
                    throw;
                }
                var chan = _chan;
                // The channel is captured in a local, so the delegates are unaffected when Stop
                // clears _chan.
                _read = (timeoutMs, take) => chan.ReadFrames(1, timeoutMs, take);
                _overflowsNow = () => chan.Overflows;
                Say(CanSourceEvent.Info(_shared != null
                    ? "raw CAN tapped on the logger's cable, listening"
                    : "openport " + dev.VendorName + ": raw CAN at " + Bitrate + " bit/s, listening"));
            }
            _stop = false;
            _reader = new Thread(Loop);
            _reader.IsBackground = true; _reader.Name = "can capture";
            _reader.Start();
        }

        private void Loop() {
            var start = DateTime.UtcNow;
            bool warned = false;
            int idle = 0;
            // One delegate, made once: it counts each frame and hands it on.
            Action<uint, bool, byte[], uint> take = (id, ext, data, ts) => {
                System.Threading.Interlocked.Increment(ref _frames);
                var cb = OnFrame; if (cb != null) cb(new CanLogFrame(ts, id, ext, data));
            };
            try {
                while (!_stop) {
                    if (_bus == null) {
                        // With no lock to share, the 1 ms read timeout paces the loop, so no sleep
                        // is needed.
                        _read(1, take);
                    } else {
                        // One read under each hold of the lock; the short sleep, when the
                        // bus is quiet or after a run of frames, is taken outside it so the
                        // logger gets its turn.
                        int n;
                        // Timeout 0, so the lock is never held while waiting for the bus.
                        lock (_bus) n = _read(0, take);
                        // idle counts consecutive reads that returned frames. After 64 of them,
                        // the loop sleeps 1 ms so the logger can take the lock.
                        idle = n > 0 ? idle + 1 : 0;
                        if (n == 0 || idle >= 64) { idle = 0; Thread.Sleep(1); }
                    }
                    // The warning is given once, and only if no frame at all has arrived in the
                    // first 3 s.
                    if (!warned && System.Threading.Interlocked.Read(ref _frames) == 0 && (DateTime.UtcNow - start).TotalSeconds >= 3) {
                        warned = true;
                        Say(CanSourceEvent.Info("bus silent for 3 s - ignition on? bit rate " + Bitrate + "?"));
                    }
                }
            }
            catch (Exception ex) { Say(CanSourceEvent.Ended("adapter: " + ex.Message)); }
        }

        public void Stop() {
            _stop = true;
            var r = _reader;
            // Joining is skipped when Stop is called from the reader's own thread, which would
            // wait on itself. Otherwise the wait is at most 2 s.
            if (r != null && r.IsAlive && !ReferenceEquals(Thread.CurrentThread, r)) r.Join(2000);
            // The channel goes only once the reader has stopped.
            _reader = null;
            if (_chan != null) {
                // The loss count is kept before the channel is disposed, so it can still
                // be read after stopping.
                long n = Overflows;
                System.Threading.Interlocked.Exchange(ref _overflows, n);
                _overflowsNow = null;
                if (_bus != null) lock (_bus) _chan.Dispose(); else _chan.Dispose();
                _chan = null;
            }
            if (_own != null) { _own.Dispose(); _own = null; }
            Say(CanSourceEvent.Ended("stopped"));
        }

        // The adapter's own count of frames it had to drop since this channel opened;
        // -1 until it has been asked, or when it cannot be.
        public long Overflows {
            get {
                var now = _overflowsNow;
                if (now == null) return System.Threading.Interlocked.Read(ref _overflows);
                // A negative or throwing read leaves the last cached count in place.
                try { long n = now(); if (n >= 0) System.Threading.Interlocked.Exchange(ref _overflows, n); } catch (Exception) { }
                return System.Threading.Interlocked.Read(ref _overflows);
            }
        }

        private void Say(CanSourceEvent e) {
            var cb = OnEvent; if (cb != null) cb(e);
        }
    }
}
