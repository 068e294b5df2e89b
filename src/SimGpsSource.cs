using System;
using System.Diagnostics;

namespace ZendeRio
{
    // Pure-simulation GPS used when no Dragy is attached.
    // Weak-warm-start personality: for the first 5 s after boot it reports isFixOK /
    // sats 8 / hAcc +/-21 ft and no speed, then 10 Hz / 14 sats / hAcc 4 /
    // speedFromPosition with speed taken from the engine model.
    public class SimGpsSource : IGpsSource, IDisposable
    {
        private const double WeakSeconds = 5.0; // weak-warm-start window after boot

        private readonly PullModel _model;
        /// <summary>
        /// Started at construction, so the weak window counts from when this source is created, not
        /// from the first read.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public SimGpsSource(PullModel model) { _model = model; }

        private bool Weak { get { return _clock.Elapsed.TotalSeconds < WeakSeconds; } }

        public NavPvt Latest
        {
            get
            {
                // Sample Weak once so every field in this frame agrees even if the 5 s mark passes
                // while it is built.
                bool weak = Weak;
                NavPvt n = NavPvt.Empty();
                n.FixType = 3; // 3D
                n.FixOk = true;
                n.Satellites = weak ? 8 : 14;
                n.HorizontalAccuracyFt = weak ? 21.0 : 4.0;
                n.HeadOnly = true;
                n.SpeedFromPosition = true;        // speedFromPosition ride-along
                n.Latitude = 28.000000; n.Longitude = -81.000000; // fixed synthetic basemap point
                n.ElevationFeet = 68.3;
                // Milliseconds since UTC midnight, e.g. 13:00:00 gives 46,800,000.
                n.TimeOfWeekMs = (uint)(DateTime.UtcNow.TimeOfDay.TotalMilliseconds);
                n.Utc = DateTime.UtcNow;
                n.Stamp = Stopwatch.GetTimestamp();

                // During the weak fix the engine sim is not reflected: GPS reads 0 mph.
                if (!weak)
                {
                    n.GroundSpeedMph = _model.Value("speed");
                    // 2.23694 mph is 1 m/s; below that the heading keeps whatever NavPvt.Empty()
                    // set.
                    if (n.GroundSpeedMph >= 2.23694) n.HeadingDegrees = 140.77; // heading valid once moving
                }
                return n;
            }
        }

        public bool Connected { get { return true; } }
        /// <summary>
        /// Freshness follows the 10 Hz rate, truncated to int.
        /// </summary>
        public double FreshSeconds { get { return DragyBleSource.FreshFor((int)Hz); } }
        public string Status
        {
            get
            {
                return Weak
                    ? "GPS: simulated - weak fix - 8 sats, +/-21 ft - no speed until open sky"
                    : "GPS: simulated - 10 Hz, 14 sats, speed from position";
            }
        }
        public double Hz { get { return 10.0; } }
        public int Battery { get { return 100; } }
        public string Describe() { return "simulated GPS (no Dragy attached): frame heads, speed from position, weak for the first 5 s"; }
        public void Dispose() { }
    }
}
