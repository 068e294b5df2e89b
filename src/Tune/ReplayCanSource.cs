using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ZendeRio.Tune {
    /// <summary>
    /// A Resync event's Count is the source's running total. The session stores it as the latest
    /// value and does not add it up.
    /// </summary>
    public sealed class CanSourceEvent {
        public enum Kind { Info, Ended, Resync }
        public Kind K;
        public string Text;
        public int Count;
        public static CanSourceEvent Info(string s) { return new CanSourceEvent { K = Kind.Info, Text = s }; }
        public static CanSourceEvent Ended(string s) { return new CanSourceEvent { K = Kind.Ended, Text = s }; }
        public static CanSourceEvent Resync(int n) { return new CanSourceEvent { K = Kind.Resync, Count = n, Text = "resync " + n }; }
    }

    // A file being played back as if it were a live bus. With realtime it holds each
    // frame for the gap the file recorded (gaps of five seconds or more are skipped);
    // without it it is played flat out, which suits a long file.
    public sealed class ReplayCanSource : ICanSource {
        private readonly List<CanLogFrame> _frames;
        private readonly bool _realtime;
        private readonly string _name;
        private volatile bool _stopped;
        public System.Action<CanLogFrame> OnFrame { get; set; }
        public System.Action<CanSourceEvent> OnEvent { get; set; }
        public string Description { get { return _name; } }

        public ReplayCanSource(List<CanLogFrame> frames, bool realtime, string name) {
            _frames = frames; _realtime = realtime; _name = name ?? "replay";
        }

        public void Start() {
            new Thread(() => {
                // The local stopped records whether Stop broke the loop, so the end message can
                // say "stopped" or "replay finished".
                uint last = 0; bool first = true; bool stopped = false;
                foreach (CanLogFrame f in _frames) {
                    if (_stopped) { stopped = true; break; }
                    if (_realtime && !first) {
                        // Both timestamps are uint. If they go backwards, the subtraction wraps to
                        // a huge gap, which the five-second limit skips. A step of 10000 us gives
                        // a 10 ms sleep.
                        double gap = (f.TimeUs - last) / 1000000.0;
                        if (gap > 0 && gap < 5) Thread.Sleep((int)(gap * 1000));
                    }
                    last = f.TimeUs; first = false;
                    // The callback is copied first, so clearing it from another thread between the
                    // test and the call cannot throw.
                    var cb = OnFrame; if (cb != null) cb(f);
                }
                // Ended is raised exactly once, after the last frame or on stop.
                var e = OnEvent; if (e != null) e(CanSourceEvent.Ended(stopped ? "stopped" : "replay finished"));
            }) { IsBackground = true, Name = "can replay" }.Start();
        }

        public void Stop() { _stopped = true; }
    }

    // One capture: a source feeding a signal table feeding the analyser and, where the
    // user asked for a folder, the .canlog behind it. The view polls Take().
    public sealed class CaptureSession {
        /// <summary>
        /// Only the newest 2000 messages are kept. At 2001, the oldest one goes.
        /// </summary>
        public const int MessageLimit = 2000;

        public readonly ICanSource Source;
        public readonly SignalTable Signals;
        public readonly string Folder;                   // null: show, do not save
        public System.Action<CanSourceEvent> OnEvent;

        private CanLogWriter _writer;
        private bool _running;
        private string _failure;
        private bool _endSaid;
        private int _resyncs;
        private int _rateCount;
        private double _rate;
        private DateTime _rateStamp = DateTime.UtcNow;
        private System.Threading.Timer _timer;
        private readonly object _lock = new object();
        private readonly BusStats _stats = new BusStats();
        private readonly IsoTpAssembler _assembler = new IsoTpAssembler();
        private readonly List<DiagnosticMessage> _messages = new List<DiagnosticMessage>();
        private readonly List<string> _events = new List<string>();

        public CaptureSession(ICanSource source, SignalTable signals, string folder) {
            Source = source; Signals = signals; Folder = folder;
        }

        public string FilePath { get { return _writer == null ? null : _writer.Path; } }

        public void Start(string label) {
            if (Folder != null) {
                var safe = new System.Text.StringBuilder();
                // Letters, digits and '-' are kept and everything else becomes '_'. The result is
                // cut to 40 characters. For example, "idle run 2" becomes "idle_run_2". An empty
                // or null label gives "capture".
                foreach (char c in label ?? "") safe.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
                string name = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
                    + "-" + (safe.Length == 0 ? "capture" : safe.ToString().Substring(0, Math.Min(40, safe.Length))) + ".canlog";
                var meta = new CanLogSidecar(label ?? "", Source.Description, 500000) { SignalTable = Signals.Name };
                _writer = new CanLogWriter(Path.Combine(Folder, name), meta);
            }
            // The handlers are set before the source starts, so no frame or event arrives
            // unhandled.
            Source.OnFrame = Handle;
            Source.OnEvent = HandleEvent;
            // _running is set before Source.Start. A source that ends at once sets it false
            // through HandleEvent, and that must not be overwritten afterwards.
            lock (_lock) { _running = true; _rateStamp = DateTime.UtcNow; }
            try { Source.Start(); }
            catch {
                lock (_lock) _running = false;
                if (_writer != null) { _writer.Discard(); _writer = null; }
                throw;
            }
            // The rate is taken once a second from whatever arrived since the last tick.
            _timer = new System.Threading.Timer(delegate { Tick(); }, null, 1000, 1000);
        }

        public void Stop() {
            // Source.Stop is called only if the capture was still running, so a source that
            // already ended is not stopped again.
            bool was; lock (_lock) { was = _running; _running = false; }
            if (_timer != null) { _timer.Dispose(); _timer = null; }
            if (was) Source.Stop();
            CloseWriter();
        }

        // How many frames the openport's reader had to drop. -1 when the source has no
        // such count (replay), so the file does not claim a number that was never there.
        private long OverflowsNow() {
            var o = Source as OpenportCanSource;
            return o == null ? -1L : o.Overflows;
        }

        // Writes the last counts and finishes the file; a failure is noted, not thrown.
        private void CloseWriter() {
            var w = _writer; if (w == null) return;
            try {
                w.SetResyncs(_resyncs);
                w.SetOverflows(OverflowsNow());
                w.Finish();
            }
            catch (Exception ex) { NoteFailure(w, ex); }
        }

        // Records the first failure of a capture only; later ones are not repeated.
        private bool NoteFailure(CanLogWriter w, Exception ex) {
            lock (_lock) {
                // Returns false when a failure is already recorded. Fail uses this to act only
                // once.
                if (_failure != null) return false;
                _failure = "could not write " + Path.GetFileName(w.Path) + " (" + ex.Message
                    + "): the capture was stopped. What was written before that is in the file.";
                _events.Add(_failure);
                return true;
            }
        }

        // A file that cannot be written ends the capture rather than letting every later
        // write fail the same way. The message is given once.
        private void Fail(CanLogWriter w, Exception ex) {
            if (!NoteFailure(w, ex)) return;
            bool was; lock (_lock) { was = _running; _running = false; }
            if (_timer != null) { _timer.Dispose(); _timer = null; }
            // Errors here are swallowed, because the recorded write failure is what gets reported.
            if (was) { try { Source.Stop(); } catch (Exception) { } }
            try { w.Finish(); } catch (Exception) { }
            bool already;
            // _endSaid is shared with HandleEvent, so only one Ended reaches OnEvent, whichever
            // path gets there first.
            lock (_lock) { already = _endSaid; _endSaid = true; }
            var cb = OnEvent;
            if (!already && cb != null) cb(CanSourceEvent.Ended(_failure));
        }

        private void Handle(CanLogFrame f) {
            if (_writer != null) _writer.Append(f);
            DiagnosticMessage m;
            lock (_lock) {
                _stats.Add(f);
                _rateCount++;
                m = _assembler.Feed(f);
                if (m != null) { _messages.Add(m); if (_messages.Count > MessageLimit) _messages.RemoveRange(0, _messages.Count - MessageLimit); }
            }
        }

        private void HandleEvent(CanSourceEvent e) {
            lock (_lock) {
                switch (e.K) {
                    case CanSourceEvent.Kind.Info: _events.Add(e.Text); break;
                    case CanSourceEvent.Kind.Ended: _events.Add("ended: " + e.Text); _running = false; break;
                    // The count replaces the old one and is not added to it.
                    case CanSourceEvent.Kind.Resync: _resyncs = e.Count; break;
                }
            }
            // When the source ends, the file is finished. If writing had already failed,
            // that failure is the ending passed on, and it is passed on only once.
            if (e.K == CanSourceEvent.Kind.Ended) {
                if (_timer != null) { _timer.Dispose(); _timer = null; }
                CloseWriter();
                lock (_lock) {
                    // If Fail has already announced the ending, nothing more is passed on.
                    // Otherwise the source's own end text is replaced by the failure.
                    if (_failure != null) { if (_endSaid) return; e = CanSourceEvent.Ended(_failure); }
                    _endSaid = true;
                }
            }
            var cb = OnEvent; if (cb != null) cb(e);
        }

        internal void Tick() {
            DateTime now;
            lock (_lock) {
                now = DateTime.UtcNow;
                double secs = (now - _rateStamp).TotalSeconds;
                // The secs > 0 test avoids dividing by zero. For example, 480 frames over 1.2 s
                // give 400 frames per second.
                if (secs > 0) _rate = _rateCount / secs;
                _rateCount = 0; _rateStamp = now;
            }
            // The rate is kept even when nothing is being saved.
            var w = _writer; if (w == null) return;
            try {
                w.SetResyncs(_resyncs);
                // The adapter's lost-frame count is written once a second, so a long
                // capture does not depend on Finish to keep it.
                w.SetOverflows(OverflowsNow());
                w.Flush();
            }
            catch (Exception ex) { Fail(w, ex); }
        }

        public Snapshot Take() {
            Snapshot s;
            lock (_lock) {
                s = new Snapshot();
                // Everything is copied under the lock, so the view reads the snapshot without
                // holding it.
                s.Stats = _stats.Clone();
                s.FramesPerSecond = _rate;
                s.Messages = new List<DiagnosticMessage>(_messages);
                s.Decoded = new Dictionary<uint, List<DecodedSignal>>();
                // Each id's last frame is decoded through the signal table for the view.
                foreach (var kv in _stats.Ids) {
                    var ds = Signals.Decode(new CanLogFrame(kv.Value.LastTimeUs, kv.Value.Id, kv.Value.Extended, kv.Value.LastData));
                    // Ids with no decoded signals are left out of Decoded.
                    if (ds.Count > 0) s.Decoded[kv.Key] = ds;
                }
                s.Events = new List<string>(_events);
                s.Running = _running;
                s.File = _writer == null ? null : _writer.Path;
                s.Resyncs = _resyncs;
                s.Overflows = OverflowsNow();
                s.Source = Source.Description;
            }
            return s;
        }

        public sealed class Snapshot {
            public BusStats Stats;
            public double FramesPerSecond;
            public List<DiagnosticMessage> Messages;
            public Dictionary<uint, List<DecodedSignal>> Decoded;
            public List<string> Events;
            public bool Running;
            public string File;
            public int Resyncs;
            // Frames the capture's own adapter dropped, or -1 where there is no such
            // count (a replay).
            public long Overflows = -1;
            public string Source;
        }
    }
}
