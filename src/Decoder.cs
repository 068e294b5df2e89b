using System;
using System.Collections.Generic;

namespace ZendeRio
{
    // Turns a raw A8 00 reply into named parameter values using the parameter
    // and derived-sensor definitions.
    public class Decoder
    {
        private readonly ParamDef[] _raw;
        private readonly DerivedDef[] _derived;
        public readonly int[] Addresses;
        public readonly int[] FastAddresses;

        /// <summary>
        /// With no slow keys, every supported parameter is read on every cycle.
        /// </summary>
        public Decoder(ParamDef[] raw, DerivedDef[] derived, EcuInfo info, bool honourBitmap)
            : this(raw, derived, info, honourBitmap, null) { }

        private readonly List<ParamDef> _active = new List<ParamDef>();
        private readonly List<ParamDef> _fast = new List<ParamDef>();

        // The last value of every parameter and derived sensor, carried between reads.
        // Parameters read less often than the whole log are read when their turn comes
        // and reported from this in between; a cycle that does not read them must not
        // clear their column.
        private readonly Dictionary<string, double> _carry = new Dictionary<string, double>();
        /// <summary>
        /// Keyed by RrId, the names the derived expressions refer to.
        /// </summary>
        private readonly Dictionary<string, double> _carryRr = new Dictionary<string, double>();

        // slowKeys: parameters read less often than the whole log. They are decoded and
        // held, but left out of the reads that come back at full speed.
        public Decoder(ParamDef[] raw, DerivedDef[] derived, EcuInfo info, bool honourBitmap, ICollection<string> slowKeys)
        {
            _raw = raw; _derived = derived;
            var addrs = new List<int>();
            var fastAddrs = new List<int>();
            foreach (var p in raw)
            {
                // Extended parameters count as supported only when the ECU accepts the extended set.
                p.Supported = info == null || (p.Extended ? info.ExtendedOk : (!honourBitmap || info.Supports(p)));
                if (!p.Supported) continue;
                _active.Add(p);
                // Each parameter takes Length consecutive addresses in definition order. Decode
                // walks the reply in this same order.
                for (int i = 0; i < p.Length; i++) addrs.Add(p.Address + i);
                // Slow parameters stay in Addresses but are left out of FastAddresses.
                if (slowKeys == null || !slowKeys.Contains(p.Key))
                {
                    _fast.Add(p);
                    for (int i = 0; i < p.Length; i++) fastAddrs.Add(p.Address + i);
                }
            }
            Addresses = addrs.ToArray();
            FastAddresses = fastAddrs.ToArray();
        }

        public IList<ParamDef> Active { get { return _active; } }
        public IList<ParamDef> Fast { get { return _fast; } }
        public int SlowCount { get { return _active.Count - _fast.Count; } }

        public Sample Decode(byte[] data) { return Decode(data, false); }

        public Sample Decode(byte[] data, bool fastOnly)
        {
            var s = new Sample();
            var rr = new Dictionary<string, double>();
            var vars = new Dictionary<string, double>();
            int off = 0;
            // data must follow FastAddresses when fastOnly, and Addresses otherwise. off walks it
            // parameter by parameter.
            foreach (var p in (fastOnly ? _fast : _active))
            {
                if (p.Kind == 1)
                {
                    // Kind 1 is a 4-byte float sent high byte first, reversed here for
                    // BitConverter on a little-endian machine.
                    var b = new byte[] { data[off + 3], data[off + 2], data[off + 1], data[off] };
                    off += 4;
                    vars["x"] = BitConverter.ToSingle(b, 0);
                }
                else
                {
                    long raw = 0;
                    // Big-endian integer: bytes 12 34 give 0x1234 = 4660.
                    for (int i = 0; i < p.Length; i++) raw = (raw << 8) | data[off++];
                    vars["x"] = raw;
                }
                double v = Expr.Eval(p.Expr, vars);
                s.Values[p.Key] = v;
                rr[p.RrId] = v;
                _carry[p.Key] = v;
                _carryRr[p.RrId] = v;
            }
            // A reading that did not take this cycle holds its last value rather than
            // dropping out, so the columns stay the same from row to row.
            if (fastOnly)
            {
                // Only a fast read needs filling in; a full read sets every active parameter
                // itself.
                foreach (var pair in _carry)
                    if (!s.Values.ContainsKey(pair.Key)) s.Values[pair.Key] = pair.Value;
                foreach (var pair in _carryRr)
                    if (!rr.ContainsKey(pair.Key)) rr[pair.Key] = pair.Value;
            }
            foreach (var d in _derived)
            {
                if (d.Expr == "GEAR")
                {
                    // Gear has no expression: it is estimated from RPM and road speed.
                    double r, v;
                    // With either input missing, the gear is left out of the sample.
                    if (rr.TryGetValue("P8", out r) && rr.TryGetValue("P9", out v))
                        s.Values[d.Key] = Gear.Estimate(r, v);
                    continue;
                }
                try
                {
                    // Derived expressions see only parameter values, not other derived values. A
                    // missing id drops the sensor. A NaN or infinite result is left out.
                    double v = Expr.Eval(d.Expr, rr);
                    if (!double.IsNaN(v) && !double.IsInfinity(v)) s.Values[d.Key] = v;
                }
                catch (KeyNotFoundException) { }
            }
            return s;
        }
    }
}
