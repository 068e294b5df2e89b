using System;

namespace ZendeRio
{
    /// <summary>
    /// The check-engine light as the tach shows it: asked on connect and every 30 s, never in
    /// the middle of a pull (the read costs a poll cycle), and at once after CODES cleared codes.
    /// </summary>
    public class MilWatch
    {
        public const double EverySeconds = 30;
        /// <summary>At or above this throttle the read waits for the pull to end.</summary>
        public const double PullTps = 50;

        private double _due = double.NaN;

        public LampState State { get; private set; }
        public int Codes { get; private set; }
        public string LastRaw { get; private set; }

        /// <summary>True only when it called read.</summary>
        public bool Step(double tSec, double tps, Func<EcuStatus> read)
        {
            if (read == null) return false;
            if (!double.IsNaN(_due) && tSec < _due) return false;
            if (tps >= PullTps) return false;
            EcuStatus s;
            try { s = read(); } catch { s = null; }
            Note(s);
            _due = tSec + EverySeconds;
            return true;
        }

        /// <summary>Takes what the ECU said, wherever it was asked.</summary>
        public void Note(EcuStatus s)
        {
            if (s == null || !s.Read) { State = LampState.Unknown; return; }
            State = s.MilOn ? LampState.On : LampState.Off;
            Codes = s.DtcCount;
            LastRaw = s.Raw;
        }

        /// <summary>The next step asks again.</summary>
        public void Soon() { _due = double.NaN; }

        public void Reset()
        {
            _due = double.NaN;
            State = LampState.None;
            Codes = 0;
            LastRaw = null;
        }
    }
}
