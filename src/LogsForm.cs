/*
 * Lists recorded files for one of two modes, chosen by the listen flag. The listen mode shows
 * listen recordings plus videos that no recording claims, and swaps FOR TUNER and LOG COLUMNS for
 * VIDEO. Fill runs on Load and again after every delete. It snapshots the file being recorded,
 * builds the summaries on a thread-pool worker, then posts them back to the UI thread, where a
 * generation number drops results overtaken by a newer Fill. _rows matches the list items index
 * for index, so each button action starts from Picked and re-checks whether the picked file is
 * still being recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZendeRio
{
    /// <summary>
    /// LOGS: the recorded pulls, newest first, each with its summary read off the UI thread, and
    /// what can be done with one - view it with its traces, read its note, replay it, make the
    /// copy for the tuner, open its folder, delete it (with its note and video), choose the log
    /// columns. The LISTEN list shows the listen-* recordings and their lone videos instead.
    /// </summary>
    public class LogsForm : Form
    {
        private readonly Engine _engine;
        private readonly bool _listen;
        /// <summary>
        /// May be null, as the one-argument constructor passes. It is read only in listen mode and
        /// by Replay's recording check.
        /// </summary>
        private readonly ListenSession _session;
        private readonly ListBox _list = new ListBox();
        private readonly Label _title = new Label();
        private readonly FlowLayoutPanel _buttons = new FlowLayoutPanel();
        /// <summary>
        /// Same order as the list items. Placeholder lines ("reading the logs...", "nothing
        /// recorded") have no entry, so Picked finds nothing for them when _rows is empty.
        /// </summary>
        private readonly List<LogSummary> _rows = new List<LogSummary>();
        /// <summary>
        /// Fill's generation counter. Each Fill takes the next number, and its worker's rows are
        /// shown only if that number is still the latest.
        /// </summary>
        private int _reading;

        public LogsForm(Engine engine) : this(engine, false, null) { }

        public LogsForm(Engine engine, bool listen, ListenSession session)
        {
            _engine = engine;
            _listen = listen;
            _session = session;
            Text = "RPM Tuner Log - " + (listen ? "LISTEN recordings" : "Logs");
            BackColor = Skin.Bg; ForeColor = Skin.Text;
            // KeyPreview lets Escape reach the form's KeyDown even while the list has focus.
            ShowInTaskbar = false; MinimizeBox = false; KeyPreview = true;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(Skin.S(1100), Skin.S(620));

            _title.Dock = DockStyle.Top;
            _title.Height = Skin.S(36);
            _title.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            _title.ForeColor = Skin.Cyan;
            _title.Text = listen ? "LISTEN RECORDINGS   /   NEWEST FIRST" : "LOGS   /   NEWEST FIRST";

            _list.Dock = DockStyle.Fill;
            _list.Font = new Font("Consolas", 10F);
            _list.BackColor = Skin.Panel; _list.ForeColor = Skin.Text;
            _list.BorderStyle = BorderStyle.None;
            // Without this, the list would shrink to whole item rows and leave a gap at the bottom
            // of the docked area.
            _list.IntegralHeight = false;
            _list.DoubleClick += delegate { View(); };

            _buttons.Dock = DockStyle.Bottom;
            _buttons.Height = Skin.S(48);
            _buttons.BackColor = Skin.Bg;
            Add("VIEW", View);
            Add("NOTE", Note);
            Add("REPLAY", Replay);
            if (!listen) Add("FOR TUNER", ForTuner);
            Add("FOLDER", Folder);
            Add("DELETE", Delete);
            if (!listen) Add("LOG COLUMNS", Columns);
            if (listen) Add("VIDEO", Video);
            Add("CLOSE", Close);

            // The Fill-docked list is added before the edge-docked buttons and title, so WinForms
            // gives those their edges first and the list takes what is left.
            Controls.Add(_list);
            Controls.Add(_buttons);
            Controls.Add(_title);
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Filling on Load means the form's handle exists before the worker calls BeginInvoke.
            Load += delegate { Fill(); };
        }

        private Button Add(string caption, Action act)
        {
            var b = new Button { Text = caption, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Skin.Panel, ForeColor = Skin.Text, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            b.Click += delegate { act(); };
            _buttons.Controls.Add(b);
            return b;
        }

        /// <summary>The file being recorded just now, if any.</summary>
        private string RecordingNow()
        {
            // In listen mode a null session means nothing is being recorded.
            if (_listen) return _session != null && _session.Recording ? _session.CsvPath : null;
            return _engine.Recording ? _engine.CsvPath : null;
        }

        /// <summary>Lists the files, then reads their summaries on a worker and shows them.</summary>
        private void Fill()
        {
            int gen = Interlocked.Increment(ref _reading);
            // Taken once on the UI thread, so the worker and the later list labels use the same
            // file as the recording one.
            string recording = RecordingNow();
            _list.Items.Clear();
            _list.Items.Add("reading the logs...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                var rows = new List<LogSummary>();
                var claimed = new List<string>();
                List<string> files = LogFile.Files();
                foreach (string f in files)
                {
                    // Each mode skips the other mode's files.
                    if (LogFile.IsListen(f) != _listen) continue;
                    // The file being recorded is not read through LogSummary.Cached. It gets only
                    // path, name and time, and its list line shows no description.
                    LogSummary s = string.Equals(f, recording, StringComparison.OrdinalIgnoreCase) ? new LogSummary { Path = f, Name = Path.GetFileName(f), When = LogFile.When(f) } : LogSummary.Cached(f);
                    rows.Add(s);
                    // Videos that belong to a listed recording are noted as claimed, so LoneVideos
                    // yields only the videos left without one.
                    string v = _listen ? LogFile.VideoFor(f) : null;
                    if (v != null) claimed.Add(v);
                }
                if (_listen)
                    foreach (string v in LogFile.LoneVideos(LogFile.Dir, claimed)) rows.Add(LogSummary.ForVideo(v));
                // Compares b to a, which sorts by When descending, so the newest file comes first.
                rows.Sort((a, b) => b.When.CompareTo(a.When));
                LogSummary.Keep(files);
                try
                {
                    // If the form's handle is already gone when the worker finishes, BeginInvoke
                    // throws InvalidOperationException, which is caught and ignored.
                    BeginInvoke((Action)delegate
                    {
                        // Stale results are dropped when a newer Fill has started or the form has
                        // been disposed.
                        if (gen != _reading || IsDisposed) return;
                        _rows.Clear();
                        _rows.AddRange(rows);
                        _list.Items.Clear();
                        foreach (LogSummary s in rows)
                        {
                            bool now = string.Equals(s.Path, recording, StringComparison.OrdinalIgnoreCase);
                            // Describe's multi-line text is flattened: CRLF becomes two spaces and
                            // a lone LF becomes one space.
                            _list.Items.Add((now ? "● RECORDING NOW  " : "") + s.Name + "   " + (now ? "" : s.Describe().Replace("\r\n", "  ").Replace('\n', ' ')));
                        }
                        if (rows.Count == 0) _list.Items.Add(_listen ? "Nothing recorded by LISTEN yet." : "No pulls recorded yet: F5 or RECORD starts one.");
                        else _list.SelectedIndex = 0;
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        private LogSummary Picked()
        {
            int i = _list.SelectedIndex;
            return i >= 0 && i < _rows.Count ? _rows[i] : null;
        }

        private bool IsRecording(LogSummary s)
        {
            // Checks the live recording state rather than Fill's snapshot, so a recording started
            // after the list was filled is still caught.
            return string.Equals(s.Path, RecordingNow(), StringComparison.OrdinalIgnoreCase);
        }

        private void Tell(string text, string title) { MessageBox.Show(this, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information); }

        /// <summary>Opens the first log's viewer without waiting, for --shot.</summary>
        public void OpenFirstForShot()
        {
            // Works only after Fill has posted its rows. It opens the viewer modeless so the
            // caller is not blocked, and a video-only first row opens nothing.
            if (_rows.Count == 0) return;
            _list.SelectedIndex = 0;
            LogSummary s = _rows[0];
            if (s.VideoOnly) return;
            new LogViewForm(LogSummary.Cached(s.Path), _engine.Settings).Show(this);
        }

        private void View()
        {
            LogSummary s = Picked();
            if (s == null) return;
            // Video-only rows have no log to view, so VIEW plays the video instead.
            if (s.VideoOnly) { Video(); return; }
            if (IsRecording(s)) { Tell("This file is being recorded. Stop the recording first, then view it.", "View"); return; }
            using (var f = new LogViewForm(LogSummary.Cached(s.Path), _engine.Settings)) f.ShowDialog(this);
        }

        private void Note()
        {
            LogSummary s = Picked();
            if (s == null || s.VideoOnly) return;
            string text = PullNote.Read(s.Path);
            using (var f = new NoteForm(s.Name, text ?? "No note was saved beside this pull.")) f.ShowDialog(this);
        }

        private void Replay()
        {
            LogSummary s = Picked();
            if (s == null || s.VideoOnly) return;
            // Replay is refused while any recording runs, in the engine or in the session,
            // whichever file is picked.
            if (_engine.Recording || (_session != null && _session.Recording))
            { Tell("A recording is running. Stop it first, then replay.", "Replay"); return; }
            var dash = Owner as DashForm;
            if (dash == null) { Tell("Replay needs the dashboard window.", "Replay"); return; }
            // The form closes before the dashboard starts the replay.
            Close();
            dash.StartReplay(s.Path);
        }

        private void ForTuner()
        {
            LogSummary s = Picked();
            if (s == null || s.VideoOnly) return;
            if (IsRecording(s)) { Tell("This file is being recorded. Stop the recording first.", "For tuner"); return; }
            // OBD pulls are refused up front with the export's own message.
            if (PullNote.IsObd(s.Path)) { Tell(AccessportExport.NotForObd, "For tuner"); return; }
            try
            {
                AccessportExport.Made m = AccessportExport.Make(s.Path, null, null);
                // The export's lines go to the engine log one by one, and are then shown joined in
                // a single box.
                foreach (string line in AccessportExport.ForLog(m)) _engine.Log(line);
                Tell(string.Join(Environment.NewLine, AccessportExport.ForLog(m).ToArray()), "For tuner");
            }
            catch (Exception ex) { Tell("No copy for the tuner: " + LogFile.Friendly(ex), "For tuner"); }
        }

        private void Folder()
        {
            LogSummary s = Picked();
            // With nothing picked, the log directory itself is opened.
            string dir = s != null ? Path.GetDirectoryName(s.Path) : LogFile.Dir;
            // Process.Start on a directory path opens it in the shell.
            try { Process.Start(dir); }
            catch (Exception ex) { Tell("The folder is " + dir + Environment.NewLine + "(it could not be opened: " + ex.Message + ")", "Folder"); }
        }

        private void Delete()
        {
            LogSummary s = Picked();
            if (s == null) return;
            if (IsRecording(s)) { Tell("This file is being recorded. Stop the recording first, then delete it.", "Delete"); return; }
            string note = s.VideoOnly ? null : PullNote.PathFor(s.Path);
            // A note path is kept only if the file exists, so the question mentions a note only
            // when there is one.
            if (note != null && !File.Exists(note)) note = null;
            string video = s.VideoOnly ? null : LogFile.VideoFor(s.Path);
            // Null means the files go to the Recycle Bin. Otherwise they are deleted for good, and
            // this text is the reason given in the log line.
            string noBin = LogFile.NoBin(s.Path);
            string q = LogFile.DeleteQuestion(s.Name, s.Describe(), note == null ? null : Path.GetFileName(note), noBin);
            // No is the default button, so pressing Enter does not delete.
            if (MessageBox.Show(this, q, "Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                // Deletes the log, then its note, then its video. Nulls and files already gone are
                // skipped. An exception stops the loop and leaves the remaining files in place.
                foreach (string f in new[] { s.Path, note, video })
                {
                    if (f == null || !File.Exists(f)) continue;
                    if (noBin == null)
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    else File.Delete(f);
                }
                _engine.Log("logs: deleted " + s.Name + (noBin == null ? " (to the Recycle Bin)" : " (for good: " + noBin + ")"));
            }
            catch (Exception ex) { Tell("Not deleted: " + LogFile.Friendly(ex), "Delete"); }
            // Runs whether or not the delete succeeded, so the list shows what is really left on
            // disk.
            Fill();
        }

        private void Columns()
        {
            using (var f = new LogColumnsForm(_engine, _engine.LogColumns)) f.ShowDialog(this);
        }

        private void Video()
        {
            LogSummary s = Picked();
            if (s == null) return;
            // A video-only row carries its own path. Otherwise the video is looked up beside the
            // recording.
            string v = s.VideoOnly ? s.VideoPath : LogFile.VideoFor(s.Path);
            if (v == null) { Tell("No screen video was saved with this recording.", "Video"); return; }
            try { Process.Start(v); }
            catch (Exception ex) { Tell("The video is " + v + Environment.NewLine + "(it could not be opened: " + ex.Message + ")", "Video"); }
        }
    }
}
