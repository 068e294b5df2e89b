using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ZendeRio.Tune;

namespace ZendeRio
{
    /// <summary>
    /// A session in which the program reads the car but asks it for nothing: nothing is sent on the CAN bus, and the ECU is not spoken
    /// to at all. The adapter is opened on a channel it is told only to receive. What arrives is the engine's own broadcasts: engine
    /// speed (CAN id 0x140, bytes 2-3, the low 14 bits, 1 rpm a step), and with RECORD the latest reading from the wideband:
    /// AFR = lambda x 14.7 whatever the fuel, and lambda is written beside it so the file says both.
    /// </summary>
    public sealed class ListenSession : IDisposable
    {
        /// <summary>
        /// An RPM frame older than this makes Rpm return -1, Rate return 0 and the status line
        /// report the age instead.
        /// </summary>
        public const int StaleMs = 1000;       // no RPM frame for this long is a stale needle, not an idle needle
        /// <summary>
        /// The CSV is flushed on every row, but forced to the disk at most this often, so a slow
        /// disk holds the frame thread only now and then.
        /// </summary>
        public const int DiskSyncMs = 2000;

        /// <summary>
        /// Failed stays until the next LISTEN or a Refuse, so the status line can keep showing why.
        /// </summary>
        public enum Phase { Off, Starting, Listening, Failed }

        /// <summary>
        /// Five columns, written in this order by WriteRow. The AFR and lambda cells are empty on
        /// rows whose AFR valid is 0.
        /// </summary>
        public const string Header = "Time (sec),RPM (rpm),Wideband AFR (AFR),AFR valid,Wideband Lambda (lambda)";
        public const string NamePrefix = "listen-";
        public const string SimNamePrefix = "listen-sim-";

        /// <summary>Opens the adapter. On a worker thread. Called once per LISTEN.</summary>
        public Func<ICanSource> Open;
        /// <summary>Attaches the gauges to the stream the session opens. Called on the same worker thread, before the adapter is opened: the first frame must find its decoders.</summary>
        public Action Sensors;
        /// <summary>The wideband in use, so the log can say what its AFR column means. May return null.</summary>
        public Func<IAfrSource> Afr;
        public Action<string> Log;
        /// <summary>Where the logs are written. The program's log folder when this is null.</summary>
        public Func<string> LogsDir;

        /// <summary>True in the simulator: names use sim- and the note says there was no car.</summary>
        public bool Simulated;

        /// <summary>
        /// Phase and the two texts are volatile so the screen can read them without taking _state;
        /// every change to them is made under _state.
        /// </summary>
        volatile Phase _phase = Phase.Off;
        volatile string _said = "";
        volatile string _sourceText = "";
        readonly object _state = new object();
        ICanSource _src;             // the adapter a session owns. Only touched under _state.
        ICanSource _ended;           // an adapter that reported itself gone before anyone finished opening it. Only under _state.
        string _endedText;           // what it said. Only under _state.
        Thread _starter;             // the thread that opens it
        int _gen;                    // which session the worker is opening for. Only under _state.
        long _startedMs;             // MonoClock at LISTEN
        long _rpmAtMs;               // MonoClock at the last engine-speed frame decoded
        /// <summary>
        /// _overflows is -1 while the adapter's count is unknown, and Overflows and the note treat
        /// anything not above 0 as no loss.
        /// </summary>
        long _frames, _rpmFrames, _rejected, _overflows = -1;
        long _rateMarkMs;
        int _rateCount;
        int _rateTenths;             // engine-speed frames a second, x10
        int _rpm = -1;
        public static volatile ListenSession Current;

        /// <summary>
        /// The last session constructed becomes Current; Dispose clears it only if no later one has
        /// replaced it.
        /// </summary>
        public ListenSession() { Current = this; }

        public Phase State { get { return _phase; } }
        public bool On { get { var p = _phase; return p == Phase.Listening || p == Phase.Starting; } }
        public string SourceText { get { return _sourceText; } }

        /// <summary>Engine speed now, or -1 if none has arrived lately.</summary>
        public int Rpm
        {
            get
            {
                if (_phase != Phase.Listening) return -1;
                long at = Interlocked.Read(ref _rpmAtMs);
                // A zero time means no engine-speed frame yet this session. Frame never stores 0
                // as a time, so a real frame always counts.
                if (at == 0 || MonoClock.NowMs() - at > StaleMs) return -1;
                return Thread.VolatileRead(ref _rpm);
            }
        }

        /// <summary>Seconds since the last engine-speed frame: infinity before there has been one.</summary>
        public double RpmAgeSeconds
        {
            get
            {
                long at = Interlocked.Read(ref _rpmAtMs);
                return at == 0 ? double.PositiveInfinity : (MonoClock.NowMs() - at) / 1000.0;
            }
        }

