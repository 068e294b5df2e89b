/*
 * Builds a settings screen whose rows each show one group of saved settings and offer buttons that
 * change them. The constructor creates every row up front, filed under a section id, and
 * LayoutRows stacks only the current section's rows in the scrolling panel. ShowAll fills every
 * row's value, note and button state from the shared Settings object. Each button calls an Ask or
 * Set method; a Set method writes only when the value really differs, logs the change and calls
 * Changed, which reruns ShowAll and tells the dashboard. The static Pick, Launch and PortNames
 * hooks stand between the rows and dialogs, processes and the port list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace ZendeRio
{
    /// <summary>
    /// Setup: the settings screen, handed the dashboard's engine and settings. Four tabs:
    /// CAR - the ECU protocol, the car's name, the display units and the shift point;
    /// SENSORS - the wideband (its kind and its serial port), the oil gauge's port, the port search,
    ///       the GPS meter and the weather lookup;
    /// APP - the alarm sound, the title screen and the phone page;
    /// FILES - the danger and gear definition files, settings.txt and the folders, each with an
    ///       OPEN button.
    /// Each change is saved in settings.txt; rows whose settings are read when the app starts say so.
    /// </summary>
    public class SetupForm : Form
    {
        /// <summary>
        /// Appended to the notes of rows whose settings are read only at start-up. It begins with a
        /// space so it can follow a sentence directly.
        /// </summary>
        private const string NextStart = " Takes effect at the next start.";
        private const string AtOnce = " Takes effect at once.";
        /// <summary>
        /// The longest car name SetCarName keeps; the CHANGE prompt quotes the same number. A
        /// 30-character name is cut to its first 24 characters and then trimmed again, so a cut
        /// just after a space leaves no trailing blank.
        /// </summary>
        public const int MaxCarName = 24;
        public const string ForgetTitle = "Forget the GPS meter?";

        /// <summary>
        /// _engine supplies ShiftRpm, the loaded danger rules and Log. _s is the engine's own
        /// Settings, the one store that every row reads and every Set method writes. _dash may be
        /// null; then Changed and StepShift act on the engine and the display units directly.
        /// </summary>
        readonly Engine _engine;
        readonly Settings _s;
        readonly DashForm _dash;
        readonly bool _firstRun;
        readonly Label _title, _sub, _version;
        readonly Panel _list;
        readonly BigButton _close;
        /// <summary>
        /// Tab buttons in the same order as the rows of Sections, so ShowSection can pair _tabs[i]
        /// with Sections[i, 0].
        /// </summary>
        readonly List<BigButton> _tabs = new List<BigButton>();
        /// <summary>
        /// Every row of every section, in creation order. Find searches it by Id, and LayoutRows
        /// stacks the current section's rows in this order.
        /// </summary>
        readonly List<SetupRow> _rows = new List<SetupRow>();
        /// <summary>
        /// Id of the section whose rows are shown; the form opens on the first tab.
        /// </summary>
        string _section = "car";

        /// <summary>
        /// Each row pairs a section id, under which rows are filed, with its tab caption. The row
        /// index is also the index of the matching tab in _tabs.
        /// </summary>
        static readonly string[,] Sections = { { "car", "CAR" }, { "sensors", "SENSORS" }, { "app", "APP" }, { "files", "FILES" } };

        /// <summary>Pick asks for a choice (Ask.Choose); Launch opens an external program (explorer
        /// for the folders, notepad for the text files); PortNames is the serial port list. Tests
        /// may replace them.</summary>
        public static Func<IWin32Window, string, string, string[], string[], string, string> Pick = Ask.Choose;
        /// <summary>
        /// The default hook hands program and argument straight to Process.Start, which throws when
        /// the program cannot be started; OpenFile catches that and shows a message.
        /// </summary>
        public static Action<string, string> Launch = delegate (string program, string argument) { Process.Start(program, argument); };
        /// <summary>
        /// The default hook returns the port names Windows lists right now. Every caller wraps it
        /// in try/catch and treats a failure as an empty list.
        /// </summary>
        public static Func<string[]> PortNames = delegate () { return SerialPort.GetPortNames(); };

        /// <summary>Whether this start is the first run: settings.txt is not there yet in the given
        /// folder. False when that cannot be checked.</summary>
        public static bool FirstStart(string root)
        {
            // Any exception from combining or checking the path, such as a malformed root, yields
            // false, so the regular screen is shown instead of the first-start one.
            try { return !File.Exists(Path.Combine(root, "settings.txt")); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Needs an engine that has settings; dash may be null. Builds the labels, tabs, rows with
        /// their button delegates, the version label and CLOSE, then fills the rows and lays them
        /// out before the form is shown.
        /// </summary>
        public SetupForm(Engine engine, DashForm dash, bool firstRun)
        {
            // Checked first because every row and every Set method goes through _s; a missing
            // Settings would otherwise fail later inside a click handler.
            if (engine == null || engine.Settings == null)
                throw new ArgumentException("SETUP needs the engine's settings");
            _engine = engine;
            _s = engine.Settings;
            _dash = dash;
            _firstRun = firstRun;

            Text = "RPM Tuner Log - setup";
            // Dark like the logger.
            BackColor = Skin.Bg;
            ForeColor = Skin.Text;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            MinimizeBox = false;
            // KeyPreview lets the form's KeyDown see Escape before a focused button handles the
            // key.
            KeyPreview = true;
            // Start and minimum sizes go through Skin.S like every other measure on this form.
            ClientSize = new Size(Skin.S(1300), Skin.S(760));
            MinimumSize = new Size(Skin.S(900), Skin.S(560));

            _title = new Label();
            _title.Text = firstRun ? "SETUP   /   FIRST START" : "SETUP";
            _title.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            _title.ForeColor = Skin.Cyan;
            Controls.Add(_title);

            _sub = new Label();
            // The first-run text points at the few settings a new user needs; the regular text
            // says when saving happens and what this screen never does.
            _sub.Text = firstRun
                ? ("Welcome. Choose these first: under CAR, the ECU protocol and the display units; under SENSORS, the wideband"
                   + " and its port if the car has one." + Environment.NewLine + "Everything else can wait, and nothing is saved until you change something."
                   + " This screen is always under the ... button by the page tabs.")
                : ("Each choice is saved in settings.txt as you make it; a row says when a change waits for the next start." + Environment.NewLine
                   + "Nothing here connects to the car, opens a port or scans for Bluetooth.");
            _sub.Font = new Font("Segoe UI", 9.5f);
            // The regular subtitle is drawn in the dimmer colour; the first-run welcome stays in
            // the normal text colour.
            _sub.ForeColor = firstRun ? Skin.Text : Skin.Dim;
            _sub.AutoEllipsis = true;
            Controls.Add(_sub);

            // One tab per Sections row, added in order so tab i belongs to Sections[i, 0].
            for (int i = 0; i < Sections.GetLength(0); i++)
            {
                // The id is copied into a variable declared inside the loop body, so each Click
                // delegate captures its own value. Capturing i instead would leave every tab
                // reading the final loop value, 4, which is past the end of Sections.
                string id = Sections[i, 0];
                BigButton tab = new BigButton();
                tab.Caption = Sections[i, 1];
                tab.Click += delegate { ShowSection(id); };
                _tabs.Add(tab);
                Controls.Add(tab);
            }

            _list = new Panel();
            _list.AutoScroll = true;
            _list.BackColor = Skin.Bg;
            Controls.Add(_list);

            // Rows are made in display order. ShowAll addresses buttons by the order AddButton
            // added them: on the gps row FORGET is 0, SOURCE 1, PORT 2 and SPEED 3.
            SetupRow r;
            r = Row("car", "protocol", "ECU protocol");
            r.AddButton("SUBARU SSM2", 170, delegate { SetProtocol("ssm2"); });
            r.AddButton("OBD-II", 120, delegate { SetProtocol("obd2"); });
            r = Row("car", "car_name", "Car name");
            r.AddButton("CHANGE", 140, delegate { AskCarName(); });
            r = Row("car", "units", "Display units");
            r.AddButton("IMPERIAL", 140, delegate { SetUnits("imperial"); });
            r.AddButton("METRIC", 140, delegate { SetUnits("metric"); });
            r = Row("car", "shift", "Shift point");
            // Each tap moves the shift point by 100 rpm; StepShift clamps the result to
            // 1000..9000.
            r.AddButton("-", 72, delegate { StepShift(-100); });
            r.AddButton("+", 72, delegate { StepShift(100); });

            r = Row("sensors", "wideband", "Wideband");
            r.AddButton("KIND", 120, delegate { AskWidebandKind(); });
            r.AddButton("PORT", 120, delegate { AskWidebandPort(); });
            r = Row("sensors", "oil", "Oil gauge");
            r.AddButton("PORT", 120, delegate { AskAuxPort(); });
            r = Row("sensors", "search", "Port search");
            r.AddButton("ON", 96, delegate { SetSensorSearch(true); });
            r.AddButton("OFF", 96, delegate { SetSensorSearch(false); });

            r = Row("sensors", "gps", "GPS meter");
            r.AddButton("FORGET", 140, delegate { ForgetGps(); });
            r.AddButton("SOURCE", 116, delegate { AskGpsSource(); });
            r.AddButton("PORT", 88, delegate { AskGpsPort(); });
            r.AddButton("SPEED", 96, delegate { AskGpsBaud(); });
            r = Row("sensors", "weather", "Weather");
            r.AddButton("ON", 96, delegate { SetWeather(true); });
            r.AddButton("OFF", 96, delegate { SetWeather(false); });
            r = Row("app", "alarm", "Alarm sound");
            r.AddButton("ON", 96, delegate { SetAlarmSound(true); });
            r.AddButton("OFF", 96, delegate { SetAlarmSound(false); });
            r = Row("app", "intro", "Title screen");
            r.AddButton("ON", 96, delegate { SetIntro(true); });
            r.AddButton("OFF", 96, delegate { SetIntro(false); });
            r = Row("app", "phone", "Phone page");
            r.AddButton("CHANGE", 140, delegate { AskPhone(); });

            // Each entry is a row id and its title. The id is also the key that PathOf and
            // OpenFile take, so the names here must match those.
            string[][] files = new string[][]
            {
                new string[] { "danger", "Danger rules" },
                new string[] { "gears", "Gear ratios" },
                new string[] { "settings", "settings.txt" },
                new string[] { "logs", "Logs folder" },
                new string[] { "data", "Data folder" }
            };
            for (int j = 0; j < files.Length; j++)
            {
                string[] f = files[j];
                // As with the tabs, the id is copied per iteration so each OPEN delegate opens its
                // own row.
                string id = f[0];
                r = Row("files", id, f[1]);
                r.AddButton("OPEN", 120, delegate { OpenFile(id); });
            }

            _version = new Label();
            _version.Text = AppVersion.Text;
            _version.Font = new Font("Segoe UI", 9f);
            _version.ForeColor = Skin.Dim;
            _version.TextAlign = ContentAlignment.MiddleLeft;
            _version.AutoEllipsis = true;
            Controls.Add(_version);

            _close = new BigButton();
            _close.Caption = "CLOSE";
            _close.Primary = true;
            // Close raises FormClosed, where pending settings writes are flushed.
            _close.Click += delegate { Close(); };
            Controls.Add(_close);

            Resize += delegate { Arrange(); };
            // Escape closes the form whichever control has focus, because KeyPreview routes keys
            // to the form first. Handled stops the key from going any further.
            KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; } };
            // Closing flushes any pending write of settings.txt.
            FormClosed += delegate { _s.Flush(); };

            // ShowAll runs before the window handle exists, so it skips its own LayoutRows.
            // Arrange then places everything, and ShowSection stacks the first section from scroll
            // position zero.
            ShowAll();
            Arrange();
            ShowSection(_section);
        }

        /// <summary>
        /// Creates a row, files it under a section, and adds it to both the panel and _rows.
        /// Whether it is shown is decided only in LayoutRows.
        /// </summary>
        SetupRow Row(string section, string id, string title)
        {
            SetupRow r = new SetupRow();
            r.Id = id;
            r.Section = section;
            r.Title = title;
            _rows.Add(r);
            _list.Controls.Add(r);
            return r;
        }

        /// <summary>
        /// Linear search by Id. An unknown id throws at once instead of returning null, so a
        /// misspelled id in ShowAll or a test accessor fails loudly.
        /// </summary>
        SetupRow Find(string id)
        {
            foreach (SetupRow r in _rows) if (r.Id == id) return r;
            throw new ArgumentException("SETUP has no row " + id);
        }

        /// <summary>
        /// LogFile.FitToOwner may move and resize the form. Arrange runs again afterwards so the
        /// layout matches the size the form ends up with.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Fit the form to its owner's monitor.
            LogFile.FitToOwner(this);
            Arrange();
        }

        void Arrange()
        {
            // Scaled measures: outer padding, tab column width, button height and the gap between
            // buttons.
            int pad = Skin.S(20);
            int tab = Skin.S(190);
            int bh = Skin.S(56);
            int gap = Skin.S(10);

            // Title, the short line under it, then the tab column on the left and the scrolling
            // rows beside it: nothing width-dependent sits off the panel.
            int bottom = ClientSize.Height - pad - bh;
            _title.SetBounds(pad, Skin.S(14), ClientSize.Width - 2 * pad, Skin.S(24));
            // The subtitle gets the full inner width, but never less than 200 scaled units on a
            // very narrow form.
            int subW = Math.Max(Skin.S(200), ClientSize.Width - 2 * pad);
            // Height is the measured height of the word-wrapped text plus a small margin, capped
            // at 84 scaled units; AutoEllipsis cuts off what would need more. For example, text
            // measuring 34 high gets 38. NoPrefix keeps an ampersand from being read as a
            // mnemonic.
            int subH = Math.Min(Skin.S(84), TextRenderer.MeasureText(_sub.Text, _sub.Font,
                new Size(subW, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + Skin.S(4));
            _sub.SetBounds(pad, Skin.S(42), subW, subH);
            // The tabs and the row panel start 10 scaled units below the subtitle, so a longer
            // subtitle pushes both down.
            int top = Skin.S(42) + subH + Skin.S(10);
            for (int i = 0; i < _tabs.Count; i++)
                _tabs[i].SetBounds(pad, top + i * (bh + gap), tab, bh);
            int left = pad + tab + Skin.S(24);
            // The panel fills the width right of the tab column and the height down to one gap
            // above the bottom strip. The minimums, 200 wide and 60 high, keep SetBounds from
            // getting a zero or negative size on a small form.
            _list.SetBounds(left, top, Math.Max(Skin.S(200), ClientSize.Width - left - pad), Math.Max(Skin.S(60), bottom - gap - top));
            // The version label spans the bottom left and stops one tab width plus a gap from the
            // right edge, leaving that slot free for CLOSE.
            _version.SetBounds(pad, bottom, Math.Max(Skin.S(100), ClientSize.Width - 2 * pad - tab - gap), bh);
            _close.SetBounds(ClientSize.Width - pad - tab, bottom, tab, bh);
            LayoutRows();
        }

        /// <summary>Gives every row its panel width and stacks the current section's rows from the
        /// top; rows of other sections are hidden. One column throughout, so nothing overlaps at
        /// any panel width or scroll position.</summary>
        void LayoutRows()
        {
            // Width always leaves room for a vertical scrollbar, so a row's width does not depend
            // on whether the scrollbar is showing.
            int w = Math.Max(Skin.S(200), _list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - Skin.S(2));
            // Child bounds in an auto-scrolling panel are in displayed coordinates. Starting at
            // AutoScrollPosition.Y, which is zero or negative, keeps the stack anchored to the
            // content's top. When scrolled down 120, the first row goes at -120.
            int y = _list.AutoScrollPosition.Y;
            int gap = Skin.S(8);
            // Suspending layout stops the panel from relaying out after each row's SetBounds and
            // Visible change; ResumeLayout settles it once.
            _list.SuspendLayout();
            foreach (SetupRow r in _rows)
            {
                bool shown = r.Section == _section;
                if (shown)
                {
                    // Height comes from the row at this width, so a note that wraps onto more
                    // lines on a narrow panel pushes the following rows down.
                    int hn = r.HeightFor(w);
                    r.SetBounds(0, y, w, hn);
                    y += hn + gap;
                }
                // Visible is set only when it differs, so unchanged rows are left alone.
                if (r.Visible != shown) r.Visible = shown;
            }
            _list.ResumeLayout();
        }

        public string CurrentSection { get { return _section; } }

        /// <summary>
        /// Accepts any id. An id that matches no section leaves every tab unlit and the panel
        /// empty.
        /// </summary>
        public void ShowSection(string id)
        {
            _section = id;
            for (int i = 0; i < _tabs.Count; i++)
            {
                bool on = Sections[i, 0] == id;
                // Only tabs whose state changes are touched and repainted.
                if (_tabs[i].Primary != on) { _tabs[i].Primary = on; _tabs[i].Invalidate(); }
            }
            // Scrolling back to the top first makes LayoutRows start the new section at y = 0.
            _list.AutoScrollPosition = Point.Empty;
            LayoutRows();
        }

        /// <summary>Lights a row's button when it is the row's current choice; true when its look
        /// changed.</summary>
        static bool Lit(SetupRow r, int button, bool on)
        {
            BigButton b = r.Buttons[button];
            // Returns early when the look already matches, so only a real change sets Primary and
            // repaints.
            if (b.Primary == on) return false;
            b.Primary = on;
            b.Invalidate();
            return true;
        }

        /// <summary>Enables or disables a row's button.</summary>
        static void Able(SetupRow r, int button, bool on)
        {
            BigButton b = r.Buttons[button];
            // Enabled is written only on a change.
            if (b.Enabled != on) b.Enabled = on;
        }

        /// <summary>The definition file's row value: the shipped file's name, or the path of the
        /// user's own copy that is read in its place.</summary>
        static string DefsName(string name)
        {
            // Paths.Defs gives the file that is actually read. When it equals the shipped path,
            // ignoring case, the short shipped name is shown; otherwise the full path of the
            // user's copy is shown.
            string effective = Paths.Defs(name);
            return string.Equals(effective, Paths.Shipped(Path.Combine("defs", name)), StringComparison.OrdinalIgnoreCase)
                ? "defs\\" + name
                : effective + "   (your own copy, read in place of the shipped one)";
        }

        /// <summary>The note's closing words for a definition file when the program folder cannot
        /// be written.</summary>
        static string DefsOwnCopy(string name)
        {
            // Empty when the data folder is the program folder, so the note ends without extra
            // words.
            return !Paths.DataIsProgram
                ? " The program folder cannot be written: to change this file, save a copy of it as "
                  + Paths.OwnDefs(name) + ", which is then read in place of the shipped one."
                : "";
        }

        /// <summary>A settings.txt line that names a port, trimmed; an absent or blank line names none.</summary>
        static string PortOf(string value)
        {
            // "  COM4 " becomes "COM4"; null, "" and "   " all become null, meaning no port.
            return value == null || value.Trim().Length == 0 ? null : value.Trim();
        }

        /// <summary>The wideband's kind as saved: can or a known kind, else innovate.</summary>
        string WidebandKey()
        {
            // A missing wideband line reads as the fallback key. The value is trimmed and
            // lower-cased, so " CAN " gives "can"; an unrecognised key such as "xyz" also falls
            // back.
            string key = (_s.Get("wideband", null) ?? "innovate").Trim().ToLowerInvariant();
            return key == "can" || WidebandKind.Find(key) != null ? key : "innovate";
        }

        /// <summary>The wideband's serial port: the wideband_port line, else the older lm1_port line.</summary>
        string WidebandPort()
        {
            // The ?? operator falls back to lm1_port only when wideband_port is absent. A blank
            // wideband_port line yields null without looking at lm1_port.
            return PortOf(_s.Get("wideband_port", null) ?? _s.Get("lm1_port", null));
        }

        /// <summary>
        /// The display name for a kind key: "can" has a fixed name, a known kind uses its Name, and
        /// anything else is shown as the key itself.
        /// </summary>
        static string KindName(string key)
        {
            if (key == "can") return "CAN meter";
            WidebandKind k = WidebandKind.Find(key);
            return k != null ? k.Name : key;
        }

        /// <summary>Whether a port name is one of Windows' serial ports just now; false when the
        /// list cannot be had.</summary>
        static bool Present(string port)
        {
            // A null port is never present. The comparison ignores case, so "com3" matches "COM3".
            if (port == null) return false;
            try
            {
                foreach (string name in PortNames())
                    if (string.Equals(name, port, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>The "not plugged in now" warning after a saved port, or nothing.</summary>
        static string NotPresent(string port)
        {
            return Present(port) ? "" : "   -   not plugged in now";
        }

        /// <summary>The wideband's or the oil gauge's row note about a saved port: where it answered,
        /// where it was found by looking, or that it is not heard from just now.</summary>
        static string Where(bool wideband, string port)
        {
            // SerialSearch.RowNote returns null when it has nothing to say about the port; then
            // the plugged-in check decides the suffix.
            string where = SerialSearch.RowNote(wideband, port);
            return where == null ? NotPresent(port) : "   -   " + where;
        }

        /// <summary>Puts every row's values, notes and button highlights back from settings.txt.
        /// Nothing here is stored anywhere else, so ShowAll is the whole refresh.</summary>
        public void ShowAll()
        {
            // Each row.Say result is OR-ed in, and the rows are restacked once at the end only if
            // any of them returned true.
            bool layout = false;

            SetupRow row = Find("protocol");
            // "OBD2 " reads as obd2. Any value other than ssm2 or obd2 is shown with a warning,
            // and neither button is lit.
            string proto = (_s.Get("ecu_protocol", "ssm2") ?? "").Trim().ToLowerInvariant();
            layout |= row.Say(proto == "ssm2" ? "Subaru SSM2" : proto == "obd2" ? "Generic OBD-II"
                : proto + "   -   neither ssm2 nor obd2, so Subaru SSM2 is used",
                "How the car is asked for its readings: Subaru's own SSM2, with this app's full Subaru channel list, or generic OBD-II for other cars, which reads the standard PIDs only - no knock, DAM or other Subaru channels. Takes effect at the next start.");
            Lit(row, 0, proto == "ssm2");
            Lit(row, 1, proto == "obd2");

            row = Find("car_name");
            layout |= row.Say(_s.Get("car_name", "WRX STI"), "The name in the header, beside the logo. Takes effect at once.");

            row = Find("units");
            bool metric = DisplayUnits.IsMetric(_s.Get("units", "imperial"));
            layout |= row.Say(metric ? "Metric   -   bar and kPa, deg C, km/h, m" : "Imperial   -   psi, F, mph, ft",
                "What the tiles and gauges show: their numbers, min and max, and the dials' ranges. Logs, the copy for the tuner, the danger rules, the phone page, the log viewer and PERF's marks (0-60 mph and the rest) stay as they are. Takes effect at once.");
            Lit(row, 0, !metric);
            Lit(row, 1, metric);

            row = Find("shift");
            // ShiftRpm is shown as a whole number.
            layout |= row.Say(_engine.ShiftRpm.ToString("0") + " rpm",
                "The whole window flashes at and above this engine speed. 100 rpm a step, from 1000 to 9000. Takes effect at once.");
            // "-" is disabled at 1000 and "+" at 9000, matching the clamp in StepShift.
            Able(row, 0, _engine.ShiftRpm > 1000);
            Able(row, 1, _engine.ShiftRpm < 9000);

            row = Find("wideband");
            string wbPort = WidebandPort();
            string wbKind = KindName(WidebandKey());
            // With port COM5 and wideband_baud 19200 the value reads "<kind> on COM5 at 19200
            // baud", marked when the port came from lm1_port, followed by the Where suffix. With
            // no port it reads "none", or says a kind is chosen when only the wideband line
            // exists.
            string wbNote = wbPort != null
                ? wbKind + " on " + wbPort + (_s.GetInt("wideband_baud", 0) != 0 ? " at " + _s.GetInt("wideband_baud", 0) + " baud" : "")
                  + (PortOf(_s.Get("wideband_port", null)) == null ? "   (the older lm1_port line)" : "") + Where(true, wbPort)
                : (_s.Get("wideband", null) == null ? "none" : "none   -   " + wbKind + " chosen, no port yet");
            // Read once and used for the wideband, oil and search rows, so all three agree.
            bool search = SerialSearch.On(_s);
            layout |= row.Say(wbNote,
                "The air / fuel meter and the serial port its cable is on. DIAG > WIDEBAND SCAN finds most meters by listening and sets both." +
                (search ? " With the port search on, a meter that is not heard on this port is looked for on the other USB serial ports, and the port it is found on is saved here. A port chosen with PORT is the one tried first." : "") + NextStart);

            row = Find("oil");
            string auxPort = PortOf(_s.Get("aux_port", null));
            layout |= row.Say(auxPort == null ? "none" : auxPort + Where(false, auxPort),
                "The serial port of the Innovate sensor box that reads oil pressure and temperature (MTX-D). It may be the wideband's own port: one cable serves both." +
                (search ? " With the port search on, a gauge that is not heard on this port is looked for on the other USB serial ports, and the port it is found on is saved here. A port chosen with PORT is the one tried first." : "") + NextStart);

            row = Find("search");
            layout |= row.Say(search ? "On   -   find the gauges' ports by listening" : "Off   -   the ports are used as they are set",
                "Find the gauges' ports by listening. When on, a wideband or an oil gauge that is not heard on the port it is set to is looked for on the other USB serial ports, and the port where its packets are heard is used and saved. It only listens: nothing is ever sent to a port, and a port that is neither gauge is closed at once. Bluetooth ports, the GPS receiver's port and the car's adapter are never opened by it. A meter that has to be asked (Ecotrons, 14Point7), an APSX and a CAN meter are not searched for: choose their port above. Off uses the ports exactly as set. Takes effect at the next start.");
            Lit(row, 0, search);
            Lit(row, 1, !search);

            row = Find("gps");
            string dragyMac = _s.Get("dragy_mac", null);
            // The NMEA flag decides which note is shown. FORGET is enabled only while a meter
            // address is remembered, SOURCE is lit while NMEA is in use, and PORT and SPEED are
            // enabled only then.
            bool nmea = GpsChoice.IsNmea(_s);
            string gpsNote;
            if (!nmea)
            {
                gpsNote = dragyMac == null ? "none remembered" : "Dragy " + dragyMac;
                layout |= row.Say(gpsNote,
                    "The Dragy the app connects to when it starts. DIAG > BLUETOOTH SCAN > USE AS GPS chooses one. FORGET stops the app looking for this one; a meter linked now stays linked. Nothing on this screen scans or connects. SOURCE changes to a plain NMEA receiver on a serial port - a USB or Bluetooth GPS. Takes effect at the next start.");
            }
            else
            {
                string pn = GpsChoice.Port(_s);
                int bd = GpsChoice.Baud(_s);
                // For example "NMEA receiver on COM7 at 9600", or "..., auto speed" when the saved
                // speed is 0.
                gpsNote = (pn == null ? "NMEA receiver   -   no port yet" : "NMEA receiver on " + pn
                    + (bd == 0 ? ", auto speed" : " at " + bd));
                layout |= row.Say(gpsNote,
                    (pn == null ? "PORT chooses the receiver's port: until then there is no GPS. " : Present(pn) ? "" : pn + " is not plugged in now. ")
                    + "A plain NMEA 0183 GPS on a serial port: a USB puck, or a Bluetooth receiver or phone that Windows gives a COM port. It is listened to and never written to. PORT is its port. SPEED is its serial speed: AUTO tries " + GpsChoice.BaudList + " until sentences arrive. Under 5 fixes a second it is still logged, but PERF keeps to the ECU's speed. SOURCE goes back to the Dragy" + (dragyMac == null ? "" : " (" + dragyMac + " is still remembered; FORGET takes it out)") + ". Nothing on this screen scans or connects, and no port is opened here. Takes effect at the next start.");
            }
            Able(row, 0, dragyMac != null);
            Lit(row, 1, nmea);
            Able(row, 2, nmea);
            Able(row, 3, nmea);

            row = Find("weather");
            // Defaults to 1. Only 1 counts as on, so a hand-written 2 reads as Off.
            int wx = _s.GetInt("weather", 1);
            bool wxOn = wx == 1;
            layout |= row.Say(wxOn ? "On" : "Off",
                "Density altitude from the nearest weather station. When on, the car's position, rounded to 0.01 degree, is sent to the US National Weather Service (api.weather.gov). It covers the United States only. Takes effect at the next start.");
            Lit(row, 0, wxOn);
            Lit(row, 1, !wxOn);

            row = Find("alarm");
            // Defaults to 0, and only 1 counts as on.
            bool alm = _s.GetInt("alarm_sound", 0) == 1;
            layout |= row.Say(alm ? "On" : "Off",
                "One short beep when a danger rule begins to fire. The strip at the top of the window names the rule either way. Takes effect at once.");
            Lit(row, 0, alm);
            Lit(row, 1, !alm);

            row = Find("intro");
            int intro = _s.GetInt("intro", 1);
            // Unlike weather and alarm, any nonzero value counts as on; the default is 1.
            bool introOn = intro != 0;
            layout |= row.Say(introOn ? "On" : "Off",
                "The ten-second title screen when the app starts. Takes effect at the next start.");
            Lit(row, 0, introOn);
            Lit(row, 1, !introOn);

            row = Find("phone");
            // Named after the level actually in force, so a settings.txt edited by hand reads the same.
            layout |= row.Say(PhonePage.Name(PhonePage.Level(_s)),
                "The live page a browser can open. Watching from another device needs a Windows URL reservation, made once as administrator: the app prints the command in logs\\app.log when it is missing. With the last choice a phone starts and stops a recording only once paired: open the link from Logger > Copy Phone Page Link on it once (the key is web_token in settings.txt). Takes effect at the next start.");

            row = Find("danger");
            string dangerPath = PathOf("danger");
            // Null rule or problem lists count as zero.
            int rules = _engine.Rules == null ? 0 : _engine.Rules.Count;
            int problems = DangerRule.Problems == null ? 0 : DangerRule.Problems.Length;
            // With the file present, 12 rules and 1 problem, this reads "<name>   -   12 rules, 1
            // problem found when it was read". The singular and plural words follow the counts.
            layout |= row.Say(DefsName("danger.txt") + "   -   " + (File.Exists(dangerPath) ? "" : "missing, the built-in rules are in use   -   ")
                + rules + (rules == 1 ? " rule, " : " rules, ") + (problems == 0 ? "no problems found" : problems + (problems == 1 ? " problem" : " problems") + " found when it was read"),
                "The alarm thresholds, written in the logged units whatever the display units are. Read when the app starts: edit, save, then start the app again." + (problems == 0 ? "" : " Tap the strip at the top of the window to read the problems.") + DefsOwnCopy("danger.txt"));
            // OPEN is enabled only while the file exists; OpenFile checks again at the time of the
            // tap.
            Able(row, 0, File.Exists(dangerPath));

            row = Find("gears");
            string gearsPath = PathOf("gears");
            // Loaded before Gear's fields are read. When the file exists, a load error is shown in
            // place of the ratios.
            Gear.EnsureLoaded();
            layout |= row.Say(DefsName("gears.txt") + "   -   " + (!File.Exists(gearsPath) ? "missing"
                : Gear.LoadError != null ? "a problem: " + Gear.LoadError
                : Gear.Ratios.Length + " gears, final drive " + Gear.Final.ToString("0.###") + ", tyre " + Gear.CircumferenceM.ToString("0.###") + " m round"),
                "The gearbox ratios, the final drive and the tyre's circumference behind the calculated gear. Read when the app starts." + DefsOwnCopy("gears.txt"));
            Able(row, 0, File.Exists(gearsPath));

            row = Find("settings");
            string settingsPath = PathOf("settings");
            // Shows the path once the file exists; before that, a note that the first change
            // writes it.
            layout |= row.Say(File.Exists(settingsPath) ? settingsPath : "not made yet   -   it is written when something here is first changed",
                "Everything on this screen, and what has no row here. The app keeps this file in memory and writes it back, so edit it by hand only with the app closed.");
            Able(row, 0, File.Exists(settingsPath));

            row = Find("logs");
            string logsPath = PathOf("logs");
            layout |= row.Say(logsPath, "Where the recorded pulls, their notes, the copies for the tuner and app.log go.");
            Able(row, 0, Directory.Exists(logsPath));

            row = Find("data");
            string dataPath = PathOf("data");
            layout |= row.Say(dataPath + (Paths.DataIsProgram ? "   -   the program folder"
                    : "   -   not the program folder, which is " + Paths.ProgramDir),
                "Where the app keeps what it writes: settings.txt, the tile layout and pages, the log columns, the bests and the logs folder. It is " + Paths.DataWhy + ". The TUNE section's library is apart from this, under Documents.");
            Able(row, 0, Directory.Exists(dataPath));

            // Skipped while the handle does not exist yet, as in the constructor, where Arrange
            // does the layout.
            if (layout && IsHandleCreated) LayoutRows();
        }

        /// <summary>Re-reads every row and lets the dashboard catch up; without a dashboard, the
        /// display units are applied directly.</summary>
        void Changed()
        {
            // Every change is followed by a full reread, so each row reflects the saved state
            // rather than the button that was tapped.
            ShowAll();
            // A live dashboard is told about the change; otherwise only the display units are
            // applied here, as they are the one setting on this screen that takes effect at once
            // without it.
            if (_dash != null && !_dash.IsDisposed) _dash.SettingsChanged();
            else DisplayUnits.Use(_s.Get("units", "imperial"));
        }

        public void SetProtocol(string protocol)
        {
            // Input is trimmed and lower-cased. Anything other than ssm2 or obd2 is ignored, and a
            // value equal to the saved one causes no write and no log line.
            string key = (protocol ?? "").Trim().ToLowerInvariant();
            if (key != "ssm2" && key != "obd2") return;
            if ((_s.Get("ecu_protocol", "ssm2") ?? "").Trim().ToLowerInvariant() == key) return;
            _s.Set("ecu_protocol", key);
            _engine.Log("setup: ecu_protocol=" + key + " (used from the next start)");
            Changed();
        }

        void AskCarName()
        {
            // A null result from the prompt is ignored, so the name stays as it was.
            string result = Ask.Text(this, "Car name", "The name in the header (up to " + MaxCarName + " characters):", _s.Get("car_name", "WRX STI"));
            if (result != null) SetCarName(result);
        }

        /// <summary>One line, short: anything longer is cut to what the header has room for.</summary>
        public void SetCarName(string name)
        {
            // Line breaks become spaces, so "A\r\nB" becomes "A  B". A name that is empty after
            // trimming is ignored, so the name can never be blanked.
            string v = (name ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (v.Length == 0) return;
            if (v.Length > MaxCarName) v = v.Substring(0, MaxCarName).Trim();
            // Compared with the saved name, or the default when none is saved, so an unchanged
            // name causes no write.
            if (_s.Get("car_name", "WRX STI") == v) return;
            _s.Set("car_name", v);
            Changed();
        }

        public void SetUnits(string units)
        {
            // Only IsMetric's verdict matters: anything not metric is saved as imperial, and no
            // write happens when the verdict matches the saved one.
            bool wantMetric = DisplayUnits.IsMetric(units);
            if (DisplayUnits.IsMetric(_s.Get("units", "imperial")) == wantMetric) return;
            _s.Set("units", wantMetric ? "metric" : "imperial");
            Changed();
        }

        public void StepShift(int delta)
        {
            // At 8950, +100 gives 9050, clamped to 9000. At 9000 already, the result equals
            // ShiftRpm and nothing happens.
            int next = Math.Max(1000, Math.Min(9000, _engine.ShiftRpm + delta));
            if (next == _engine.ShiftRpm) return;
            // With a dashboard, its SetShift makes the change. Otherwise the engine is set and
            // SetLater defers the write, which the Flush in FormClosed completes.
            if (_dash != null && !_dash.IsDisposed) _dash.SetShift(next);
            else { _engine.ShiftRpm = next; _s.SetLater("shift_rpm", next); }
            // ShowAll rather than Changed: the dashboard, when there is one, has already been told
            // through SetShift.
            ShowAll();
        }

        void AskWidebandKind()
        {
            // Parallel lists: labels[i] is shown and values[i] is returned. Text after a newline
            // in a label is a second line under the choice.
            List<string> labels = new List<string>(), values = new List<string>();
            labels.Add("None\nNo wideband: the AFR column of a pull stays empty");
            values.Add("none");
            foreach (WidebandKind k in WidebandKind.All)
            {
                labels.Add(k.Name + "\n" + k.Meters);
                values.Add(k.Key);
            }
            labels.Add("CAN meter\nThrough a USB-CAN (slcan) adapter on the port; its format and speed are worked out from the bus");
            values.Add("can");
            string result = Pick(this, "Wideband", "Which air / fuel meter is fitted? Its serial port is the next question.",
                labels.ToArray(), values.ToArray(), WidebandPort() == null ? "none" : WidebandKey());
            if (result == null) return;
            SetWidebandKind(result);
            // Choosing a real kind with no port saved leads straight into the port question.
            if (result != "none" && WidebandPort() == null) AskWidebandPort();
        }

        public void SetWidebandKind(string kindKey)
        {
            // Null reads as "none".
            string key = (kindKey ?? "none").Trim().ToLowerInvariant();
            if (key == "none")
            {
                bool removed = false;
                // All four wideband lines are removed. The log line and the refresh happen only if
                // at least one of them existed.
                string[] lines = { "wideband_port", "lm1_port", "wideband", "wideband_baud" };
                for (int i = 0; i < lines.Length; i++)
                    if (_s.Get(lines[i], null) != null) { _s.Remove(lines[i]); removed = true; }
                if (removed)
                {
                    _engine.Log("setup: no wideband from the next start (its lines were taken out of settings.txt)");
                    Changed();
                }
                return;
            }
            // Unknown kind keys are ignored.
            if (key != "can" && WidebandKind.Find(key) == null) return;
            if (_s.Get("wideband", null) != null && WidebandKey() == key) return;
            // No kind set yet and a port saved: innovate is already the kind in use.
            if (_s.Get("wideband", null) == null && key == "innovate" && WidebandPort() != null) return;
            _s.Set("wideband", key);
            // A new kind drops any learned baud rate: the new meter may run another speed.
            if (_s.GetInt("wideband_baud", 0) != 0) _s.Set("wideband_baud", 0);
            _engine.Log("setup: wideband=" + key + " (used from the next start)");
            Changed();
        }

        void AskWidebandPort()
        {
            string saved = WidebandPort();
            string[] labels, values;
            // The oil gauge's port is passed as the other device, so its entry in the list carries
            // a note.
            PortChoices(saved, false, PortOf(_s.Get("aux_port", null)),
                "the oil gauge's port: one cable for both is fine with an Innovate meter", out labels, out values);
            // Empty only when Windows lists no port and none is saved; a saved port is always
            // added to the list.
            if (values.Length == 0)
            {
                MessageBox.Show(this, "Windows lists no COM port just now.\n\n"
                    + "Plug the meter's cable in, then press PORT again.", "Wideband port",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string result = Pick(this, "Wideband port", "The serial port the " + KindName(WidebandKey()) + " cable is on.",
                labels, values, saved);
            if (result != null) SetWidebandPort(result);
        }

        public void SetWidebandPort(string port)
        {
            // Blank input is ignored, as is a port equal to the current one, ignoring case. When
            // the current port came from lm1_port, a different choice writes wideband_port, which
            // WidebandPort reads first from then on.
            string port2 = PortOf(port);
            if (port2 == null) return;
            string prev = WidebandPort();
            if (prev != null && string.Equals(prev, port2, StringComparison.OrdinalIgnoreCase)) return;
            _s.Set("wideband_port", port2);
            _engine.Log("setup: wideband_port=" + port2 + " (used from the next start)");
            Changed();
        }

        void AskAuxPort()
        {
            string saved = PortOf(_s.Get("aux_port", null));
            string[] labels, values;
            // withNone is true here, so the list always holds at least None and no empty-list
            // message is needed.
            PortChoices(saved, true, WidebandPort(),
                "the wideband's port: one cable for both is fine with an Innovate meter", out labels, out values);
            string result = Pick(this, "Oil gauge port", "The serial port the oil gauge's sensor box is on.",
                labels, values, saved == null ? "none" : saved);
            if (result != null) SetAuxPort(result);
        }

        /// <summary>Saves the oil gauge's port; none takes the aux_port line out.</summary>
        public void SetAuxPort(string port)
        {
            // Both the new and the saved value are trimmed first, so " com3" and "COM3" count as
            // the same port.
            string val = PortOf(port), prev = PortOf(_s.Get("aux_port", null));
            // Null, blank or "none" in any case removes the aux_port line; when there is no such
            // line, nothing happens.
            if (val == null || string.Equals(val, "none", StringComparison.OrdinalIgnoreCase))
            {
                if (_s.Get("aux_port", null) == null) return;
                _s.Remove("aux_port");
                _engine.Log("setup: no oil gauge from the next start (aux_port was taken out of settings.txt)");
                Changed();
                return;
            }
            if (prev != null && string.Equals(prev, val, StringComparison.OrdinalIgnoreCase)) return;
            _s.Set("aux_port", val);
            _engine.Log("setup: aux_port=" + val + " (used from the next start)");
            Changed();
        }

        /// <summary>Labels and values for a port choice: the ports sorted by COM number, the other
        /// device's port marked with a note, and a saved port that is not plugged in just now listed
        /// too.</summary>
        static void PortChoices(string saved, bool withNone, string other, string otherNote,
            out string[] labels, out string[] values)
        {
            List<string> ports = new List<string>();
            // A failing port list leaves the list empty; the saved port may still be added below.
            try { ports.AddRange(PortNames()); } catch (Exception) { }
            // Sorts by COM number, then by name ignoring case. COM10, COM3, COM1 sort as COM1,
            // COM3, COM10; a plain string sort would put COM10 before COM3.
            ports.Sort(delegate (string a, string b)
            {
                int na = PortNumber(a), nb = PortNumber(b);
                return na != nb ? na.CompareTo(nb) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            });
            List<string> labs = new List<string>(), vals = new List<string>();
            // None, when offered, is always the first choice.
            if (withNone) { labs.Add("None\nNo oil gauge: its columns stay empty"); vals.Add("none"); }
            bool savedSeen = false;
            foreach (string p in ports)
            {
                // A name already in the list is skipped, so a port listed twice appears once.
                if (vals.Contains(p)) continue;
                bool beside = other != null && string.Equals(p, other, StringComparison.OrdinalIgnoreCase);
                if (saved != null && string.Equals(p, saved, StringComparison.OrdinalIgnoreCase)) savedSeen = true;
                labs.Add(p + (beside ? "\n" + otherNote : ""));
                vals.Add(p);
            }
            // A saved port missing from Windows' list is added last, so the current choice can
            // still be preselected and kept.
            if (saved != null && !savedSeen)
            {
                labs.Add(saved + "\nthe saved port - its cable is not plugged in now");
                vals.Add(saved);
            }
            labels = labs.ToArray();
            values = vals.ToArray();
        }

        static int PortNumber(string port)
        {
            // "COM12" gives 12. "COM" with no digits, or a name not starting with COM, gives
            // int.MaxValue, so such names sort after every numbered port.
            int n;
            return port != null && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(port.Substring(3), out n) ? n : int.MaxValue;
        }

        /// <summary>Asks, then takes the remembered dragy_mac out of settings.txt. True when it was
        /// taken out; false when nothing was remembered or any button but YES was chosen.</summary>
        public bool ForgetGps()
        {
            string mac = _s.Get("dragy_mac", null);
            if (mac == null) return false;
            // Button2, No, is the default, so pressing Enter does not forget the meter.
            DialogResult yes = MessageBox.Show(this,
                "Forget the GPS meter " + mac + "?\n\n"
                + "The app will stop connecting to it when it starts. A meter that is linked now"
                + " stays linked.\n"
                + "DIAG > BLUETOOTH SCAN > USE AS GPS chooses a meter again.",
                ForgetTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (yes != DialogResult.Yes) return false;
            _s.Remove("dragy_mac");
            _engine.Log("setup: the remembered GPS meter " + mac + " was forgotten (dragy_mac taken out of settings.txt)");
            Changed();
            return true;
        }

        /// <summary>The SOURCE button: where the GPS comes from - the remembered Dragy or a plain
        /// NMEA 0183 receiver on a serial port. Choosing NMEA with no port yet opens the port list
        /// right after.</summary>
        void AskGpsSource()
        {
            string[] labels = {
                "Dragy meter\nThe Dragy DRG70 over Bluetooth, as always. DIAG > BLUETOOTH SCAN > USE AS GPS chooses the meter",
                "NMEA receiver on a serial port\nA USB GPS puck, or a Bluetooth receiver or phone with a COM port. Listened to, never written to"
            };
            string[] values = { "dragy", "nmea" };
            // The current source is preselected.
            string result = Pick(this, "GPS source", "Where the GPS comes from. The change waits for the next start.",
                labels, values, GpsChoice.IsNmea(_s) ? "nmea" : "dragy");
            if (result == null) return;
            SetGpsSource(result);
            // Choosing NMEA with no port saved leads straight into the port question.
            if (GpsChoice.IsNmea(_s) && GpsChoice.Port(_s) == null) AskGpsPort();
        }

        /// <summary>Takes "dragy" or "nmea" as the GPS source from the next start. The remembered
        /// Dragy and the NMEA port both stay, so the other source is one choice away.</summary>
        public void SetGpsSource(string source)
        {
            string key = (source ?? "").Trim().ToLowerInvariant();
            if (key != "dragy" && key != "nmea") return;
            // No write when the requested source is already the one in use.
            if (GpsChoice.IsNmea(_s) == (key == "nmea")) return;
            _s.Set("gps_source", key);
            _engine.Log("setup: gps_source=" + key + " (used from the next start)");
            Changed();
        }

        /// <summary>The GPS PORT button: the NMEA receiver's serial port, offered only while the
        /// NMEA source is in use.</summary>
        void AskGpsPort()
        {
            // Does nothing unless NMEA is the source, matching the PORT button being disabled
            // otherwise.
            if (!GpsChoice.IsNmea(_s)) return;
            string saved = GpsChoice.Port(_s);
            string[] labels, values;
            // The wideband's port is marked in the list, since the receiver needs a port of its
            // own.
            PortChoices(saved, false, WidebandPort(),
                "the wideband's port: the receiver needs one of its own", out labels, out values);
            if (values.Length == 0)
            {
                MessageBox.Show(this, "Windows lists no COM port just now.\n\n"
                    + "Plug the receiver in, or pair the Bluetooth one so that Windows gives it a"
                    + " COM port, then press PORT again.", "GPS port",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string result = Pick(this, "GPS port", "The serial port the NMEA receiver is on.",
                labels, values, saved);
            if (result != null) SetGpsPort(result);
        }

        public void SetGpsPort(string port)
        {
            string v = PortOf(port);
            string prev = GpsChoice.Port(_s);
            // Blank input is ignored, and so is a port equal to the saved one, ignoring case.
            if (v == null) return;
            if (prev != null && string.Equals(prev, v, StringComparison.OrdinalIgnoreCase)) return;
            _s.Set("gps_port", v);
            _engine.Log("setup: gps_port=" + v + " (used from the next start)");
            Changed();
        }

        /// <summary>The GPS SPEED button: the receiver's serial speed, or Auto to have the app try
        /// the common ones in turn and go with the first that brings NMEA sentences. Offered only
        /// while the NMEA source is the one in use; a saved speed outside the common list still
        /// shows as such and can be put back to Auto.</summary>
        void AskGpsBaud()
        {
            if (!GpsChoice.IsNmea(_s)) return;
            // A saved speed of 0 means Auto; its value "0" is what gets preselected.
            int saved = GpsChoice.Baud(_s);
            List<string> labs = new List<string>(), vals = new List<string>();
            labs.Add("Auto\nTries " + GpsChoice.BaudList + " in turn until sentences arrive,"
                + " and keeps that speed for the session");
            vals.Add("0");
            foreach (int b in GpsChoice.Bauds) { labs.Add(b.ToString()); vals.Add(b.ToString()); }
            // A saved speed outside GpsChoice.Bauds gets its own entry, so it can still be
            // preselected.
            if (saved != 0 && Array.IndexOf(GpsChoice.Bauds, saved) < 0)
            {
                labs.Add(saved + "\nthe saved speed");
                vals.Add(saved.ToString());
            }
            string result = Pick(this, "GPS speed",
                "The NMEA receiver's serial speed. A Bluetooth or USB-native receiver takes any; Auto finds the rest.",
                labs.ToArray(), vals.ToArray(), saved.ToString());
            int pickedBaud;
            // The values are numeric strings; a result that does not parse is ignored.
            if (result != null && int.TryParse(result, out pickedBaud)) SetGpsBaud(pickedBaud);
        }

        /// <summary>Takes 0 (the app finds it) or a serial speed from the next start.</summary>
        public void SetGpsBaud(int baud)
        {
            // Only 0 or 300..3,000,000 are taken: 100 is rejected, 0 means Auto.
            if (baud != 0 && (baud < 300 || baud > 3000000)) return;
            if (GpsChoice.Baud(_s) == baud) return;
            _s.Set("gps_baud", baud);
            _engine.Log("setup: gps_baud=" + baud + (baud == 0 ? " (found by listening" : " (used")
                + " from the next start)");
            Changed();
        }

        public void SetWeather(bool on)
        {
            // Only a saved 1 counts as on, the same test ShowAll uses, so the check and the row
            // agree.
            if ((_s.GetInt("weather", 1) == 1) == on) return;
            _s.Set("weather", on ? 1 : 0);
            Changed();
        }

        /// <summary>The SENSORS section's "Port search" row: sensor_search on or off, read at the
        /// next start.</summary>
        public void SetSensorSearch(bool on)
        {
            if (SerialSearch.On(_s) == on) return;
            _s.Set("sensor_search", on ? 1 : 0);
            _engine.Log("setup: sensor_search=" + (on ? 1 : 0) + " (" + (on ? "the gauges' ports are found by listening" : "the gauges' ports are used as set") + " from the next start)");
            Changed();
        }

        public void SetAlarmSound(bool on)
        {
            if ((_s.GetInt("alarm_sound", 0) == 1) == on) return;
            _s.Set("alarm_sound", on ? 1 : 0);
            Changed();
        }

        public void SetIntro(bool on)
        {
            // Any nonzero saved value counts as on, the same test ShowAll uses.
            if ((_s.GetInt("intro", 1) != 0) == on) return;
            _s.Set("intro", on ? 1 : 0);
            Changed();
        }

        void AskPhone()
        {
            // The array index is the level, so label i matches value "i".
            string[] labels = { PhonePage.Name(0) + "\nNo page at all: nothing listens",
                                PhonePage.Name(1) + "\nA browser on this PC can open it; nothing else can reach it",
                                PhonePage.Name(2) + "\nPhones and tablets on the same network can open it; they cannot record",
                                PhonePage.Name(3) + "\nAnyone on the same network can start and stop a recording - there is no password" };
            string[] values = { "0", "1", "2", "3" };
            string result = Pick(this, "Phone page", "Who may open the live page? The change waits for the next start.",
                labels, values, PhonePage.Level(_s).ToString());
            int level;
            if (result != null && int.TryParse(result, out level)) SetPhone(level);
        }

        /// <summary>Takes level 0 (off), 1 (this PC only), 2 (the network) or 3 (the network, with
        /// recording control) as the phone page level from the next start.</summary>
        public void SetPhone(int level)
        {
            if (level < 0 || level > 3) return;
            bool changed = false;
            bool off = level == 0;
            // http defaults to on. Level 0 writes http=0 and leaves the two LAN lines as they
            // were.
            if ((_s.GetInt("http", 1) == 0) != off) { _s.Set("http", off ? 0 : 1); changed = true; }
            if (!off)
            {
                // Level 1 writes lan 0 and control 0; level 2 writes lan 1 and control 0; level 3
                // writes both as 1.
                bool lan = level >= 2, control = (level == 3);
                if ((_s.GetInt("http_lan", 0) == 1) != lan) { _s.Set("http_lan", lan ? 1 : 0); changed = true; }
                if ((_s.GetInt("http_lan_control", 0) == 1) != control) { _s.Set("http_lan_control", control ? 1 : 0); changed = true; }
            }
            // With no line changed there is no log entry and no refresh.
            if (!changed) return;
            _engine.Log("setup: the phone page is \"" + PhonePage.Name(level) + "\" from the next start");
            Changed();
        }

        /// <summary>The file a FILES row names, so OPEN and the tests know the same place.</summary>
        public static string PathOf(string id)
        {
            // Definition files go through Paths.Defs, so a user's copy is opened when it is the
            // one being read.
            if (id == "danger") return Paths.Defs("danger.txt");
            if (id == "gears") return Paths.Defs("gears.txt");
            if (id == "settings") return Paths.Data("settings.txt");
            if (id == "logs") return LogFile.Dir;
            if (id == "data") return Paths.DataDir;
            // An id with no FILES row throws.
            throw new ArgumentException("no file row " + id);
        }

        /// <summary>Opens a FILES row: a text file in notepad, a folder in explorer. A file or folder
        /// that is not there refreshes the rows instead, without opening anything.</summary>
        public bool OpenFile(string id)
        {
            string path = PathOf(id);
            // Only logs and data are folders; every other id is a file opened in notepad.
            bool folder = (id == "logs" || id == "data");
            try
            {
                // When the target has gone, the rows are refreshed instead, which disables its
                // OPEN button.
                if (folder ? !Directory.Exists(path) : !File.Exists(path))
                {
                    ShowAll();
                    return false;
                }
                // The path is quoted so a path with spaces reaches the program as a single
                // argument.
                Launch(folder ? "explorer.exe" : "notepad.exe", "\"" + path + "\"");
                return true;
            }
            catch (Exception ex)
            {
                // A failure to start the program is reported in a box, and false is returned.
                MessageBox.Show(this, "Could not open " + path + "\n\n" + ex.Message, "Setup",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        // --- what tests look at ---

        public string[] RowIds
        {
            // Ids in creation order, across every section.
            get { List<string> l = new List<string>(); foreach (SetupRow r in _rows) l.Add(r.Id); return l.ToArray(); }
        }

        public string RowValue(string id) { return Find(id).Value; }
        public string RowNote(string id) { return Find(id).Note; }

        public string[] RowButtons(string id)
        {
            List<string> l = new List<string>();
            foreach (BigButton b in Find(id).Buttons) l.Add(b.Caption);
            return l.ToArray();
        }

        /// <summary>Whether a row's button is the highlighted (in-force) one.</summary>
        public bool ButtonLit(string id, int button) { return Find(id).Buttons[button].Primary; }

        /// <summary>Whether a row's button can be tapped just now.</summary>
        public bool ButtonEnabled(string id, int button) { return Find(id).Buttons[button].Enabled; }

        /// <summary>Taps a row's button when it is enabled.</summary>
        public void Tap(string id, int button)
        {
            BigButton b = Find(id).Buttons[button];
            // InvokeOnClick runs the button's Click handlers; a disabled button is left alone, as
            // a real tap on it would be.
            if (b.Enabled) InvokeOnClick(b, EventArgs.Empty);
        }

        /// <summary>Every visible word on the page, in order.</summary>
        public string AllText()
        {
            StringBuilder sb = new StringBuilder();
            // Starts with the window title, then the text of the controls in the order of their
            // collections.
            sb.AppendLine(Text);
            Gather(this, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Walks controls depth-first. A row adds its title, value and note, and the recursion then
        /// adds its buttons' captions; other controls add their non-empty Text.
        /// </summary>
        static void Gather(Control parent, StringBuilder sb)
        {
            foreach (Control c in parent.Controls)
            {
                SetupRow r = c as SetupRow;
                BigButton b = c as BigButton;
                if (r != null) sb.AppendLine(r.Title).AppendLine(r.Value).AppendLine(r.Note);
                else if (b != null) sb.AppendLine(b.Caption);
                else if (!string.IsNullOrEmpty(c.Text)) sb.AppendLine(c.Text);
                Gather(c, sb);
            }
        }
    }
}
