using System;
using System.Collections.Generic;

namespace ZendeRio
{
    /// <summary>
    /// A make believe car for the OBD-II ECU. Obd.SimLink puts an ObdLink over one of these in one
    /// process, so the whole OBD-II stack (ObdLink, the Decoder, the VIN read) runs on a PC with no car
    /// and no J2534 pass thru on it.
    ///
    /// It answers mode 01 (the data PIDs and the supported PID lists) and mode 09 PID 02 (the VIN),
    /// always with single frames. Every other request, a flow control frame included, is refused
    /// with 7F sid 11 (serviceNotSupported).
    /// </summary>
    public class ObdSimCar : ISsm2Port
    {
        /// <summary>
        /// Guards _rx and _sends, since Write and Read can be called from different threads.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Queue<byte[]> _rx = new Queue<byte[]>();
        private readonly ObdPid[] _table;
        /// <summary>
        /// _zero and _slope read each decode expression as a straight line: reading = zero + slope
        /// * raw.
        /// </summary>
        private readonly double[] _zero;
        private readonly double[] _slope;

        // What each supported PID's reading is, in the source's own units. Null reads every one as zero.
        public Func<ObdPid, double> Reading;

        // Once per mode 01 request that asks for a data PID: PullModel's clock runs on this.
        public Action Tick;

        // True: the simulated ECU does not answer at all.
        public volatile bool Silent;

        // Nonzero: the ECU refuses every mode 01 request with 7F 01 and this code (NRC 0x11 is
        // "serviceNotSupported").
        public volatile int Refuse;

        // True: in a request for several PIDs, only the first PID that has an answer is answered.
        public volatile bool OnePidOnly;

        // A test can queue frames ahead of a request's own answer: Ahead(request) returns them, or null
        // for nothing extra.
        public Func<byte[], List<byte[]>> Ahead;

        // Every request written, in order, while this is not null - for a test that means to check what
        // the rig actually sent.
        public List<byte[]> Sent;

        /// <summary>
        /// PID -&gt; forced answer length in bytes, set through Sends.
        /// </summary>
        private readonly Dictionary<int, int> _sends = new Dictionary<int, int>();

        // PIDs the supported mask advertises but that do not answer.
        public readonly HashSet<int> ListedOnly = new HashSet<int>();

        /// <summary>
        /// PIDs the car answers for, supported-list PIDs included; PID 0x00 is answered even when
        /// this is empty.
        /// </summary>
        public readonly HashSet<int> Supported = new HashSet<int>();
        public string Vin = "S1MULATED00000001";

        public ObdSimCar(ObdPid[] table)
        {
            // A null table gives a car with no rows, so a data PID gets no bytes and no answer.
            _table = table ?? new ObdPid[0];
            _zero = new double[_table.Length];
            _slope = new double[_table.Length];
            for (int i = 0; i < _table.Length; i++)
            {
                // For "x-40" this is -40 and the slope is 1, so a reading of 90 turns back into
                // raw 130.
                _zero[i] = At(_table[i].Def.Expr, 0);            // the reading at raw zero
                _slope[i] = At(_table[i].Def.Expr, 1) - _zero[i]; // the change per raw unit
            }
        }

        private static double At(string expr, double x)
        {
            var v = new Dictionary<string, double>();
            v["x"] = x;
            return Expr.Eval(expr, v);
        }

        /// <summary>Makes the car answer for these PIDs, and for the supported PID lists (0x20, 0x40, ...)
        /// below each of them.</summary>
        public void Has(params int[] pids)
        {
            foreach (int pid in pids)
            {
                Supported.Add(pid);
                // Has(0x45) also adds 0x20 and 0x40, so the lists the reader walks down to reach
                // that PID all answer.
                for (int list = 32; list < pid; list += 32) Supported.Add(list);
            }
        }

        public void ClearBuffers()
        {
            lock (_gate) _rx.Clear();
        }

        /// <summary>How long the ECU's answer for one of its PIDs is, in bytes - negative to forget it.</summary>
        public void Sends(int pid, int bytes)
        {
            lock (_gate)
                if (bytes < 0) _sends.Remove(pid); else _sends[pid] = bytes;
        }