        public double Seconds { get { return _phase == Phase.Listening ? (MonoClock.NowMs() - Interlocked.Read(ref _startedMs)) / 1000.0 : 0; } }
        public long Frames { get { return Interlocked.Read(ref _frames); } }
        public long RpmFrames { get { return Interlocked.Read(ref _rpmFrames); } }
        public long Rejected { get { return Interlocked.Read(ref _rejected); } }
        /// <summary>The adapter's own count of frames it lost while this ran. -1 if it does not know.</summary>
        public long Overflows
        {
            get
            {
                OpenportCanSource o;
                lock (_state) o = _src as OpenportCanSource;
                // While an adapter is in place its live count is copied in. After Stop the value
                // read at stop time is what stays.
                if (o != null) Interlocked.Exchange(ref _overflows, o.Overflows);
                return Interlocked.Read(ref _overflows);
            }
        }
        /// <summary>Engine-speed frames a second, over the last full second that carried any. 0 when nothing is being heard.</summary>
        public double Rate
        {
            get
            {
                if (_phase != Phase.Listening) return 0;
                // Stale frames give 0 rather than the last second's rate, so a dead bus does not
                // keep showing a rate.
                if (RpmAgeSeconds * 1000.0 > StaleMs) return 0;
                return Thread.VolatileRead(ref _rateTenths) / 10.0;
            }
        }

        public string StatusLine
        {
            get
            {
                Phase p = _phase;
                string said = _said;
                if (p == Phase.Off) return said.Length > 0 ? said : "Not listening. LISTEN opens the Openport to receive only: nothing is sent to the car.";
                if (p == Phase.Starting) return "Opening the adapter to receive only...";
                if (p == Phase.Failed) return said.Length > 0 ? said : "Could not listen.";
                double s = Seconds;
                long frames = Frames, rpmFrames = RpmFrames;
                string src = _sourceText.Length > 0 ? "   |   " + _sourceText : "";
                // For the first 3 s silence is normal, so the warning waits until the bus has had
                // time to speak.
                if (frames == 0) return (s < 3 ? "Listening..." : "Listening, and the bus is silent. Is the ignition on?") + src;
                if (rpmFrames == 0) return (s < 3 ? "Listening..." : "Frames are arriving, but none with engine speed (CAN id 140). This car may not send it there.") + src;
                double age = RpmAgeSeconds;
                double rate = Rate;
                // Under 10 s the age shows one decimal, e.g. "3.4 s"; from 10 s on it shows whole
                // seconds, e.g. "12 s".
                string live = age * 1000.0 > StaleMs
                    ? "No engine speed for " + age.ToString(age < 10 ? "0.0" : "0", Inv) + " s"
                    : "Listening" + (rate >= 0.5 ? "   |   engine speed " + rate.ToString("0", Inv) + " times a second" : "");
                long over = Overflows, rej = Rejected;
                return live + (over > 0 ? "   |   the adapter lost frames " + over.ToString(Inv) + " time(s)" : "")
                            + (rej > 0 ? "   |   " + rej.ToString(Inv) + " frame(s) not believed" : "") + src;
            }
        }

        void Say(string s)
        {
            var log = Log;
            // A failing logger must never reach the frame thread or a stop, so its exceptions are
            // dropped.
            if (log != null) { try { log(s); } catch { } }
        }

        /// <summary>
        /// LISTEN. Starts a worker that attaches the gauges and opens the adapter to receive only: nothing is sent to the car.
        /// False when a session is already starting or running, when the last adapter is still being let go of, or when no
        /// adapter can be opened in this mode.
        /// </summary>
        // Everything below reads and writes the session under _state, so a stop cannot be overtaken by the adapter opening a moment
        // later. A new session is refused while the old worker is still running, rather than two reads meeting on one channel.
        public bool Start()
        {
            lock (_state)
            {
                if (_phase == Phase.Starting || _phase == Phase.Listening) return false;
                Thread st = _starter;
                // The old worker may still be opening or stopping an adapter, and two sessions
                // must not meet on one channel.
                if (st != null && st.IsAlive) { _said = "Still letting go of the adapter. Try again in a moment."; return false; }
                if (Open == null) { _phase = Phase.Failed; _said = "No adapter can be opened in this mode."; return false; }
                // Each LISTEN gets its own generation. Stop, Event and a newer Start bump _gen, so
                // a worker holding an older number knows it is no longer wanted.
                int gen = ++_gen;
                _phase = Phase.Starting; _said = ""; _sourceText = ""; _ended = null; _endedText = null;
                // Reset before the worker starts, so nothing from the last session shows as
                // current.
                Thread.VolatileWrite(ref _rpm, -1); Interlocked.Exchange(ref _rpmAtMs, 0);
                Interlocked.Exchange(ref _frames, 0);
                Interlocked.Exchange(ref _rpmFrames, 0);
                Interlocked.Exchange(ref _rejected, 0);
                Interlocked.Exchange(ref _overflows, -1);
                // The rate fields are written only here, before the worker exists, and by Frame on
                // the thread the frames arrive on.
                _rateMarkMs = 0; _rateCount = 0; Thread.VolatileWrite(ref _rateTenths, 0);
                Thread t = new Thread(() => Begin(gen));
                t.IsBackground = true;
                t.Name = "listen start";
                _starter = t;
                t.Start();
                return true;
            }
        }

