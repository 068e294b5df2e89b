using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

namespace ZendeRio
{
    /// <summary>
    /// OBD-II as an ECU in its own right: the mode 01 table (defs\obd-pids.txt, ObdPids) for any car.
    /// Selected with ecu_protocol=obd2 in settings.txt. On an OBD-II car:
    ///
    /// - the channels are the ones defs\obd-pids.txt defines, read through ObdLink;
    /// - every parameter that is not part of the OBD-II set is marked unsupported rather than being
    ///   polled for bytes the car was never asked about.
    ///
    /// Mode 01 only ever reads what the car produces anyway, and mode 09 PID 02 asks for its VIN once;
    /// no write reaches the car. CAN with 11-bit ids at 500 kbit/s only.
    /// </summary>
    public static class Obd
    {
        /// <summary>
        /// The 11-bit CAN ids for the engine ECU's physical request and for its reply.
        /// </summary>
        public const uint TxId = 0x7E0;
        public const uint RxId = 0x7E8;
        public const string Note = "this is an OBD-II session (ecu_protocol=obd2 in settings.txt): the car is read through the generic mode 01 PIDs in defs\\obd-pids.txt. The Subaru SSM2 channels - knock, DAM, boost, wastegate, the COBB RAM addresses, SI-DRIVE, custom_params - are not read. Remove the line, or set ecu_protocol=ssm2, to read a Subaru as before.";

        /// <summary>
        /// Empty until StartFrom loads defs\obd-pids.txt. Link, SimCar and Ready all use whatever
        /// it holds when they run.
        /// </summary>
        public static ObdPid[] Table = new ObdPid[0];
        public static string[] Problems = new string[0];

        /// <summary>True when the loaded settings ask for OBD-II.</summary>
        public static bool On { get; private set; }

        /// <summary>
        /// Without a say callback, an unrecognised ecu_protocol quietly means ssm2.
        /// </summary>
        public static bool Selected(Settings s) { return Selected(s, null); }

        public static bool Selected(Settings s, Action<string> say)
        {
            if (s == null) return false;
            // A missing or blank setting is ssm2. Case and surrounding spaces do not matter.
            string p = (s.Get("ecu_protocol", "ssm2") ?? "").Trim().ToLowerInvariant();
            if (p == "obd2") return true;
            if (p != "ssm2" && p.Length > 0 && say != null)
                say("ECU        ecu_protocol=" + p + " in settings.txt is neither ssm2 nor obd2 - taking ssm2, the Subaru path");
            return false;
        }

        /// <summary>
        /// Reads the OBD-II mode 01 table from <root>\defs\obd-pids.txt. False when ecu_protocol is not
        /// obd2; true otherwise.
        /// </summary>
        public static bool Start(Settings s, string root, Action<string> say)
        {
            return StartFrom(s, Path.Combine(Path.Combine(root, "defs"), "obd-pids.txt"), say);
        }

        public static bool StartFrom(Settings s, string pidFile, Action<string> say)
        {
            // A no-op, so the steps below never need to check say for null.
            if (say == null) say = delegate { };
            // Not OBD-II: Table, Problems and On are left as they were.
            if (!Selected(s, say)) return false;
            var problems = new List<string>();
            Table = ObdPids.Load(pidFile, problems);
            Problems = problems.ToArray();
            // Nothing here sets On back to false.
            On = true;

            // A PID the Subaru params file also names keeps its own wording and range.
            var raw = new HashSet<string>();
            foreach (ParamDef p in Params.Raw) raw.Add(p.Key);

            var keys = new HashSet<string>();
            var asked = new HashSet<string>();
            var runtime = new List<ParamDef>();
            foreach (ParamDef d in ObdPids.For(Table, null)) // every defined PID - supported-ness is not final yet
            {
                keys.Add(d.Key);
                // A key the Subaru params file already defines is left out of Runtime, so that
                // file's definition is the one used.
                if (!raw.Contains(d.Key)) runtime.Add(d);
            }
            ParamsExt.Runtime = runtime.ToArray();
            foreach (ObdPid row in Table)
            {
                // Several rows can share one PID, so the channel count said below can exceed this
                // PID count.
                asked.Add(row.Pid.ToString("X2"));
                // A range from the Subaru file or one already in CustomRange is not overwritten.
                if (raw.Contains(row.Key) || ParamsExt.CustomRange.ContainsKey(row.Key)) continue;
                double lo = row.Lo, hi = row.Hi;
                // If either bound is missing, DangerRule.Reach tries to work one out from the
                // decode. If it cannot, the row gets no range.
                if ((double.IsNaN(lo) || double.IsNaN(hi)) && !DangerRule.Reach(row.Def, out lo, out hi)) continue;
                // Equal or inverted bounds are dropped rather than stored.
                if (hi > lo) ParamsExt.CustomRange[row.Key] = new[] { lo, hi };
            }
            // First pass only: every defined channel counts as supported here. Ready narrows this
            // to what the car reports.
            foreach (ParamDef p in ParamSet.All) p.Supported = keys.Contains(p.Key);

            say("ECU        OBD-II (ecu_protocol=obd2 in settings.txt): " + keys.Count + " channels on " + asked.Count
                + " mode 01 PIDs from defs\\obd-pids.txt. Read-only: mode 01, and mode 09 PID 02 once for the VIN, are the only requests it sends.");
            say("           Not Subaru SSM2: no knock, DAM, boost, COBB RAM channels, SI-DRIVE or custom_params in this session. CAN with 11-bit ids at 500 kbit/s only - 29-bit ids, 250 kbit/s and K-line cars cannot be reached yet. Not yet proven on a car.");
            foreach (string w in Problems) say("           " + w);
            return true;
        }

