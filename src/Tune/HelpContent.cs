/*
 * Holds the in-app help as static data and draws it. HelpContent keeps the path of the full help
 * file, a launcher for that file, and sheets built from sections and items. HelpPane lays a sheet
 * out as stacked labels in a scrolling panel, starting with the Log sheet and appending the Suite
 * section after every sheet's own sections. Building is lazy: SetTab, MarkDirty and resizes mark
 * the content dirty, and Rebuild only builds while the pane is visible, so a hidden pane builds
 * when it is next shown. Each rebuild disposes the previous labels and measures the text afresh at
 * the current width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZendeRio.Tune {

    // The help that ships with the app. Plain content; the rendering is HelpPane below.
    //
    public static class HelpContent {

        /// <summary>
        /// Joins the app's base directory with the web folder and then help.html, so the file is
        /// looked for beside the executable and not in the working directory.
        /// </summary>
        public static string FullHelpPath
        {
            get { return Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"), "help.html"); }
        }

        // F1: the help as a page, opened in the browser.
        public static bool OpenFull()
        {
            string path = FullHelpPath;
            // Returns false without trying when the file is absent. It also returns false when
            // Process.Start throws for any reason, so the caller cannot tell the two cases apart.
            if (!File.Exists(path)) return false;
            try { System.Diagnostics.Process.Start(path); return true; }
            catch (Exception) { return false; }
        }

        // The app itself: added at the end of whichever sheet is shown.
        public static readonly HelpSection Suite = new HelpSection("The app",
            new HelpItem[] {
                HelpItem.Control("Title screen", "The ten seconds at launch, over the live window. x or Esc quit; --no-intro on the command line, or Title screen OFF in SETUP (intro=0 in settings.txt), skips it." ),
                HelpItem.Control("LOG | TUNE | LISTEN", "The three sections, on the strip at the top. LOG is the datalogger; TUNE is the ROM editor, CAN capture and the brain; LISTEN shows engine speed and the wideband without connecting to the ECU (the Accessport can stay plugged in). The one you leave open comes back next launch." ),
                HelpItem.Control("DANGER / EARLIER", "On the same strip, in both sections and on every page: DANGER flashes with the danger rule that is firing now, in the rule file's own words; EARLIER names the rules that fired since the last reset (F6, or a new recording). An amber notice there - a problem in the rule file, the COBB channels not read on this ECU - opens when tapped." ),
                HelpItem.Control("Menu bar", "File, Edit, View, Logger, Section, Tune, Cells, Window, Help, as on the Mac. Every item is a button or a key as well, and is off where that is off; the keys are shown beside them. Hidden in full screen."),
                HelpItem.Key("Ctrl+1 / Ctrl+2 / Ctrl+3", "Switch to LOG / TUNE / LISTEN"),
                HelpItem.Key("Ctrl+K", "CONNECT, or DISCONNECT when connected"),
                HelpItem.Key("F11", "Full screen - works from either section; in LOG it is also in the ... menu"),
                HelpItem.Key("Ctrl+/", "Show or hide this pane"),
                HelpItem.Key("F1", "The full help file in your browser (web\\help.html): every control, key, setting, file and command, with a glossary and an index"),
                HelpItem.Text("LOG's bare keys (F5, 1-9...) only act while LOG is showing; TUNE's Ctrl shortcuts only in TUNE."),
                HelpItem.Text("The logger keeps polling and recording while TUNE is showing; the strip says LOG CONNECTED or LOG IS RECORDING.")
            });

        /// <summary>
        /// The sheet HelpPane shows unless its Sheet field is replaced. Its sections are drawn in
        /// array order, and Suite is added after them. Step items inside each section are numbered
        /// by HelpPane, so their text carries no numbers of its own.
        /// </summary>
        public static readonly HelpSheet Log = new HelpSheet("LOG - the datalogger",
            "Reads the ECU over the Tactrix Openport (Subaru SSM2 on CAN, 23 to 25 rows a second on the STI), the wideband, the MTX-D oil gauge and the Dragy GPS, shows it live, and records pulls to CSV that TUNE, the Mac build and your tuner can read. It only reads; the one thing it can change on the car is clearing trouble codes, when you ask.",
            new HelpSection[] {
                new HelpSection("At the car", new HelpItem[] {
                    HelpItem.Step("Plug the Openport into the OBD port and the Surface. Key on (engine running is fine)."),
                    HelpItem.Step("CONNECT. The status strip shows the ECU id, the Hz and the battery voltage. Connecting is always by hand."),
                    HelpItem.Step("GPS switches the Dragy on or off; the button is solid cyan while fixes arrive. With a meter remembered the app looks for it from launch, so pressing GPS then switches it off. Independent of the ECU."),
                    HelpItem.Step("RECORD PULL / F5 to start a log, F5 again to stop. The file appears in logs\\ with the first row and the footer shows its name; a note (<pull>.note.txt) is written beside it. Recording is by hand too."),
                    HelpItem.Step("Drive. A danger tile flashes and holds when a value crosses a rule, and the strip at the top names the rule on every page; F6 clears the holds and min/max."),
                    HelpItem.Step("Esc quits (in TUNE it only leaves full screen) and asks first while a recording is running. A dropped cable ends the session on its own; plug back in and press CONNECT. DISCONNECT (after GPS, while connected) lets go of the Openport by hand, for the LISTEN screen or another program; it is off while a recording runs.")
                }),
                new HelpSection("The screen", new HelpItem[] {
                    HelpItem.Control("Masthead tabs", "MAIN is the board; PERF the drag / roll timer; your own pages hold gauges. + PAGE adds one."),
                    HelpItem.Control("... menu", "By the tabs, on every page: Full screen, Reset min / max and held dangers, Reset MAIN's tile order (on MAIN) and Setup. On a page of your own it also adds gauges and groups and renames, moves or deletes the page."),
                    HelpItem.Control("... > Setup", "SETUP, also opened once by itself on a first start. CAR: the ECU protocol, the car's name, display units, the shift point. SENSORS: the wideband and its port, the oil gauge's port, the remembered GPS meter (FORGET), weather on or off. APP: alarm sound, title screen, who may reach the phone page. FILES: OPEN for the danger rules, the gear ratios, settings.txt, the logs folder and the data folder, with the version at the foot. Each row says whether a change applies at once or at the next start. It never connects, scans or opens a port."),
                    HelpItem.Control("Tach", "The arc tachometer with GEAR and SI-DRIVE. The check-engine light mirrors the dash (checked on connect and every 30 s); tap it for CODES. The oil can goes red under 10 psi once the engine has run 8 s."),
                    HelpItem.Control("Board tiles", "Drag a tile onto another to move it; F7 restores the default layout. LOGS -> LOG COLUMNS decides which channels are logged and shown. With Display units set to METRIC the tiles show bar, kPa, deg C, km/h and metres; the logs, the danger rules, PERF and the phone page stay in psi, F, mph and ft."),
                    HelpItem.Control("CODES", "Trouble codes with names from the 2015 STI FSM. Clearing them is the one command this app sends that is not a read: it asks first (default No), and it is not offered while a recording is running."),
                    HelpItem.Control("LOGS", "Recorded pulls, newest first, with EMPTY or SHORT against a recording that holds nothing. VIEW charts the traces you tick under TRACES (six at a time); NOTE shows the pull's note; REPLAY plays it back through the gauges (off, reading STOP REC TO REPLAY, while anything is being recorded); FOR TUNER writes the copy in the Accessport's layout; FOLDER; DELETE; LOG COLUMNS." ),
                    HelpItem.Control("DIAG", "FIND SI-DRIVE, VERIFY VS OBD2, BLUETOOTH SCAN (lists a Dragy from its advertisement and never connects to it), WIDEBAND SCAN (listens on every COM port and names what it hears), HUNT A VALUE (finds the address of a number the Accessport shows; it reads the ECU and writes nothing to it)."),
                    HelpItem.Control("PERF", "0-60, 0-100, 60 ft, 1/8 and 1/4 with trap speeds, and density altitude from the nearest weather station (never from the car). A run arms after half a second at a standstill and, with the Dragy supplying the speed, is timed on the GPS's own clock. RESET BESTS."),
                    HelpItem.Control("- SHIFT +", "The shift light: the whole window flashes red at the set rpm. Page Up / Page Down nudge it 100."),
                    HelpItem.Control("Phone / iPad", "http://127.0.0.1:8733/ on this PC: live gauges, record on/off, reset. Another device on the same network can watch only once Phone page in SETUP (or --lan) allows it and Windows has the one-time URL reservation, and can start or stop a recording only with SETUP's last choice (or --lan-control). Eight dashboards at most.")
                }),
                new HelpSection("Replay", new HelpItem[] {
                    HelpItem.Control("REPLAY", "From LOGS, and only while nothing is being recorded: stop the recording first. The gauges, tiles and PERF play the file; the status line says REPLAY and the footer says it is not recording - no car is being read."),
                    HelpItem.Key("Space", "Play / pause"),
                    HelpItem.Key("Left / Right", "Step 5 s at 1x; a tenth of the window when the track is zoomed in"),
                    HelpItem.Key("Up / Down, + / -", "Zoom the track; Page Up / Page Down jump flag to flag (so they do not move the shift light during a replay)"),
                    HelpItem.Key("EXIT", "Leave the replay; the live poll comes back")
                }),
                new HelpSection("Keys", new HelpItem[] {
                    HelpItem.Key("F5", "Record / stop"),
                    HelpItem.Key("F6", "Reset min/max and held danger flags (also in the ... menu)"),
                    HelpItem.Key("F7", "Restore the default MAIN layout (on MAIN only; asks first and keeps a dated copy of layout.txt; also in the ... menu)"),
                    HelpItem.Key("F8 / F9", "LOGS / DIAG"),
                    HelpItem.Key("1 ... 9", "1 MAIN, 2 PERF, 3 the first page, ..."),
                    HelpItem.Key("Page Up / Down", "Shift light +/- 100 rpm"),
                    HelpItem.Key("F11", "Full screen (also in the ... menu)"),
                    HelpItem.Key("Esc", "Leave full screen, or quit (LOG only; in TUNE it never quits). It asks first while a recording is running, and with unsaved ROM edits offers Save / Discard / Cancel" ),
                    HelpItem.Key("F1", "The full help file in your browser"),
                    HelpItem.Text("F5 to F9, F11, Esc and Space act once per press: holding one down does not repeat it.")
                }),
                new HelpSection("Files (the data folder; defs\\ and web\\ beside ZendeRio.exe)", new HelpItem[] {
                    HelpItem.Text("The data folder is the exe's own folder when that can be written, otherwise %LOCALAPPDATA%\\RPM Tuner Log. SETUP > FILES shows where."),
                    HelpItem.File("logs\\", "Recorded pulls, pull-YYYYMMDD-HHMMSS.csv - Time first, then one column per channel in alphabetical order - each with its note, <pull>.note.txt; for-tuner\\ holds the copies in the Accessport's layout"),
                    HelpItem.File("logs\\app.log", "What happened on the bus and on the Dragy link, for diagnosing"),
                    HelpItem.File("logs\\perf.csv / perf.txt", "Every timed run (in logs\\) and the bests (perf-sim.* for the simulator, perf-replay.* for a replay)"),
                    HelpItem.File("pages.txt / layout.txt", "Your gauge pages and the MAIN tile order - hand-editable, shared with the Mac build"),
                    HelpItem.File("logcolumns.txt", "Which channels are logged (LOGS -> LOG COLUMNS)"),
                    HelpItem.File("settings.txt", "Ports, the wideband kind, extended params, shift rpm, the section; auto_record and auto_connect stay 0. The app writes it while it runs: edit it by hand only with the app closed"),
                    HelpItem.File("defs\\danger.txt", "The danger rules (key >|< threshold). Starting values, not tuning advice. Checked when the app starts: a rule that can never fire is named on the strip at the top"),
                    HelpItem.File("defs\\gears.txt / aux-gauge.txt", "Gear ratios; the MTX-D oil gauge's mapping"),
                    HelpItem.File("defs\\obd-pids.txt", "The channels of an OBD-II session (ecu_protocol=obd2); not read otherwise")
                }),
                new HelpSection("Good to know", new HelpItem[] {
                    HelpItem.Text("--sim on the command line connects to a fake ECU for trying things at the desk; its runs go to perf-sim, never perf.txt."),
                    HelpItem.Text("The COBB channels (DAM, feedback knock, fuel pressure and the rest), SI-DRIVE and custom_params are read only on ECU A62A904097, or on an id listed as extended_ecu_id in settings.txt. On any other ECU the status strip says so and the standard set is read, the standard feedback knock and fuel pressure included."),
                    HelpItem.Text("Only the logger's own reply is decoded. A reply that is not the answer to its request - an Accessport on the same bus - is discarded and counted on the status strip, so SSM2 reply OK is 1 on every row recorded since 2026-11-12."),
                    HelpItem.Text("After each connect the COBB boost, manifold pressure, load and fine knock learn are compared with their standard twins. If a pair disagrees the strip says so until the app is closed: a new map may have moved the COBB addresses, so do not trust DAM, knock or fuel pressure until they are checked against the Accessport. They are still read and recorded."),
                    HelpItem.Text("ECU protocol OBD-II in SETUP (ecu_protocol=obd2) reads the standard OBD-II live data of other CAN cars: fewer channels, no knock or DAM, no copy for the tuner, DIAG's Subaru tools off, and proven on the bench only."),
                    HelpItem.Text("The app only reads, with one exception: the clear-codes command, and only when you ask for it. When weather is on it sends the car's position, rounded to 0.01 degree, to the US National Weather Service, and nothing else.")
                })
            });
    }

    // A reference sheet: the logger documents itself, in the app.
    //
    public sealed class HelpPane : Control {

        /// <summary>
        /// Assigning a different sheet does not redraw anything by itself; follow it with MarkDirty
        /// so the next rebuild uses the new sheet.
        /// </summary>
        public HelpSheet Sheet = HelpContent.Log;
        /// <summary>
        /// Raised by the x button. The pane does not hide or remove itself, so a subscriber has to.
        /// </summary>
        public event Action Closed;

        private readonly Panel _top = new Panel();
        private readonly BigButton _guide = new BigButton();
        private readonly BigButton _sheet = new BigButton();
        private readonly BigButton _close = new BigButton();
        private readonly BigButton _full = new BigButton();
        private readonly Label _caption = new Label();
        private readonly Panel _body = new Panel();
        /// <summary>
        /// Set by SetTab and returned by Tab. The built labels come from Sheet whatever its value;
        /// it only feeds the button highlight, and that only when HasGuide is true.
        /// </summary>
        private string _tab = "guide";
        /// <summary>
        /// Starts true so the first showing builds the labels. Arrange reflows on resize only once
        /// it has gone false, meaning a build has happened.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Running top coordinate for the next label during a rebuild. Add and the key and numbered
        /// rows advance it, and its final value sets the scrollable height.
        /// </summary>
        private int _y;

        // Colours on top of the shared palette.
        private static readonly Color KeyColour = ColorTranslator.FromHtml("#FFB84D");
        private static readonly Color FileColour = ColorTranslator.FromHtml("#5CE68A");
        private static readonly Font Body = new Font("Segoe UI", 9.5f);
        private static readonly Font BodyBold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        private static readonly Font Cap = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        private static readonly Font Title = new Font("Segoe UI", 12.5f, FontStyle.Bold);
        private static readonly Font Mono = new Font("Consolas", 9f);
        private static readonly Font MonoBold = new Font("Consolas", 9f, FontStyle.Bold);
        private static readonly Font Small = new Font("Segoe UI", 8.25f);
        private static readonly Font Italic = new Font("Segoe UI", 9.5f, FontStyle.Italic);

        /// <summary>
        /// Every label created by the last rebuild, kept so the next rebuild can dispose them
        /// before building again.
        /// </summary>
        private readonly List<Control> _made = new List<Control>();

        /// <summary>
        /// Always false, so Arrange hides the GUIDE and CHEAT SHEET buttons and shows the caption
        /// in their place, and Rebuild highlights neither button.
        /// </summary>
        private bool HasGuide { get { return false; } }

        public HelpPane()
        {
            BackColor = Skin.Bg;
            Width = Skin.S(380);

            _top.BackColor = Skin.Panel;
            _top.Height = Skin.S(36);

            _guide.Caption = "GUIDE";
            _guide.Click += delegate { SetTab("guide"); };
            _sheet.Caption = "CHEAT SHEET";
            _sheet.Click += delegate { SetTab("sheet"); };
            _close.Caption = "x";
            // Copies the delegate before the null check, so a handler removed between the check
            // and the call cannot cause a null invocation.
            _close.Click += delegate { Action a = Closed; if (a != null) a(); };
            _full.Caption = "FULL HELP";
            // The message names the expected path. It is also shown when the file exists but
            // Process.Start failed, because OpenFull returns false for both.
            _full.Click += delegate { if (!HelpContent.OpenFull()) MessageBox.Show("The help file is missing: " + HelpContent.FullHelpPath, "RPM Tuner Log", MessageBoxButtons.OK, MessageBoxIcon.Warning); };

            _caption.Text = "CHEAT SHEET";
            _caption.Font = Cap;
            _caption.ForeColor = Skin.Dim;
            _caption.TextAlign = ContentAlignment.MiddleLeft;

            _top.Controls.Add(_guide);
            _top.Controls.Add(_sheet);
            _top.Controls.Add(_full);
            _top.Controls.Add(_close);
            _top.Controls.Add(_caption);
            Controls.Add(_top);

            _body.AutoScroll = true;
            _body.BackColor = Skin.Bg;
            Controls.Add(_body);

            // Arrange runs once here while _dirty is still true, so it only places the controls;
            // the content waits until the pane is visible.
            Resize += delegate { Arrange(); };
            Arrange();
        }

        public string Tab { get { return _tab; } }

        /// <summary>
        /// Always marks the content dirty, so even reselecting the current tab rebuilds it and
        /// scrolls back to the top.
        /// </summary>
        public void SetTab(string tab)
        {
            _tab = tab;
            _dirty = true;
            Rebuild();
        }

        /// <summary>
        /// Rebuilds at once when visible. When hidden, the flag stays set and OnVisibleChanged
        /// builds on the next show.
        /// </summary>
        public void MarkDirty()
        {
            _dirty = true;
            Rebuild();
        }

        private void Arrange()
        {
            // Buttons on the left use fixed offsets from the left edge. The x and FULL HELP
            // buttons are placed from the right edge, Skin.S(40) and Skin.S(148) in, so they
            // follow the pane's width.
            _top.SetBounds(0, 0, Width, Skin.S(36));
            bool two = HasGuide;
            _guide.Visible = _sheet.Visible = two;
            _caption.Visible = !two;
            _guide.SetBounds(Skin.S(8), Skin.S(4), Skin.S(90), Skin.S(28));
            _sheet.SetBounds(Skin.S(102), Skin.S(4), Skin.S(120), Skin.S(28));
            _caption.SetBounds(Skin.S(12), 0, Skin.S(200), Skin.S(36));
            _close.SetBounds(Width - Skin.S(40), Skin.S(4), Skin.S(32), Skin.S(28));
            _full.SetBounds(Width - Skin.S(148), Skin.S(4), Skin.S(100), Skin.S(28));
            // Math.Max keeps the body at least 10 pixels tall even when the pane is shorter than
            // the top strip.
            _body.SetBounds(0, Skin.S(36), Width, Math.Max(10, Height - Skin.S(36)));
            // Label widths and heights were measured at the old width, so once content exists a
            // resize lays it out again. Before the first build there is nothing to reflow.
            if (!_dirty) Reflow();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Becoming visible is where a pending build happens, because Rebuild returns at once
            // while hidden.
            if (Visible) Rebuild();
        }

        // ------------------------------------------------------------------
        // Content

        private int ContentWidth { get { return Math.Max(Skin.S(100), _body.ClientSize.Width - Skin.S(28)); } }

        /// <summary>
        /// Creates one word-wrapped label at the running _y and moves _y past it, so callers stack
        /// labels just by calling in order. The height comes from TextRenderer measuring the text
        /// with WordBreak at the available width, plus Skin.S(2). For example, with _y at 100, a
        /// gapBefore of 6 and text measuring 40 high, the label's top is 106 and _y ends at 146
        /// plus Skin.S(2).
        /// </summary>
        private Label Add(string text, Font font, Color colour, int indent, int gapBefore)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = font;
            l.ForeColor = colour;
            l.BackColor = Skin.Bg;
            l.AutoSize = false;
            // ContentWidth is the body's client width less Skin.S(28), floored at Skin.S(100). An
            // indent shifts the left edge right by the same amount it removes from the width, so
            // indented and plain labels end at the same right edge.
            int w = ContentWidth - indent;
            Size s = TextRenderer.MeasureText(text, font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak);
            _y += gapBefore;
            l.SetBounds(Skin.S(14) + indent, _y, w, s.Height + Skin.S(2));
            _y += s.Height + Skin.S(2);
            _body.Controls.Add(l);
            _made.Add(l);
            return l;
        }

        private void Heading(string s)
        {
            // Section titles are upper-cased and drawn in the small caption font, with a gap above
            // that separates them from the previous section.
            Add(s.ToUpperInvariant(), Cap, Skin.Cyan, 0, Skin.S(10));
        }

        /// <summary>
        /// Draws one numbered step. The text is added as an indented label, which advances _y by
        /// its wrapped height. The number is then placed at the row's top to the left of the text,
        /// right-aligned so one- and two-digit numbers end in the same column.
        /// </summary>
        private void Numbered(int n, string text, int gap)
        {
            Label num = new Label();
            num.Text = n.ToString();
            num.Font = MonoBold;
            num.ForeColor = Skin.Cyan;
            num.BackColor = Skin.Bg;
            num.TextAlign = ContentAlignment.TopRight;
            // The gap is applied here rather than passed to Add, so top records where both the
            // number and the text start.
            _y += gap;
            int top = _y;
            Label text2 = Add(text, Body, Skin.Text, Skin.S(26), 0);
            // The number label has a fixed height, so only the wrapped text decides how far _y
            // moves.
            num.SetBounds(Skin.S(14), top, Skin.S(20), Skin.S(18));
            text2.Top = top;
            _body.Controls.Add(num);
            _made.Add(num);
        }

        /// <summary>
        /// The button highlight is refreshed on every call, but the labels are rebuilt only when
        /// dirty. Clearing _dirty before building means a second call with nothing changed returns
        /// early.
        /// </summary>
        private void Rebuild()
        {
            // A hidden pane builds nothing and leaves _dirty as it was, so the build happens on
            // the next show.
            if (!Visible) return;
            bool guide = HasGuide && _tab == "guide";
            _guide.Primary = guide;
            _sheet.Primary = !guide && HasGuide;
            _guide.Invalidate();
            _sheet.Invalidate();

            if (!_dirty) return;
            _dirty = false;

            _body.SuspendLayout();
            // Old labels are disposed as well as removed, so repeated rebuilds on resize release
            // their window handles instead of piling them up.
            foreach (Control c in _made) c.Dispose();
            _made.Clear();
            _body.Controls.Clear();
            // The scroll position is reset before any label is added. An AutoScroll panel places
            // children relative to its current scroll offset, so labels added at _y while scrolled
            // down would land shifted by that offset. As a result, every rebuild starts at the
            // top.
            _body.AutoScrollPosition = new Point(0, 0);

            _y = Skin.S(10);
            BuildSheet(Sheet);
            _y += Skin.S(16);
            // The final _y, including the bottom margin, becomes the scrollable height. A minimum
            // width of 0 leaves horizontal extent to the labels themselves, and ContentWidth keeps
            // them within the body.
            _body.AutoScrollMinSize = new Size(0, _y);
            _body.ResumeLayout();
        }

        /// <summary>
        /// Has the same effect as MarkDirty. Arrange uses it so a resize after the first build lays
        /// the text out again at the new width.
        /// </summary>
        private void Reflow()
        {
            _dirty = true;
            Rebuild();
        }

        private void BuildSheet(HelpSheet sheet)
        {
            // Order on the page: the title, then the intro in the dimmed colour, then the sheet's
            // sections in order. Last comes the shared Suite section, so every sheet ends with the
            // app-wide controls and keys.
            Add(sheet.Title, Title, Skin.Text, 0, 0);
            Add(sheet.Intro, Body, Skin.Dim, 0, Skin.S(6));
            foreach (HelpSection s in sheet.Sections) Section(s);
            Section(HelpContent.Suite);
        }

        private void Section(HelpSection s)
        {
            // The heading goes first, and each item then stacks below according to its kind. No
            // item kind moves _y backwards, so the rows never overlap.
            Heading(s.Title);
            // Steps are counted per section. The counter starts at 0 and is pre-incremented, so
            // the first Step item in each section shows 1. Text, Key and Control items between
            // steps neither reset nor advance it. In the Log sheet's first section, the six steps
            // show 1 to 6.
            int step = 0;
            foreach (HelpItem it in s.Items)
                switch (it.K)
                {
                    case HelpItem.Kind.Text:
                        Add(it.A, Body, Skin.Text, 0, Skin.S(4));
                        break;
                    case HelpItem.Kind.Step:
                        Numbered(++step, it.A, Skin.S(4));
                        break;
                    case HelpItem.Kind.Key:
                    {
                        // keycap label in amber, description beside it.
                        _y += Skin.S(4);
                        // The description is laid out first at an indent of Skin.S(118), which
                        // advances _y by its wrapped height. The key label then goes at the saved
                        // top, in the Skin.S(114)-wide column to its left, with a fixed height of
                        // Skin.S(18). A long description therefore sets the row's height, and the
                        // key stays on its first line.
                        int top = _y;
                        Label desc = Add(it.B, Body, Skin.Text, Skin.S(118), 0);
                        Label keyl = new Label();
                        keyl.Text = it.A;
                        keyl.Font = MonoBold;
                        keyl.ForeColor = KeyColour;
                        keyl.BackColor = Skin.Bg;
                        keyl.AutoSize = false;
                        keyl.SetBounds(Skin.S(14), top, Skin.S(114), Skin.S(18));
                        desc.Top = top;
                        _body.Controls.Add(keyl);
                        _made.Add(keyl);
                        break;
                    }
                    case HelpItem.Kind.Control:
                        // Control items take two labels: the A text in bold with a gap of
                        // Skin.S(6) above it, and the B text dimmed directly beneath with no gap.
                        Add(it.A, BodyBold, Skin.Text, 0, Skin.S(6));
                        Add(it.B, Body, Skin.Dim, 0, 0);
                        break;
                    case HelpItem.Kind.File:
                        // File items follow the same two-label layout as Control items, but the A
                        // text is drawn in the bold monospace font and FileColour.
                        Add(it.A, MonoBold, FileColour, 0, Skin.S(6));
                        Add(it.B, Body, Skin.Dim, 0, 0);
                        break;
                    case HelpItem.Kind.Warn:
                        // A Warn item draws only its A text, in bold and in Skin.Bad; its B text
                        // is not shown.
                        Add(it.A, BodyBold, Skin.Bad, 0, Skin.S(6));
                        break;
                }
        }
    }
}
