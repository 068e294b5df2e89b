using System.Collections.Generic;

namespace ZendeRio
{
    /// <summary>
    /// Seconds the engine has been running, stamped into a row that does not carry them yet: it starts
    /// counting at 400 rpm, stops below 200 rpm, and starts over when the time runs backwards.
    /// </summary>
    public class RunClock
    {
        public const string Key = "run_s";

        private double _since = double.NaN;
        private double _last = double.NaN;

        public void Reset()
        {
            _since = double.NaN;
            _last = double.NaN;
        }

        public void Stamp(IDictionary<string, double> values, double seconds)
        {
            double existing;
            // A row that already carries run_s keeps it. Only the time is remembered, so time
            // running backwards is still seen.
            if (values.TryGetValue(Key, out existing) && !double.IsNaN(existing))
            {
                _last = seconds;
                return;
            }
            if (!double.IsNaN(_last) && seconds < _last) Reset();
            _last = seconds;
            double rpm;
            // A row without rpm is left unstamped, and the running state is unchanged.
            if (!values.TryGetValue("rpm", out rpm) || double.IsNaN(rpm)) return;
            // Between 200 and 400 rpm the state holds. For example, a count started at 10 s stamps
            // a 300 rpm row at 25 s with 15.
            if (rpm >= 400.0)
            {
                if (double.IsNaN(_since)) _since = seconds;
            }
            else if (rpm < 200.0)
            {
                _since = double.NaN;
            }
            values[Key] = double.IsNaN(_since) ? 0.0 : seconds - _since;
        }
    }
}
