using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZendeRio
{
    internal class ReplayBar : Panel
    {
        private readonly BigButton _restart = new BigButton(), _play = new BigButton(), _speed = new BigButton(),
                                   _exit = new BigButton(), _prevFlag = new BigButton(), _nextFlag = new BigButton(),
                                   _zoomOut = new BigButton(), _zoomIn = new BigButton();
        private readonly ScrubBar _scrub = new ScrubBar();
        private readonly FlagKey _key = new FlagKey();
        private readonly HashSet<DangerKind> _hidden = new HashSet<DangerKind>();
        private List<ReplaySource.Warning> _warnings;
        private List<ReplaySource.KindCover> _cover;
        private readonly Label _what = new Label();
        private readonly ToolTip _tip = new ToolTip();
        private ReplaySource _source;
        public event EventHandler ExitClicked;
        public ReplayBar()
        {
            BackColor = Skin.Panel; Dock = DockStyle.Bottom;

            _what.AutoEllipsis = true; _what.Font = new Font("Segoe UI", 9.5f);
            _what.ForeColor = Skin.Dim; _what.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(_what);

            // Restart moves to zero but leaves Playing as it was.
            Setup(_restart, "|<", (s, e) => { if (_source == null) return; _scrub.View.Release(); _source.Seek(0); Sync(); });
            _play.Primary = true;
            Setup(_play, "PAUSE", (s, e) => TogglePlay());
            Setup(_speed, "1x", (s, e) => CycleSpeed());
            Setup(_prevFlag, "<", (s, e) => JumpFlag(-1));
            Setup(_nextFlag, ">", (s, e) => JumpFlag(+1));
            Setup(_zoomOut, "-", (s, e) => Zoom(-1));
            Setup(_zoomIn, "+", (s, e) => Zoom(+1));
            Setup(_exit, "EXIT REPLAY", (s, e) => { var h = ExitClicked; if (h != null) h(this, EventArgs.Empty); });

            _tip.SetToolTip(_prevFlag, "Back to the previous warning flag (PageUp)");
            _tip.SetToolTip(_nextFlag, "On to the next warning flag (PageDown)");
            _tip.SetToolTip(_zoomOut, "Zoom the track out (Down, or the mouse wheel)");
            _tip.SetToolTip(_zoomIn, "Zoom the track in around the playhead (Up, or the mouse wheel)");
            _tip.SetToolTip(_scrub, "Left button: move the playhead. Right button, zoomed in: slide the track. Wheel: zoom.");
            _scrub.Seeked += (s, e) => Sync();
            _scrub.ZoomChanged += (s, e) => Sync();
            Controls.Add(_scrub);

            // The key sits above the track, not behind it, and wraps to the bar's width.
            _key.Visible = false;
            _key.Toggled += k => ToggleKind(k);
            _tip.SetToolTip(_key, "The flags on the track, by what they are about, with how many this log has. Click one to hide it or show it again. \"no data\": the column is in the log with nothing in it. \"no column\": the log does not carry it.");
            Controls.Add(_key);
            Resize += (s, e) => Arrange();
            Arrange();
        }

        // The bigger table scales this bar and its buttons.
        public void ApplyScale() { Arrange(); }

        // The height for the log panel above. Fixed by what it holds: the key wraps to
        // width-over-its-widest-chip rows whatever the track is doing, and the track itself
        // is one row.
        public int HeightFor(int width)
        {
            int pad = Skin.S(12);
            // This places the key for the width asked about, which may not be the current one.
            // Arrange places it again at the real width.
            _key.Place(Math.Max(Skin.S(80), width - 2 * pad));
            int keyH = _key.Rows * _key.RowHeight;
            // This must add up the same parts as Arrange: 34 for the summary line, the key rows
            // plus 4 when there are any, 52 for the buttons and 10 below. With two 20-pixel key
            // rows, that is 34 + 44 + 52 + 10 = 140 before scaling.
            return Skin.S(34) + (keyH > 0 ? keyH + Skin.S(4) : 0) + Skin.S(52) + Skin.S(10);
        }

        private void Setup(BigButton b, string caption, EventHandler onClick)
        { b.Caption = caption; b.Click += onClick; Controls.Add(b); }

        private void CycleSpeed()
        {
            if (_source == null) return;
            double[] steps = ReplaySource.Speeds;
            int cur = 0;
            // Speeds are matched within 1e-9 rather than with ==. If the current speed is not in
            // the list, cur stays 0 and the press picks the second step. With four steps, the last
            // (index 3) wraps to (3+1) % 4 = 0, the first.
            for (int i = 0; i < steps.Length; i++) if (Math.Abs(steps[i] - _source.Speed) < 1e-9) cur = i;
            _source.Speed = steps[(cur + 1) % steps.Length];
            Sync();
        }

        public void SetWarnings(List<ReplaySource.Warning> ws) { SetFlags(ws, null); }

        // The log's flags, what each one is about, and how many of each there are.
        public void SetFlags(List<ReplaySource.Warning> ws, List<ReplaySource.KindCover> cover)
        {
            _warnings = ws; _cover = cover;
            _scrub.SetWarnings(ws, _hidden);
            _key.Set(ws, cover, _hidden);
            if (ws != null && ws.Count > 0 && _source != null)
                _what.Text += "   -   " + ws.Count + (ws.Count == 1 ? " warning" : " warnings");
            Arrange(); Sync();
        }

        public void ToggleKind(DangerKind k)
        {
            // A null kind is ignored.
            if (k == null) return;
            // The same set is handed to the scrub bar and the key, so both redraw from one hidden
            // list.
            if (_hidden.Contains(k)) _hidden.Remove(k); else _hidden.Add(k);
            _scrub.SetWarnings(_warnings, _hidden);
            _key.Set(_warnings, _cover, _hidden);
            Sync();
        }

        // What the key draws, so a column being shown empty, and a column the build did
        // not read, are distinguishable in the text and not only on screen.
        public string KeyText { get { return _key.Describe(); } }

        public void Attach(ReplaySource r)
        {
            ApplyScale();
            // Flags and cover are cleared, so a new log never shows the last log's flags before
            // SetFlags. The hidden kinds are kept across logs.
            _source = r; _scrub.Source = r; _warnings = null; _cover = null;
            _scrub.SetWarnings(null, _hidden);
            _key.Set(null, null, _hidden);
            Arrange();
            _scrub.Rebuild();
            _what.Text = r == null ? "" : r.Name + (r.Source != null ? "   -   " + r.Source : "")
                + "   -   " + r.Rows.ToString("n0") + " rows, " + ReplaySource.Clock(r.Length)
                + (r.HasGps ? ", with GPS" : "") + (r.Unknown.Count == 0 ? "" : "   -   " + r.Unknown.Count + " column(s) this build does not recognise, shown empty");
            _tip.SetToolTip(_what, r == null || r.Unknown.Count == 0 ? "" : "Not recognised:" + Environment.NewLine + String.Join(Environment.NewLine, r.Unknown.ToArray()));
            Sync();
        }

        public void Sync()
        {
            // Before a log is attached, nothing here has a source to read, so Sync does nothing.
            if (_source == null) return;
            // Once the recording is spent the button is not toggling anything, it is
            // starting the clock over from zero, and it says so.
            bool ended = !_source.Playing && _source.Position >= _source.Length;
            string playCaption = ended ? "REPLAY AGAIN" : (_source.Playing ? "PAUSE" : "PLAY");
            if (_play.Caption != playCaption) { _play.Caption = playCaption; _play.Invalidate(); }
            // Speeds of 1 and above show as a whole number, such as "2x". Below 1 they show up to
            // two decimals, such as "0.25x".
            string speedCaption = _source.Speed >= 1.0 ? ((int)_source.Speed) + "x" : _source.Speed.ToString("0.##") + "x";
            if (_speed.Caption != speedCaption) { _speed.Caption = speedCaption; _speed.Invalidate(); }
            // Enabled has to change, not be assigned: assigning the value a control already
            // has invalidates it and repaints the whole bar, and this runs on every tick.
            List<ReplaySource.Warning> marks = _scrub.Warnings;
            Enable(_prevFlag, TimelineView.PrevFlag(marks, _source.Position) >= 0);
            Enable(_nextFlag, TimelineView.NextFlag(marks, _source.Position) >= 0);
            // Zoom in and out on what the track can show.
            Enable(_zoomIn, _scrub.View.CanZoomIn);
            Enable(_zoomOut, _scrub.View.CanZoomOut);
            _scrub.SyncHead();
        }

        private static void Enable(BigButton b, bool on) { if (b.Enabled != on) b.Enabled = on; }

        public void TogglePlay()
        {
            if (_source == null) return;
            // Pressing play with the recording spent starts it again, from zero.
            if (!_source.Playing && _source.Position >= _source.Length) _source.Seek(0);
            // Release is called only when playback starts, not when it pauses.
            _source.Playing = !_source.Playing; if (_source.Playing) _scrub.View.Release(); Sync();
        }

        // One step either way, in the view's own step.
        public void Nudge(int direction)
        {
            if (_source == null) return;
            _scrub.View.Release();
            _source.Seek(_source.Position + direction * _scrub.View.NudgeSeconds);
            Sync();
        }

        // Through the scrub bar, which knows the playhead's place on the track and keeps it there.
        public void Zoom(int steps)
        {
            if (_source == null) return;
            _scrub.ZoomAboutHead(steps);
            Sync();
        }

        public void SetZoom(int zoom) { if (_source != null) { _scrub.SetZoom(zoom); Sync(); } }
        public int CurrentZoom { get { return _scrub.View.Zoom; } }
        public TimelineView View { get { return _scrub.View; } }

        public void JumpFlag(int direction)
        {
            if (_source == null) return;
            List<ReplaySource.Warning> ws = _scrub.Warnings;
            // This reads the scrub bar's list, not _warnings, so jumps follow the same list that
            // Sync uses to enable these buttons. _hidden is handed to the scrub bar with every
            // list.
            int idx = direction < 0 ? TimelineView.PrevFlag(ws, _source.Position) : TimelineView.NextFlag(ws, _source.Position);
            // A negative index means there is no flag that way, and nothing moves.
            if (idx < 0) return;
            _scrub.View.Release();
            _source.Seek(TimelineView.FlagTarget(ws[idx]));
            Sync();
        }

        private void Arrange()
        {
            int h = Skin.S(52), pad = Skin.S(12), gap = Skin.S(8), narrow = Skin.S(48);
            int w = Math.Max(Skin.S(80), ClientSize.Width - 2 * pad);
            _key.Place(w);
            int keyH = _key.Rows * _key.RowHeight;
            // The key is hidden when it has no rows, and the strip above the buttons then shrinks
            // to the summary line.
            _key.Visible = keyH > 0;
            _key.SetBounds(pad, Skin.S(32), w, keyH);
            int strip = Skin.S(34) + (keyH > 0 ? keyH + Skin.S(4) : 0);
            int needed = strip + h + Skin.S(10);
            // With a parent, the height is left to the parent's layout. It is set here only when
            // the bar has no parent.
            if (Height != needed) { if (Parent != null) Parent.PerformLayout(); else Height = needed; }   // WinForms reflows the rest
            int y = strip;
            int x = pad;
            _restart.SetBounds(x, y, Skin.S(56), h); x += Skin.S(56) + gap;
            _play.SetBounds(x, y, Skin.S(150), h); x += Skin.S(150) + gap;
            _speed.SetBounds(x, y, Skin.S(90), h); x += Skin.S(90) + gap;
            _prevFlag.SetBounds(x, y, narrow, h); x += narrow + gap;
            _nextFlag.SetBounds(x, y, narrow, h); x += narrow + gap;
            int secW = Skin.S(190);
            // The right side is laid out from the edge inward: exit, then zoom in, then zoom out.
            // The scrub bar takes what is left after next-flag, but never less than 80 scaled.
            int right = ClientSize.Width - pad - secW;
            _exit.SetBounds(right, y, secW, h);
            int zx = right - gap - narrow;
            _zoomIn.SetBounds(zx, y, narrow, h);
            zx -= gap + narrow;
            _zoomOut.SetBounds(zx, y, narrow, h);
            _scrub.SetBounds(x, y, Math.Max(Skin.S(80), zx - gap - x), h);
            _what.SetBounds(pad, Skin.S(6), Math.Max(Skin.S(80), ClientSize.Width - 2 * pad), Skin.S(24));
        }
    }
}