        bool Wanted(int gen) { lock (_state) return gen == _gen; }

        /// <summary>
        /// Attaches the sensors, opens the adapter and only then lets frames be written. An adapter can also declare itself gone while
        /// it is still only being opened; that is kept, and the session is failed the moment it is in place rather than left reading a dead claim.
        /// </summary>
        void Begin(int gen)
        {
            var sensors = Sensors;
            // A gauge that cannot be attached is reported, but listening still goes on without it.
            if (sensors != null) { try { sensors(); } catch (Exception ex) { Say("listen: the gauges could not be attached: " + ex.Message); } }
            // A Stop during the gauge step means the adapter is never opened at all.
            if (!Wanted(gen)) return;              // stopped meanwhile

            ICanSource mine = null;
            try
            {
                mine = Open();
                if (mine == null) throw new InvalidOperationException("no adapter to listen on");
                // Event must know which adapter spoke, so the handler carries its own adapter
                // rather than reading _src.
                ICanSource mineL = mine;
                // Both handlers are set before Start so that neither the first frame nor an early
                // Ended is missed.
                mine.OnFrame = f => Frame(f);
                mine.OnEvent = e => Event(mineL, e);
                mine.Start();
            }
            catch (Exception ex)
            {
                // Line breaks are removed so the reason fits on the one-line status.
                string why = (ex.Message ?? "").Replace("\r", "").Replace("\n", " ");
                lock (_state)
                {
                    if (gen == _gen) { _phase = Phase.Failed; _said = "Could not listen: " + why; }
                }
                Say("listen: could not start - " + why);
                return;
            }

            string lost = null;
            bool ours;
            lock (_state)
            {
                ours = gen == _gen;
                // The adapter ended before it was placed: the session fails now, with what the
                // adapter said, instead of listening to nothing.
                if (ours && ReferenceEquals(_ended, mine)) { ours = false; lost = _endedText ?? "the adapter stopped"; _phase = Phase.Failed; _said = "Could not listen: " + lost; }
                // Cleared either way, so a claim left from one adapter can never match a later
                // one.
                _ended = null; _endedText = null;
                if (ours)
                {
                    _src = mine;
                    Interlocked.Exchange(ref _startedMs, MonoClock.NowMs());
                    _sourceText = mine.Description ?? "";
                    _phase = Phase.Listening;
                }
            }
            if (!ours)
            {
                // An adapter opened for a session that was stopped or failed in the meantime is
                // closed here, outside the lock.
                try { mine.Stop(); } catch { }
                if (lost != null) Say("listen: could not start - " + lost);
                return;
            }

            Say("listen: on - " + mine.Description + ". Receive only: nothing is sent to the car and the ECU is not asked for anything.");
        }

        void Frame(CanLogFrame f)
        {
            Interlocked.Increment(ref _frames);
            // Every frame is counted, but only standard-id 0x140 carries engine speed. An extended
            // frame with the same number is a different id.
            if (f == null || f.Extended || f.Id != 0x140) return;

            int rpm;
            // A 0x140 frame that does not decode counts as not believed, and it changes neither
            // the needle nor the log.
            if (!ListenDecode.TryRpm(f.Data, out rpm)) { Interlocked.Increment(ref _rejected); return; }

            long now = MonoClock.NowMs();
            Thread.VolatileWrite(ref _rpm, rpm);
            // 0 is kept to mean "none yet", so a clock reading of 0 is stored as 1.
            Interlocked.Exchange(ref _rpmAtMs, now == 0 ? 1 : now);
            Interlocked.Increment(ref _rpmFrames);
            // The first frame only sets the mark; the frames after it are counted. The rate is
            // worked out once at least 1000 ms have passed, e.g. 40 frames over 1000 ms give 40 x
            // 10000 / 1000 = 400 tenths, shown as 40.0 a second.
            if (_rateMarkMs == 0) { _rateMarkMs = now == 0 ? 1 : now; _rateCount = 0; }
            else { _rateCount++; if (now - _rateMarkMs >= 1000) { Thread.VolatileWrite(ref _rateTenths, (int)(_rateCount * 10000L / (now - _rateMarkMs))); _rateMarkMs = now; _rateCount = 0; } }

            // A quick check without the lock; WriteRow checks again under _csvLock before writing.
            if (_recording) WriteRow(now, rpm);
        }

