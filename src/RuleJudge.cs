using System;
using System.Collections.Generic;

namespace ZendeRio
{
    // The live danger judge: tests the danger rules against each fresh sample, keeping just
    // enough recent readings for a rule's IF conditions to be tested across the lag window.
    public class RuleJudge
    {
        // A condition that is none but an earlier test of the same reading was that long ago is
        // not still true, so a reading that has gone quiet for longer than this stops holding up
        // a rule its own earlier test used to make.
        public const double MaxGapSeconds = 0.5;

        private readonly RunClock _run = new RunClock();

        // How far back a condition must have held when the rule's own channel is a lagging one.
        // NaN keeps the logged value (AuxDefs.LagSeconds)
        public double LagSeconds = double.NaN;

        // The channels whose logged value is taken one sample behind the others. Replaceable,
        // so that a rule's own window can be tested without loading any channel definitions.
        public Func<string, bool> Lagging = delegate (string key) { return AuxDefs.Is(key); };

        private double Lag { get { return double.IsNaN(LagSeconds) ? AuxDefs.LagSeconds : LagSeconds; } }

        // Recent samples, oldest first, each stamped with the run time it was taken at and
        // holding its own copy of the values
        private readonly List<KeyValuePair<double, Dictionary<string, double>>> _history = new List<KeyValuePair<double, Dictionary<string, double>>>();

        public void Reset()
        {
            _run.Reset();
            _history.Clear();
            _last = double.NaN;
        }

        public int HistoryCount { get { return _history.Count; } }

        // The time the sample before this one was taken, NaN before any was - a sample whose
        // time has not moved replaces the one before it
        private double _last = double.NaN;

        // Judges one fresh sample and returns the rules it gives a warning for.
        //
        // values: every channel that fresh sample carried, keyed by their definition name - what
        // a rule and its IF conditions read.
        // seconds: when this sample was taken, in the run's own clock.
        public List<DangerRule> Judge(IList<DangerRule> rules, Dictionary<string, double> values, double seconds)
        {
            // A clock that went backwards starts a new run, so nothing held from before it counts
            if (!double.IsNaN(_last) && seconds < _last) _history.Clear();
            // Stamped before the copy below, so whatever Stamp puts in values is filed too.
            _run.Stamp(values, seconds);
            // A copy, so later changes to the caller's dictionary do not alter what was held.
            KeyValuePair<double, Dictionary<string, double>> filed = new KeyValuePair<double, Dictionary<string, double>>(seconds, new Dictionary<string, double>(values));
            // A sample at the same time as the last one replaces it, so the window holds one
            // reading per time stamp.
            if (!double.IsNaN(_last) && seconds == _last && _history.Count > 0) _history[_history.Count - 1] = filed;
            else _history.Add(filed);
            _last = seconds;

            // Keeps back to the newest reading at or behind the window's start [now - Lag] and
            // no further, so the history cannot outgrow the window
            double start = seconds - Lag;
            int first = 0;
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                // The kept reading is the newest one at or before start, so the window's start
                // stays covered. With a 1 s lag and samples at 0.0, 0.4, 0.8 and 1.2, a sample at
                // 1.6 gives start 0.6 and drops only 0.0. If no reading is that old, all are kept.
                if (_history[i].Key <= start) { first = i; break; }
            }
            if (first > 0) _history.RemoveRange(0, first);

            List<DangerRule> alarms = new List<DangerRule>();
            // With no rules the sample is still filed, so the history stays current.
            if (rules == null) return alarms;
            foreach (DangerRule rule in rules)
            {
                if (!rule.Fires(values)) continue;
                // IF states what must ALSO hold: for a lagging channel it must have held over
                // the whole window, not just in the latest sample
                if (rule.Ifs.Count > 0 && Lagging(rule.Key) && !HeldOverLag(rule, start)) continue;
                alarms.Add(rule);
            }
            return alarms;
        }

        // Whether every IF condition held for the whole window - from the newest reading at or
        // behind [start] through every reading since. A condition whose channel is missing from
        // a reading does not hold
        private bool HeldOverLag(DangerRule r, double start)
        {
            int first = -1;
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                KeyValuePair<double, Dictionary<string, double>> p = _history[i];
                // The 1e-9 lets a reading that sits exactly on start count despite rounding in
                // seconds - Lag.
                if (p.Key <= start + 1e-9) { first = i; break; }
            }
            // No reading reaches back to start yet, as just after Reset or a backward clock. A
            // lagging rule with IFs cannot fire until the history spans the lag.
            if (first < 0) return false;
            // A reading further behind the window's start than MaxGapSeconds says the channels
            // went quiet, so the condition is not taken as having held across that gap
            if (start - _history[first].Key > MaxGapSeconds) return false;
            for (int j = first; j < _history.Count; j++)
            {
                Dictionary<string, double> v = _history[j].Value;
                foreach (DangerRule.Cond c in r.Ifs) if (!c.Holds(v)) return false;
            }
            return true;
        }
    }
}
