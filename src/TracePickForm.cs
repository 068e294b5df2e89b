/*
 * Shows a dialog with one toggle per offered column index, each started from the picked list and
 * kept in step with Picked as the user clicks. Clicks and the two preset buttons edit Picked and
 * set Changed, and together these hold the form's result. A click that would go past
 * TraceChart.MaxTraces is refused, and the title turns into a warning. Arrange lays everything out
 * from the client size, and runs at construction, on every resize and again on load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZendeRio
{
    /// <summary>Picks the columns the trace chart draws.</summary>
    internal class TracePickForm : Form
    {
        readonly string[] _headers;
        readonly FlowLayoutPanel _flow = new FlowLayoutPanel();
        readonly Label _title = new Label(), _sub = new Label();
        readonly BigButton _usual = new BigButton(), _none = new BigButton(), _close = new BigButton();
        readonly List<Toggle> _toggles = new List<Toggle>();
        readonly IList<int> _offered;

        /// <summary>
        /// Starts as a copy of the picked list, so the caller's list is not touched; Changed stays
        /// true once any edit is made, even if it is undone later.
        /// </summary>
        public readonly List<int> Picked = new List<int>();
        public bool Changed;

        public TracePickForm(string[] headers, IList<int> offered, IList<int> picked)
        {
            _headers = headers;
            _offered = offered;
            Picked.AddRange(picked);

            Text = "RPM Tuner Log - traces";
            BackColor = Skin.Bg; ForeColor = Skin.Text;
            StartPosition = FormStartPosition.Manual; ShowInTaskbar = false;
            MinimizeBox = false; KeyPreview = true;
            ClientSize = new Size(Skin.S(1320), Skin.S(700));
            MinimumSize = new Size(Skin.S(700), Skin.S(420));

            _title.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            _title.ForeColor = Skin.Cyan;
            Controls.Add(_title);
            _sub.Font = new Font("Segoe UI", 9.5f); _sub.ForeColor = Skin.Dim; _sub.AutoEllipsis = true;
            _sub.Text = "Tick the columns to draw, up to " + TraceChart.MaxTraces + " at a time. Each is drawn on a scale of its own, made from this pull." + Environment.NewLine +
                        "The choice is remembered for every pull that has those columns. With none ticked: RPM, boost and the AFRs.";
            Controls.Add(_sub);

            _flow.AutoScroll = true; _flow.BackColor = Skin.Bg;
            _flow.Padding = new Padding(Skin.S(6));
            Controls.Add(_flow);

            foreach (int c in offered)
            {
                Toggle t = new Toggle();
                // Key holds the column index as text, and Choose parses it back to match each
                // toggle against Picked.
                t.Key = c.ToString(LogFile.Inv); t.Caption = headers[c];
                t.OnWord = "drawn"; t.OffWord = "not drawn";
                t.On = Picked.Contains(c);
                int col = c; Toggle tg = t;
                t.Click += delegate {
                    // Unticking is always allowed; ticking at the limit changes nothing, and the
                    // warning title stays until the next accepted change.
                    if (!tg.On && Picked.Count >= TraceChart.MaxTraces)
                    {
                        UpdateTitle(true);
                        return;
                    }
                    tg.On = !tg.On;
                    if (tg.On) Picked.Add(col); else Picked.Remove(col);
                    Changed = true; tg.Invalidate();
                    UpdateTitle(false);
                };
                _flow.Controls.Add(t); _toggles.Add(t);
            }

            Setup(_usual, "THE USUAL", delegate { Choose(ViewerTraces.Usual(_headers, _offered)); });
            Setup(_none, "NONE", delegate { Choose(new List<int>()); });
            Setup(_close, "CLOSE", delegate { Close(); });
            _close.Primary = true;
            Resize += delegate { Arrange(); };
            // KeyPreview, set above, lets Escape close the form even while a toggle has focus.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
            Arrange();
            UpdateTitle(false);
        }

        void Setup(BigButton b, string caption, EventHandler onClick)
        {
            b.Caption = caption; b.Click += onClick; Controls.Add(b);
        }

        void Choose(List<int> cols)
        {
            // Replaces the whole selection, then sets every toggle from the new list.
            Picked.Clear(); Picked.AddRange(cols);
            foreach (Toggle t in _toggles)
            {
                t.On = Picked.Contains(int.Parse(t.Key, LogFile.Inv));
                t.Invalidate();
            }
            Changed = true; UpdateTitle(false);
        }

        void UpdateTitle(bool full)
        {
            _title.Text = full ? "TRACES   /   " + TraceChart.MaxTraces + " AT A TIME - UNTICK ONE FIRST"
                               : "TRACES   /   " + Picked.Count + " OF " + TraceChart.MaxTraces;
            _title.ForeColor = full ? Skin.Bad : Skin.Cyan;
        }

        /// <summary>
        /// FitToOwner may change the form's size, so the layout is done again after it.
        /// </summary>
        protected override void OnLoad(EventArgs e) { base.OnLoad(e); LogFile.FitToOwner(this); Arrange(); }

        void Arrange()
        {
            int m = Skin.S(20), bh = Skin.S(170), fh = Skin.S(56), gap = Skin.S(10);
            // The button row sits on the bottom margin; the toggle panel fills from below the
            // subtitle to a gap above that row, with a minimum height.
            int rowY = this.ClientSize.Height - m - fh;
            _title.SetBounds(m, Skin.S(14), ClientSize.Width - 2 * m, Skin.S(24));
            _sub.SetBounds(m, Skin.S(42), ClientSize.Width - 2 * m, Skin.S(40));
            int flowY = Skin.S(90);
            _flow.SetBounds(m, flowY, ClientSize.Width - 2 * m, Math.Max(Skin.S(80), rowY - gap - flowY));

            int x = m;
            foreach (BigButton b in new BigButton[] { _usual, _none })
            {
                b.SetBounds(x, rowY, bh, fh); x += bh + gap;
            }
            _close.SetBounds(ClientSize.Width - m - bh, rowY, bh, fh);

            // The width left inside the panel after padding, with room kept for a vertical
            // scrollbar. For cw of 1000 and a column unit of 310, cols is 3 and each toggle is 333
            // wide less its horizontal margin; cols stays between 1 and 4.
            int cw = _flow.ClientSize.Width - _flow.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - Skin.S(2);
            int cols = Math.Max(1, Math.Min(4, cw / Skin.S(310)));
            // With layout suspended, all the widths change before the panel reflows once.
            _flow.SuspendLayout();
            foreach (Toggle t in _toggles) t.Width = Math.Max(Skin.S(120), cw / cols - t.Margin.Horizontal);
            _flow.ResumeLayout();
        }
    }
}