        void Event(ICanSource from, CanSourceEvent e)
        {
            // Only the Ended event changes the session; other events are ignored here.
            if (e == null || e.K != CanSourceEvent.Kind.Ended) return;

            Taken taken = null;
            lock (_state)
            {
                if (!ReferenceEquals(_src, from)) { _ended = from; _endedText = e.Text; return; }   // not opened yet: the session finds out when Begin does
                // Bumping _gen means nothing still holding the old generation can take the session
                // back.
                _src = null; _gen++; _phase = Phase.Failed; _said = "Listening stopped: " + e.Text + ". Press LISTEN to start again.";
            }
            // _state is released before _csvLock is taken, and the video and note are finished
            // outside both locks.
            lock (_csvLock) { taken = CloseLog("the adapter stopped (" + e.Text + ")"); }
            Finish(taken, VideoStopMs);
            Say("listen: stopped by itself - " + e.Text);
            ThreadPool.QueueUserWorkItem(delegate { try { from.Stop(); } catch { } });    // never hang the adapter's own receiver on it
        }

        /// <summary>
        /// A LISTEN that nothing followed, because nothing could be listened on at all. Shows why in the status line.
        /// Does nothing while a session is starting or running.
        /// </summary>
        public void Refuse(string why)
        {
            lock (_state)
            {
                if (_phase == Phase.Starting || _phase == Phase.Listening) return;
                // Off, with the reason as the status text.
                _phase = Phase.Off; _said = why ?? "";
            }
        }

        /// <summary>Stops listening. A recording still open is finished too.</summary>
        public void Stop(string why)
        {
            ICanSource s;
            Taken taken;
            lock (_state)
            {
                // Already off with no adapter: only the message changes.
                if (_phase == Phase.Off && _src == null) { if (why != null) _said = why; return; }
                // A worker still opening an adapter will find it is no longer wanted and close
                // that adapter itself.
                _gen++;
                s = _src;
                _src = null;
                _phase = Phase.Off;
                _said = why ?? "";
            }
            // The log is closed after _state is released, and its video is given up to VideoStopMs
            // to finish.
            lock (_csvLock) { taken = CloseLog(null); }
            Finish(taken, VideoStopMs);

            if (s != null)
            {
                OpenportCanSource o = s as OpenportCanSource;
                try { s.Stop(); }
                catch (Exception ex) { Say("listen: closing - " + ex.Message); }
                // Read after it has gone: frames can still arrive until it is fully stopped.
                if (o != null) Interlocked.Exchange(ref _overflows, o.Overflows);
            }
            Say("listen: off" + (why != null ? " - " + why : ""));
        }

        /// <summary>
        /// Like Stop, then waits up to ms for the thread that opens the adapter to finish, so the next LISTEN does not meet it.
        /// </summary>
        public void StopAndWait(string why, int ms)
        {
            Stop(why);
            Thread t;
            lock (_state) t = _starter;
            // Joining the current thread would only wait out the whole time, so a stop from the
            // opening thread itself does not wait.
            if (t != null && t.IsAlive && !ReferenceEquals(t, Thread.CurrentThread))
            {
                try { t.Join(ms); } catch { }
            }
        }

        public WindowVideo VideoNow { get { return _video; } }

        // -------------------------------------------------------------------- recording

        public volatile string LastVideo, LastVideoText, VideoFault, RecordFault;
        public volatile string LastSaved;
        public volatile int LastSavedRows;

        readonly object _csvLock = new object();
        volatile bool _recording;
        volatile bool _finishing;
        StreamWriter _csv;
        string _csvPath = "";
        int _rows, _afrRows, _maxRpm;
        long _firstRowMs, _lastRowMs;
        readonly Stopwatch _csvSynced = new Stopwatch();
        double _slowestWriteMs;
        DateTime _recStarted;

        public Func<string, WindowVideo> Video;
        WindowVideo _video;
        string _videoName;

        sealed class Taken
        {
            public string Fault, VideoName, NoVideo;
            public bool HadLog;
            public string Csv = "";
            public int Rows, AfrRows, MaxRpm;
            public long FirstRowMs, LastRowMs, StartedMs;
            public double SlowestWriteMs;
            public DateTime Pressed;
            public WindowVideo Video;
        }

        public bool Recording { get { return _recording; } }
        /// <summary>The recording has stopped but its files are still being written and closed.</summary>
        public bool Closing { get { return _finishing; } }
        public string CsvPath { get { lock (_csvLock) return _csvPath; } }
        public int Rows { get { lock (_csvLock) return _rows; } }

        /// <summary>
        /// Whole minutes and seconds, e.g. 125.7 s gives "02:05".
        /// </summary>
        static string Clock(double seconds) { int whole = (int)Math.Floor(seconds); return (whole / 60).ToString("00", Inv) + ":" + (whole % 60).ToString("00", Inv); }

