/*
 * Builds the window that lists every loggable channel and lets each be switched on or off. Build
 * asks LogSet.Available for the channels and hands them to AddSection four times, each with a
 * Match delegate that picks that group's keys; each group gets a header label followed by one
 * Toggle per channel. A click on a toggle flips it and writes the change through _set at once,
 * while ALL, NONE and DEFAULTS change many keys and then rebuild the whole list. Arrange places
 * everything from the client size, and LayoutToggles then sizes the rows into columns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZendeRio
{
    // Which of the log file's columns get recorded.
    //
    // The list is GROUPED rather than alphabetical: by where the number comes from - the
    // engine computer's own value, worked out here, the wideband meter, or GPS.
    //
    // Every toggle is saved as soon as it is clicked, through LogSet.Save.
    internal class LogColumnsForm : Form
    {
        /// <summary>
        /// Asked for the channel list and the counts, and its Gps decides which GPS header text is
        /// shown.
        /// </summary>
        readonly Engine _engine;
        /// <summary>
        /// Holds the on/off state; toggles read it only when Build creates them.
        /// </summary>
        readonly LogSet _set;

        readonly FlowLayoutPanel _flow = new FlowLayoutPanel();
        readonly Panel _ruleTop = new Panel();
        readonly Panel _ruleBottom = new Panel();
        readonly Label _title = new Label();
        readonly Label _sub = new Label();
        readonly BigButton _all = new BigButton();
        readonly BigButton _none = new BigButton();
        readonly BigButton _defaults = new BigButton();
        readonly BigButton _close = new BigButton();

        // The toggles built for the current list.
        readonly List<Toggle> _toggles = new List<Toggle>();

        // Which group a channel belongs to. The engine section takes whatever none of the
        // other sections claim, so a channel added later is never hidden from the list.
        delegate bool Match(string key);

        public LogColumnsForm(Engine engine, LogSet set)
        {
            _engine = engine;
            _set = set;

            Text = "RPM Tuner Log - log columns";
            BackColor = Skin.Bg;
            ForeColor = Skin.Text;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            MinimizeBox = false;
            KeyPreview = true;
            ClientSize = new Size(Skin.S(1420), Skin.S(760));
            MinimumSize = new Size(Skin.S(760), Skin.S(480));

            _title.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            _title.ForeColor = Skin.Cyan;
            Controls.Add(_title);

            _sub.Font = new Font("Segoe UI", 9.5f);
            _sub.ForeColor = Skin.Dim;
            _sub.AutoEllipsis = true;
            _sub.Text = "Ticked channels go into every pull you record from now on. Time is always "
                      + "the first column, and changes apply to the next recording rather than "
                      + "one already running." + Environment.NewLine
                      + "Grouped here by where they come from: engine, computed, wideband, "
                      + "GPS. The file has them in alphabetical order, like the Accessport.";
            // A read error swaps the explanatory subtitle for a warning drawn in the Bad colour.
            if (set.ReadError != null)
            {
                _sub.Text = "logcolumns.txt could not be read when the app started (" + set.ReadError
                          + ")." + Environment.NewLine
                          + "What is ticked here lasts until the app closes and is NOT saved: the "
                          + "file is left as it is. Close whatever has it open and start the app "
                          + "again.";
                _sub.ForeColor = Skin.Bad;
            }
            Controls.Add(_sub);

            _flow.AutoScroll = true;
            _flow.BackColor = Skin.Bg;
            _flow.Padding = new Padding(Skin.S(6));
            Controls.Add(_flow);
            _ruleTop.BackColor = Skin.Line;
            _ruleBottom.BackColor = Skin.Line;
            Controls.Add(_ruleTop);
            Controls.Add(_ruleBottom);

            Setup(_all, "ALL", delegate { SetAll(true); });
            Setup(_none, "NONE", delegate { SetAll(false); });
            // Build runs after the reset because existing toggles never re-read _set on their own.
            Setup(_defaults, "DEFAULTS", delegate { _set.Reset(); _set.Save(); Build(); });
            Setup(_close, "CLOSE", delegate { Close(); });

            _close.Primary = true;
            Resize += delegate { Arrange(); };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) Close();
            };
            // Arrange runs before Build, so its LayoutToggles call meets an empty list; Build
            // calls LayoutToggles again once the toggles exist.
            Arrange();
            Build();
        }

        void Setup(BigButton b, string caption, EventHandler onClick)
        {
            b.Caption = caption;
            b.Click += onClick;
            Controls.Add(b);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Arrange repeats here so the layout follows whatever client size the form has after
            // FitToOwner.
            LogFile.FitToOwner(this);
            Arrange();
        }

        void Arrange()
        {
            int m = Skin.S(20);
            int buttonW = Skin.S(150);
            int buttonH = Skin.S(52);
            int gap = Skin.S(10);

            // The buttons sit on the bottom margin and the list fills the space above them.
            int buttonsTop = ClientSize.Height - m - buttonH;

            _title.SetBounds(m, Skin.S(14), ClientSize.Width - 2 * m, Skin.S(24));
            _sub.SetBounds(m, Skin.S(42), ClientSize.Width - 2 * m, Skin.S(40));

            int listTop = Skin.S(90);
            // The list never gets shorter than S(80), even in a very short window.
            int listHeight = Math.Max(Skin.S(80), buttonsTop - gap - listTop);
            // The height below the first section header is trimmed to a whole number of rows,
            // so no toggle is shown cut in half at the bottom of the list.
            int rowPitch = Skin.S(44) + Skin.S(6);                   // toggle height + Margin.Vertical
            int headerPitch = Skin.S(28) + Skin.S(10) + Skin.S(2);   // section label height + Margin.Vertical
            // Taking each Skin.S(n) as n, a 760-high client gives buttonsTop 688 and listHeight
            // 588; spare is 588 - 12 - 40 = 536, which holds 10 rows of 50, so listHeight becomes
            // 12 + 40 + 500 = 552. When spare is not more than one row, the height is left
            // untrimmed.
            int spare = listHeight - _flow.Padding.Vertical - headerPitch;
            if (spare > rowPitch) listHeight = _flow.Padding.Vertical + headerPitch
                                             + spare / rowPitch * rowPitch;
            _flow.SetBounds(m, listTop, ClientSize.Width - 2 * m, listHeight);
            // The rule is at least one pixel thick at any scale.
            int rule = Math.Max(1, Skin.S(2));
            _ruleTop.SetBounds(m, listTop - rule, _flow.Width, rule);
            _ruleBottom.SetBounds(m, listTop + listHeight, _flow.Width, rule);

            int x = m;
            foreach (BigButton b in new[] { _all, _none, _defaults })
            {
                b.SetBounds(x, buttonsTop, buttonW, buttonH);
                x += buttonW + gap;
            }
            _close.SetBounds(ClientSize.Width - m - buttonW, buttonsTop, buttonW, buttonH);
            LayoutToggles();
        }

        void SetAll(bool on)
        {
            // Every available key is set before one Save, then Build redraws, since the existing
            // toggles are not updated in place.
            foreach (KeyValuePair<string, string> c in LogSet.Available(_engine))
                _set.Set(c.Key, on);
            _set.Save();
            Build();
        }

        Label Section(string text, Color color)
        {
            return new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                ForeColor = color,
                Height = Skin.S(28),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(Skin.S(4), Skin.S(10), 0, Skin.S(2)),
            };
        }

        void Build()
        {
            // Layout is suspended while the list is emptied and refilled, and _toggles is cleared
            // along with it.
            _flow.SuspendLayout();
            _flow.Controls.Clear();
            _toggles.Clear();

            List<KeyValuePair<string, string>> all = LogSet.Available(_engine);

            // The sections are added in this order, which is the order they appear on screen.
            AddSection("ENGINE   /   FROM THE ECU", Skin.Cyan, all,
                delegate(string k) { return !IsDerived(k) && !IsWideband(k) && !k.StartsWith("gps_"); });
            AddSection("COMPUTED", Skin.Pink, all, delegate(string k) { return IsDerived(k); });
            AddSection("WIDEBAND", Skin.Pink, all, delegate(string k) { return IsWideband(k); });
            // The header wording depends only on whether _engine.Gps is null.
            AddSection(_engine.Gps != null ? "GPS   /   OFF BY DEFAULT"
                                           : "GPS   /   OFF BY DEFAULT, AND NO METER CONNECTED YET",
                       Skin.Dim, all, delegate(string k) { return k.StartsWith("gps_"); });

            _flow.ResumeLayout();
            LayoutToggles();
            UpdateTitle();
        }

        void AddSection(string title, Color color, List<KeyValuePair<string, string>> all, Match match)
        {
            List<KeyValuePair<string, string>> inGroup = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> c in all)
                if (match(c.Key)) inGroup.Add(c);
            // A group with no matching channel adds no header either.
            if (inGroup.Count == 0) return;

            Label header = Section(title, color);
            _flow.Controls.Add(header);
            // The break after the header puts its toggles on the next line, and the break after
            // the last toggle makes the next header start a fresh line.
            _flow.SetFlowBreak(header, true);

            Toggle last = null;
            foreach (KeyValuePair<string, string> c in inGroup)
            {
                Toggle t = new Toggle();
                t.Key = c.Key;
                t.Caption = c.Value;
                t.On = _set.On(c.Key);
                // The handler captures t, flips it, saves straight away and repaints only this
                // toggle and the title count, with no rebuild.
                t.Click += delegate
                {
                    t.On = !t.On;
                    _set.Set(t.Key, t.On);
                    _set.Save();
                    t.Invalidate();
                    UpdateTitle();
                };
                _flow.Controls.Add(t);
                _toggles.Add(t);
                last = t;
            }
            if (last != null) _flow.SetFlowBreak(last, true);
        }

        static bool IsDerived(string key)
        {
            // A linear search of Params.Derived, repeated for each key tested.
            foreach (DerivedDef d in Params.Derived)
                if (d.Key == key) return true;
            return false;
        }

        /// <summary>
        /// Only these two keys count as wideband.
        /// </summary>
        static bool IsWideband(string key) { return key == "afr" || key == "lambda"; }

        // As many columns as fit, up to four. The section labels take the full width, so each
        // one sits on a line of its own with its toggles beneath.
        void LayoutToggles()
        {
            // The scroll bar's width is reserved whether or not it is showing.
            int avail = _flow.ClientSize.Width - _flow.Padding.Horizontal
                      - SystemInformation.VerticalScrollBarWidth - Skin.S(2);
            // Taking each Skin.S(n) as n with a 17-pixel scroll bar, a 1380-wide list gives avail
            // 1380 - 12 - 17 - 2 = 1349, and 1349 / 310 = 4 columns; the result is held between 1
            // and 4.
            int cols = Math.Max(1, Math.Min(4, avail / Skin.S(310)));
            _flow.SuspendLayout();
            foreach (Control c in _flow.Controls)
            {
                Toggle t = c as Toggle;
                // Anything that is not a Toggle, such as the section labels, is stretched across
                // the full width.
                if (t == null) { c.Width = Math.Max(1, avail - c.Margin.Horizontal); continue; }
                // In the example above each toggle is 1349 / 4 - 8 = 329 wide, and a toggle is
                // never narrower than S(120).
                t.Width = Math.Max(Skin.S(120), avail / cols - t.Margin.Horizontal);
            }
            _flow.ResumeLayout();
        }

        void UpdateTitle()
        {
            int on, total;
            // Count reports how many channels are on and how many there are in all.
            _set.Count(_engine, out on, out total);
            _title.Text = string.Format("LOG COLUMNS   /   {0} OF {1} CHANNELS", on, total);
        }
    }
}
