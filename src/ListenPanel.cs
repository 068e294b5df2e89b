/*
 * Mirrors a ListenSession on screen and turns clicks into calls on it. Nothing here pushes:
 * UpdateView pulls every value from the session, its AFR source and the LoggerConnected hook, and
 * it runs after each button action as well as on its regular calls. The host sets OpenLogs,
 * LoggerConnected and DisconnectLogger after construction and may leave any of them null. The
 * refusal function decides whether LISTEN may start. OnLayout stacks five rows: two big tiles,
 * three small tiles, three buttons, the status and file labels, then the logger note with its
 * button.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace ZendeRio
{
    /// <summary>
    /// LISTEN's screen: what the ListenSession hears (engine speed, the wideband beside it), its
    /// status, time, frames and rate, the LISTEN / RECORD / LOGS buttons, the file being recorded
    /// and the last one saved. While the logger is connected LISTEN shares its adapter, and the
    /// panel says so and offers to disconnect the logger instead.
    /// </summary>
    public class ListenPanel : Control
    {
        /// <summary>
        /// Invariant culture, so numbers always use a dot as the decimal separator whatever the
        /// machine's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly ListenSession _session;
        /// <summary>
        /// Asked only when LISTEN is about to start: a non-null string is the reason to refuse, and
        /// it is handed to ListenSession.Refuse. A null function never refuses.
        /// </summary>
        private readonly Func<string> _refusal;
        private readonly Tile _rpm = new Tile(true) { Caption = "ENGINE SPEED", Units = "rpm", Key = "rpm" };
        private readonly Tile _afr = new Tile(true) { Caption = "WIDEBAND", Units = "AFR", Key = "afr" };
        private readonly Tile _time = new Tile(false) { Caption = "TIME", Units = "s" };
        private readonly Tile _frames = new Tile(false) { Caption = "FRAMES", Units = "" };
        private readonly Tile _rate = new Tile(false) { Caption = "ENGINE SPEED RATE", Units = "/s" };
        private readonly BigButton _listen = new BigButton { Caption = "LISTEN" };
        private readonly BigButton _record = new BigButton { Caption = "RECORD" };
        private readonly BigButton _logs = new BigButton { Caption = "LOGS" };
        private readonly BigButton _disconnect = new BigButton { Caption = "DISCONNECT THE LOGGER" };
        private readonly Label _status = new Label();
        private readonly Label _file = new Label();
        private readonly Label _note = new Label();

        /// <summary>
        /// Host hooks, any of which may be null. LoggerConnected is polled on every UpdateView, and
        /// a throw from it counts as not connected.
        /// </summary>
        public Func<bool> LoggerConnected;
        public Action OpenLogs;
        public Action DisconnectLogger;

        public ListenPanel(ListenSession session, Func<string> refusal)
        {
            _session = session;
            _refusal = refusal;
            BackColor = Skin.Bg;
            foreach (Label l in new[] { _status, _file, _note })
            {
                l.ForeColor = Skin.Dim;
                l.BackColor = Skin.Bg;
                l.Font = new Font("Segoe UI", 10f);
                l.AutoSize = false;
            }
            _note.ForeColor = Skin.Pink;
            _note.Text = "The logger is connected: LISTEN shares its adapter and hears the bus through it.";
            _listen.Click += delegate { ToggleListen(); };
            _record.Click += delegate { ToggleRecord(); };
            _logs.Click += delegate { ShowLogs(); };
            // The delegate is copied to a local before the null check and the call. UpdateView
            // follows at once so the note and this button hide as soon as the hook reports the
            // logger gone.
            _disconnect.Click += delegate { Action a = DisconnectLogger; if (a != null) a(); UpdateView(); };
            Controls.AddRange(new Control[] { _rpm, _afr, _time, _frames, _rate, _listen, _record, _logs, _disconnect, _status, _file, _note });
            UpdateView();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Each row is split into equal columns with one pad between them. For example, with
            // pad = 16 and Width = 1000: w = 968, half = (968 - 16) / 2 = 476, and third = (968 -
            // 32) / 3 = 312.
            int pad = Skin.S(16), w = Math.Max(1, Width - 2 * pad), half = (w - pad) / 2, third = (w - 2 * pad) / 3;
            int y = pad, big = Skin.S(150), small = Skin.S(90), btn = Skin.S(56), line = Skin.S(24);
            // Column k (counting from 0) starts at pad * (k + 1) + k * column width, so the
            // three-column rows line up with each other.
            _rpm.SetBounds(pad, y, half, big);
            _afr.SetBounds(pad * 2 + half, y, half, big);
            y += big + pad;
            _time.SetBounds(pad, y, third, small);
            _frames.SetBounds(pad * 2 + third, y, third, small);
            _rate.SetBounds(pad * 3 + third * 2, y, third, small);
            y += small + pad;
            _listen.SetBounds(pad, y, third, btn);
            _record.SetBounds(pad * 2 + third, y, third, btn);
            _logs.SetBounds(pad * 3 + third * 2, y, third, btn);
            y += btn + pad;
            _status.SetBounds(pad, y, w, line * 2);
            y += line * 2;
            // The file label is three lines high because it can carry the file line plus a second
            // line of faults.
            _file.SetBounds(pad, y, w, line * 3);
            y += line * 3 + pad;
            _note.SetBounds(pad, y, w, line);
            y += line;
            _disconnect.SetBounds(pad, y, half, btn);
        }

        /// <summary>
        /// LOGS needs a host hook and no recording in progress. Because the button's Enabled and
        /// ShowLogs both read this, the two cannot disagree.
        /// </summary>
        public bool LogsEnabled { get { return OpenLogs != null && !_session.Recording; } }

        /// <summary>Stops LISTEN if it is on; else starts it, unless there is a reason not to.</summary>
        public void ToggleListen()
        {
            if (_session.On) _session.Stop("Stopped.");
            else
            {
                string why = _refusal == null ? null : _refusal();
                if (why != null) _session.Refuse(why);
                else _session.Start();
            }
            UpdateView();
        }

        public void ToggleRecord()
        {
            // ToggleRecord reports whether a recording started. The box appears only for a failed
            // start: nothing started, nothing running, a fault recorded, and the panel actually on
            // screen with a handle to own the dialog.
            bool started = _session.ToggleRecord();
            if (!started && !_session.Recording && _session.RecordFault != null && IsHandleCreated && Visible)
                MessageBox.Show(FindForm(), _session.RecordFault, "LISTEN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            UpdateView();
        }

        public void ShowLogs()
        {
            // Repeats the button's rule for callers that reach ShowLogs without the button.
            if (!LogsEnabled) return;
            OpenLogs();
            UpdateView();
        }

        /// <summary>Every 66 ms while shown: cheap, and never throws.</summary>
        public void UpdateView()
        {
            // Any exception ends this refresh early and is swallowed, so the next call simply
            // tries again.
            try
            {
                int rpm = _session.Rpm;
                // A negative Rpm means no value, and is shown as a dash.
                _rpm.Set(rpm < 0 ? "-" : rpm.ToString(Inv));
                IAfrSource a = null;
                // Afr is itself a function returning the current source. Both a missing function
                // and a throwing one leave a null source, shown as "-" with the caption "WIDEBAND
                // (none)".
                try { var f = _session.Afr; a = f == null ? null : f(); } catch { }
                _afr.Set(a != null && a.Valid ? a.Afr.ToString("0.00", Inv) : "-");
                _afr.Caption = a == null ? "WIDEBAND (none)" : "WIDEBAND  " + a.Name;
                _time.Set(_session.On ? _session.Seconds.ToString("0", Inv) : "-");
                _frames.Set(_session.Frames.ToString(Inv));
                _rate.Set(_session.Rate.ToString("0", Inv));
                Say(_status, _session.StatusLine);
                Show(_listen, _session.On, _session.On ? "STOP LISTENING" : "LISTEN");
                Show(_record, _session.Recording, _session.Recording ? "STOP RECORDING" : "RECORD");
                // RECORD stays clickable while recording so it can stop, and otherwise only in the
                // Listening phase.
                _record.Enabled = _session.Recording || _session.State == ListenSession.Phase.Listening;
                _logs.Enabled = LogsEnabled;
                string file;
                if (_session.Recording)
                    file = "Recording " + Path.GetFileName(_session.CsvPath) + ": " + _session.Rows.ToString(Inv) + " rows, " + _session.Seconds.ToString("0", Inv) + " s";
                else
                    file = _session.LastSaved == null ? "Nothing recorded yet." : "Last saved: " + Path.GetFileName(_session.LastSaved) + " (" + _session.LastSavedRows.ToString(Inv) + " rows)"
                           + (_session.LastVideo == null ? "" : "   video: " + Path.GetFileName(_session.LastVideo));
                // The two faults are joined by three spaces only when both exist. For example,
                // RecordFault "disk full" with VideoFault "no encoder" gives "disk full   video:
                // no encoder".
                string faults = (_session.RecordFault ?? "") + (_session.VideoFault == null ? "" : (_session.RecordFault == null ? "" : "   ") + "video: " + _session.VideoFault);
                Say(_file, file + (faults.Length > 0 ? Environment.NewLine + faults : ""));
                bool logger = false;
                try { var lc = LoggerConnected; logger = lc != null && lc(); } catch { }
                // Writes only on a change, like Say and Show, so unchanged controls are not
                // touched on every refresh.
                if (_note.Visible != logger) _note.Visible = logger;
                if (_disconnect.Visible != logger) _disconnect.Visible = logger;
            }
            catch { }
        }

        /// <summary>A BigButton does not repaint itself when these change: it is asked to, and only then.</summary>
        private static void Show(BigButton b, bool on, string caption)
        {
            if (b.On == on && b.Caption == caption) return;
            b.On = on;
            b.Caption = caption;
            b.Invalidate();
        }

        private static void Say(Label l, string text)
        {
            // Skips the assignment when the text is unchanged, so a label is not reassigned on
            // every refresh.
            if (l.Text != text) l.Text = text;
        }
    }
}