        // A name is taken when its CSV, its video or its note (PullNote.PathFor) already exists.
        static bool NameTaken(string stem) { return File.Exists(stem + ".csv") || File.Exists(stem + ".mp4") || File.Exists(PullNote.PathFor(stem + ".csv")); }

        /// <summary>
        /// The screen video, called under _csvLock when the recording starts. A video that could not be started does not stop the
        /// recording: the CSV and its note are still the recording, and the note says there was no video and why.
        /// </summary>
        void BeginVideo()
        {
            _video = null; _videoName = null; LastVideo = null; LastVideoText = null; VideoFault = null;
            var make = Video;
            if (make == null) return;
            try
            {
                // The video is named after the CSV that is planned, even though that file is not
                // made until the first row.
                string stem = _csvPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? _csvPath.Substring(0, _csvPath.Length - 4) : _csvPath;
                string path = stem + ".mp4";
                // Suffixes -2 to -99 are tried so an existing video is not overwritten.
                for (int n = 2; File.Exists(path) && n < 100; n++) path = stem + "-" + n + ".mp4";
                WindowVideo v = make(path);
                if (v == null) return;
                _videoName = Path.GetFileName(path);
                // A video that is not running is not kept. The reason is stored so the note can
                // say why there is none.
                if (v.Running) _video = v;
                else VideoFault = "No screen video: " + (v.Fault ?? "it did not start") + ".";
            }
            catch (Exception ex) { VideoFault = "No screen video: " + ex.Message; }
            if (VideoFault != null) Say("listen: " + VideoFault);
        }

        Taken Take()
        {
            WindowVideo v = _video;
            return new Taken { Csv = _csvPath, Rows = _rows, AfrRows = _afrRows, MaxRpm = _maxRpm, FirstRowMs = _firstRowMs, LastRowMs = _lastRowMs,
                               StartedMs = Interlocked.Read(ref _startedMs), SlowestWriteMs = _slowestWriteMs, Pressed = _recStarted,
                               Video = v, VideoName = _videoName, NoVideo = v == null ? VideoFault : null };
        }

        // The instant the CSV's own clock (Time (sec)) marks as the video's own 0 - seconds on the LISTEN clock, 3 places.
        static string VideoStart(Taken t)
        {
            WindowVideo v = t.Video;
            if (v == null || v.FirstFrameMs == 0 || t.StartedMs == 0) return null;
            // First frame at 53,250 ms on the clock, with LISTEN at 50,000 ms, gives "3.250".
            // Either time still 0 means it is unknown, and no line is written.
            return ((v.FirstFrameMs - t.StartedMs) / 1000.0).ToString("0.000", Inv);
        }

        /// <summary>
        /// A kept video is renamed to match its log. A video whose wanted name is already taken is left where it is,
        /// and the note says what it is called. Called before the note is written, so the note names it once.
        /// </summary>
        void Rejoin(Taken t)
        {
            try
            {
                if (t.VideoName == null || string.IsNullOrEmpty(t.Csv)) return;
                string dir = Path.GetDirectoryName(t.Csv) ?? "";
                string want = Path.GetFileNameWithoutExtension(t.Csv) + ".mp4";
                // The video already has its log's name, for example when the CSV kept the planned
                // name.
                if (string.Equals(want, t.VideoName, StringComparison.OrdinalIgnoreCase)) return;
                string from = Path.Combine(dir, t.VideoName), to = Path.Combine(dir, want);
                if (!File.Exists(from) || File.Exists(to)) return;  // gone, or taken by another recording's video
                File.Move(from, to);
                Say("listen: the video was given its log's name: " + t.VideoName + " is now " + want);
                t.VideoName = want;
            }
            catch (Exception ex) { Say("listen: the video keeps the name " + t.VideoName + " (" + ex.Message + ")"); }
        }

        /// <summary>
        /// The recording's screen video, finished: returns its line for the CSV's note, or null at a recording that had none wanted.
        /// </summary>
        string EndVideo(Taken t, int waitMs)
        {
            WindowVideo v = t.Video;
            // No video object: if a start was tried, the note gets why; otherwise null, which
            // Finish writes as "none".
            if (v == null) return t.NoVideo != null ? "not made - " + t.NoVideo : null;
            try
            {
                bool wrote = v.Stop(waitMs);
                string fault = v.Fault;
                int frames = v.Frames;
                if (frames > 0)
                {
                    if (wrote && t.HadLog) Rejoin(t);   // only with a CSV to share it with: a logless recording keeps its unique stamp name
                    // Bytes to megabytes, e.g. 3,145,728 gives "3.0 MB"; no size is shown when the
                    // byte count is 0.
                    string size = v.Bytes > 0 ? ", " + (v.Bytes / 1048576.0).ToString("0.0", Inv) + " MB" : "";
                    LastVideo = t.VideoName;
                    LastVideoText = Clock(v.Seconds) + size;
                    string line = t.VideoName + " - the LISTEN screen, " + v.Width.ToString(Inv) + " x " + v.Height.ToString(Inv)
                                + ", " + 15.ToString(Inv) + " frames a second, H.264 in a fragmented MP4; "
                                + frames.ToString(Inv) + " frames over " + v.Seconds.ToString("0.0", Inv) + " s" + size;
                    if (fault != null) { VideoFault = "The screen video ended early: " + fault + "."; line += "; ended early: " + fault; }
                    else if (!wrote) { VideoFault = "The screen video was still being closed."; line += "; still being closed when the recording ended"; }
                    return line;
                }
                VideoFault = "No screen video: " + (fault ?? "no frame was taken") + ".";
                return "not made - " + (fault ?? "no frame was taken");
            }
            catch (Exception ex) { VideoFault = "The screen video could not be closed: " + ex.Message; return "not closed - " + ex.Message; }
            finally
            {
                if (VideoFault != null) Say("listen: " + VideoFault);
            }
        }

