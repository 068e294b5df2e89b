/*
 * Reads an Innovate serial stream on a background thread, one packet per Step call, and turns each
 * accepted packet into per-channel aux values. Step finds a header byte, reads a body of 7-bit
 * bytes through ReadBody and hands it to Take, which builds words, maps the channels from
 * AuxDefs.Current and publishes Words, Values and a fresh timestamp. A byte with its top bit set
 * is stashed in _pushed so NextByte returns it first and it can start the next packet. Serial
 * errors and timeouts clear the published arrays through Silent, and Valid reports true only while
 * the last published reading is under FreshSeconds old.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ZendeRio
{
    /// <summary>
    /// Aux readings from an Innovate box on a serial port, either as MTS packets
    /// or as an LM-1's aux inputs, depending on the configured packet kind.
    /// </summary>
    public class InnovateAuxSource : IAuxSource, IDisposable
    {
        public const double FreshSeconds = 0.5;
        /// <summary>
        /// A packet that arrives at least this long after the previous one is logged but not
        /// published.
        /// </summary>
        public const double SilenceSeconds = 0.5;
        private const int NotUsedToLog = 20;
        /// <summary>
        /// Largest count accepted as an aux reading; one channel word above it makes Take drop the
        /// whole packet.
        /// </summary>
        private const int MaxCount = 1023;

        private readonly ComPort _port;
        private readonly Func<byte> _next;
        private readonly string _portName;
        private readonly Thread _thread;
        private readonly Action<string> _log;
        private readonly int _rawToLog;
        private volatile bool _stop;
        private int _rawLogged;
        private int _notUsedLogged;
        private int _torn;
        private int _readings;
        private long _foreignPackets;
        /// <summary>
        /// Time of the last packet that reached Take, used or not; Take measures the silence gap
        /// from it.
        /// </summary>
        private long _heardMs;

        private volatile string _status = "waiting for the gauge";
        /// <summary>
        /// Both arrays are only ever replaced by new ones, never edited in place, so a reader keeps
        /// a consistent array it already fetched.
        /// </summary>
        private int[] _words = new int[0];
        private double[] _values = new double[0];
        private Func<long> _nowMs = MonoClock.NowMs;
        /// <summary>
        /// Time of the last published reading, -1 for none yet; accessed with Interlocked because
        /// the aux thread writes it and Valid may be read from other threads.
        /// </summary>
        private long _freshMs = -1L;
        /// <summary>
        /// One byte handed back for NextByte to return before reading more, or -1 when empty.
        /// </summary>
        private int _pushed = -1;

        public string PortName { get { return _portName; } }

        public InnovateAuxSource(string portName, Action<string> log, int rawToLog)
        {
            _log = log ?? (s => { });
            _rawToLog = rawToLog;
            _port = new ComPort(portName, 19200, 1000);
            _portName = portName;
            _next = _port.ReadByte;
            // Starting the silence clock here means a first packet arriving more than
            // SilenceSeconds after construction is not published.
            _heardMs = _nowMs();
            _thread = StartThread();
        }

        /// <summary>
        /// Reads from the given byte function instead of a port and starts the thread only when
        /// runThread is set, so Step can be driven directly; _port stays null here.
        /// </summary>
        public InnovateAuxSource(Func<byte> next, string portName, Action<string> log, int rawToLog, bool runThread)
        {
            _log = log ?? (s => { });
            _rawToLog = rawToLog;
            _next = next;
            _portName = portName;
            _heardMs = _nowMs();
            if (runThread)
                _thread = StartThread();
        }

        /// <summary>
        /// Restarts the silence gap from the new clock, so the next packet is measured against it.
        /// </summary>
        internal void SetClock(Func<long> nowMs)
        {
            _nowMs = nowMs;
            _heardMs = nowMs();
        }

        private Thread StartThread()
        {
            var t = new Thread(Run);
            t.IsBackground = true;
            t.Name = "aux";
            t.Start();
            return t;
        }

        public bool Valid
        {
            get
            {
                if (_values.Length == 0) return false;
                long fresh = Interlocked.Read(ref _freshMs);
                // With a reading published at 1000 ms, this is true at 1499 ms and false from 1500
                // ms on.
                return fresh >= 0L && _nowMs() - fresh < FreshSeconds * 1000;
            }
        }

        public string Status { get { return _status; } }
        public int[] Words { get { return _words; } }
        public double[] Values { get { return _values; } }
        public long ForeignPackets { get { return _foreignPackets; } }
        public int Readings { get { return _readings; } }

        public string Describe()
        {
            return "Innovate " + (AuxDefs.Device.Length > 0 ? AuxDefs.Device : "MTS box") + " on " + _portName
                + " @ 19200 8N1, " + (AuxDefs.Packet == "lm1" ? "LM-1 aux inputs" : "MTS packets");
        }

        private static bool Ones(byte b, int mask) { return (b & mask) == mask; }
        private static bool Zeroes(byte b, int mask) { return (b & mask) == 0; }

        private byte NextByte()
        {
            if (_pushed >= 0)
            {
                byte b = (byte)_pushed;
                _pushed = -1;
                return b;
            }
            return _next();
        }

        /// <summary>
        /// A timeout clears the readings and retries at once; any other error also clears them but
        /// waits 250 ms first. Once Dispose sets _stop, an exception from the closed port ends the
        /// loop instead of being reported.
        /// </summary>
        private void Run()
        {
            while (!_stop)
            {
                try
                {
                    Step();
                }
                catch (TimeoutException)
                {
                    if (_stop) break;
                    Silent("no data from the gauge");
                }
                catch (Exception ex)
                {
                    if (_stop) break;
                    Silent("serial error: " + ex.Message);
                    Thread.Sleep(250);
                }
            }
        }

        private void Silent(string why)
        {
            _status = why;
            _values = new double[0];
            _words = new int[0];
        }

        /// <summary>
        /// A first byte that matches neither header is dropped, so the stream resynchronises one
        /// byte at a time.
        /// </summary>
        internal void Step()
        {
            byte h0 = NextByte();
            // MTS header: bits 0xB2 all set in h0, top bit set in h1. Counts of 0 or above 64 are
            // rejected before any body is read.
            if (Ones(h0, 0xB2))
            {
                byte h1 = NextByte();
                if (!Ones(h1, 0x80)) return;
                int n = NumWords(h0, h1);
                if (n == 0 || n > 64) return;
                var body = new byte[n * 2];
                if (!ReadBody(body)) return;
                if (AuxDefs.Packet == "mts")
                {
                    Take(new[] { h0, h1 }, body, AuxDefs.WordOffset, "MTS");
                    return;
                }
                Refuse("MTS packets on this cable - not an LM-1's aux inputs (aux-gauge.txt says packet = lm1)");
                return;
            }
            // LM-1 header: top bit set, bits 0x22 clear. A second byte with its top bit set is
            // pushed back as a possible header.
            if (Ones(h0, 0x80) && Zeroes(h0, 0x22))
            {
                byte h1 = NextByte();
                if (!Zeroes(h1, 0x80))
                {
                    _pushed = h1;
                    return;
                }
                // Fixed 14-byte body of seven words, with the aux channels starting at word 2.
                var body = new byte[14];
                if (!ReadBody(body)) return;
                if (AuxDefs.Packet == "lm1")
                {
                    Take(new[] { h0, h1 }, body, 2, "LM-1");
                    return;
                }
                Refuse("LM-1 packets on this cable - not the " + (AuxDefs.Device.Length > 0 ? AuxDefs.Device : "oil gauge"));
            }
        }

        /// <summary>
        /// The published values are left as they were, so they go stale and Valid turns false.
        /// </summary>
        private void Refuse(string why)
        {
            _foreignPackets++;
            _status = why;
        }

        /// <summary>
        /// A body byte with its top bit set aborts the packet and is pushed back, since it may be
        /// the next header.
        /// </summary>
        private bool ReadBody(byte[] buf)
        {
            for (int i = 0; i < buf.Length; i++)
            {
                byte b = NextByte();
                if ((b & 0x80) != 0)
                {
                    _pushed = b;
                    _torn++;
                    _status = "a packet was dropped: a byte inside it had its top bit set (" + _torn + " so far)";
                    return false;
                }
                buf[i] = b;
            }
            return true;
        }

        private void Take(byte[] head, byte[] body, int auxStart, string kind)
        {
            int n = body.Length / 2;
            var all = new int[n];
            for (int i = 0; i < n; i++)
                all[i] = (body[2 * i] & 0x3F) << 7 | body[2 * i + 1] & 0x7F;

            int[] words = all;
            // Where WidebandWords accepts the words at i, that word and the next are left out, and
            // channel indices count only the remaining words.
            if (kind == "MTS")
            {
                var aux = new List<int>(n);
                for (int i = 0; i < n; i++)
                {
                    int w0, w1, w2;
                    if (InnovateAfrSource.WidebandWords(body, 2 * i, out w0, out w1, out w2))
                        i++;
                    else
                        aux.Add(all[i]);
                }
                if (aux.Count != n)
                    words = aux.ToArray();
            }

            var chans = AuxDefs.Current;
            var vals = new double[chans.Count];
            int present = 0;
            string tooHigh = null;
            for (int i = 0; i < chans.Count; i++)
            {
                // A word index outside the packet gives NaN; a count below the channel's range
                // gives negative infinity instead of a value.
                int idx = auxStart + chans[i].Word;
                if (idx >= 0 && idx < words.Length)
                {
                    if (words[idx] > MaxCount && tooHigh == null)
                        tooHigh = chans[i].Key + " count " + words[idx];
                    vals[i] = chans[i].BelowRange(words[idx]) ? double.NegativeInfinity : chans[i].Value(words[idx]);
                    present++;
                }
                else
                {
                    vals[i] = double.NaN;
                }
            }

            // The gap is reset even for packets that are not used, so after a silence only the
            // first packet is lost: packets at 0, 600 and 700 ms drop the one at 600 and publish
            // the one at 700.
            long now = _nowMs();
            long gap = now - _heardMs;
            _heardMs = now;

            if (tooHigh != null)
            {
                _status = tooHigh + " is above " + MaxCount + ": not an aux reading (" + kind + " packet, " + n + " words)";
                NotUsed(head, body, words, chans, vals, kind, "a count above " + MaxCount);
                return;
            }
            if (gap >= SilenceSeconds * 1000)
            {
                NotUsed(head, body, words, chans, vals, kind,
                    "the first packet after " + (gap / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + " s of silence");
                return;
            }

            _words = words;
            _values = vals;
            Interlocked.Exchange(ref _freshMs, now);
            // Status reads ok only when every channel found its word.
            _status = present != chans.Count
                ? string.Format("{0} of {1} channels present ({2} packet, {3} aux words)", present, chans.Count, kind, words.Length)
                : "ok";
            if (present > 0)
                _readings++;
            // Only the first _rawToLog published packets are logged.
            if (_rawLogged < _rawToLog)
            {
                _rawLogged++;
                _log(Raw(head, body, words, chans, vals, kind));
            }
        }

        /// <summary>
        /// At most NotUsedToLog packets are logged as not used; later ones are dropped without a
        /// log line.
        /// </summary>
        private void NotUsed(byte[] head, byte[] body, int[] words, IList<AuxChannel> chans, double[] vals, string kind, string why)
        {
            if (_notUsedLogged >= NotUsedToLog) return;
            _notUsedLogged++;
            _log(Raw(head, body, words, chans, vals, kind) + "   NOT USED: " + why);
        }

        /// <summary>
        /// Writes header and body as unbroken hex, then the words, then key=value for each channel,
        /// with - for a missing word and &lt;Lo for a count below range.
        /// </summary>
        private static string Raw(byte[] head, byte[] body, int[] words, IList<AuxChannel> chans, double[] vals, string kind)
        {
            var sb = new StringBuilder("aux: " + kind + " rx ");
            foreach (byte b in head) sb.Append(b.ToString("X2"));
            foreach (byte b in body) sb.Append(b.ToString("X2"));
            sb.Append("  words:");
            for (int i = 0; i < words.Length; i++)
                sb.Append(' ').Append(words[i]);
            sb.Append("  ->");
            for (int i = 0; i < chans.Count; i++)
            {
                string shown = double.IsNaN(vals[i]) ? "-"
                    : double.IsNegativeInfinity(vals[i]) ? "<" + chans[i].Lo.ToString("0", CultureInfo.InvariantCulture)
                    : vals[i].ToString("0.0", CultureInfo.InvariantCulture);
                sb.Append(' ').Append(chans[i].Key).Append('=').Append(shown);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bit 0 of b0 supplies 128 and b1 the low seven bits: b0 0xB2 with b1 0x88 gives 8, while
        /// b0 0xB3 with b1 0x82 gives 130, which Step rejects.
        /// </summary>
        private static int NumWords(byte b0, byte b1)
        {
            int n = Ones(b0, 1) ? 128 : 0;
            foreach (int bit in new[] { 64, 32, 16, 8, 4, 2, 1 })
            {
                if (Ones(b1, bit))
                    n |= bit;
            }
            return n;
        }

        public void Dispose()
        {
            // Setting _stop first lets a read that fails when the port closes end Run instead of
            // being reported as a serial error.
            _stop = true;
            try
            {
                if (_port != null)
                    _port.Dispose();
            }
            catch
            {
            }
        }
    }
}