        /// <summary>The link to hand an IEcuSession: OBD-II over one adapter, replies tolerated only from the car's ECU.</summary>
        public static IEcuLink Link(J2534Device dev, Action<string> log)
        {
            // Reads Table at call time, so StartFrom must run first or the link has no rows.
            return new ObdLink(dev, TxId, RxId, Table, log);
        }

        // Every PID the simulated car answers for.
        private static readonly int[] SimPids = {
            0x01, 0x03, 0x04, 0x05, 0x06, 0x07,
            0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x13, 0x15, 0x1C, 0x1F,
            0x21, 0x24, 0x2E, 0x2F, 0x30, 0x31, 0x33, 0x3C, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47,
            0x49, 0x4A, 0x4C, 0x51, 0x52, 0x5A, 0x5C,
        };

        /// <summary>
        /// A make believe OBD-II car, so the whole OBD-II stack from ObdLink down runs on a PC with no car
        /// and no J2534 pass thru on it - its readings follow PullModel, and a test overrides Reading,
        /// Sends, Has and Ahead on the car it gets back.
        /// </summary>
        public static ObdSimCar SimCar(PullModel model)
        {
            var car = new ObdSimCar(Table);
            car.Has(SimPids);
            // One clock per simulated car, started when the car is built.
            var running = Stopwatch.StartNew(); // run_time counts wall clock seconds whatever the rig asks
            // The model advances once per mode 01 request that asks for a data PID, not with wall
            // time.
            car.Tick = model.Update;
            car.Reading = delegate(ObdPid row) { return SimReading(model, running, row.Key); };
            return car;
        }

        public static IEcuLink SimLink(PullModel model, Action<string> log)
        {
            return new ObdLink(SimCar(model), TxId, RxId, Table, log)
            {
                Name = "SIMULATED OBD-II car - no vehicle attached",
                StandInVolts = 13.9,
            };
        }

        // The make believe ECU's reading of each PID, in the same units its defs\obd-pids.txt decode
        // expression turns the raw byte into. Anything not named here comes from PullModel.Value.
        private static double SimReading(PullModel m, Stopwatch running, string key)
        {
            switch (key)
            {
                case "fuel_press": return m.FuelPsi;
                case "ethanol": return 10.7;
                case "load_pct": return Math.Min(100, 14 + m.MafGs / 2.9);
                case "load_abs":
                    // This catches zero, negative and NaN rpm before the division.
                    if (!(m.Rpm > 0)) return 0;
                    // 20 g/s at 2400 rpm gives 20*60/2400*62 = 31, capped at 220.
                    return Math.Min(220, m.MafGs * 60.0 / m.Rpm * 62);
                case "lambda_cmd": return m.Tps > 50 ? 0.79 : 1.00;
                case "tps_abs":
                case "tps_abs_b": return 13 + m.Tps * 0.72;
                case "tps_cmd": return m.Tps;
                case "pedal_d": return 16 + m.Pedal * 0.62;
                case "pedal_e": return 8 + m.Pedal * 0.31;
                // At 14.7 AFR this is 3.3 V, and it scales in proportion to AFR.
                case "af_volts1": return m.Afr / 14.7 * 3.3;
                case "o2_b1s2": return 0.72;
                case "oil_temp_ecu": return 205;
                case "ambient_temp": return 77;
                case "cat_temp1": return 1150 + m.MafGs;
                case "ecu_volts": return 13.9;
                case "fuel_level": return 62;
                case "purge_cmd": return m.Tps > 50 ? 0 : 22;
                case "run_time": return running.Elapsed.TotalSeconds;
                case "clear_dist": return 1234;
                default: return m.Value(key);
            }
        }