        /// <summary>
        /// RECORD. The CSV is opened when its first row arrives, so a recording that never hears engine speed leaves no log behind.
        /// The screen video, when the screen can be captured, opens beside it under the same name; the note says whether there is one.
        /// </summary>
        /// <returns>true when a recording started; false on a stop, and on a start that failed.</returns>
        public bool ToggleRecord()
        {
            Taken taken = null;
            lock (_csvLock)
            {
                if (!_recording)
                {
                    if (_finishing) return false;                       // the last recording's video is still closing
                    // Rows come only from heard engine speed, so without listening there would be
                    // nothing to record.
                    if (_phase != Phase.Listening) { RecordFault = "Press LISTEN first: a recording here is made of what is heard."; return false; }
                    try
                    {
                        var dir = LogsDir;
                        string folder = dir != null ? dir() : Paths.Logs;
                        Directory.CreateDirectory(folder);
                        // The stamp is to the second, so two recordings in one second take a
                        // numbered suffix below.
                        string stem = Path.Combine(folder, (Simulated ? SimNamePrefix : NamePrefix) + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                        string use = stem;
                        // Suffixes run from -2 to -99. OpenCsv opens with CreateNew, which refuses
                        // a file that already exists.
                        for (int n = 2; NameTaken(use) && n < 100; n++) use = stem + "-" + n;   // never overwrite an earlier recording
                        _csvPath = use + ".csv";
                    }
                    catch (Exception ex) { RecordFault = "The recording could not be started: " + ex.Message; Say("listen: " + RecordFault); return false; }
                    // _maxRpm starts at -1 so the note leaves out max rpm when no row was written.
                    _rows = 0; _afrRows = 0; _maxRpm = -1; _firstRowMs = 0; _lastRowMs = 0; _slowestWriteMs = 0; _recStarted = DateTime.Now;
                    RecordFault = null;
                    _recording = true;    // before the video: a thread that stops between its two steps must find the CSV to close
                    Say("listen: recording -> " + _csvPath);
                    BeginVideo();
                    return true;
                }
                taken = CloseLog(null);
            }
            Finish(taken, VideoStopMs);
            return false;
        }

        /// <summary>How long a recording is given to finish its own screen video once it stops.</summary>
        public const int VideoStopMs = 5000;
        /// <summary>The same, when the app is ending.</summary>
        public const int VideoCrashStopMs = 3000;

        /// <summary>One engine-speed row. Each row is flushed to the operating system at once, and forced to the disk at most every DiskSyncMs.</summary>
        void WriteRow(long nowMs, int rpm)
        {
            Taken fault = null;
            lock (_csvLock)
            {
                if (!_recording) return;
                try
                {
                    long t0 = Stopwatch.GetTimestamp();
                    bool valid = false; double afr = double.NaN;
                    var src = Afr;
                    // The wideband is read once per row. A meter that throws, or gives NaN or
                    // infinity, makes the row invalid and leaves its AFR cells empty.
                    IAfrSource a = src != null ? src() : null;
                    if (a != null)
                    {
                        try { valid = a.Valid; afr = a.Afr; } catch { valid = false; }
                        if (double.IsNaN(afr) || double.IsInfinity(afr)) valid = false;
                    }
                    var line = new StringBuilder(48);
                    // Milliseconds since LISTEN as seconds with 3 places, e.g. 12,345 ms gives
                    // "12.345".
                    line.Append(((nowMs - Interlocked.Read(ref _startedMs)) / 1000.0).ToString("0.000", Inv));
                    line.Append(',').Append(rpm.ToString(Inv));
                    line.Append(',').Append(valid ? afr.ToString("0.00", Inv) : "");
                    line.Append(',').Append(valid ? "1" : "0");
                    // Lambda is AFR / 14.7, e.g. 14.70 gives 1.000 and 12.50 gives 0.850.
                    line.Append(',').Append(valid ? (afr / 14.7).ToString("0.000", Inv) : "");
                    if (_csv == null) OpenCsv();    // the first row: the same writer and the same flush rules as every row after it
                    _csv.WriteLine(line.ToString());
                    _rows++;
                    if (valid) _afrRows++;
                    if (rpm > _maxRpm) _maxRpm = rpm;
                    if (_firstRowMs == 0) _firstRowMs = nowMs;
                    _lastRowMs = nowMs;
                    _csv.Flush();
                    // _csvSynced is restarted when the file opens, so the first forced write comes
                    // DiskSyncMs after the header.
                    if (_csvSynced.ElapsedMilliseconds >= DiskSyncMs)
                    {
                        if (_csv.BaseStream is FileStream fs) fs.Flush(true);
                        _csvSynced.Restart();
                    }
                    // Stopwatch ticks to milliseconds, to record the longest the disk held this
                    // thread.
                    double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                    if (ms > _slowestWriteMs) _slowestWriteMs = ms;
                }
                catch (Exception ex)
                {
                    // A write that fails ends the recording. Its video and note are finished
                    // outside the lock, because the video may take up to VideoStopMs.
                    fault = CloseLog("the log could not be written: " + ex.Message);
                }
            }
            if (fault != null) Finish(fault, VideoStopMs);
        }

        void OpenCsv()
        {
            string stem = _csvPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? _csvPath.Substring(0, _csvPath.Length - 4) : _csvPath;
            string path = _csvPath;
            FileStream fs = null;
            // CreateNew fails on an existing file, so a name taken since RECORD was pressed moves
            // on to the next free suffix.
            for (int n = 2; fs == null; n++)                 // never a second recording pointed at the same file
                try { fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1 << 12); }
                catch (IOException)
                {
                    // An IOException with no file there is a real failure and is passed on; so is
                    // running out of suffixes at 100.
                    if (n >= 100 || !File.Exists(path)) throw;       // the FileStream did not create it: nothing is there to be in the way
                    while (n < 100 && NameTaken(stem + "-" + n)) n++;        // skip names whose CSV, video or note is taken
                    path = stem + "-" + n + ".csv";
                }
            try
            {
                var w = new StreamWriter(fs, new UTF8Encoding(false));
                w.WriteLine(Header);
                _csv = w; _csvPath = path; _csvSynced.Restart();
            }
            catch { try { fs.Dispose(); } catch { } throw; }
            var t = Take();      // the note is written as soon as the log exists
            // This first note has ended false: it has no row count and says the recording may
            // still be running.
            WriteNote(t, false, t.Video != null ? t.VideoName + " (being recorded: the LISTEN screen)" : (t.NoVideo != null ? "not made - " + t.NoVideo : "none"));
        }

