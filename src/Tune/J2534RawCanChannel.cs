using System;
using System.Threading;

namespace ZendeRio.Tune {
    // A raw CAN channel of its own on an open J2534Device, passing every id, that is only read:
    // nothing is ever written on it. Disposing it disconnects the channel, not the device.
    public sealed class J2534RawCanChannel : IDisposable {
        private readonly J2534Device _dev;
        private readonly uint _channel;
        private long _overflows;
        private bool _disposed;

        internal J2534RawCanChannel(J2534Device dev, uint channel) { _dev = dev; _channel = channel; }

        // Times the adapter said its receive buffer overflowed, so frames were lost.
        public long Overflows { get { return Interlocked.Read(ref _overflows); } }

        // Up to max frames: take(id, extended, data, timestamp in microseconds).
        public int ReadFrames(int max, uint timeoutMs, Action<uint, bool, byte[], uint> take) {
            if (_disposed) throw new ObjectDisposedException("raw CAN channel");
            return _dev.ReadRaw(_channel, max, timeoutMs, take, () => Interlocked.Increment(ref _overflows));
        }

        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            _dev.Disconnect(_channel);
        }
    }
}
