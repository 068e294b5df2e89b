using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZendeRio {
    public class Engine : IDisposable {
        // ---- Latest reading ------------------------------------------------
        // Battery voltage is asked for between samples, cached here, and
        // expires. All battery reads go through this cache.
        public const int BattEveryMs  = 5000;   // how often to ask
        public const int BattStaleMs  = 20000;  // after this, no battery figure at all
        public const int TwinRecheckMs = 3000;  // a silence at least this long starts the twin check again
        public const int ErrorPauseMs = 250;    // breather after a failed read
        public const int CarryStaleMs = 1000;
        public const int ResyncEveryMs = 10000; // while the ECU is silent, send the init again at most this often
        public const int GpsHandoverMs = 1000;
        public const int LowDiskMb = 50;        // warn below this much free on the logs drive
        public const int DiskSyncMs = 2000;     // while recording: force rows to disk at least this often
        public IEcuLink        Link;
        public IAfrSource      Afr;                               // live wideband, or null
        public IAuxSource      Aux;                               // OBD-II oil pressure & friends, or null
        public volatile WeatherSource Weather;                    // nearest METAR station -> density altitude, or null
        // Last usable position, and when it was taken.
        private volatile TimedPosition _lastPos;

        // ---- GPS -----------------------------------------------------------
        public volatile IGpsSource    Gps;
        public Decoder Decoder;
        public EcuInfo Ecu;
        public J2534Device Device;
        private long   _battAt;      // stopwatch tick of the last good reading; 0 = none
        private long   _battAsked;   // tick of the last ask, good or not
        public  bool        Simulated;
        public volatile bool Connecting;  // poll running but no verified ECU response yet
        // True only while the Openport/driver connection is alive.
        public volatile bool AdapterPresent;
        public volatile ReplaySource Replay;
        private PerfMeter _livePerf;   // the live pull's meter while a replay is showing; null when not replaying

        public  Settings   Settings;      // saved across runs; set before Start
        public Func<EcuStatus> MilReader;  // diagnostic trouble codes - null: the Openport
        public volatile string RecordFault;        // set when the file could not be written; surfaces in the status line
        private int  _discarded, _linkDiscards;    // block replies dropped
        private IEcuLink _countedLink;             // the link whose discards _linkDiscards counts
        public  volatile string ExtendedNote;
        public  volatile string TwinNote;          // the COBB channels disagree with their standard twins; null when they track
        public  bool TwinCheckInSim;               // lets the twin check run on simulated data
        private volatile TwinCheck _twins;         // for the decoder currently running; null until one exists
        private volatile string _twinFired;        // the verdict, once disagreement has fired
        private Decoder _twinsFor;                 // which decoder _twins is for, so the check restarts with a new one
        public  event Action<Sample> OnSample;   // UI + CSV consumer
        public  event Action<string> OnLog;      // connection / file messages
        public void Log(string s) { OnLog?.Invoke(s); }

        // ---- Record to CSV -------------------------------------------------
        // _csvLock guards the recording state because SetRecord (the UI
        // thread) and WriteCsv (the poll thread) share the same StreamWriter.
        // When both are needed, _swap is taken first and _csvLock after it.
        private volatile bool _recording;
        private StreamWriter _csv;               // open only while recording
        public  LogSet LogColumns;               // which optional column groups go into a pull's CSV
        public  PerfMeter Perf;                  // acceleration-run timer
        private int    _rows;
        private Thread _thread;
        private Thread _tunerCopy;
        private volatile bool _stop;
        public DateTime RecordStartedUtc { get; private set; }
        public string LastError { get; private set; }
        public int DiscardedReplies => _discarded;

        /// <summary>Adds the replies the link itself dropped to the discard count, once each.</summary>
        private void CountDiscards() {
            IEcuLink local = Link;
            Ssm2CanLink lk = local as Ssm2CanLink;
            ObdLink ob = local as ObdLink;
            if (lk == null && ob == null) return;
            // A new link has its own count, so the baseline goes back to zero. After that, only
            // the growth since the last call is added. Example: the link reports 7 after 4, so 3
            // are added. If the link's count drops, nothing is added and the baseline follows it
            // down.
            if (!ReferenceEquals(local, _countedLink)) { _countedLink = local; _linkDiscards = 0; }
            int d = lk != null ? lk.DiscardedReplies : ob.DiscardedReplies;
            if (d > _linkDiscards) _discarded += d - _linkDiscards;
            _linkDiscards = d;
        }

        /// <summary>Twin check, one line: the disagreement once it has fired, else the verdict or the progress.</summary>
        public string TwinLine { get {
            // The first disagreement stays shown even after a new check starts.
            string held = _twinFired;
            if (held != null) return held;
            TwinCheck tw = _twins;
            return tw == null ? null : (tw.Done ? tw.Verdict : tw.Progress());
        } }

        /// <summary>Feed the twin check and set TwinNote when the added channels disagree with their standard twins.</summary>
        private void CheckTwins(Sample s, bool fastOnly) {
            if (Simulated && !TwinCheckInSim) return;
            Decoder d = Decoder;
            // A new decoder gets a new check.
            if (!ReferenceEquals(d, _twinsFor)) { _twinsFor = d; _twins = TwinCheck.For(d); }
            TwinCheck tw = _twins;
            if (tw == null || tw.Done || !tw.Feed(s, fastOnly)) return;
            Log("COBB twins " + tw.Verdict);
            if (!tw.Disagrees) return;
            // Only the first disagreement is held.
            if (_twinFired == null) _twinFired = tw.Verdict;
            TwinNote = "the COBB channels disagree with their standard twins: a new map may have moved them - do not trust DAM, knock or fuel pressure until they are checked against the Accessport";
        }

        private volatile int _gen;
        public volatile string ReplayRefused;          // last StartReplay refusal, for the UI
        private volatile bool _replayStarting;
        private volatile bool _disconnecting;
        private int _resyncs;
        public volatile string RecordNote;
        public Func<string, long> FreeBytes;
        private PullNote _note;

        /// <summary>The last usable position as { lat, lon }, or null when there is none or it is more than an hour old.</summary>
        public double[] LastPosition {
            get {
                TimedPosition p = _lastPos;
                // Positions over an hour old are not returned.
                if (p == null || (DateTime.UtcNow - p.Utc).TotalMinutes > 60) return null;
                return new double[] { p.Lat, p.Lon };
            }
        }

        public bool Connected {
            get {
                Thread t = _thread;
                if (t == null || !t.IsAlive) return false;
                // A live poll counts as connected only with a link and a decoder. A replay counts
                // while its thread runs.
                return Replaying || (Link != null && Decoder != null);
            }
        }
        public bool Replaying { get { return Replay != null; } }
        public DateTime LastSampleUtc { get; private set; }
        public double DataAgeSeconds {
            // Reads 0 before the first sample, so no sample at all looks like fresh data.
            get { return LastSampleUtc == default(DateTime) ? 0 : (DateTime.UtcNow - LastSampleUtc).TotalSeconds; }
        }
        public double Hz { get; private set; }
        public Sample Latest { get; private set; }
        public bool ShiftNow { get; private set; }

        public void Start() {
            lock (_swap) {
                if (Replaying) return;        // a replay owns Decoder/Link/Afr; do not touch either
                // The old loop is stopped first, so two poll loops never run at once.
                StopThread();
                Mil.Reset();
                string gearErr = Gear.TakeLoadError();
                if (gearErr != null) Log("Gear       " + gearErr);
                _thread = new Thread(PollLoop); _thread.IsBackground = true; _thread.Name = "poll"; _thread.Start();
            }
        }

        /// <summary>Enter replay. Returns false, with ReplayRefused set, when the file's timestamps must not be trusted or a recording is running.
        /// The live pull's meter is kept in _livePerf while the replay has its own.</summary>
        public bool StartReplay(ReplaySource r) {
            if (r != null && r.TimeProblem != null) { ReplayRefused = r.Name + " cannot be replayed. " + r.TimeProblem; return false; }
            lock (_swap) {
                // The lock order is _swap, then _csvLock. _replayStarting is set under _csvLock,
                // and that lock is let go before StopThread. The poll thread takes _csvLock in
                // WriteCsv, so holding it would stall the join. The flag keeps SetRecord from
                // starting a recording in that window.
                lock (_csvLock) {
                    if (_recording) { ReplayRefused = "A recording is running (" + Path.GetFileName(_csvPath) + ", " + _rows + " rows). Stop it first (RECORD or F5): a replay cannot start while the car is being recorded."; return false; }
                    _replayStarting = true;
                }
                try {
                ReplayRefused = null;
                StopThread();
                lock (_mm) { _judge.Reset(); Oil.Reset(); }
                ResetMinMax();
                Replay = r;
                // Give the replay its own acceleration meter, and remember the live pull's meter so StopReplay hands it back.
                if (Perf != null && Perf.Kind != "replay") _livePerf = Perf;
                PerfMeter live = _livePerf != null ? _livePerf : Perf;
                // The replay meter takes the live meter's rollout and minimum throttle, so
                // replayed runs are timed the same way.
                if (live != null) { var rp = new PerfMeter(Paths.DataDir, "replay"); rp.RolloutFt = live.RolloutFt; rp.MinThrottle = live.MinThrottle; Perf = rp; }
                _thread = new Thread(ReplayLoop); _thread.IsBackground = true; _thread.Start();
                return true;
                } finally { _replayStarting = false; }
            }
        }

        /// <summary>Leave replay and return to the adapter.</summary>
        public void StopReplay() {
            lock (_swap) {
                StopThread();
                lock (_mm) { _judge.Reset(); Oil.Reset(); }
                Replay = null; Latest = null; Hz = 0; ResetMinMax();         // nothing shows a replay's figures as if the car were on
                // The live meter comes back with whatever it held before the replay.
                if (_livePerf != null) { Perf = _livePerf; _livePerf = null; }
                // Start takes _swap again; this thread already holds it, and C# locks are
                // reentrant.
                if (Link != null && Decoder != null) Start();   // reconnect if we were live
            }
        }

        /// <summary>End the worker thread: bump the generation so it exits, and join it unless it is this thread.</summary>
        private void StopThread() {
            // Bumping _gen makes the old loop leave at its next _gen check, even when the join
            // below gives up after DiskSyncMs (2 s). A thread is never joined from itself, since
            // it cannot wait for its own end.
            Thread old = _thread; _gen++; _thread = null;
            if (old != null && old.IsAlive && !ReferenceEquals(old, Thread.CurrentThread)) {
                try { old.Join(DiskSyncMs); } catch { }
            }
        }

        /// <summary>Close the adapter until CONNECT is pressed again. Refused while a recording is running,
        /// while a replay is showing, or when there is no connection.</summary>
        public bool Disconnect(out string why) {
            why = null;
            lock (_swap) {
                // As in StartReplay: _disconnecting is set under _csvLock, and the lock is let go
                // before StopThread joins the poll thread.
                lock (_csvLock) {
                    if (_recording) { why = "A recording is running (" + System.IO.Path.GetFileName(_csvPath) + ", " + _rows + " rows). Stop it first (RECORD or F5), then disconnect."; return false; }
                    if (Replaying)  { why = "A replay is showing. Leave it first (EXIT REPLAY), then disconnect."; return false; }
                    if (Link == null) { why = "The logger is not connected."; return false; }
                    _disconnecting = true;
                }
                try {
                    StopThread();
                    lock (Bus) {
                        var link = Link; Link = null; Device = null;
                        if (link != null) { try { link.Dispose(); } catch {} }
                    }
                    AdapterPresent = false;
                    Mil.Reset(); Latest = null; Hz = 0;  // nothing shows the last car's figures as if it were still on
                    Status = "Disconnected at " + DateTime.Now.ToString("HH:mm:ss") + ". Press CONNECT to connect again.";
                    Log("disconnected by hand: the poll is stopped and the Openport is closed and let go of. CONNECT connects again.");
                    return true;
                } finally { _disconnecting = false; }
            }
        }

        private void ReplayLoop() {
            int gen = _gen;
            var clock = Stopwatch.StartNew();      // loop pacing and pass-boundary time
            var rateClock = Stopwatch.StartNew();
            // 25 Hz gives 40 ms. Above 1000 Hz the 1 ms floor applies.
            int interval = Math.Max(1, 1000 / TargetHz);
            long lastClock = clock.ElapsedMilliseconds;
            int ticks = 0;
            while (!_stop && _gen == gen) {
                long now = clock.ElapsedMilliseconds;
                var r = Replay;                       // advance the replay position by the elapsed time
                if (r == null) return;
                // The replay moves by the wall time since the last tick, not by one row per tick.
                r.Advance((now - lastClock) / 1000.0);
                lastClock = now;
                try {
                    if (_gen != gen) break;                       // a newer replay replaced this one: exit without public writes
                    Sample s = r.Current();
                    s.PollMs = 0;
                    // Rows crossed since the last tick go to the meter and min/max first. The
                    // current row goes through Publish, and then _replayFed marks it as fed.
                    FoldCrossed(r, r.Index);
                    Publish(s, clock, now);
                    _replayFed = r.Index;
                    LastError = null;
                } catch (Exception ex) { LastError = ex.Message; Log("replay error: " + ex.Message); }

                ticks++;
                // Ticks are counted whether or not the row published cleanly.
                if (rateClock.ElapsedMilliseconds >= 1000) { Hz = ticks * 1000.0 / rateClock.ElapsedMilliseconds; ticks = 0; rateClock.Restart(); }
                Pace(clock, now, interval);
            }
        }

        /// <summary>Feed the meter and the min/max every file row the replay skipped over, in order.</summary>
        private void FoldCrossed(ReplaySource r, int upto) {
            // Stops before upto, because Publish feeds that row. When the position moves back,
            // nothing is folded.
            for (int i = Math.Max(0, _replayFed + 1); i < upto; i++) {
                Sample s = r.At(i);
                FeedPerf(s);
                TrackMinMax(s);
            }
        }

        /// <summary>Hold until the next tick: sleep all but the last millisecond, then spin until it is due.</summary>
        private static void Pace(Stopwatch clock, long t0, int interval) {
            long due = t0 + interval;
            long remain = due - clock.ElapsedMilliseconds;
            if (remain <= 0) return;                 // already behind: do not work ahead
            // Thread.Sleep can wake late, so the last millisecond is spun. Example: at 25 Hz the
            // interval is 40 ms; with 30 ms left it sleeps 29 and spins the last one.
            if (remain > 1) Thread.Sleep((int)(remain - 1));
            while (clock.ElapsedMilliseconds < due) Thread.SpinWait(50);
        }

        // ---- Poll ----------------------------------------------------------
        private void PollLoop() {
            int gen = _gen;
            var total = Stopwatch.StartNew();       // elapsed ms since poll started
            var rateClock = Stopwatch.StartNew();
            int rateCount = 0;
            int slowPhase = 0;
            int errors = 0;
            long lastGood = -1;
            int interval = Math.Max(1, 1000 / TargetHz);
            while (!_stop && _gen == gen) {
                RefreshBatt();
                long cycleStart = total.ElapsedMilliseconds;
                bool fastOnly = false;
                Sample s;
                try {
                    byte[] response;
                    bool clean;
                    // Bus serialises every exchange with the adapter: this read, the battery read,
                    // the resync init, the check-engine read and closing the link.
                    lock (Bus) {
                        // After a long gap, start the slow/fast cycle again.
                        if (lastGood >= 0 && total.ElapsedMilliseconds - lastGood > Math.Max(1000, 3 * interval)) slowPhase = 0;
                        // Every SlowEvery-th tick reads all addresses, the others only the fast ones.
                        fastOnly = Decoder.SlowCount > 0 && SlowEvery > 1 && slowPhase % SlowEvery != 0;
                        ++slowPhase;
                        // CountDiscards runs in finally, so replies dropped during a read that
                        // throws are still counted.
                        try { response = Link.ReadAddresses(fastOnly ? Decoder.FastAddresses : Decoder.Addresses); } finally { CountDiscards(); }
                        clean = Link.LastReplyClean;
                    }
                    if (response == null) {
                        LastError = "no reply from ECU";
                        // slowPhase goes to 0 after any failure, so the first good sample after it
                        // carries every channel.
                        slowPhase = 0;
                        Silent(total);
                        // A missing reply skips Pace and retries after 50 ms. Silent decides when
                        // the init goes out again.
                        Thread.Sleep(50);
                        continue;
                    }
                    if (!clean) {
                        _discarded++; slowPhase = 0;
                        LastError = "a reply that was not the answer to this request was dropped";
                        Pace(total, cycleStart, interval);
                        continue;
                    }
                    s = Decoder.Decode(response, fastOnly);
                    LastError = null; errors = 0; lastGood = total.ElapsedMilliseconds;
                    Answering(total);
                    } catch (Exception ex) {
                        LastError = ex.Message; Log("poll error: " + ex.Message); slowPhase = 0;
                        var jex = ex as J2534Exception;
                        if (jex?.Code == 9) Silent(total);   // timeout: treat as ECU silence
                        // errors counts adapter-gone failures since the last good sample, not only
                        // consecutive ones. The third releases the adapter and ends this loop.
                        if (IsAdapterGone(ex)) { if (++errors >= 3) { AdapterLost(ex.Message); break; } }
                        long bi1 = total.ElapsedMilliseconds - cycleStart;
                        // A failing cycle lasts at least ErrorPauseMs (250 ms) from its start, so
                        // errors repeat at most about four times a second.
                        if (bi1 < ErrorPauseMs) Thread.Sleep((int)(ErrorPauseMs - bi1));
                        continue;
                    }
                // _gen changed while we decoded: this thread has been replaced
                if (_gen != gen) return;
                try { CheckTwins(s, fastOnly); }
                catch (Exception ex) { _twins = null; Log("COBB twins: the check failed and is given up for this connection - " + ex.Message); }
                try { Publish(s, total, cycleStart); }
                catch (Exception ex) { LastError = ex.Message; Log("sample error: " + ex.Message); }
                try { CheckMil(s); }
                catch (Exception ex) { Log("check engine light: " + ex.Message); }
                rateCount++;
                if (rateClock.ElapsedMilliseconds >= 1000) { Hz = rateCount * 1000.0 / rateClock.ElapsedMilliseconds; rateCount = 0; rateClock.Restart(); }
                Pace(total, cycleStart, interval);
            }
        }

        // ---- Silent-ECU resync and reconnect -------------------------------

        /// <summary>True once the ECU has failed to answer since the last good sample.</summary>
        public bool EcuSilent { get { return _silentSince >= 0; } }

        private void Silent(Stopwatch clock) {
            long now = clock.ElapsedMilliseconds;
            // The first silent tick only marks the start. The init is first resent ResyncEveryMs
            // (10 s) later, and then at most every 10 s.
            if (_silentSince < 0) { _silentSince = now; _lastResync = now; _resyncs = 0;
                Log("ECU: no reply (key off, or the session is gone) - the init will be sent again every " + (ResyncEveryMs / 1000) + " s until it answers");
                return;
            }
            if (now - _lastResync < ResyncEveryMs) return;
            _lastResync = now; _resyncs++;
            // Silent and Answering are called only from the poll thread, so _silentSince and
            // _lastResync take no lock.
            IEcuLink ec = Link; if (ec == null) return;
            try {
                EcuInfo info;
                lock (Bus) info = ec.Init();
                if (info != null) Log("ECU: answered the init again (" + info.EcuId + ") after " + ((now - _silentSince) / 1000) + " s of silence, " + _resyncs + " attempt(s)");
            } catch (Exception) { }        // no answer yet: the next silence gap tries again
        }

        private void Answering(Stopwatch clock) {
            if (_silentSince < 0) return;
            long silenceMs = clock.ElapsedMilliseconds - _silentSince;
            Log("ECU: answering again after " + (silenceMs / 1000) + " s of silence");
            _silentSince = -1;
            // A silence of at least TwinRecheckMs (3 s) clears _twinsFor, so CheckTwins builds a
            // fresh TwinCheck on the next sample.
            if (silenceMs >= TwinRecheckMs) _twinsFor = null;   // an ECU that was silent is a new session to the twin check
        }

        /// <summary>True for the J2534 codes (8 and 26) that mean the adapter itself has gone away, as opposed to a transient comm slip.</summary>
        private static bool IsAdapterGone(Exception ex) {
            J2534Exception jex = ex as J2534Exception;
            return jex != null && (jex.Code == 8 || jex.Code == 26);
        }

        /// <summary>Stop any recording, release the dead adapter and park for reconnect.</summary>
        private void AdapterLost(string why) {
            bool auto = Settings != null && Settings.GetInt("auto_connect", 0) == 1;
            Log("adapter lost: " + why + " - closed it. " + (auto ? "The window reconnects when the Openport is plugged back in and the car answers." : "Plug it back in and press CONNECT."));
            // This runs on the poll thread, which breaks out right after it, so there is no
            // StopThread here. _csvLock is taken before Bus. The pull is closed with the tuner
            // copy.
            lock (_csvLock) if (_recording) {
                long at = _rows;
                StopRecording();
                bool restart = Settings != null && Settings.GetInt("auto_record", 0) == 1;
                RecordFault = "the Openport disconnected - that pull ends at row " + at + (restart ? "; a new one starts when it reconnects" : "; press F5 to record again once it reconnects");
                Log("recording stopped - " + RecordFault);
            }
            lock (Bus) {
                var link = Link; Link = null; Device = null;
                if (link != null) { try { link.Dispose(); } catch {} }
            }
            AdapterPresent = false;
            Mil.Reset();         // the ECU that answered is gone
            Status = "Openport disconnected at " + DateTime.Now.ToString("HH:mm:ss") + (auto ? " - plug it back in" : " - plug it back in and press CONNECT");
        }

        /// <summary>Density altitude from the nearest METAR station; nothing is added while the observation is missing, unreadable or old.</summary>
        private void AddDensityAltitude(Sample s) {
            WeatherSource w = Weather;
            WeatherObs o = w?.Latest;
            if (o == null) return;
            double age = o.AgeMinutes(DateTime.UtcNow);
            // Ages from -30 to 120 minutes are accepted. An observation stamped up to half an hour
            // ahead still counts; one over two hours old does not.
            if (double.IsNaN(age) || age < -30 || age > 120) return;      // unreadable, or a stale station
            double da = o.DensityAltitudeFt;
            if (double.IsNaN(da)) return;
            s.Values["da"] = Math.Round(da);
            s.DaSource = o.StationId;
        }

        private void FeedPerf(Sample s) { FeedPerf(s, false); }
        /// <summary>One speed per clock: GPS speed when it is valid, ECU speed only while GPS has not fed the meter for a second.</summary>
        private void FeedPerf(Sample s, bool gpsSlow) {
            var perf = Perf; if (perf == null) return;
            double speed = double.NaN;
            double t = s.TimeMs / 1000.0;
            string source = "ECU";
            // gpsSlow means the GPS source does not time runs, so ECU speed is used even while GPS
            // is valid.
            if (!gpsSlow && s.GpsValid && s.Values.TryGetValue("gps_speed", out speed) && !double.IsNaN(speed)) {
                source = s.Gps.SpeedFromPosition ? "GPS from position" : "GPS";
                _perfGpsMs = s.TimeMs;
                if (s.Values.TryGetValue("gps_itow", out double itow)) {
                    // Run times come from the receiver's time of week, so repeated samples of one
                    // fix are skipped rather than fed at a new time.
                    if (itow == _perfItow) return;          // same fix as last sample: wait for the receiver's new one
                    _perfItow = itow; t = itow / 1000.0;
                }
            } else {
                long sinceGps = s.TimeMs - _perfGpsMs;
                // ECU speed is dropped while GPS fed the meter within the last 1000 ms. Example:
                // GPS fed at 10 000 ms, so an ECU sample at 10 800 ms is dropped and one at 11 001
                // ms is fed. A negative gap (the clock went back) lets ECU speed through.
                if (_perfGpsMs >= 0 && sinceGps >= 0 && sinceGps <= 1000) return;  // GPS recent: it owns the meter
                if (!s.Values.TryGetValue("speed", out speed)) speed = double.NaN;
            }
            if (!s.Values.TryGetValue("tps", out double tps)) tps = double.NaN;
            if (!s.Values.TryGetValue("da", out double da)) da = double.NaN;
            if (!double.IsNaN(speed)) perf.Add(t, speed, source, tps, da, double.IsNaN(da) ? "" : (s.DaSource ?? ""));
        }

        private void Publish(Sample s, Stopwatch clock, long t0) {
            bool replaying = Replaying;
            // Live samples are stamped at publish time on the poll stopwatch, and PollMs is how
            // long the cycle has taken so far. A replay keeps the file's times.
            if (!replaying) { s.TimeMs = clock.ElapsedMilliseconds; s.PollMs = s.TimeMs - t0; }
            // In replay, AFR, GPS, aux, density altitude and the CSV are all skipped, so the
            // file's values stand.
            IAfrSource afr = replaying ? null : Afr;
            if (afr != null) {
                s.AfrValid  = afr.Valid;
                s.Afr       = afr.Afr;
                s.AfrStatus = afr.Status;
                s.AfrName   = afr.Name;
            }
            // Lambda is AFR over 14.7. Example: 12.5 AFR gives 0.850.
            if (s.AfrValid && !double.IsNaN(s.Afr)) s.Values["lambda"] = s.Afr / 14.7;

            IGpsSource gps = replaying ? null : Gps;
            var gpsRate = gps as IGpsRate;
            bool gpsSlow = gpsRate != null && !gpsRate.TimesRuns;
            if (gps != null) {
                NavPvt g = gps.Latest;
                s.Gps = g; s.GpsStatus = gps.Status;
                bool connected = gps.Connected;
                bool fresh = connected && g.AgeSeconds(Stopwatch.GetTimestamp()) <= gps.FreshSeconds;
                s.GpsValid = fresh && g.IsUsable;
                // Reported even while no position fix is valid.
                if (connected && g.Satellites >= 0) s.Values["gps_sats"]     = g.Satellites;
                if (connected) s.Values["gps_fix"]      = g.FixType;
                if (connected) s.Values["gps_itow"]     = g.TimeOfWeekMs;
                if (s.GpsValid) {
                    s.Values["gps_speed"] = g.GroundSpeedMph;
                    if (!double.IsNaN(g.Latitude))  s.Values["gps_lat"]  = g.Latitude;
                    if (!double.IsNaN(g.Longitude)) s.Values["gps_lon"]  = g.Longitude;
                    // Remember the last known place; the first one asks the weather source for a fresh station.
                    if (!double.IsNaN(g.Latitude) && !double.IsNaN(g.Longitude)) {
                        bool first = _lastPos == null;
                        _lastPos = new TimedPosition { Lat = g.Latitude, Lon = g.Longitude, Utc = DateTime.UtcNow };
                        var wx = Weather;
                        // Only the first position asks the weather source. Later ones just update
                        // _lastPos.
                        if (first && wx != null) wx.Poke();
                    }
                    if (!double.IsNaN(g.SpeedAccuracyMph))  s.Values["gps_acc"]  = g.SpeedAccuracyMph;  // receiver's own speed uncertainty
                    if (!double.IsNaN(g.ElevationFeet)) s.Values["gps_alt"]  = g.ElevationFeet;
                    if (!double.IsNaN(g.HeadingDegrees)) s.Values["gps_head"] = g.HeadingDegrees;
                    // Gear is estimated only from a GPS source that times runs.
                    if (!gpsSlow && s.Values.TryGetValue("rpm", out double rpm)) s.Values["gear"] = Gear.Estimate(rpm, g.GroundSpeedMph);
                }
            }
            IAuxSource aux = replaying ? null : Aux;           // OBD-II PIDs
            if (aux != null) {
                s.AuxStatus = aux.Status;
                s.AuxValid  = aux.Valid;
                if (s.AuxValid) {
                    var defs = AuxDefs.Current;
                    var vals = aux.Values;
                    // defs and vals may differ in length; only the part they share is used.
                    for (int i = 0; i < defs.Count && i < vals.Length; i++) {
                        // Negative infinity marks a reading below range: the key goes into
                        // BelowRange and no value is stored. NaN stores nothing.
                        if (double.IsNegativeInfinity(vals[i])) {
                            if (s.BelowRange == null) s.BelowRange = new HashSet<string>();
                            s.BelowRange.Add(defs[i].Key);
                        } else if (!double.IsNaN(vals[i])) s.Values[defs[i].Key] = vals[i];
                    }
                }
            }
            if (!replaying) AddDensityAltitude(s);
            FeedPerf(s, gpsSlow);
            Latest = s; LastSampleUtc = DateTime.UtcNow;
            TrackMinMax(s);
            // A write failure ends the pull and sets RecordFault. The sample is still shown and
            // passed on.
            if (!replaying) { try { WriteCsv(s); } catch (Exception ex) { lock (_csvLock) StopRecording(); RecordFault = "recording stopped - " + ex.Message; Log(RecordFault); } }
            var oe = OnSample;
            // A subscriber's exception is swallowed, so it cannot stop the loop that publishes.
            if (oe != null) { try { oe(s); } catch { } }
        }

        public bool ToggleRecord() { return SetRecord(!Recording); }

        /// <summary>Turn recording on or off. Refused while a replay is showing or starting, or while disconnecting. The file itself opens with the first sample.</summary>
        public bool SetRecord(bool on) {
            // Replaying is read before the lock. _replayStarting and _disconnecting cover the
            // windows in which StartReplay and Disconnect have let go of _csvLock.
            if (on && Replaying) return false;             // a replay is read-only
            lock (_csvLock) {
                if (on && _replayStarting) return false;
                if (on && _disconnecting) return false;
                // Turning on while already recording does nothing.
                if (on && !_recording) { try { StartRecording(); if (DataAgeSeconds > 2) Log("recording started while the ECU is silent (" + DataAgeSeconds.ToString("0") + " s without a sample) - no rows, and no file, until it answers"); }
                    catch (Exception ex) { _recording = false; RecordFault = "could not start recording - " + ex.Message; Log(RecordFault); } }
                else if (!on) StopRecording();
                return Recording;
            }
        }

        // ---- Csv ------------------------------------------------------------
        // The header line is written when the first sample arrives, and every
        // row is flushed as it is written and forced to disk every DiskSyncMs.
        public bool Recording {
            get { return _recording; }
        }
        public string CsvPath {
            get { return _csvPath; }
        }
        public int RowCount {
            get { return _rows; }
        }

        private void StartRecording() {
            string dir = Paths.Logs;
            Directory.CreateDirectory(dir);
            // sim- vs pull-: a synthetic recording is marked.
            string @base = Path.Combine(dir, (Simulated ? "sim-" : "pull-") + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            _csvPath = @base + ".csv";
            for (int n = 2; File.Exists(_csvPath) && n < 100; ++n) _csvPath = @base + "-" + n + ".csv";
            _rows = 0;
            RecordFault = null;
            RecordStartedUtc = DateTime.UtcNow;
            ResetMinMax();
            // The header names exactly the columns WriteCsv then writes. The file opens
            // lazily on the first sample, so a silent ECU makes no empty file.
            _csvKeys = new List<string>();
            var set = LogSet.Written(LogSet.Recordable(this), LogColumns);
            foreach (var kv in set) _csvKeys.Add(kv.Key);
            _csvHeader = string.Join(",", LogSet.Header(set).ToArray());
            _recording = true;
            Log(string.Format("recording -> {0}   ({1} channels)", _csvPath, _csvKeys.Count));
            RecordNote = LowDisk(dir);
            if (RecordNote != null) Log("recording: " + RecordNote);
        }

        /// <summary>Text for the recording-started line when the logs drive is nearly full, otherwise null.</summary>
        private string LowDisk(string dir) {
            // Any failure here gives no warning, so asking for free space never stops a recording
            // from starting.
            try {
                long free;
                var probe = FreeBytes;
                if (probe != null) free = probe(dir);
                else {
                    string root = Path.GetPathRoot(Path.GetFullPath(dir));
                    if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal)) return null;   // no drive letter to ask
                    free = new DriveInfo(root).AvailableFreeSpace;
                }
                // LowDiskMb of 50 is 52 428 800 bytes. A negative figure gives no warning.
                if (free < 0 || free >= (long)LowDiskMb * 1024 * 1024) return null;
                double mb = free / (1024.0 * 1024);
                // The estimate allows about 3 minutes per MB: 20 MB gives 60 minutes.
                return "only " + mb.ToString("0", CultureInfo.InvariantCulture) + " MB free on the logs drive - room for about " + Math.Floor(mb * 3).ToString("0", CultureInfo.InvariantCulture) + " minutes; the recording stops by itself when the disk is full";
            } catch { return null; }
        }

        /// <summary>Open the recording's file under a name no file has yet, trying numbered names when the base is taken.</summary>
        private void OpenCsv() {
            string stem = _csvPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? _csvPath.Substring(0, _csvPath.Length - 4) : _csvPath;
            string path = _csvPath;
            FileStream fs = null;
            for (int n = 2; fs == null; ++n) {
                // CreateNew never overwrites. A name taken since StartRecording throws, and the
                // next number is tried. An IOException on a name that does not exist is some other
                // failure and is rethrown, as is the one at -99.
                try { fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read); }
                catch (IOException) { if (n >= 100 || !File.Exists(path)) throw; path = stem + "-" + n + ".csv"; }
            }
            try {
                // UTF-8 with no byte order mark. FileShare.Read lets other programs read the file
                // while it grows.
                var w = new StreamWriter(fs, new UTF8Encoding(false));
                w.WriteLine(_csvHeader);
                // _csvPath takes the name actually used.
                _csv = w; _csvPath = path; _csvSynced.Restart();
            } catch { try { fs.Dispose(); } catch { } throw; }
            _note = PullNote.Begin(this, path, DateTime.Now);
        }

        /// <summary>Force what was flushed onto the disk - FileStream.Flush(true) when there is a FileStream to ask, nothing otherwise.</summary>
        private static void ToDisk(StreamWriter csv) {
            var fs = csv.BaseStream as FileStream;
            if (fs != null) fs.Flush(true);
        }

        private void StopRecording() { StopRecording(true); }
        /// <summary>Close the recording and report it; tunerCopy starts the copy for the tuner when rows were written.</summary>
        private void StopRecording(bool tunerCopy) {
            StreamWriter w = _csv;
            // Callers hold _csvLock. A second call sees no recording and no writer, and returns.
            if (!_recording && w == null) return;
            _recording = false;
            _csv = null;
            var n = _note; _note = null;
            // _recording true with no writer means no sample came.
            if (w == null) {
                // No sample ever arrived, so nothing was ever opened.
                string none = Path.GetFileName(_csvPath);
                _csvPath = "";
                RecordFault = "nothing was saved - no sample arrived while RECORD was on";
                Log("stopped  -> nothing saved: no sample arrived while it was recording, so " + none + " was never made");
                return;
            }
            string fault = null;
            // The log is flushed and forced to disk before Dispose. A failure here becomes the
            // pull's fault and rules out the tuner copy.
            try { w.Flush(); ToDisk(w); } catch (Exception ex) { fault = "the log could not be written out: " + ex.Message; }
            finally { try { w.Dispose(); } catch { } }
            if (n != null) n.End(DateTime.Now, _rows, fault);
            if (fault != null) {
                RecordFault = fault;
                Log("recording stopped - " + fault);
                return;
            }
            Log("stopped  -> " + _csvPath + "  (" + _rows + " rows" + (_rows == 0 ? " - the ECU gave no samples while it was recording" : "") + ")");
            // The tuner copy follows only a pull with rows that closed without a fault.
            // EmergencyStop never starts one.
            if (tunerCopy && _rows > 0) try { _tunerCopy = AccessportExport.AfterRecording(Settings, _csvPath, Log); }
                catch (Exception ex) { Log("the copy for the tuner was not started: " + ex.Message); }
        }

        /// <summary>The process is going away: close the file if the lock can be had within a second, without the tuner copy.</summary>
        public void EmergencyStop() {
            bool taken = false;
            // The 1 s TryEnter keeps exit from hanging while another thread holds _csvLock. If the
            // lock is not had, the file is not closed here.
            try { taken = System.Threading.Monitor.TryEnter(_csvLock, 1000); if (taken) StopRecording(false); } catch { }
            finally { if (taken) System.Threading.Monitor.Exit(_csvLock); }
        }

        private void WriteCsv(Sample s) {
            StringBuilder sb;
            lock (_csvLock) {
                if (!_recording) return;
                double t = s.TimeMs / 1000.0;
                sb = new StringBuilder(t.ToString("0.000", CultureInfo.InvariantCulture));
                foreach (string key in _csvKeys) {
                    // afr takes two cells, the value and a 1/0 validity flag; every other key
                    // takes one. The row ends with a 1/0 for ReplyClean.
                    if (key == "afr") {
                        sb.Append(',').Append(s.AfrValid ? s.Afr.ToString("0.00", CultureInfo.InvariantCulture) : "");
                        sb.Append(',').Append(s.AfrValid ? "1" : "0");
                    }
                    else if (key == "lambda") sb.Append(',').Append(s.AfrValid && !double.IsNaN(s.Afr) && !double.IsInfinity(s.Afr) ? (s.Afr / 14.7).ToString("0.000", CultureInfo.InvariantCulture) : "");
                    else if (key.StartsWith("gps_", StringComparison.Ordinal)) sb.Append(',').Append(GpsCell(s, key, s.Values.ContainsKey("gps_fix")));
                    else sb.Append(',').Append(Cell(s, key));
                }
                sb.Append(',').Append(s.ReplyClean ? "1" : "0");
                // The file opens with the first row. An OpenCsv throw leaves _csv null, and
                // Publish stops the recording.
                if (_csv == null) OpenCsv();      // a throw is the caller's StopRecording
                _csv.WriteLine(sb.ToString());
                _rows++;
                if (_note != null) _note.Row(s);
                // Every row is flushed to the OS. ToDisk forces rows onto the disk at least every
                // DiskSyncMs, about 50 rows at 25 Hz.
                _csv.Flush();
                if (_csvSynced.ElapsedMilliseconds >= DiskSyncMs) { ToDisk(_csv); _csvSynced.Restart(); }
            }
        }

        /// <summary>The .csv cell for a GPS channel: empty when the receiver has no valid value for it.</summary>
        private static string GpsCell(Sample s, string key, bool talking) {
            NavPvt g = s.Gps;
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (key) {
            case "gps_speed": return s.GpsValid ? Num(g.GroundSpeedMph, "0.00") : "";
            case "gps_acc":   return s.GpsValid ? Num(g.SpeedAccuracyMph, "0.00") : "";
            case "gps_sats":  return talking && g.Satellites >= 0 ? g.Satellites.ToString(inv) : "";
            case "gps_fix":   return talking ? g.FixType.ToString(inv) : "";
            case "gps_lat":   return s.GpsValid ? Num(g.Latitude, "0.0000000") : "";
            case "gps_lon":   return s.GpsValid ? Num(g.Longitude, "0.0000000") : "";
            case "gps_alt":   return s.GpsValid ? Num(g.ElevationFeet, "0.0") : "";
            case "gps_head":  return s.GpsValid ? Num(g.HeadingDegrees, "0.00") : "";
            case "gps_itow":  return talking ? g.TimeOfWeekMs.ToString(inv) : "";
            }
            return "";
        }
        private static string Num(double v, string fmt) { return double.IsNaN(v) ? "" : v.ToString(fmt, CultureInfo.InvariantCulture); }
        private static string Cell(Sample s, string key) {
            double v;
            if (!s.Values.TryGetValue(key, out v) || double.IsNaN(v) || double.IsInfinity(v)) return "";
            // Up to three decimals, with trailing zeros dropped: 13.50 gives "13.5" and 2.0 gives
            // "2". Invariant culture keeps the decimal separator a point.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public void Dispose() {
            // The poll stops first so no row arrives while the file closes. The link goes last,
            // after everything that reads through it.
            _stop = true;
            Thread old = _thread; _thread = null;
            if (old != null) try { old.Join(DiskSyncMs); } catch { }
            try { lock (_csvLock) StopRecording(); } catch (Exception ex) { Log("stop error: " + ex.Message); }
            if (Afr != null) { try { Afr.Dispose(); } catch { } }
            if (Aux != null) { try { Aux.Dispose(); } catch { } }
            var wx = Weather; Weather = null; if (wx != null) { try { wx.Dispose(); } catch { } }
            var gp = Gps; Gps = null; if (gp != null) { try { gp.Dispose(); } catch { } }
            WaitForGpsToClose();
            lock (Bus) if (Link != null) { try { Link.Dispose(); } catch { } Link = null; }
            var tc = _tunerCopy; _tunerCopy = null;
            // The tuner copy gets up to 8 s to finish.
            if (tc != null) { try { tc.Join(8000); } catch { } }
        }

        public readonly object Bus = new object();
        public int TargetHz = 25;
        public int SlowEvery = 4;

        public volatile string Status = "not connected";

        private readonly RuleJudge _judge = new RuleJudge();
        public readonly MilWatch Mil = new MilWatch();
        public readonly OilLamp Oil = new OilLamp();
        private string _csvHeader = "";
        private readonly Stopwatch _csvSynced = new Stopwatch();
        private string _csvPath = "";
        private List<string> _csvKeys = new List<string>();
        private readonly object _csvLock = new object();
        private volatile int _replayFed = -1;
        private readonly object _swap = new object();
        private long _silentSince = -1;
        private long _lastResync = -1;
        private long _perfGpsMs = -1;
        private double _perfItow = double.NaN;

        public void ResetMinMax() {
            lock (_mm) { _min.Clear(); _max.Clear(); _dangerHeld.Clear(); }
            ReplaySource r = Replay;
            _replayFed = r == null ? -1 : r.Index;
        }
        private readonly Dictionary<string, double> _min = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _max = new Dictionary<string, double>();
        private readonly object _mm = new object();
        public List<DangerRule> Rules = new List<DangerRule>();
        private readonly HashSet<string> _dangerNow = new HashSet<string>();    // which channels are outside their bounds right now
        private readonly HashSet<string> _dangerHeld = new HashSet<string>();   // and which have ever been, since the last reset
        public int ShiftRpm = 6500;
        /// <summary>GPS sources being closed on their own threads; Dispose waits for them.</summary>
        private readonly List<Thread> _gpsClosing = new List<Thread>();

        /// <summary>Swap the GPS source; the old one is closed on a background thread so the caller never blocks on it.</summary>
        public void SetGps(IGpsSource next) {
            IGpsSource old = Gps;
            Gps = next;
            if (old == null || ReferenceEquals(old, next)) return;
            var closer = new Thread(() => {
                // A tick that read Gps before the swap may still be using the old source. Closing
                // comes 30 ms after the swap.
                Thread.Sleep(30);
                try { old.Dispose(); } catch { }
            });
            closer.IsBackground = true;
            closer.Start();
            lock (_gpsClosing) {
                // Finished closers are pruned, so the list holds only ones still running.
                _gpsClosing.RemoveAll(done => !done.IsAlive);
                _gpsClosing.Add(closer);
            }
        }

        /// <summary>Wait, within one shared budget, for the GPS closers and the BLE sources to finish.</summary>
        private void WaitForGpsToClose() {
            Thread[] pending; lock (_gpsClosing) pending = _gpsClosing.ToArray();
            // One 11 s budget covers every closer together, and whatever remains goes to the BLE
            // sources. If the closers use it all, none is left.
            var sw = Stopwatch.StartNew(); const int processBudgetMs = 11000;
            foreach (var t in pending) {
                long left = processBudgetMs - sw.ElapsedMilliseconds; if (left <= 0) break;
                try { if (t.IsAlive) t.Join((int)left); } catch { }
            }
            try { DragyBleSource.CloseAll((int)Math.Max(0, processBudgetMs - sw.ElapsedMilliseconds)); } catch { }
        }

        /// <summary>Min/max per channel, the danger rules, the shift light and the oil lamp, all from one sample.</summary>
        private void TrackMinMax(Sample s) {
            lock (_mm) {
                foreach (var kv in s.Values) Track(kv.Key, kv.Value);
                if (s.AfrValid) Track("afr", s.Afr);
                // A copy with AFR added, so the rules judge AFR like any other channel.
                var values = new Dictionary<string, double>(s.Values);
                if (s.AfrValid) values["afr"] = s.Afr;
                double t = s.TimeMs / 1000.0;
                // _dangerNow holds only this sample's breaches. _dangerHeld keeps every key since
                // the last ResetMinMax.
                _dangerNow.Clear();
                foreach (DangerRule rule in _judge.Judge(Rules, values, t)) {
                    _dangerNow.Add(rule.Key);
                    _dangerHeld.Add(rule.Key);
                }
                double rpm;
                ShiftNow = values.TryGetValue("rpm", out rpm) && rpm >= ShiftRpm;
                ReplaySource r = Replay;
                // In replay, oil pressure counts only when the file has the column. Live, it
                // counts when an aux source exists.
                bool hasOil = AuxDefs.Is("oil_psi") && (r != null ? r.Has("oil_psi") : Aux != null);
                double oil, run;
                if (!values.TryGetValue("oil_psi", out oil)) oil = double.NaN;
                if (!values.TryGetValue("run_s", out run)) run = double.NaN;
                Oil.Step(t, hasOil, oil, run);
            }
        }

        /// <summary>Check engine light: asks the ECU through MilReader, or the Openport when there is none, and logs each change.</summary>
        private void CheckMil(Sample s) {
            if (Replaying) return;
            Func<EcuStatus> read = MilReader;
            if (read == null) {
                J2534Device dev = Device;
                if (dev == null) return;
                // The default read asks the engine ECU at the OBD-II CAN IDs 0x7E0 (request) and
                // 0x7E8 (reply), waits up to 500 ms, and holds Bus.
                read = () => { lock (Bus) return DtcOps.ReadStatus(dev, 0x7E0u, 0x7E8u, 500); };
            }
            double tps;
            if (!s.Values.TryGetValue("tps", out tps)) tps = double.NaN;
            LampState before = Mil.State;
            if (!Mil.Step(s.TimeMs / 1000.0, tps, read)) return;
            // Only changes are logged.
            if (Mil.State == before) return;
            string raw = Mil.LastRaw == null ? "" : "  [PID 01 reply " + Mil.LastRaw + "]";
            if (Mil.State == LampState.On) {
                Log("check engine light: ON - the ECU reports " + Mil.Codes + " stored code(s); CODES names them" + raw);
                return;
            }
            if (Mil.State == LampState.Off) {
                Log("check engine light: off" + raw);
                return;
            }
            Log("check engine light: not known - the ECU did not answer twice running");
        }

        public void SnapshotDanger(out HashSet<string> now, out HashSet<string> held) {
            // Copies are taken under _mm, so the caller can use them while the poll thread keeps
            // tracking.
            lock (_mm) { now = new HashSet<string>(_dangerNow); held = new HashSet<string>(_dangerHeld); }
        }

        public void SnapshotMinMax(out Dictionary<string, double> min, out Dictionary<string, double> max) {
            lock (_mm) { min = new Dictionary<string, double>(_min); max = new Dictionary<string, double>(_max); }
        }
        private void Track(string key, double v) {
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            double cur;
            // A key's first value sets both its min and its max.
            if (!_min.TryGetValue(key, out cur) || v < cur) _min[key] = v;
            if (!_max.TryGetValue(key, out cur) || v > cur) _max[key] = v;
        }

        /// <summary>
        /// Clamped to 1000-9000 rpm: 9500 stores 9000 and 500 stores 1000.
        /// </summary>
        public void SetShiftRpm(int rpm) { ShiftRpm = Math.Max(1000, Math.Min(9000, rpm)); if (Settings != null) Settings.Set("shift_rpm", ShiftRpm); }

        private void RefreshBatt() {
            long now = Stopwatch.GetTimestamp();
            // _battAsked 0 means never asked, so the first call asks at once. The 5 s spacing
            // counts from the last ask, good or failed.
            if (_battAsked != 0 && (now - _battAsked) * 1000.0 / Stopwatch.Frequency < BattEveryMs) return;
            _battAsked = now;
            var link = Link; if (link == null) return;
            double v;
            // A failed or NaN reading leaves the cached figure to age out.
            try { lock (Bus) v = link.BatteryVolts(); } catch { return; }
            if (!double.IsNaN(v)) Batt = v;
        }

        /// <summary>Battery voltage now: the cached figure while fresh, NaN once stale.</summary>
        public double Batt {
            // The double is kept as its 64 bits and read and written with Interlocked, so readers
            // on other threads never see half an update. It reads NaN once older than BattStaleMs
            // (20 s), about four missed asks.
            get { return BattAgeSeconds * 1000 > BattStaleMs ? double.NaN : BitConverter.Int64BitsToDouble(Interlocked.Read(ref _battBits)); }
            // Storing NaN sets the time to 0, which reads as no reading at all.
            set { Interlocked.Exchange(ref _battBits, BitConverter.DoubleToInt64Bits(value)); Interlocked.Exchange(ref _battAt, double.IsNaN(value) ? 0 : Stopwatch.GetTimestamp()); }
        }
        private long _battBits = BitConverter.DoubleToInt64Bits(double.NaN);

        /// <summary>Seconds since the last good battery reading; infinity when there has been none.</summary>
        public double BattAgeSeconds {
            get {
                long at = Interlocked.Read(ref _battAt);
                if (at == 0) return double.PositiveInfinity;
                return (double)(Stopwatch.GetTimestamp() - at) / Stopwatch.Frequency;
            }
        }

        private class TimedPosition {
            public double Lat;
            public double Lon;
            public DateTime Utc;
        }
    }
}