        /// <summary>Closes the recording under _csvLock. The caller finishes it (video + note) outside the lock. Null when not recording.</summary>
        Taken CloseLog(string fault)
        {
            StreamWriter w = _csv;
            // Nothing to close: no recording was on and no file was open.
            if (!_recording && w == null) return null;
            _recording = false;
            _csv = null;
            Taken t = Take();
            _video = null;
            // No row ever arrived, so there is no CSV; Finish reports that nothing or only the
            // video was saved.
            if (w == null) _csvPath = "";        // nothing was written: no log was made
            else
            {
                t.HadLog = true;
                // Flush(true) forces the last rows to the disk before the writer is disposed.
                try { w.Flush(); if (w.BaseStream is FileStream fs) fs.Flush(true); }
                catch (Exception ex) { if (fault == null) fault = "the log could not be written out: " + ex.Message; }
                finally { try { w.Dispose(); } catch { } }
            }
            t.Fault = fault;
            // Set under _csvLock, so ToggleRecord refuses a new recording until Finish clears it.
            _finishing = true;
            return t;
        }

        void Finish(Taken t, int videoWaitMs)
        {
            // Null means nothing was recording, or EmergencyStop could not get the lock.
            if (t == null) return;
            try
            {
                string videoLine = EndVideo(t, videoWaitMs);
                // No CSV was made, so no note is written either.
                if (!t.HadLog)                                                  // never got an rpm frame: no CSV was ever made
                {
                    string why = t.Fault ?? "no engine speed arrived while RECORD was on.";
                    RecordFault = (LastVideo != null ? "No log was saved: " + why : "Nothing was saved: " + why);
                    Say("listen: stopped -> no log saved (" + Path.GetFileName(t.Csv) + " was never made)" + (LastVideo != null ? "; the screen video was kept: " + LastVideo : ""));
                    return;
                }
                WriteNote(t, true, videoLine ?? "none");
                LastSaved = Path.GetFileName(t.Csv); LastSavedRows = t.Rows;
                if (t.Fault != null) { RecordFault = "The recording ended at row " + t.Rows + ": " + t.Fault; Say("listen: recording stopped - " + t.Fault); }
                else Say("listen: stopped  -> " + t.Csv + "  (" + t.Rows + " rows)");
            }
            catch (Exception ex) { Say("listen: finishing the recording - " + ex.Message); }
            finally { _finishing = false; }
        }