        /// <summary>
        /// Once the car's ECU is known: builds the engine's Decoder from the table's channels this car
        /// supports, marks every other parameter unsupported, and says how many requests a cycle takes
        /// and which channels the car does not support. Throws when it supports none of them.
        /// </summary>
        public static void Ready(Engine e, ICollection<string> slowTier, Action<string> say)
        {
            if (say == null) say = delegate { };
            // A null Ecu supports nothing, so the throw below follows.
            EcuInfo info = e.Ecu;
            ParamDef[] defined = ObdPids.For(Table, info);
            var tier = new HashSet<string>();
            if (slowTier != null) foreach (string k in slowTier) tier.Add(k);
            // The slow tier is the caller's keys plus every row flagged Slow in the table.
            foreach (ObdPid row in Table) if (row.Slow) tier.Add(row.Key);

            var read = new HashSet<string>();
            int supported = 0;
            // Parameter ids, not keys, are collected, because derived expressions name their
            // inputs by id.
            foreach (ParamDef d in defined) if (info != null && info.Supports(d)) { read.Add(d.RrId); supported++; }
            // The throw comes before the engine's Decoder and note are replaced.
            if (supported == 0) throw new ObdException("the car answered OBD-II, and supports none of the " + defined.Length + " channels in defs\\obd-pids.txt that could be checked - there is nothing to read");

            var decoder = new Decoder(defined, DerivedFrom(read), info, true, tier); // GEAR decodes from the car's own supported list
            e.ExtendedNote = Note;
            e.Decoder = decoder;

            var present = new HashSet<string>();
            foreach (ParamDef d in decoder.Active) present.Add(d.Key);
            // Derived channels the Decoder kept count as supported too.
            foreach (ParamDef p in ParamSet.All) p.Supported = present.Contains(p.Key);

            var link = e.Link as ObdLink;
            // Without an ObdLink there is nothing to count, and both counts say 0.
            int fast = link == null ? 0 : link.RequestCount(decoder.FastAddresses);
            int slow = link == null ? 0 : link.RequestCount(decoder.Addresses);
            say(string.Format("{0} of {1} OBD-II channels supported by this car: {2} request(s) every cycle{3}", decoder.Active.Count, defined.Length, fast,
                (decoder.SlowCount > 0 && e.SlowEvery > 1 ? ", " + slow + " on one cycle in " + e.SlowEvery + " (" + decoder.SlowCount + " channels on the slow tier)" : "")));
            foreach (ObdPid row in Table)
                if (!present.Contains(row.Key)) { present.Add(row.Key); say(string.Format("   not supported: {0} (PID {1:X2})", row.Def.Label, row.Pid)); }
        }

        // The derived channels whose inputs are all being read - the params file's own rule for them,
        // judged against this car's supported set instead of the Subaru one.
        private static DerivedDef[] DerivedFrom(HashSet<string> ids)
        {
            var kept = new List<DerivedDef>();
            foreach (DerivedDef d in Params.Derived)
            {
                bool ok = true;
                // GEAR needs P8 and P9 (rpm and speed in the Subaru table).
                if (d.Expr == "GEAR") ok = ids.Contains("P8") && ids.Contains("P9");
                else
                {
                    string s = d.Expr;
                    for (int i = 0; i < s.Length && ok; i++)
                    {
                        // Text from a ':' up to the next ']' is skipped and never checked as an
                        // id.
                        if (s[i] == ':') { while (i < s.Length && s[i] != ']') i++; }
                        else if (!char.IsLetter(s[i])) continue;
                        else
                        {
                            int j = i;
                            while (j < s.Length && char.IsLetterOrDigit(s[j])) j++;
                            if (!ids.Contains(s.Substring(i, j - i))) ok = false;
                            i = j - 1;
                        }
                    }
                }
                if (ok) kept.Add(d);
            }
            return kept.ToArray();
        }
    }
}
