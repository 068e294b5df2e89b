using System;
using System.Diagnostics;
using System.Text;

namespace ZendeRio
{
    // SSM2 over ISO 15765: the init goes out as AA, and a read sends the whole address set
    // as A8 00 <addr><addr>... and comes back as E8 followed by one byte per address.
    public class Ssm2CanLink : IEcuLink, IDisposable
    {
        public const byte CMD_INIT = 0xAA;
        public const byte CMD_READ = 0xA8;
        public const byte INIT_REPLY = 0xEA;
        public const byte READ_REPLY = 0xE8;
        public const byte READ_PADDING = 0x00; // the request is A8 00 ...
        // One read request carries at most 64 addresses. Longer selections are split.
        public const int MaxPerRequest = 64;

        private readonly J2534Device _dev;
        private readonly ISsm2Port _port;
        private readonly uint _txId, _rxId;
        private readonly Action<string> _log;
        private bool _loggedFirstExchange;
        private bool _saidDiscard;
        private int _discarded;

        // Whether the last read came back as one clean reply. Always true on this link:
        // a foreign reply is discarded and the read goes on waiting for its own.
        public bool LastReplyClean { get { return true; } }

        // Replies seen this session that were not the answer to the request in hand.
        public int DiscardedReplies { get { return _discarded; } }

        /// <summary>
        /// A link built from a cable device owns it: Describe and BatteryVolts use it, and Dispose
        /// closes it.
        /// </summary>
        public Ssm2CanLink(J2534Device dev, uint txId, uint rxId, Action<string> log)
            : this((ISsm2Port)dev, txId, rxId, log)
        {
            // Set after the chained constructor; a link built from a bare port leaves this null
            // and never disposes anything.
            _dev = dev;
        }

        // An unset log is replaced by one that does nothing.
        private string _lastDiscarded = "";

        public Ssm2CanLink(ISsm2Port port, uint txId, uint rxId, Action<string> log)
        {
            _port = port;
            _txId = txId; _rxId = rxId;
            _log = log ?? delegate { };
        }

        public string Describe()
        {
            if (_dev == null)
                return string.Format("SSM2 over a stand-in port  [CAN {0:X3}/{1:X3}]", _txId, _rxId);
            return string.Format("SSM2 - {0} via {1}  [CAN {2:X3}/{3:X3}]",
                _dev.VendorName, _dev.DllPath, _txId, _rxId);
        }

        // The cable's own battery reading; NaN when there is no cable device.
        public double BatteryVolts()
        {
            return _dev != null ? _dev.BatteryVolts() : double.NaN;
        }

        public EcuInfo Init()
        {
            var info = new EcuInfo();
            // The init reply must hold at least reqLen + 5 bytes, so the five ECU ID bytes read
            // below at reqLen to reqLen + 4 are there.
            int reqLen = 3 + info.BitmapOffset;
            // Snapshot of the counter, so the failure message counts only the replies discarded
            // during this init.
            int discardedBefore = _discarded;
            // An exactLength of 0 makes Exchange check the reply against minLength instead.
            byte[] r = Exchange(new byte[] { CMD_INIT }, 2000, "init", INIT_REPLY, 0, reqLen + 5);
            if (r == null)
            {
                string msg;
                if (_discarded != discardedBefore)
                    msg = "no SSM2 init reply (expected " + INIT_REPLY.ToString("X2") + " first and " + (reqLen + 5) + " bytes or more) - " +
                        (_discarded - discardedBefore) + " other repl" + (_discarded - discardedBefore == 1 ? "y" : "ies") +
                        " came instead, the last: " + _lastDiscarded;
                else
                    msg = "no reply to SSM2 init - ECU did not answer";
                throw new Ssm2Exception(msg);
            }
            info.InitBytes = r;
            info.RawHex = Hex(r);
            var id = new StringBuilder();
            for (int i = reqLen; i < reqLen + 5; i++) id.Append(r[i].ToString("X2"));
            info.EcuId = id.ToString();
            return info;
        }

        // One read request carries at most 64 addresses; larger selections are read in parts.
        public byte[] ReadAddresses(int[] addresses)
        {
            return ReadAddresses(addresses, 500);
        }

        public byte[] ReadAddresses(int[] addresses, uint timeoutMs)
        {
            // A selection of up to 64 addresses goes out as one request as it stands, without the
            // contiguity split.
            if (addresses.Length <= MaxPerRequest) return ReadChunk(addresses, timeoutMs);

            var data = new byte[addresses.Length];
            int at = 0;
            while (at < addresses.Length)
            {
                // ChunkLength never returns less than 1, so the loop always moves forward.
                int n = ChunkLength(addresses, at);
                var part = new int[n];
                Array.Copy(addresses, at, part, 0, n);
                byte[] r = ReadChunk(part, timeoutMs);
                // One failed part fails the whole read; partial data is never returned.
                if (r == null) return null;
                // Each part's bytes land at the same positions as their addresses in the full
                // selection.
                Array.Copy(r, 0, data, at, n);
                at += n;
            }
            return data;
        }

        // How many addresses go in the next request.
        // Splits at 64 and also where an address breaks contiguity, so that every
        // request asks for a single range.
        public static int ChunkLength(int[] addresses, int from)
        {
            // When more than 64 remain, addresses[from + 64] exists, so the scan below stays in
            // range.
            int left = addresses.Length - from;
            if (left <= MaxPerRequest) return left;
            // Returns the largest cut at or below 64 where the next address does not follow on.
            // With no break it returns 64, so 70 contiguous addresses go out as 64 and then 6.
            for (int i = MaxPerRequest; i > 0; i--)
                if (addresses[from + i] != addresses[from + i - 1] + 1) return i;
            return MaxPerRequest;
        }