        // A note beside the CSV: what the log cannot say about itself, including whether a screen video was made and what it is called.
        void WriteNote(Taken t, bool ended, string videoLine)
        {
            try
            {
                string name = Path.GetFileName(t.Csv);
                var n = new StringBuilder();
                n.AppendLine("note: what " + name + " cannot say about itself. A LISTEN recording" + (Simulated ? " (simulator, no car)" : "") + ". Written when its first row was written and again when the recording stopped.");
                n.AppendLine("program: " + AppVersion.Text);
                n.AppendLine("recording: " + name);
                n.AppendLine("record pressed: " + t.Pressed.ToString("yyyy-MM-dd HH:mm:ss"));
                n.AppendLine("ended: " + (ended ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : "(still recording, or the app ended before it was stopped)"));
                if (t.Fault != null) n.AppendLine("ended early: " + t.Fault);
                if (ended) n.AppendLine("rows: " + t.Rows.ToString(Inv));
                n.AppendLine("protocol: listen only - nothing was sent to the car and the ECU was not asked for anything; the adapter was on a channel that only receives");
                n.AppendLine("engine speed: the car's own broadcast, CAN id 140, bytes 2-3, the low 14 bits, 1 rpm a step");
                n.AppendLine("engine speed checked: against the Accessport's RPM at idle only (captures of 2026-09-21 and 2026-11-11); the scale above idle has not been checked on this car");
                string afr = "no meter attached (the wideband cells are empty)";
                try { var src = Afr; IAfrSource a = src != null ? src() : null; if (a != null) afr = a.Describe(); } catch { }
                n.AppendLine("wideband: " + afr);
                n.AppendLine("wideband scale: AFR is lambda x 14.7 whatever the fuel; the lambda column is the same reading");
                n.AppendLine("adapter: " + (_sourceText.Length > 0 ? _sourceText : "(not known)"));
                n.AppendLine("time column: seconds since LISTEN was pressed; one row for each engine speed heard");
                n.AppendLine("video: " + videoLine);
                string offset = VideoStart(t);
                if (offset != null) n.AppendLine("video starts at: " + offset + " s on the time column (the video's own clock is 0 there)");
                if (ended)
                {
                    // The duration runs from the first row to the last. One row gives 0 and no
                    // row-rate line. E.g. 301 rows from 10.000 s to 40.000 s give 30.0 s and 10.0
                    // rows a second.
                    double secs = t.Rows > 1 ? (t.LastRowMs - t.FirstRowMs) / 1000.0 : 0;
                    n.AppendLine("duration: " + secs.ToString("0.0", Inv) + " s");
                    if (secs > 0) n.AppendLine("row rate: " + (t.Rows / secs).ToString("0.0", Inv) + " rows a second");
                    if (t.MaxRpm >= 0) n.AppendLine("max rpm: " + t.MaxRpm.ToString("#,0", Inv));
                    n.AppendLine("wideband rows: a reading on " + t.AfrRows.ToString(Inv) + " of " + t.Rows.ToString(Inv) + " rows");
                    n.AppendLine("slowest row write: " + t.SlowestWriteMs.ToString("0.0", Inv) + " ms (the longest the disk kept the thread the frames arrive on)");
                    long lost = Interlocked.Read(ref _overflows);
                    // A live adapter's count replaces the stored one.
                    lock (_state) { if (_src is OpenportCanSource o) lost = o.Overflows; }
                    if (lost > 0) n.AppendLine("frames lost: the adapter said it lost frames " + lost.ToString(Inv) + " time(s) while listening");
                }
                File.WriteAllText(PullNote.PathFor(t.Csv), n.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// The app is ending on a fault: close the log straight away. The log's lock is waited on for at most StaleMs, and
        /// a video still being made is given VideoCrashStopMs to stop.
        /// </summary>
        public void EmergencyStop()
        {
            bool got = false;
            Taken t = null;
            try
            {
                try
                {
                    // A write that hangs while holding the lock stops this from closing the log.
                    // After StaleMs it gives up, and Finish gets null.
                    Monitor.TryEnter(_csvLock, StaleMs, ref got);
                    if (got) t = CloseLog("the app ended on a fault");
                }
                catch { }
            }
            finally { if (got) Monitor.Exit(_csvLock); }
            Finish(t, VideoCrashStopMs);
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public void Dispose()
        {
            try { StopAndWait("closed", VideoCrashStopMs); } catch { }
            // Only if no newer session has taken its place.
            if (ReferenceEquals(Current, this)) Current = null;
        }
    }
}
