using System;

namespace ZendeRio {
    // One acceleration run: when it was recorded, where it came from and its times.
    public class PerfRun {
        // The run's own times and trap speeds; NaN where the run did not produce one.
        public double T60 = Double.NaN, T100 = Double.NaN, T60ft = Double.NaN,
            TEighth = Double.NaN, TQuarter = Double.NaN,
            TrapEighth = Double.NaN, TrapQuarter = Double.NaN;

        // Launch throttle and density altitude, when known.
        public double LaunchThrottle = Double.NaN, DaFt = Double.NaN;
        public string DaSource = "";

        /// <summary>
        /// True when at least one time exists. Trap speeds, launch throttle or density altitude
        /// alone do not count.
        /// </summary>
        public bool Any {
            get { return !Double.IsNaN(T60) || !Double.IsNaN(T100) || !Double.IsNaN(T60ft)
                     || !Double.IsNaN(TEighth) || !Double.IsNaN(TQuarter); }
        }

        /// <summary>
        /// Local time at the moment the object is created, unless set afterwards.
        /// </summary>
        public DateTime When = DateTime.Now;
        public string Source = "?";
        public double PeakMph;
        public double Seconds;
    }

    // One number a run produced, with how it is labelled and which way is better.
    public class PerfMetric {
        public readonly string Key;
        public readonly string Label;
        public readonly string Units;
        public readonly bool LowerIsBetter;
        readonly Func<PerfRun, double> _read;

        public PerfMetric(string key, string label, string units, bool lower, Func<PerfRun, double> read) {
            Key = key; Label = label; Units = units; LowerIsBetter = lower; _read = read;
        }

        /// <summary>
        /// A null run gives NaN, the same as a metric the run did not produce.
        /// </summary>
        public double Of(PerfRun r) { return r == null ? Double.NaN : _read(r); }
    }
}
