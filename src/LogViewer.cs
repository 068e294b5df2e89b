using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZendeRio
{
    // ============================================================================
    // The log, read back: every column, with scales fitted to what was logged.
    // ============================================================================
    //
    // The file is read in one pass: every sample is kept, and the lowest and highest value of every column are found on the way.
    // A row whose "SSM2 reply OK" column says the reply failed is kept but marked bad, and stays out of the statistics.

    public sealed class LogTable
    {
        /// <summary>
        /// Headers, Cols, Min and Max run in parallel by column. Cols[i] holds exactly Rows values,
        /// and Min/Max stay NaN for a column that had no usable value.
        /// </summary>
        public string[] Headers = new string[0];
        public double[][] Cols = new double[0][];
        public double[] Min = new double[0];
        public double[] Max = new double[0];
        public string Source;   // taken off the info column, when the file has one
        public int Rows;        // the samples behind this table
        public int Cut;         // how many rows were set aside beyond the end of the recording
        public bool[] Bad = new bool[0];      // per sample: the ECU would not give a proper reply - empty when every sample was good
        /// <summary>
        /// Always equals the number of true entries in Bad; check it, or Bad.Length, before
        /// indexing Bad.
        /// </summary>
        public int BadRows;

        /// <summary>
        /// A file with no header line gives an empty table: no headers and no rows. A read error is
        /// not caught here; it reaches the caller.
        /// </summary>
        public static LogTable Load(string path)
        {
            LogTable t = new LogTable();
            using (LogRows f = new LogRows(path))
            {
                if (f.HeaderLine == null) return t;
                string[] h = f.Header;
                int info = Accessport.InfoColumn(h);
                // The info column comes out of the header here and out of every row below, so
                // column positions keep matching.
                if (info >= 0) { t.Source = Accessport.Info(h[info]); h = Accessport.Without(h, info); }
                int k = h.Length;
                t.Headers = new string[k];
                for (int i = 0; i < k; i++) t.Headers[i] = h[i].Trim();
                // -1 when the file has no such column, and then no row is ever marked bad.
                int ok = LogFile.Find(t.Headers, "SSM2 reply OK");

                // Each column grows by doubling (1024, 2048, 4096 ...) and is trimmed to the real
                // count once the file ends.
                int cap = 1024; int n = 0;
                double[][] data = new double[k][];
                for (int i = 0; i < k; i++) data[i] = new double[cap];
                List<int> bad = new List<int>();
                t.Min = new double[k]; t.Max = new double[k];
                for (int i = 0; i < k; i++) { t.Min[i] = double.NaN; t.Max[i] = double.NaN; }

                string[] fs;
                while ((fs = f.Next()) != null)
                {
                    if (info >= 0) fs = Accessport.Without(fs, info);
                    if (n == cap)
                    {
                        cap *= 2;
                        for (int i = 0; i < k; i++) Array.Resize(ref data[i], cap);
                    }
                    for (int i = 0; i < k; i++)
                    {
                        // A missing or unreadable cell is NaN. It stays out of Min/Max and shows
                        // as an empty cell.
                        double v; data[i][n] = LogFile.Num(fs, i, out v) ? v : double.NaN;
                    }
                    // A reply of 0 marks the row bad and 1 leaves it good. An empty cell is NaN,
                    // and NaN < 0.5 is false, so such a row counts as good.
                    if (ok >= 0 && data[ok][n] < 0.5) { bad.Add(n); n++; continue; }  // an SSM2 fault is not an ECU reading: it stays out of the statistics
                    for (int i = 0; i < k; i++)
                    {
                        double v = data[i][n];
                        if (double.IsNaN(v)) continue;
                        // Min and Max start as NaN, so the first real value sets both.
                        if (double.IsNaN(t.Max[i]) || v > t.Max[i]) t.Max[i] = v;
                        if (double.IsNaN(t.Min[i]) || v < t.Min[i]) t.Min[i] = v;
                    }
                    n++;
                }
                // Trim to the rows actually read, so Cols[i].Length == Rows.
                for (int i = 0; i < k; i++) Array.Resize(ref data[i], n);
                t.Cols = data; t.Rows = n;
                t.Cut = f.Dropped;
                t.BadRows = bad.Count;
                // Bad is only allocated when some row failed; otherwise it stays empty.
                if (bad.Count > 0)
                {
                    t.Bad = new bool[n];
                    foreach (int i in bad) t.Bad[i] = true;
                }
            }
            return t;
        }

        public int Find(params string[] prefixes) { return LogFile.Find(Headers, prefixes); }

        // A cell as it will be put on the clipboard. Empty for a value the file never had.
        public string Cell(int row, int col)
        {
            if (col < 0 || col >= Cols.Length || row < 0 || row >= Rows) return "";
            double v = Cols[col][row];
            // Up to seven decimals with the invariant separator: 12.5 gives "12.5" and 2 gives
            // "2".
            return double.IsNaN(v) ? "" : v.ToString("0.#######", LogFile.Inv);
        }
    }

    // A sensor that never moved must not be drawn as a panic, and a bounce of one millivolt must not be drawn as nothing.
    // Every axis is fitted to the range its trace was actually logged through. A trace's units are the parenthesised tail of
    // its own header.
    public static class TraceScale
    {
        /// <summary>
        /// "Boost (psi)" gives "psi". A heading not ending in ")" has no units, and gets "".
        /// </summary>
        public static string Units(string heading)
        {
            string h = (heading ?? "").Trim();
            if (!h.EndsWith(")", StringComparison.Ordinal)) return "";
            int open = h.LastIndexOf('(');
            return open >= 0 ? h.Substring(open + 1, h.Length - open - 2).Trim() : "";
        }

        /// <summary>
        /// "Boost (psi)" gives "Boost". A heading that starts with its "(" is kept whole, so the
        /// name is never empty.
        /// </summary>
        public static string Name(string heading)
        {
            string h = (heading ?? "").Trim();
            if (!h.EndsWith(")", StringComparison.Ordinal)) return h;
            int open = h.LastIndexOf('(');
            return open > 0 ? h.Substring(0, open).Trim() : h;
        }

        // The narrowest spread an axis may be fitted to: below one division a steady line drags its whole axis through ordinary
        // noise, so anything narrower is drawn as a deliberate flat level.
        public static double Floor(string heading)
        {
            // Units are compared lower-cased, so "RPM" and "rpm" match. Any units not listed get a
            // floor of 1.
            switch (Units(heading).ToLowerInvariant())
            {
                case "rpm": return 1000.0;
                case "psi": return 5.0;
                case "afr": return 2.0;
                case "lambda": return 0.2;
                case "deg": case "degrees": case "\u00b0": return 5.0;
                case "%": return 10.0;
                case "f": case "c": return 20.0;
                case "v": return 1.0;
                case "g/s": return 10.0;
                case "g/rev": return 0.5;
                case "mph": case "km/h": return 10.0;
                case "ms": return 2.0;
                case "mult": case "multiplier": case "dam": case "ratio": return 0.4;
                case "ft": return 200.0;
                case "nm": return 50.0;
                default: return 1.0;
            }
        }

        /// <summary>
        /// The smallest of 1, 1.5, 2, 2.5, 3, 4, 5, 6, 8 or 10 times a power of ten that reaches
        /// raw. 0.37 gives 0.4 and 1075 gives 1500. The tolerance stops a value a rounding error
        /// above a nice step from jumping to the next one. Zero, negative or NaN gives 1.
        /// </summary>
        private static double Nice(double raw)
        {
            if (!(raw > 0)) return 1.0;
            double bd = Math.Pow(10, Math.Floor(Math.Log10(raw))), f = 10.0 * bd;
            foreach (double x in new double[] { 1.0, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 6.0, 8.0, 10.0 })
                if (x * bd >= raw * 0.999999999999) { f = x * bd; break; }
            return f;
        }

        // Four whole divisions that span at least the range and the floor, on nice boundaries; a flat level is widened about its
        // own value first, and a trace that never went below zero is not widened below it.
        public static bool Fit(double min, double max, string heading, out double lo, out double hi)
        {
            lo = 0; hi = 1;
            // A column with no usable value has NaN bounds and is refused here, so it is never
            // drawn.
            if (double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max) || max < min) return false;
            double span = Math.Max(max - min, Floor(heading));
            // The spread is also at least 1% of the larger magnitude. A flat 5000 with no known
            // units is spread over 50, not 1.
            span = Math.Max(span, Math.Max(Math.Abs(min), Math.Abs(max)) * 0.01);
            double a = min, b = max;
            if (b - a < span)
            {
                double m = (a + b) / 2.0;
                a = m - span / 2.0; b = m + span / 2.0;
                // Slid up by the amount it went below zero, keeping its width. Psi flat at 10
                // becomes 7.5..12.5 and is fitted to 7.5..13.5.
                if (min >= 0 && a < 0) { b -= a; a = 0; }
            }
            // Worked example for RPM from 2500 to 6800: the step is Nice(1075) = 1500, lo is 1500
            // and hi is 7500, which covers 6800.
            double step = Nice((b - a) / 4.0);
            // Rounding lo down can leave hi short of the top. Each pass moves the step to the next
            // nice size, for at most 40 tries.
            for (int i = 0; i < 40; i++)
            {
                lo = Math.Floor(a / step) * step;
                hi = lo + 4.0 * step;
                if (hi >= b) break;
                step = Nice(step * 1.01);
            }
            // When false, the trace is left off the chart.
            return hi > lo;
        }

        /// <summary>
        /// Counts the samples that fall outside lo..hi. NaN samples are not counted, and a null
        /// array gives 0.
        /// </summary>
        public static int Outside(double[] v, double lo, double hi)
        {
            int n = 0;
            if (v != null) foreach (double x in v) if (!double.IsNaN(x) && (x < lo || x > hi)) n++;
            return n;
        }
    }

    // The traces the viewer holds against time: kept as the headings rather than their positions - a column that moved
    // would otherwise rename itself the moment it moved - and limited to a handful.
    public static class ViewerTraces
    {
        /// <summary>
        /// For takes at most this many from a saved choice. Usual can return at most four.
        /// </summary>
        public const int Most = 6;

        /// <summary>
        /// Split on '|', trimmed, with empty entries dropped. Duplicates are dropped ignoring case,
        /// keeping the first spelling. Null gives an empty list.
        /// </summary>
        public static List<string> Parse(string saved)
        {
            List<string> keep = new List<string>();
            if (saved == null) return keep;
            foreach (string raw in saved.Split('|'))
            {
                string t = raw.Trim();
                if (t.Length > 0 && !keep.Exists(delegate(string x) { return string.Equals(x, t, StringComparison.OrdinalIgnoreCase); })) keep.Add(t);
            }
            return keep;
        }

        private static int IndexOf(string[] headers, string heading)
        {
            // The file's heading is trimmed here; saved headings are already trimmed by Parse.
            for (int i = 0; i < headers.Length; i++) if (string.Equals(headers[i].Trim(), heading, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        // The traces shown when nothing was chosen, by what they mean rather than where they sit: RPM, boost, and the
        // ECU's air/fuel sensor against the wideband.
        public static List<int> Usual(string[] headers, IList<int> offered)
        {
            List<int> order = new List<int>();
            int[] wanted = new int[]
            {
                LogFile.Find(headers, "RPM ("),
                LogFile.Find(headers, "Boost (COBB", "Manifold Rel Pressure", "Boost (MAP", "Boost (psi"),
                LogFile.Find(headers, "AF Sensor #1 Ratio", "AF Sens 1 Ratio"),
                LogFile.Find(headers, "Wideband AFR")
            };
            // Find gives -1 for no match. A column matched by two wishes is added once, and only
            // if it is offered.
            foreach (int c in wanted) if (c >= 0 && offered.Contains(c) && !order.Contains(c)) order.Add(c);
            return order;
        }

        /// <summary>
        /// Keeps the saved order. Only when none of the saved headings can be shown here do the
        /// usual traces stand in.
        /// </summary>
        public static List<int> For(string[] headers, IList<int> offered, string saved)
        {
            List<int> order = new List<int>();
            foreach (string h in Parse(saved))
            {
                int c = IndexOf(headers, h);
                if (c >= 0 && offered.Contains(c) && !order.Contains(c) && order.Count < Most) order.Add(c);
            }
            return order.Count > 0 ? order : Usual(headers, offered);
        }

        // Keeps any kept trace that is not offered here - a file that simply has no such column must not lose the choice
        // made on one that had it.
        public static string Merge(string saved, string[] headers, IList<string> picked)
        {
            // The new pick comes first, in the order picked. Saved headings this file lacks are
            // appended. A saved heading this file has but that was not picked is dropped, which is
            // how a trace gets removed.
            List<string> keep = new List<string>(picked);
            foreach (string h in Parse(saved))
                if (IndexOf(headers, h) < 0 && !keep.Exists(delegate(string x) { return string.Equals(x, h, StringComparison.OrdinalIgnoreCase); })) keep.Add(h);
            return string.Join("|", keep.ToArray());
        }

    }

    internal class LogViewForm : Form
    {
        readonly LogSummary _log;
        readonly Settings _settings;
        readonly TraceChart _chart;
        readonly DataGridView _grid;
        readonly Label _title, _info;
        readonly BigButton _traces, _open, _close;
        LogTable _table;
        List<int> _offered = new List<int>();
        /// <summary>
        /// -1 until a table is shown, and stays -1 if the file has no time column.
        /// </summary>
        int _time = -1;
        string _picked;          // kept while the window is open, when there is no Settings - and only while it is

        public LogViewForm(LogSummary log) : this(log, null) { }

        public LogViewForm(LogSummary log, Settings settings)
        {
            _log = log; _settings = settings;
            Text = "RPM Tuner Log - " + log.Name;
            BackColor = Skin.Bg; ForeColor = Skin.Text;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false; MinimizeBox = false; KeyPreview = true;
            ClientSize = new Size(Skin.S(1400), Skin.S(840));
            MinimumSize = new Size(Skin.S(800), Skin.S(520));

            _title = new Label();
            _title.Text = log.Name.ToUpperInvariant();
            _title.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            _title.ForeColor = Skin.Cyan;
            _title.SetBounds(Skin.S(20), Skin.S(14), Skin.S(900), Skin.S(24));
            Controls.Add(_title);
            _info = new Label();
            _info.Text = log.Describe();
            _info.Font = new Font("Segoe UI", 9.5F);
            _info.ForeColor = Skin.Dim;
            _info.AutoEllipsis = true;
            _info.SetBounds(Skin.S(20), Skin.S(40), Skin.S(1300), Skin.S(20));
            Controls.Add(_info);

            _chart = new TraceChart();
            Controls.Add(_chart);

            _grid = new DataGridView();
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false; _grid.AllowUserToOrderColumns = false;
            _grid.RowHeadersVisible = false; _grid.MultiSelect = false;
            // CellSelect, not FullRowSelect: copying is a rectangle of cells, and selecting a cell must say nothing about a column.
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.BackgroundColor = Skin.Bg; _grid.BorderStyle = BorderStyle.None;
            _grid.GridColor = Skin.Line;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Skin.Bg;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Skin.Dim;
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Skin.Bg;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            _grid.ColumnHeadersHeight = Skin.S(52);
            _grid.DefaultCellStyle.BackColor = Skin.Panel;
            _grid.DefaultCellStyle.ForeColor = Skin.Text;
            _grid.DefaultCellStyle.SelectionBackColor = Skin.Line;
            _grid.DefaultCellStyle.SelectionForeColor = Skin.Text;
            _grid.DefaultCellStyle.Font = new Font("Consolas", 10F);
            _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.RowTemplate.Height = Skin.S(28);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.AutoGenerateColumns = false;
            _grid.VirtualMode = true;
            // Virtual mode: each cell's text is built only when the grid asks for it, so a long
            // log costs no grid rows of its own.
            _grid.CellValueNeeded += delegate(object s, DataGridViewCellValueEventArgs e)
            { e.Value = CellText(e.RowIndex, e.ColumnIndex); };
            Controls.Add(_grid);

            _traces = new BigButton(); _traces.Caption = "TRACES"; _traces.Enabled = false;
            _traces.Click += delegate { PickTraces(); };
            Controls.Add(_traces);

            _open = new BigButton(); _open.Caption = "OPEN WITH...";
            _open.Click += delegate
            {
                try { System.Diagnostics.Process.Start(_log.Path); }
                catch (Exception ex) { MessageBox.Show(this, "Windows has no program set for .csv files, or it refused:\r\n" + ex.Message, "Open with"); }
            };
            Controls.Add(_open);

            _close = new BigButton(); _close.Caption = "CLOSE";
            _close.Click += delegate { Close(); };
            Controls.Add(_close);

            Resize += delegate { Arrange(); };
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; } };
            // Reading starts once the window is on screen, so "READING ..." is visible while it
            // runs.
            Shown += delegate { LoadFile(); };
            Arrange();
        }

        private void Arrange()
        {
            int m = Skin.S(20), bh = Skin.S(170), barH = Skin.S(56), gap = Skin.S(10);
            int top = Skin.S(66), chartH = Skin.S(250);
            int bottom = ClientSize.Height - m - barH;
            _info.Width = ClientSize.Width - 2 * m;
            _chart.SetBounds(m, top, ClientSize.Width - 2 * m, chartH);
            _grid.SetBounds(m, top + chartH + gap, ClientSize.Width - 2 * m, Math.Max(Skin.S(80), bottom - gap - top - chartH - gap));
            _traces.SetBounds(m, bottom, bh, barH);
            _close.SetBounds(ClientSize.Width - m - bh, bottom, bh, barH);
            _open.SetBounds(ClientSize.Width - m - bh - gap - bh, bottom, bh, barH);
        }

        protected override void OnLoad(EventArgs e) { base.OnLoad(e); LogFile.FitToOwner(this); }

        private void Fail(string why)
        {
            _info.Text = why; _info.ForeColor = Skin.Bad;
            _chart.Say(why.ToUpperInvariant());
        }

        private void LoadFile()
        {
            Cursor = Cursors.WaitCursor;
            _chart.Say("READING ...");   // a large file takes a beat to parse; a frozen-looking window with no message reads as a crash
            string path = _log.Path;
            // The file is parsed off the UI thread; only the finished table or the error message
            // comes back.
            Thread t = new Thread(new ThreadStart(
                delegate()
                {
                    LogTable tb = null; string err = null;
                    try { tb = LogTable.Load(path); }
                    catch (Exception ex) { err = "Could not read it: " + LogFile.Friendly(ex); }
                    try
                    {
                        // Back on the UI thread. If the window closed while reading, BeginInvoke
                        // throws and the result is dropped.
                        BeginInvoke((MethodInvoker)delegate()
                        {
                            Cursor = Cursors.Default;
                            if (err != null) Fail(err);
                            else ShowTable(tb);
                        });
                    }
                    catch { }
                }));
            // A background thread never keeps the program alive after the windows have closed.
            t.IsBackground = true; t.Name = "log view";
            t.Start();
        }

        // The grid is virtual, and the chart draws from the numbers themselves.
        private void ShowTable(LogTable t)
        {
            _table = t;
            int k = t.Headers.Length;
            _time = t.Find("Time (");
            _offered = new List<int>();
            // Time is the axis, not a trace. Columns with no usable value cannot be fitted, so
            // they are never offered.
            for (int i = 0; i < k; i++) if (i != _time && !double.IsNaN(t.Max[i])) _offered.Add(i);

            _grid.SuspendLayout();
            // Rows go before columns, so the grid never asks for cells of columns that are being
            // removed.
            _grid.RowCount = 0;
            _grid.Columns.Clear();
            for (int i = 0; i < k; i++)
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                string h = t.Headers[i];
                int open = h.LastIndexOf(" (");
                // Units go on a second header line: "Boost (psi)" becomes "Boost" over "(psi)".
                col.HeaderText = open > 0 ? h.Substring(0, open) + "\n" + h.Substring(open + 1) : h;
                col.Width = Skin.S(i == 0 ? 90 : 118);
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                _grid.Columns.Add(col);
            }
            if (k > 0)
            {
                // Time never scrolls away, or the maximum stops saying what it is a maximum of.
                _grid.Columns[0].Frozen = true;
                // Two extra rows at the top, MAX then MIN, stay frozen above the samples.
                _grid.RowCount = t.Rows + 2;
                _grid.Rows[0].Frozen = true; _grid.Rows[1].Frozen = true;
                _grid.Rows[0].DefaultCellStyle.ForeColor = Skin.Cyan;
                _grid.Rows[1].DefaultCellStyle.ForeColor = Skin.Pink;
                _grid.Rows[0].DefaultCellStyle.BackColor = Skin.Bg;
                _grid.Rows[1].DefaultCellStyle.BackColor = Skin.Bg;
            }
            _grid.ResumeLayout();
            // The selection starts on the first sample rather than on the MAX row.
            if (_grid.RowCount > 2) _grid.CurrentCell = _grid.Rows[2].Cells[0];
            // These are the same conditions Draw needs before it can draw a trace.
            _traces.Enabled = t.Rows >= 2 && _time >= 0 && _offered.Count > 0;
            Draw();
        }

        // Row 0 is the maximum, row 1 the minimum, row 2+ the samples.
        private string CellText(int row, int col)
        {
            LogTable t = _table;
            if (t == null || col < 0 || col >= t.Headers.Length) return "";
            if (row == 0) return col == 0 ? "MAX" : LogFile.Fmt(t.Max[col], "0.###");
            if (row == 1) return col == 0 ? "MIN" : LogFile.Fmt(t.Min[col], "0.###");
            // Sample rows are shifted by the two summary rows.
            return t.Cell(row - 2, col);
        }

        // Copies always take the invariant separator: an export is for the machine that will read it.
        public string GridText(int row, int col)
        {
            return Convert.ToString(_grid.Rows[row].Cells[col].Value, LogFile.Inv);
        }

        private string Saved()
        {
            // Settings key "viewer_traces". Without Settings, the choice lasts only as long as
            // this window.
            return _settings != null ? _settings.Get("viewer_traces", null) : _picked;
        }

        private void Draw()
        {
            LogTable t = _table;
            if (t == null) return;
            if (t.Headers.Length == 0) { _chart.Say("THE FILE IS EMPTY: NOT EVEN A HEADING ROW."); return; }
            if (t.Rows == 0) { _chart.Say("THIS RECORDING IS EMPTY: A HEADING ROW AND NO ROWS. RECORD WAS STOPPED BEFORE THE ECU GAVE A SAMPLE."); return; }
            if (_time < 0) { _chart.Say("NO TIME COLUMN TO DRAW AGAINST"); return; }
            if (t.Rows < 2) { _chart.Say("ONE ROW ONLY - NOTHING TO DRAW A TRACE FROM. ITS VALUES ARE BELOW."); return; }
            List<TraceChart.Trace> show = new List<TraceChart.Trace>();
            foreach (int c in ViewerTraces.For(t.Headers, _offered, Saved()))
            {
                double lo, hi;
                if (TraceScale.Fit(t.Min[c], t.Max[c], t.Headers[c], out lo, out hi))
                    show.Add(new TraceChart.Trace(TraceScale.Name(t.Headers[c]), TraceScale.Units(t.Headers[c]), t.Cols[c], lo, hi));
            }
            // Knock is optional; when the file has no such column, null is passed.
            int knock = t.Find("Feedback Knock (", "Feedback Knock? (FF8514");
            _chart.Set(t.Cols[_time], show, knock >= 0 ? t.Cols[knock] : null);
        }

        private void PickTraces()
        {
            LogTable t = _table;
            if (t == null) return;
            List<int> cur = ViewerTraces.For(t.Headers, _offered, Saved());
            using (TracePickForm pick = new TracePickForm(t.Headers, _offered, cur))
            {
                pick.ShowDialog(this);
                // Closing the dialog without a change saves nothing and leaves the chart as it
                // was.
                if (!pick.Changed) return;
                List<string> chosen = new List<string>();
                foreach (int c in pick.Picked) chosen.Add(t.Headers[c]);
                // Merge keeps the traces saved for files that have columns this one lacks.
                string saved = ViewerTraces.Merge(Saved(), t.Headers, chosen);
                if (_settings != null) _settings.Set("viewer_traces", saved);
                else _picked = saved;
            }
            Draw();
        }
    }
}