        private byte[] ReadChunk(int[] addresses, uint timeoutMs)
        {
            // Two header bytes plus three per address, so 64 addresses make a 194-byte request.
            var req = new byte[2 + addresses.Length * 3];
            req[0] = CMD_READ; req[1] = READ_PADDING;
            for (int i = 0; i < addresses.Length; i++)
            {
                // Each address goes out as 24 bits, high byte first. Bits above 24 are dropped.
                req[2 + i * 3] = (byte)(addresses[i] >> 16);
                req[3 + i * 3] = (byte)(addresses[i] >> 8);
                req[4 + i * 3] = (byte)addresses[i];
            }
            // The reply must be exactly one header byte plus one byte per address, so 10 addresses
            // need 11 bytes.
            byte[] r = Exchange(req, timeoutMs, "read", READ_REPLY, addresses.Length + 1, 0);
            if (r == null) return null;
            var data = new byte[addresses.Length];
            Array.Copy(r, 1, data, 0, addresses.Length);
            return data;
        }

        // Sends one SSM2 request and returns only an answer to it. Another tester's reply
        // (or this program's own earlier one, delayed past its timeout) can arrive first.
        // Such a reply is discarded and the read goes on waiting for the ECU's own answer;
        // silence is reported as silence, never as the bytes that happened to come back.
        private byte[] Exchange(byte[] payload, uint timeoutMs, string what, byte want, int exactLength, int minLength)
        {
            _port.ClearBuffers();   // discard stray buffered frames so we start clean
            _port.Write(_txId, payload, timeoutMs);

            // The budget is timeoutMs overall, not timeoutMs per frame.
            var clock = Stopwatch.StartNew();
            byte[] good = null, firstAnswer = null;
            // Kept signed so an overrun ends the loop. The cast to uint below only happens while
            // it is positive.
            long left = timeoutMs;
            while (left > 0)
            {
                byte[] r = _port.Read(_rxId, (uint)left);
                // A null read is silence and ends the wait, even with time left.
                if (r == null) break;

                // Kept only for the first-exchange log; it is never returned.
                if (firstAnswer == null) firstAnswer = r;

                if (r.Length > 0 && r[0] == want && (exactLength > 0 ? r.Length == exactLength : r.Length >= minLength))
                { good = r; break; }

                // The ECU's own refusal to this request: fail at once rather than
                // sitting out the timeout.
                if (r.Length > 0 && r[0] == 0x7F)
                {
                    // A 7F with no command byte, or one naming this request's command, is a
                    // refusal. A 7F naming another command is discarded like any foreign reply.
                    if (r.Length < 2 || r[1] == payload[0])
                    { SayFirst(what, payload, r); throw new Ssm2Exception("ECU refused the " + what + (r.Length > 2 ? " (code " + r[2].ToString("X2") + ")" : "") + ": " + Hex(r)); }
                }
                Discard(r, want, exactLength, minLength);
                left = timeoutMs - clock.ElapsedMilliseconds;   // what is left of the timeout
            }
            // Logs the accepted answer, or failing that the first thing heard, or nothing.
            SayFirst(what, payload, good ?? firstAnswer);
            return good;
        }

        // The first exchange says in plain terms what went out and what came back.
        private void SayFirst(string what, byte[] tx, byte[] rx)
        {
            // Only the first exchange on this link is logged, whether it succeeded or not.
            if (_loggedFirstExchange) return;
            _loggedFirstExchange = true;
            _log(string.Format("first {0} exchange:\n  tx {1}\n  rx {2}", what, Hex(tx), rx == null ? "(nothing)" : Hex(rx)));
        }

        private void Discard(byte[] r, byte want, int exactLength, int minLength)
        {
            _discarded++;
            _lastDiscarded = Hex(r);
            if (!_saidDiscard)
            {
                _saidDiscard = true;
                _log(string.Format(
                    "reply discarded: expected {0:X2} and {1}, got {2} - {3}\nIt is not the answer to this request: another tester on the same ids, or an earlier answer of ours arriving late. Such replies are counted and never decoded; the read goes on waiting for its own.",
                    want, exactLength > 0 ? exactLength + " bytes" : minLength + " bytes or more",
                    r.Length == 0 ? "nothing" : (r[0].ToString("X2") + " and " + r.Length + " bytes"), _lastDiscarded));
            }
            else
            {
                // After the first discard, a running count is logged at 10, 100, 1000 and so on.
                for (int n = 10; n <= _discarded && n > 0; n *= 10)
                    if (n == _discarded)
                        _log(_discarded + " replies discarded so far on this connection (not the answer to the request in hand)");
            }
        }

        public static string Hex(byte[] b)
        {
            if (b == null) return "(null)";
            var sb = new StringBuilder(b.Length * 3);
            for (int i = 0; i < b.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(b[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            if (_discarded > 0)
            {
                // A throwing log must not stop the device being released below.
                try { _log(_discarded + " repl" + (_discarded == 1 ? "y" : "ies") + " discarded on this connection (not the answer to the request in hand)"); }
                catch { }
            }
            if (_dev != null) _dev.Dispose();
        }
    }

    public class Ssm2Exception : Exception
    {
        public Ssm2Exception(string msg) : base(msg) { }
    }
}