        public void Write(uint txId, byte[] p, uint timeoutMs)
        {
            lock (_gate)
            {
                // A copy is kept, so the record stays as sent even if the caller reuses its
                // buffer.
                if (Sent != null) Sent.Add((byte[])p.Clone());
                if (Ahead != null)
                {
                    // Frames from Ahead are queued before the Silent and empty-request checks, so
                    // they arrive even when the ECU gives no answer of its own.
                    List<byte[]> pre = Ahead(p);
                    if (pre != null) foreach (byte[] r in pre) _rx.Enqueue(r);
                }
                // Queueing nothing makes the next Read sleep out its timeout and return null.
                if (Silent || p.Length == 0) return;
                if (p[0] == 0x01)
                {
                    // Refuse covers mode 01 only; the VIN request is still answered. The cast
                    // keeps only the code's low byte.
                    if (Refuse != 0) { _rx.Enqueue(new byte[] { 0x7F, 0x01, (byte)Refuse }); return; }
                    byte[] ans = Data(p);
                    if (ans != null) _rx.Enqueue(ans);
                    return;
                }
                // Only the exact two-byte request 09 02 gets the VIN; with Vin null it falls
                // through to the refusal below.
                if (p[0] == 0x09 && p.Length == 2 && p[1] == 0x02 && Vin != null)
                {
                    byte[] ans = new byte[3 + Vin.Length];
                    // 0x49 is the mode plus 0x40 for a positive answer, then the PID and 01 as a
                    // single data item; a 17-character VIN makes a 20-byte frame.
                    ans[0] = 0x49; ans[1] = 0x02; ans[2] = 0x01;
                    // Only the low byte of each char is kept, so only ASCII comes through as
                    // written.
                    for (int i = 0; i < Vin.Length; i++) ans[3 + i] = (byte)Vin[i];
                    _rx.Enqueue(ans);
                    return;
                }
                _rx.Enqueue(new byte[] { 0x7F, p[0], 0x11 });
            }
        }

        // Mode 01, possibly several PIDs at once: every answered PID with its bytes, in request order.
        // Tick runs once for a request that asks for a data PID. Null when nothing was answered.
        private byte[] Data(byte[] request)
        {
            var ans = new List<byte>();
            // 0x41 is mode 01 plus 0x40, the positive answer's first byte.
            ans.Add(0x41);
            bool ticked = false;
            for (int i = 1; i < request.Length; i++)
            {
                int pid = request[i];
                byte[] frame;
                // Supported-list PIDs do not count as data PIDs, so a request for lists alone
                // never runs Tick.
                if (ObdPids.IsListPid(pid)) frame = (pid == 0 || Supported.Contains(pid)) ? ListOf(pid) : null;
                else
                {
                    // Tick runs before the Supported check, so a request for only unsupported data
                    // PIDs still advances the model once.
                    if (!ticked) { ticked = true; if (Tick != null) Tick(); }
                    frame = Supported.Contains(pid) ? Bytes(pid) : null;
                }
                if (frame != null) { ans.Add((byte)pid); ans.AddRange(frame); if (OnePidOnly) break; }
            }
            // One byte means no PID was answered; nothing is queued then, and the reader times out
            // rather than getting 7F.
            return ans.Count > 1 ? ans.ToArray() : null;
        }

        private byte[] ListOf(int from)
        {
            byte[] mask = new byte[4];
            // PID from+1 is the top bit of the first byte. From 0x00, PID 0x0C is bit index 11:
            // byte 1, value 0x10. PIDs above 0xFF are never listed.
            for (int pid = from + 1; pid <= from + 32 && pid <= 0xFF; pid++)
                if (Supported.Contains(pid) || ListedOnly.Contains(pid))
                    mask[(pid - from - 1) / 8] |= (byte)(1 << (7 - (pid - from - 1) % 8));
            return mask;
        }

        // The requested PID's bytes: every table row for the PID turns its reading back into raw through
        // the row's decode expression, clamped to the row's width. Sends can force the answer's length.
        private byte[] Bytes(int pid)
        {
            // Rows sharing a PID fill their own Offset within one answer, sized by the first
            // matching row's Bytes. A Supported PID with no row returns null.
            byte[] ans = null;
            for (int i = 0; i < _table.Length; i++)
            {
                ObdPid row = _table[i];
                if (row.Pid != pid) continue;
                if (ans == null) ans = new byte[row.Bytes];
                double x = Reading == null ? 0 : Reading(row);
                // A two-byte row tops out at 65535.
                double top = Math.Pow(256, row.Count) - 1;
                // A NaN reading or a flat expression gives raw 0. Readings outside the row's range
                // are clamped below.
                double v = _slope[i] == 0 || double.IsNaN(x) ? 0 : Math.Round((x - _zero[i]) / _slope[i]);
                long raw = (long)Math.Max(0, Math.Min(top, v));
                // The most significant byte goes first: raw 3000 over two bytes is 0x0B, 0xB8.
                for (int b = 0; b < row.Count; b++) ans[row.Offset + b] = (byte)(raw >> (8 * (row.Count - 1 - b)));
            }
            int as_;
            // A shorter forced length cuts off the tail, and a longer one pads with zero bytes.
            if (ans != null && _sends.TryGetValue(pid, out as_) && as_ != ans.Length)
            {
                byte[] fixed_ = new byte[as_];
                Array.Copy(ans, fixed_, Math.Min(as_, ans.Length));
                ans = fixed_;
            }
            return ans;
        }

        public byte[] Read(uint rxId, uint timeoutMs)
        {
            // rxId is ignored, and frames come back in the order they were queued.
            lock (_gate) { if (_rx.Count > 0) return _rx.Dequeue(); }
            // The sleep is capped at 2 s and runs outside the lock. A frame queued during it waits
            // for the next Read.
            System.Threading.Thread.Sleep((int)Math.Min(timeoutMs, 2000));
            return null; // nothing queued - a real port would have waited out the timeout the same way
        }
    }
}
