using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ZendeRio {
 public class PerfMeter {
  /// <summary>
  /// 5280 ft / 3600 s per mph.
  /// </summary>
  const double MphToFtPerSec = 1.46666667;
  const double EighthFt = 660.0, QuarterFt = 1320.0, SixtyFt = 60.0;

  public double RolloutFt = 0;   // 0 = standing start; measured on the track
  // how long after launch (or after a roll's start speed) the throttle is watched for the launch gate
  public const double LaunchWindow = 1.5;
  public double MinThrottle = 75; // a run counts only if the throttle was at least here while launching (improper launch gate); 0 = count anything
  public const string SourceGps = "GPS";
  public const string SourcePosition = "GPS from position"; // speed worked out from GPS positions
  public const string SourceEcu = "ECU";
  public const double MaxMph = 350;    // a "speed" above this is not a car
  public const double MaxMarkGap = 0.25; // no mark accepted from a feed gap wider than this
  public const double ArmSeconds = 0.5; // stopped this long before launch is measured
  public const double CommitMph = 5;    // a run is averaged only once this speed has been reached

  public class Roll { // a speed-carried run, From to To mph (e.g. 60-130 clears the boost)
   public readonly string Key, Label;
   public readonly double From, To;
   public double Last = double.NaN, Best = double.NaN;
   public double StartedAt = double.NaN;
   public double LaunchThrottle = double.NaN;
   public Roll(string key, string label, double from, double to) { Key = key; Label = label; From = from; To = to; }
  }
  public readonly Roll[] Rolls = new[] {new Roll("r60130","60 - 130 mph",60,130), new Roll("r40100","40 - 100 mph",40,100)};

  public double Mph, PeakMph;
  public bool Running;
  public PerfRun Last, Current, Ignored;
  public string Status = "waiting for a standstill";
  public readonly Dictionary<string,double> Best = new Dictionary<string,double>();

  readonly object _lock = new object();
  readonly string _path;
  readonly string _csvPath;
  string _prevSource;  // the feed this window's marks belong to
  double _prevT = double.NaN, _prevV = double.NaN;
  double _dist, _prevDist;       // wheel rollout, ft, and the rollout to the end of the last sample
  bool _armed;
  double _stillSince = double.NaN;
  double _slowSince = double.NaN;
  double _launchThrottle = double.NaN;
  double _launchT, _rolloutT;
  int _savePending;
  string _sticky;                // the last not-counted reason, kept for the page

  public void Snapshot(out PerfRun last, out Dictionary<string,double> best, out double mph, out bool running, out string status) {
   lock (_lock) {
    // Best is copied, so callers can read it outside the lock; Last is handed out as is.
    last = Last; best = new Dictionary<string,double>(Best); mph = Mph; running = Running; status = Status;
   }
  }

  public void ResetBests() {
   lock (_lock) {
    Best.Clear();
    foreach (var x in Rolls) { x.Best = double.NaN; x.Last = double.NaN; }
    Last = null;
    Save();
   }
  }

  // a second streamer profile keeps its own bests and its own log - they do not mix with the stock one's numbers
  public readonly string Kind;
  public PerfMeter(string dir) : this(dir, null) { }
  public PerfMeter(string dir, string kind) {
   var tag = string.IsNullOrEmpty(kind) ? "" : "-" + kind;
   Kind = kind;
   _path = Path.Combine(dir, "perf" + tag + ".txt");
   _csvPath = Path.Combine(dir, "logs", "perf" + tag + ".csv");
   Load();
  }

  // ---- the run ----
  public void Add(double t, double mph, string source) { Add(t, mph, source, double.NaN); }
  public void Add(double t, double mph, string source, double throttle) { Add(t, mph, source, throttle, double.NaN, ""); }
  public void Add(double t, double mph, string source, double throttle, double daFt, string daSource) {
   if (double.IsNaN(t) || double.IsNaN(mph)) return;
   if (mph < 0) return;               // a "speed" below standstill is not a speed - some streamers publish a signed throttle there
   if (mph > MaxMph) return;          // a "speed" above this is not a car
   lock (_lock) {
    // A repeated timestamp from the same feed only updates the shown speed; nothing is counted
    // twice.
    if (t == _prevT && source == _prevSource) { Mph = mph; return; }   // already counted
    Mph = mph;
    double pt = _prevT, pv = _prevV; string prevSource = _prevSource;
    _prevT = t; _prevV = mph; _prevSource = source;
    // every delta and run here was measured between two samples that belong in one feed -
    // swap feeds and those are two instruments; that joint is a figure nobody measured
    // a launch is one cadence end to end - after a jump in the samples the two legs are not the same measure, so it is not counted
    bool feedSwap = prevSource != null && source != prevSource && (!IsGps(prevSource) || !IsGps(source));
    // Any break in the feed ends a run in flight: no earlier sample, a switch to or from the ECU,
    // time standing still or going backwards, or more than 1 s between samples. Roll starts are
    // cleared too, and the standstill clock restarts only if this sample is already below 1 mph.
    if (double.IsNaN(pt) || feedSwap || t <= pt || t - pt > 1.0) {
     if (Running) { _sticky = feedSwap ? "not counted - the speed source changed mid-run (" + prevSource + " to " + source + ")" : "run dropped - a gap in the speed data"; Status = _sticky; }
     Running = false; Current = null;
     foreach (var x in Rolls) { x.StartedAt = double.NaN; x.LaunchThrottle = double.NaN; }
     _stillSince = (mph < 1.0) ? t : double.NaN;
     return;
    }
    bool wide = t - pt > MaxMarkGap;   // speed marks between two samples this far apart are not measured - only the launch end watched
    Rolling(pt, pv, t, mph, throttle, wide);
    if (!Running) {
     // The meter arms after ArmSeconds below 1 mph without a break.
     if (mph < 1.0) { if (double.IsNaN(_stillSince)) _stillSince = t; if (t - _stillSince >= ArmSeconds) _armed = true;
                      Status = _sticky ?? (_armed ? "ready - launch when you are" : "waiting for a steady standstill"); }
     else _stillSince = double.NaN;
     // A launch needs the meter to be armed and this very step to cross 1 mph.
     if (_armed && pv < 1.0 && mph >= 1.0) {
      _armed = false;
      // Arming is used up here, so after a missed launch the car must stand still for ArmSeconds
      // again.
      if (wide) { _sticky = "launch missed - the speed data dropped out as the car moved off"; Status = _sticky; return; }   // the launch itself is not one clock - never start a run from it
      Current = new PerfRun(); Current.Source = source; Current.DaFt = daFt; Current.DaSource = daSource ?? ""; Running = true;
      _dist = 0; _prevDist = 0; PeakMph = 0; _launchThrottle = throttle; _sticky = null; _slowSince = double.NaN;
      // the instant the car left the line, by speed interpolation between the last two samples
      _launchT = pt + (1.0 - pv) / Math.Max(1e-6, mph - pv) * (t - pt);
      _rolloutT = 0;
      Status = "launched";
     }
     if (!Running) return;
    } else if (mph < 1.0 && PeakMph < CommitMph) {
     // rolled back to a standstill without ever launching - not a run
     Running = false; Current = null; _armed = true; _stillSince = t; Status = _sticky ?? "ready - launch when you are"; return;
    }
    if (source == SourcePosition) Current.Source = SourcePosition;   // a GPS-position run must not carry the ECU's exhaust DA and wind
    _prevDist = _dist;
    // Trapezoid distance. For example, 30 then 40 mph over 0.1 s adds 35 * 1.4667 * 0.1, about
    // 5.13 ft.
    _dist += ((pv + mph) / 2.0) * MphToFtPerSec * (t - pt);     // no wheel travel before launch
    double tt = t - _launchT;
    // On the first sample after launch pt is before _launchT, so tp is negative; the
    // interpolations below still work on that span.
    double tp = pt - _launchT;
    if (mph > PeakMph) PeakMph = mph;
    Current.PeakMph = PeakMph;
    // Only the first LaunchWindow seconds after launch count, and the hardest throttle in them is
    // kept.
    if (tt <= LaunchWindow && !double.IsNaN(throttle))
     if (double.IsNaN(_launchThrottle) || throttle > _launchThrottle) _launchThrottle = throttle;   // hardest throttle seen during the trigger window (improper launch gate)
    Current.LaunchThrottle = _launchThrottle;
    Current.Seconds = tt;
    // rollout: once the car has moved RolloutFt off the line the launch clock stops - later marks count from here
    if (RolloutFt > 0 && _rolloutT == 0) {
     double ro = double.NaN;
     DistMark(ref ro, RolloutFt, _prevDist, _dist, tp, tt, pv, mph);
     // A rollout crossing inside a wide step drops the whole run.
     if (!double.IsNaN(ro)) { if (wide) {
                               Running = false; Current = null; _sticky = "not counted - the speed data dropped out in the rollout"; Status = _sticky; return; }   // the distances between the marks would smear across the gap - never saved
                              _rolloutT = ro; }
    }
    // A mark is only taken where this one step crosses it. A mark crossed inside a wide gap stays
    // empty for the rest of the run.
    if (!wide) {
     Mark(ref Current.T60, SixtyFt, pv, mph, tp, tt);
     Mark(ref Current.T100, 100, pv, mph, tp, tt);
     double qpd = _prevDist, qd = _dist;
     // _dist counts from the launch, so distance marks sit RolloutFt further out. Finish takes the
     // rollout time off them.
     DistMark(ref Current.T60ft, SixtyFt + RolloutFt, qpd, qd, tp, tt, pv, mph);
     double trap;
     if (DistMark(ref Current.TEighth, EighthFt + RolloutFt, qpd, qd, tp, tt, pv, mph, out trap)) Current.TrapEighth = trap;
     if (DistMark(ref Current.TQuarter, QuarterFt + RolloutFt, qpd, qd, tp, tt, pv, mph, out trap)) Current.TrapQuarter = trap;
    }

    Status = string.Format(CultureInfo.InvariantCulture, "run: {0:0.0} s, {1:0} mph, {2:0} ft", tt, mph, _dist);
    // a run ends once it is past the quarter and the speed falls well off the peak, or once the speed
    // has stayed below 2 mph for over a second
    bool trapDone = !double.IsNaN(Current.TQuarter) && mph < PeakMph - 5.0;
    if (mph < 2.0) { if (double.IsNaN(_slowSince)) _slowSince = t; if (t - _slowSince > 1.0) trapDone = true; } else _slowSince = double.NaN;
    if (tt > 90) trapDone = true;       // no run is 90 s long
    if (trapDone) Finish();
   }
  }

  static bool IsGps(string source) { return source == SourceGps || source == SourcePosition; } // both GPS sources count as one instrument
  // the speed source the feed is on right now - read by the operator, so a streamer that stops publishing GPS can be caught while the car is at a standstill
  public string FeedSource { get { lock (_lock) { return _prevSource; } } }

  // each roll-out arms the instant it crosses its start and is booked when it crosses its end
  void Rolling(double pt, double pv, double t, double v, double throttle, bool wide) {
   foreach (var r in Rolls) {
    if (double.IsNaN(r.StartedAt)) {   // arm the instant the car crosses the start speed, not a whole sample later
     // The roll starts where speed crosses From. For example, 58 mph at 5.0 s and 62 mph at 5.1 s
     // start 60-130 at 5.05 s. It never arms from a wide step.
     if (!wide && pv < r.From && v >= r.From) { r.StartedAt = pt + (r.From - pv) / Math.Max(1e-6, v - pv) * (t - pt); r.LaunchThrottle = throttle; }
    } else {
     if (t - r.StartedAt <= LaunchWindow && !double.IsNaN(throttle)) // the hardest throttle inside the window counts
      if (double.IsNaN(r.LaunchThrottle) || throttle > r.LaunchThrottle) r.LaunchThrottle = throttle;
     // There is 2 mph of slack. A dip to 58.5 mph keeps a 60 mph start; a drop below 58 mph clears
     // it.
     if (v < r.From - 2.0) r.StartedAt = double.NaN;   // fell back below the start speed - stale start, wait for the next crossing
     else if (pv < r.To && v >= r.To) {
      double et = pt + (r.To - pv) / Math.Max(1e-6, v - pv) * (t - pt);   // exact crossing, by the same speed interpolation the other roll-outs use
      double dt = et - r.StartedAt;
      // The start is cleared whether or not the time is booked, so a wide or gated crossing needs
      // a fresh start crossing.
      r.StartedAt = double.NaN;
      if (!wide && dt > 0 && !Gated(r.LaunchThrottle)) {
       r.Last = dt;
       if (double.IsNaN(r.Best) || r.Last < r.Best) { r.Best = r.Last; Save(); }
      }
     }
    }
   }
  }
  /// <summary>
  /// The slot fills once, on an upward crossing inside this step; a step that starts at or above
  /// the mark sets nothing.
  /// </summary>
  static void Mark(ref double slot, double mark, double v0, double v1, double t0, double t1) {
   if (!double.IsNaN(slot)) return;
   if (v0 >= mark || v1 < mark) return;
   slot = t0 + (mark - v0) / Math.Max(1e-6, v1 - v0) * (t1 - t0);
  }
  static bool DistMark(ref double slot, double mark, double d0, double d1, double t0, double t1, double v0, double v1) {
   double trap;
   return DistMark(ref slot, mark, d0, d1, t0, t1, v0, v1, out trap);
  }
  /// <summary>
  /// This returns true only when it fills the slot. The trap speed is linear in the same fraction
  /// of the distance step.
  /// </summary>
  static bool DistMark(ref double slot, double mark, double d0, double d1, double t0, double t1, double v0, double v1, out double trap) {
   trap = double.NaN;
   if (!double.IsNaN(slot)) return false;
   if (d0 >= mark || d1 < mark) return false;
   // the time and speed at the instant the car reaches the mark
   double f = (mark - d0) / Math.Max(1e-6, d1 - d0);
   slot = t0 + f * (t1 - t0);
   trap = v0 + f * (v1 - v0);
   return true;
  }
  void Finish() {
   Running = false;
   PerfRun r = Current; Current = null; Status = "ready - launch when you are";
   if (r == null || !r.Any) return;
   // Off clamps at 0, so a mark reached before the end of the rollout logs as 0.
   if (_rolloutT > 0) {               // times in the log are read from the line - subtract the rollout time where the rollout is known (distances conservatively stay as recorded)
    Off(ref r.T60); Off(ref r.T100); Off(ref r.T60ft); Off(ref r.TEighth); Off(ref r.TQuarter);
   }
   // A gated run is kept only in Ignored. It changes no best and writes no CSV row.
   if (Gated(r.LaunchThrottle)) {
    _sticky = string.Format(System.Globalization.CultureInfo.InvariantCulture, "not counted - launched at {0:0}% throttle (needs {1:0}%)", r.LaunchThrottle, MinThrottle);
    Status = _sticky;
    Ignored = r;
    return;
   }
   _sticky = null;
   Last = r;
   foreach (var m in Metrics) {
    double v = m.Of(r);
    if (double.IsNaN(v)) continue;
    double cur; bool had = Best.TryGetValue(m.Key, out cur);
    // Times keep the lowest value and traps the highest. A metric the run never reached is
    // skipped, so an older best stands.
    if (!had || (m.LowerIsBetter ? v < cur : v > cur)) Best[m.Key] = v;
   }
   Save();
   Append(r);
  }
  void Off(ref double v) { if (!double.IsNaN(v)) v = Math.Max(0, v - _rolloutT); }

  /// <summary>
  /// The gate is off when MinThrottle is 0. A run with no throttle reading is never gated. For
  /// example, 60% against a 75% gate is gated.
  /// </summary>
  bool Gated(double launchThrottle) {
   // all times and trap speeds require an honest launch - a throttle that never reached the gate counts nothing
   return MinThrottle > 0 && !double.IsNaN(launchThrottle) && launchThrottle < MinThrottle;
  }

  public void SnapshotRolls(out string[] labels, out double[] last, out double[] best) {
   lock (_lock) { labels = new string[Rolls.Length]; last = new double[Rolls.Length]; best = new double[Rolls.Length];
    for (int i = 0; i < Rolls.Length; i++) { labels[i] = Rolls[i].Label; last[i] = Rolls[i].Last; best[i] = Rolls[i].Best; } }
  }

  // called when the feed stops - a run in flight is lost (better that than a number)
  public void Abandon() {
   lock (_lock) {
    Running = false; Current = null; _armed = false;
    foreach (var r in Rolls) r.StartedAt = double.NaN;
    _sticky = null; Status = "run discarded - come to a stop to arm again";
   }
  }
  // ---- bests file: plain "key = number" ----
  void Load() {
   try {
    if (!File.Exists(_path)) return;
    foreach (var raw in File.ReadAllLines(_path)) {
     string line = raw.Trim();
     if (line.Length == 0 || line.StartsWith("#")) continue;
     int eq = line.IndexOf('=');
     if (eq <= 0) continue;
     double v;
     string key = line.Substring(0, eq).Trim();
     // Values are read in invariant culture. Lines that do not parse are skipped, and roll keys go
     // to their Roll, not to Best.
     if (!double.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
     bool roll = false;
     foreach (var x in Rolls) if (x.Key == key) { x.Best = v; roll = true; }
     if (!roll) Best[key] = v;
    }
   } catch { }
  }
  readonly object _saveLock = new object();   // one writer at a time, always writing the current map
  void Save() {
   // Saves are coalesced. If a save is already waiting, that save reads the map when it runs and
   // picks this change up.
   if (Interlocked.Exchange(ref _savePending, 1) == 1) return;
   // the text is built under the lock, but the write is not: a filter driver opening a file
   // can hold up a save by tenths of a second, and every run ends inside the lock the meter
   // thread uses for every sample.
   // one writer at a time so an older text cannot be written after a newer one.
   // a thread that could not be started would lose the save - the pending flag is reopened and the save written inline
   try { new System.Threading.Thread(SaveNow) { Name = "perf save", IsBackground = false }.Start(); }
   catch { Interlocked.Exchange(ref _savePending, 0); SafeFile.Write(_path, BestsText()); }
  }
  void SaveNow() {
   lock (_saveLock) {
    // The flag is cleared before the text is built, so a change made after this point starts
    // another save, which waits on _saveLock.
    Interlocked.Exchange(ref _savePending, 0);
    string text; lock (_lock) text = BestsText();
    SafeFile.Write(_path, text);
   }
  }
  // the bests file carries its own instructions
  string BestsText() {
   var sb = new StringBuilder();
   sb.AppendLine("# RPM Tuner Log - best performance numbers. Delete a line to forget it,");
   sb.AppendLine("# or use RESET BESTS on the performance page.");
   // Values are written to three decimals at most, e.g. 4.1234 becomes 4.123, in invariant culture
   // so Load reads them back.
   foreach (var kv in Best) sb.AppendLine(kv.Key + " = " + kv.Value.ToString("0.###", CultureInfo.InvariantCulture));
   foreach (var r in Rolls) if (!double.IsNaN(r.Best)) sb.AppendLine(r.Key + " = " + r.Best.ToString("0.###", CultureInfo.InvariantCulture));
   return sb.ToString();
  }
  // ---- run log: one CSV row per measured run ----
  public const string CsvHeader = "When,Source,0-60 (s),0-100 (s),60 ft (s),1/8 (s),1/8 trap (mph),1/4 (s),1/4 trap (mph),Peak (mph),DA (ft),DA source";
  readonly List<string> _unsaved = new List<string>();   // rows a locked file refused, tried again at the next save - never dropped silently
  bool _unsavedTold;                  // the operator is told once per locked stretch - the page text catches the rest
  void Append(PerfRun r) {
   var inv = CultureInfo.InvariantCulture;
   // the row is added to the list and the whole list written - a locked file keeps the rows for the next try
   _unsaved.Add(string.Join(",", new[] {
    r.When.ToString("yyyy-MM-dd HH:mm:ss"), r.Source,
    N(r.T60), N(r.T100), N(r.T60ft), N(r.TEighth), N(r.TrapEighth), N(r.TQuarter), N(r.TrapQuarter),
    r.PeakMph.ToString("0.0", inv), double.IsNaN(r.DaFt) ? "" : r.DaFt.ToString("0", inv), (r.DaSource ?? "").Replace(',', ' ') }));
   // The name is set before the try, so the failure text always names a file.
   string csv = Path.GetFileName(_csvPath);
   try {
    string csvPath = CsvPathForAppend(); csv = Path.GetFileName(csvPath);
    Directory.CreateDirectory(Path.GetDirectoryName(csvPath));
    bool fresh = !File.Exists(csvPath);
    using (var w = new StreamWriter(csvPath, true, new UTF8Encoding(false))) {
     if (fresh) w.WriteLine(CsvHeader);
     // All waiting rows are written in one go. On failure they stay in _unsaved for the next run.
     foreach (var row in _unsaved) w.WriteLine(row);
    }
    _unsaved.Clear();
    _unsavedTold = false;
   } catch (Exception ex) {
    // The list keeps at most 100 rows, dropping the oldest first.
    if (_unsaved.Count > 100) _unsaved.RemoveAt(0);   // bound the wait - a file locked for hours is an extra to look at, not memory that grows forever
    _sticky = "run NOT saved to " + csv + ": " + LogFile.Friendly(ex);
    Status = _sticky;      // on the page now, not after a timeout
    // one message per locked stretch
    if (_unsavedTold) return; _unsavedTold = true;
    var failed = SafeFile.Failed;
    if (failed != null) { try { failed("could not save a run to " + csv + ": " + ex.Message + " - it is kept and written with the next run that can be"); } catch { } }
   }
  }
  // the first file of the numbered series that does not exist yet or whose first line is this header
  string CsvPathForAppend() {
   string dir = Path.GetDirectoryName(_csvPath), baseName = Path.GetFileNameWithoutExtension(_csvPath);
   // Files are tried in order: perf.csv, perf-2.csv up to perf-99.csv. A file whose first line is
   // another header, or an empty file, is passed over. After 99 a timestamped name is used.
   for (int i = 1; i < 100; i++) {
    string p = (i == 1) ? _csvPath : Path.Combine(dir, baseName + "-" + i + ".csv");
    if (!File.Exists(p)) return p;
    string first; using (var rd = new StreamReader(p)) first = rd.ReadLine();
    if (first == CsvHeader) return p;
   }
   return Path.Combine(dir, baseName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
  }
  /// <summary>
  /// A missing value becomes an empty CSV cell; others get two decimals.
  /// </summary>
  static string N(double v) { return double.IsNaN(v) ? "" : v.ToString("0.00", CultureInfo.InvariantCulture); }
  public static string Fmt(double v, string units) {
   if (double.IsNaN(v)) return "-";
   return v.ToString(units == "mph" ? "0.0" : "0.00", CultureInfo.InvariantCulture);
  }

  // the metrics whose bests are kept
  public static readonly PerfMetric[] Metrics = new PerfMetric[] {
   new PerfMetric("t60", "0 - 60 mph", "s", true, delegate(PerfRun r) { return r.T60; }),
   new PerfMetric("t100", "0 - 100 mph", "s", true, delegate(PerfRun r) { return r.T100; }),
   new PerfMetric("t60ft", "60 ft", "s", true, delegate(PerfRun r) { return r.T60ft; }),
   new PerfMetric("eighth", "1/8 mile", "s", true, delegate(PerfRun r) { return r.TEighth; }),
   new PerfMetric("trap8", "1/8 trap", "mph", false, delegate(PerfRun r) { return r.TrapEighth; }),
   new PerfMetric("quarter", "1/4 mile", "s", true, delegate(PerfRun r) { return r.TQuarter; }),
   new PerfMetric("trap4", "1/4 trap", "mph", false, delegate(PerfRun r) { return r.TrapQuarter; }),
  };
 }
}
