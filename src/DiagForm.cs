/*
 * A Windows Forms window that runs one of five diagnostic tools at a time and, when a tool finds
 * something, lets the user save it to the settings file. A tool button calls SelectTool, which
 * resets the shared state and the text, and START goes through Start to one StartX method. That
 * method disables the buttons and runs the work on the single _worker thread. The worker reaches
 * the UI only through Post, and ends by posting its Done method, which re-enables the buttons,
 * sets the headline and, if something was found, sets _useMode and shows USE. UseResult then
 * dispatches on _useMode to the matching save, and StopRun raises every stop flag that a worker
 * checks.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZendeRio
{
    internal class DiagForm : Form
    {
        /// <summary>
        /// Shown in the side label in a generic OBD-II session, and passed to Note by Start and
        /// StartSiDrive when a tool that reads ECU memory is asked to run anyway.
        /// </summary>
        public const string SubaruOnlyLine = "FIND SI-DRIVE, VERIFY VS OBD2 and HUNT A VALUE need Subaru's SSM2 protocol: they read addresses in a Subaru ECU's memory. This is a generic OBD-II session (ecu_protocol=obd2 in settings.txt), so they are off.";
        /// <summary>
        /// UseResult and UseHunt show this in place of writing settings whenever the engine reports
        /// it is simulated.
        /// </summary>
        private const string SimNotSaved = "Not saved: this is the simulator, and settings.txt is the car's. The simulator's address means nothing on the car.";
        /// <summary>
        /// StartSiDrive copies this into a local when a run starts and passes it to Run.Execute as
        /// the hold argument, so changing it mid-run does not reach that run.
        /// </summary>
        public static double HoldOverride;

        /// <summary>
        /// Supplies the link, the bus lock object, the settings, the J2534 device and the GPS; a
        /// null Link means no connection, and Start refuses most tools in that case.
        /// </summary>
        private readonly Engine _engine;
        /// <summary>
        /// _big is the headline and _sub the detail line under it; Note writes to _sub and to the
        /// log together.
        /// </summary>
        private readonly Label _title, _big, _sub;
        private readonly TextBox _log;
        /// <summary>
        /// These are created by field initializers, so they already exist when the constructor
        /// hands them to Setup.
        /// </summary>
        private readonly BigButton _sidrive = new BigButton(), _verify = new BigButton(), _scan = new BigButton(),
            _wideband = new BigButton(), _hunt = new BigButton(), _start = new BigButton(), _stop = new BigButton(),
            _use = new BigButton(), _close = new BigButton();
        // HUNT A VALUE's inputs, shown only while that tool is selected.
        private readonly Panel _huntBox;
        /// <summary>
        /// StartHunt parses VALUE and +/- with the invariant culture, so a comma decimal such as
        /// "10,7" is rejected; UseHunt reads NAME and UNITS when saving.
        /// </summary>
        private readonly TextBox _huntValue, _huntTol, _huntFrom, _huntTo, _huntName, _huntUnits;
        // Which of several candidates to keep.
        private readonly TextBox _huntPickBox;
        /// <summary>
        /// Label and box pairs in the order HuntField was called; Arrange sizes entry i from laW[i]
        /// and inW[i], so this order and those arrays must stay in step.
        /// </summary>
        private readonly System.Collections.Generic.List<
            System.Collections.Generic.KeyValuePair<Label, TextBox>> _huntFields =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Label, TextBox>>();
        /// <summary>
        /// The candidates from the last completed hunt; StartHunt sets it to null, and UseHunt does
        /// nothing while it is null or empty.
        /// </summary>
        private System.Collections.Generic.List<RamHunt.Candidate> _huntFound;
        /// <summary>
        /// Written by StopRun on the UI thread and read on the worker through the stop delegate
        /// that StartHunt hands to RamHunt.Run.
        /// </summary>
        private volatile bool _huntStop;
        /// <summary>
        /// These three fonts belong to the form and are released in Dispose.
        /// </summary>
        private readonly Font _bigFont = new Font("Consolas", 34, FontStyle.Bold);
        private readonly Font _subFont = new Font("Segoe UI", 12.5F);
        private readonly Font _logFont = new Font("Consolas", 10);
        /// <summary>
        /// The one background thread; Busy checks that it is alive, and no tool starts or is
        /// selected while it is.
        /// </summary>
        private Thread _worker;
        /// <summary>
        /// The SI-DRIVE run most recently started; StopRun sets its Stop flag, and it stays
        /// referenced after the run ends.
        /// </summary>
        private Hunt.Run _run;
        /// <summary>
        /// One of "sidrive", "verify", "scan", "wideband" or "hunt"; Start dispatches on it, and
        /// Arrange shortens _sub when it is "hunt".
        /// </summary>
        private string _tool = "sidrive";
        /// <summary>
        /// "quick" or "ram"; HuntDone moves it to "ram" after a quick pass with no answer and back
        /// to "quick" after a RAM pass, and SelectTool resets it.
        /// </summary>
        private string _phase = "quick";
        /// <summary>
        /// The SI-DRIVE byte kept for USE RESULT; SelectTool and each new SI-DRIVE start clear it.
        /// </summary>
        private Hunt.Candidate _found;
        // The meter a scan found, kept for USE AS GPS; zero when it found none.
        private ulong _foundMeter;
        // The wideband a port scan found, kept for USE AS WIDEBAND.
        private WidebandScan.Finding _foundWideband;
        // What USE AS saves: "gps" for a scanned meter, "wideband" for a heard meter,
        // "hunt" for a value hunt, "sidrive" for a SI-DRIVE result.
        private string _useMode = "sidrive";
        /// <summary>
        /// Set by StopRun; the BLE worker checks it only between candidate devices.
        /// </summary>
        private volatile bool _scanStop;
        /// <summary>
        /// The time of the last posted progress line, shared by the SI-DRIVE and hunt throttles.
        /// </summary>
        private DateTime _lastProgress = DateTime.MinValue;
        /// <summary>
        /// Holds SubaruOnlyLine beside the buttons; it is shown only when Obd.On.
        /// </summary>
        private readonly Label _subaruOnly = new Label();
        /// <summary>
        /// True only while the worker thread exists and is still running.
        /// </summary>
        public bool Busy { get { return _worker != null && _worker.IsAlive; } }

        // True once a tool has finished, so the settings file may have changed.
        public bool Finished;

        /// <summary>
        /// True for the three tools that read ECU memory; SelectTool redirects them and Start
        /// refuses them when Obd.On.
        /// </summary>
        private static bool SubaruOnly(string tool)
        {
            return tool == "sidrive" || tool == "verify" || tool == "hunt";
        }

        /// <summary>
        /// Every control has to exist before the final Arrange and SelectTool calls, because
        /// SelectTool shows or hides _huntBox and lays everything out again.
        /// </summary>
        public DiagForm(Engine engine)
        {
            _engine = engine;
            Text = "RPM Tuner Log - diagnostics";
            BackColor = Skin.Bg; ForeColor = Skin.Text;
            // A manual start position leaves the placement to OnLoad; the form stays off the
            // taskbar and has no minimise box.
            StartPosition = FormStartPosition.Manual; ShowInTaskbar = false;
            MinimizeBox = false; KeyPreview = true;
            ClientSize = new Size(Skin.S(1300), Skin.S(760));
            MinimumSize = new Size(Skin.S(900), Skin.S(560));

            _title = new Label { Text = "DIAGNOSTICS", Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Skin.Cyan };
            Controls.Add(_title);

            Setup(_sidrive, "FIND SI-DRIVE", delegate { SelectTool("sidrive"); });
            Setup(_verify,  "VERIFY VS OBD2", delegate { SelectTool("verify"); });
            Setup(_scan,    "BLUETOOTH SCAN", delegate { SelectTool("scan"); });
            Setup(_wideband, "WIDEBAND SCAN", delegate { SelectTool("wideband"); });
            Setup(_hunt,    "HUNT A VALUE",   delegate { SelectTool("hunt"); });

            // A generic OBD-II session cannot run the tools that read Subaru memory,
            // so their buttons stay off whatever later tries to enable them.
            _subaruOnly.Text = SubaruOnlyLine;
            _subaruOnly.Font = new Font("Segoe UI", 9F);
            _subaruOnly.ForeColor = Skin.Dim;
            // The explanation is visible only in a generic OBD-II session, the same case in which
            // the three buttons below are locked off.
            _subaruOnly.Visible = Obd.On;
            Controls.Add(_subaruOnly);
            if (Obd.On)
            {
                foreach (BigButton b in new[] { _sidrive, _verify, _hunt })
                {
                    // The copy gives each EnabledChanged handler its own button to watch.
                    BigButton off = b;
                    off.Enabled = false;
                    // Whenever code such as ScanDone sets the button to enabled, this handler sets
                    // it straight back to false; that second change raises the event again with
                    // Enabled false, so it does not loop.
                    off.EnabledChanged += delegate { if (off.Enabled) off.Enabled = false; };
                }
            }

            // The inputs a value hunt is run on. UNITS is what its tile and log column
            // are labelled with, beside the NAME.
            _huntBox = new Panel { BackColor = Skin.Bg };
            // Seven fields in a fixed order, which Arrange pairs with its seven label and box
            // widths; the defaults give a whole-range hunt from FF0000 to FFBFFF.
            HuntField("VALUE", _huntValue = new TextBox(), "10.7");
            HuntField("+/-",   _huntTol = new TextBox(),   "0.15");
            HuntField("FROM",  _huntFrom = new TextBox(),  "FF0000");
            HuntField("TO",    _huntTo = new TextBox(),    "FFBFFF");
            HuntField("NAME",  _huntName = new TextBox(),  "Ethanol Concentration");
            HuntField("UNITS", _huntUnits = new TextBox(), "%");
            HuntField("USE #", _huntPickBox = new TextBox(), "1");
            // Hidden until SelectTool picks the hunt.
            _huntBox.Visible = false;
            Controls.Add(_huntBox);

            _big = new Label { Font = _bigFont, ForeColor = Skin.Text, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            Controls.Add(_big);
            _sub = new Label { Font = _subFont, ForeColor = Skin.Dim, TextAlign = ContentAlignment.TopLeft };
            Controls.Add(_sub);
            // A read-only multiline log, filled only through AppendLog, which clears it once it
            // grows past 400000 characters.
            _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, BackColor = Skin.Panel, ForeColor = Skin.Dim, BorderStyle = BorderStyle.None, Font = _logFont };
            Controls.Add(_log);

            Setup(_start, "START", delegate { Start(); }); _start.Primary = true;
            Setup(_stop, "STOP", delegate { StopRun(); });
            // Hidden until a tool finds something; its caption is rewritten to match what it will
            // save.
            Setup(_use, "USE RESULT", delegate { UseResult(); }); _use.Primary = true; _use.Visible = false;
            Setup(_close, "CLOSE", delegate { Close(); });

            Resize += delegate { Arrange(); };
            // KeyPreview lets the form see Escape before the focused control does; Escape stops a
            // running tool first and closes the form only when nothing is running.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { if (Busy) StopRun(); else Close(); e.Handled = true; } };
            // When the form closes during a run, this raises the stop flags and waits up to three
            // seconds for the worker; the close goes ahead whether or not the worker has ended.
            FormClosing += delegate {
                if (!Busy) return;
                StopRun();
                if (_worker != null) _worker.Join(3000);
            };
            Arrange();
            // In a generic OBD-II session the form opens on BLUETOOTH SCAN, because the memory
            // tools are locked there.
            SelectTool(Obd.On ? "scan" : "sidrive");
        }

        // Opens a tool's panel without starting it, for screenshots.
        public void SelectToolForShot(string tool) { SelectTool(tool); }

        /// <summary>
        /// Sets the caption, wires the click and adds the button to the form; Arrange gives it its
        /// position.
        /// </summary>
        private void Setup(BigButton b, string caption, EventHandler onClick)
        {
            b.Caption = caption;             b.Click += onClick;
            Controls.Add(b);
        }

        /// <summary>
        /// The label and box go into _huntBox, so their bounds are relative to that panel, and the
        /// pair is recorded for Arrange.
        /// </summary>
        private void HuntField(string caption, TextBox box, string dflt)
        {
            Label l = new Label
            {
                Text = caption, ForeColor = Skin.Dim, TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), AutoSize = false
            };
            box.Text = dflt;                 box.BackColor = Skin.Panel;
            box.ForeColor = Skin.Text;       box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = new Font("Consolas", 10.5F);
            _huntBox.Controls.Add(l); _huntBox.Controls.Add(box);
            _huntFields.Add(new System.Collections.Generic.KeyValuePair<Label,TextBox>(l, box));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs after the base load, which is where the manual start position leaves the
            // placement of the window.
            LogFile.FitToOwner(this);
        }

        /// <summary>
        /// In unscaled units p=20, bw=190, bh=56 and g=10, so the five tool buttons sit at y 52,
        /// 118, 184, 250 and 316. The side label starts at 382, and the bottom row sits at y =
        /// height − 76, which is 684 for a 760-high window.
        /// </summary>
        private void Arrange()
        {
            int p = Skin.S(20), bw = Skin.S(190), bh = Skin.S(56), g = Skin.S(10);
            int y = ClientSize.Height - p - bh;
            _title.SetBounds(p, Skin.S(14), Skin.S(400), Skin.S(24));
            _sidrive.SetBounds(p, Skin.S(52), bw, bh);
            _verify.SetBounds(p, Skin.S(52) + bh + g, bw, bh);
            _scan.SetBounds(p, Skin.S(52) + 2 * (bh + g), bw, bh);
            _wideband.SetBounds(p, Skin.S(52) + 3 * (bh + g), bw, bh);
            _hunt.SetBounds(p, Skin.S(52) + 4 * (bh + g), bw, bh);
            // The label fills the space between the last tool button and the bottom row, 684 − 10
            // − 382 = 292 at the default size; Math.Max keeps the height at zero or above on a
            // short window.
            _subaruOnly.SetBounds(p, Skin.S(52) + 5 * (bh + g), bw, Math.Max(0, y - g - (Skin.S(52) + 5 * (bh + g))));

            // The right pane starts at 20 + 190 + 24 = 234, so at a width of 1300 it is 1300 − 234
            // − 20 = 1046 wide.
            int rx = p + bw + Skin.S(24), rw = ClientSize.Width - rx - p;
            _big.SetBounds(rx, Skin.S(46), rw, Skin.S(70));
            // For a hunt, _sub ends at 120 + 60 = 180, which is just above the hunt inputs at 184.
            _sub.SetBounds(rx, Skin.S(120), rw, Skin.S(_tool == "hunt" ? 60 : 96));
            _huntBox.SetBounds(rx, Skin.S(184), rw, Skin.S(36));
            // The widths of the seven hunt labels and boxes in order; with the 12-unit gaps they
            // total 294 + 608 + 84 = 986, which fits in the 1046 of the default width.
            int[] laW = { 50, 30, 44, 26, 48, 48, 48 }, inW = { 70, 60, 92, 92, 200, 50, 44 };
            int fx = 0, fy = Skin.S(28);
            // Bounded by both counts, so a field added beyond the seven widths is not positioned.
            for (int i = 0; i < _huntFields.Count && i < laW.Length; i++)
            {
                _huntFields[i].Key.SetBounds(fx, Skin.S(4), Skin.S(laW[i]), fy);
                fx += Skin.S(laW[i]);
                _huntFields[i].Value.SetBounds(fx, Skin.S(4), Skin.S(inW[i]), fy);
                fx += Skin.S(inW[i]) + Skin.S(12);
            }

            // The log starts under the headline and any hunt inputs.
            const int top = 224;
            // The log starts at 224, which is the hunt panel's 184 plus its 36 plus 4, even when
            // the panel is hidden. At 760 high the log is 684 − 10 − 224 = 450 tall, and never
            // less than 60.
            _log.SetBounds(rx, Skin.S(top), rw, Math.Max(Skin.S(60), y - g - Skin.S(top)));
            _start.SetBounds(p, y, bw, bh);
            // STOP sits beside START, USE beside STOP, and CLOSE is right-aligned on the same row.
            _stop.SetBounds(p + bw + g, y, Skin.S(120), bh);
            _use.SetBounds(p + bw + g + Skin.S(120) + g, y, bw, bh);
            _close.SetBounds(ClientSize.Width - p - bw, y, bw, bh);
        }

        /// <summary>
        /// Workers reach the UI only through this method, which queues the action on the UI thread.
        /// Once the form is disposed or has no handle the action is dropped; the empty catch covers
        /// BeginInvoke failing if the handle goes away between the check and the call.
        /// </summary>
        private void Post(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch { }
        }
        private void AppendLog(string s)
        {
            // The log is emptied outright rather than trimmed once it passes 400000 characters.
            if (_log.TextLength > 400000) _log.Clear();
            _log.AppendText(s + Environment.NewLine);
        }
        private void Note(string s) { _sub.Text = s; AppendLog(s); }

        // ---------------------------------------------------------- tools

        private void SelectTool(string tool)
        {
            if (Busy) return;
            // In a generic OBD-II session a memory tool is replaced by the BLE scan instead of
            // being shown.
            if (Obd.On && SubaruOnly(tool)) tool = "scan";
            _tool = tool; _phase = "quick"; _found = null; _use.Visible = false;
            _sidrive.Primary = tool == "sidrive"; _sidrive.Invalidate();
            _verify.Primary  = tool == "verify";  _verify.Invalidate();
            _scan.Primary    = tool == "scan";    _scan.Invalidate();
            _wideband.Primary = tool == "wideband"; _wideband.Invalidate();
            _hunt.Primary    = tool == "hunt";    _hunt.Invalidate();

            // The inputs exist only for a hunt.
            _huntBox.Visible = tool == "hunt";
            Arrange();
            _log.Clear();
            // This restores START after a finished run left it as "SCAN AGAIN" or "HUNT AGAIN", or
            // disabled after a find.
            _start.Caption = "START"; _start.Enabled = true; _start.Invalidate(); _stop.Enabled = false;
            if (tool == "hunt")
            {
                _big.Text = "HUNT A VALUE";
                _sub.Text = "Parked, key on, Accessport unplugged, connected and LIVE. Two read-only passes over the ECU's RAM, then every address that\r\n"
                          + "stayed put and reads the VALUE: a float outright first, then a word in hundredths, a byte in /2.55, /10 or /16. About a minute.";
            }
            else if (tool == "scan")
            {
                _big.Text = "BLUETOOTH SCAN";
                _sub.Text = "Lists every Bluetooth LE device in range and says what each one looks like.\r\n"
                          + "Anything that could be a GPS meter or an OBD2 adapter is then opened and its services read -\r\n"
                          + "structure only: nothing is written, and no value is read. Needs no car and no Openport.";
            }
            else if (tool == "wideband")
            {
                _big.Text = "WIDEBAND SCAN";
                _sub.Text = "Listens on every COM port this app is not already using - a second and a half at 19200, then at 9600 -\r\n"
                          + "and names the wideband it hears (Innovate, AEM, PLX, Zeitronix, Tech Edge). Nothing is sent to any port.\r\n"
                          + "USE AS WIDEBAND then remembers it. Needs no car. Ecotrons, 14Point7 and CAN meters are picked by name instead.";
            }
            else if (tool == "sidrive")
            {
                _big.Text = "FIND SI-DRIVE";
                _sub.Text = "Key on (engine can stay off). SI-DRIVE in I. Accessport not connected.\r\n"
                          + "When this screen names a mode and beeps, change to it right away, then leave the button alone.\r\n"
                          + "Each mode is asked for more than once: the real byte says the same thing every time, a coincidence does not.\r\n"
                          + "Standard block first, under a minute. If nothing there matches, the RAM pass follows, about five and a half.";
            }
            else
            {
                // The only tool left at this point is verify.
                _big.Text = "VERIFY VS OBD2";
                _sub.Text = "Reads seven quantities two independent ways in the same session - legislated OBD2 mode 01\r\n"
                          + "against the SSM2 addresses - and shows them side by side. Key on is enough. Needs the real adapter.";
            }
        }

        /// <summary>
        /// Checks run in order: busy, the OBD-II lock, then a live link and no recording for every
        /// tool except the two scans, which need neither. After that it dispatches on _tool, and
        /// anything unmatched falls through to the BLE scan.
        /// </summary>
        private void Start()
        {
            if (Busy) return;
            if (Obd.On && SubaruOnly(_tool)) { Note(SubaruOnlyLine); return; }
            if (_tool != "scan" && _tool != "wideband")
            {
                if (_engine.Link == null) { Note("Connect first. Key on is enough for this."); return; }
                if (_engine.Recording) { Note("Stop recording first (F5 on the dashboard)."); return; }
            }
            if (_tool == "hunt") { StartHunt(); return; }
            if (_tool == "sidrive") StartSiDrive();
            else if (_tool == "verify") StartVerify();
            else if (_tool == "wideband") StartWidebandScan(); else StartScan();
        }

        /// <summary>
        /// Listens for 8 seconds, prints a table of every device heard, then opens each device with
        /// a non-empty Kind to log its structure. Every line reaches the log through Post, and
        /// ScanDone runs on the UI thread at the end.
        /// </summary>
        private void StartScan()
        {
            if (Busy) return;
            // The meter is cleared first, so a meter found by an earlier scan is never offered
            // again.
            _foundMeter = 0; _use.Visible = false;
            _scanStop = false; _start.Enabled = false; _stop.Enabled = true;
            _sidrive.Enabled = _verify.Enabled = _scan.Enabled = _wideband.Enabled = false;
            _big.Text = "SCANNING"; _sub.Text = "Listening for 8 seconds. Nothing is connected to yet.";
            Action<string> say = delegate(string line) { Post(delegate { AppendLog(line); }); };
            _worker = new Thread(delegate()
            {
                int candidates = 0;
                try
                {
                    // The callback logs each device with a non-empty Kind as it is heard; the list
                    // returned afterwards is what the table and the probes use.
                    var found = Ble.Scan(8, delegate(Ble.Device d)
                    {
                        if (d.Kind != "") say("  " + d.Mac + "  " + (string.IsNullOrEmpty(d.Name) ? "(no name)" : d.Name) + "  -  " + d.Kind);
                    }, say);
                    say("");
                    // The header's RSSI column is 7 wide so that it spans the rows' 4-wide number
                    // plus " dB" (4 + 3).
                    say(string.Format("{0,-18} {1,-24} {2,7}  {3}", "ADDRESS", "NAME", "RSSI", "WHAT IT LOOKS LIKE"));
                    foreach (var d in found)
                        say(string.Format("{0,-18} {1,-24} {2,4} dB  {3}",
                            d.Mac, string.IsNullOrEmpty(d.Name) ? "-" : d.Name, d.Rssi, d.Kind));

                    var candidate = new System.Collections.Generic.List<Ble.Device>();
                    foreach (var d in found) if (d.Kind != "") candidate.Add(d);
                    candidates = candidate.Count;

                    if (candidate.Count > 0)
                    {
                        say("");
                        say("Reading the structure of the " + candidate.Count + " that could matter. This connects, but writes");
                        say("nothing and reads no value. A Dragy meter is not connected to at all.");
                        foreach (var d in candidate)
                        {
                            // The flag is checked only between devices, so a probe already under
                            // way runs to its end.
                            if (_scanStop) break;
                            say("");
                            say(d.Mac + "  " + (string.IsNullOrEmpty(d.Name) ? "(no name)" : d.Name) + "  (" + d.Kind + ")");
                            // The first device of that kind is kept. This happens before the
                            // MayProbe check, so it can still be offered as the GPS without ever
                            // being connected to.
                            if (d.Kind == "Dragy GPS meter" && _foundMeter == 0)
                                _foundMeter = d.Address;
                            if (!Ble.MayProbe(d)) {
                                say("  not connected to: a link dropped in a Dragy's first seconds wedges the meter. Its advertisement is enough to use it as the GPS.");
                                continue;
                            }
                            // The report is split into lines, each with its carriage return
                            // trimmed, and then summarised by Verdict.
                            string report = Ble.Probe(d.Address, say);
                            foreach (string line in report.Split('\n'))
                                say(line.TrimEnd('\r'));
                            say("  -> " + Ble.Verdict(report));
                        }
                    }
                }
                catch (Exception e) { say("Bluetooth is unavailable: " + e.Message); }
                int n = candidates;
                Post(delegate { ScanDone(n); });
            });
            _worker.IsBackground = true; _worker.Start();
        }

        /// <summary>
        /// Puts the buttons back and marks the run finished. A found meter is offered only when the
        /// engine has no GPS yet; otherwise the headline counts the candidates or reports that
        /// nothing was recognised.
        /// </summary>
        private void ScanDone(int candidates)
        {
            _stop.Enabled = false; _start.Enabled = true;
            _sidrive.Enabled = _verify.Enabled = _scan.Enabled = _wideband.Enabled = true;
            _start.Caption = "SCAN AGAIN"; _start.Invalidate();
            Finished = true;

            if (_foundMeter != 0 && _engine.Gps == null)
            {
                _big.Text = "DRAGY FOUND";
                _sub.Text = "USE AS GPS remembers " + DragyBleSource.Mac(_foundMeter)
                          + " and connects it now.";
                _useMode = "gps"; _use.Caption = "USE AS GPS"; _use.Visible = true; _use.Invalidate();
                return;
            }
            if (candidates > 0)
            {
                _big.Text = candidates + (candidates == 1 ? " DEVICE" : " DEVICES") + " WORTH A LOOK";
                _sub.Text = "The structure is in the log. A write characteristic plus a notify one is what a BLE OBD2 adapter needs.";
            }
            else
            {
                _big.Text = "NOTHING RECOGNISED";
                _sub.Text = "No GPS meter and no OBD2 adapter answered. Switch it on, bring it close, and scan again.";
            }
        }

        // ---------------------------------------------------------- wideband scan

        private void StartWidebandScan()
        {
            if (Busy) return;
            _foundWideband = null; _use.Visible = false;
            _start.Enabled = false; _stop.Enabled = false;
            _sidrive.Enabled = _verify.Enabled = _scan.Enabled = _wideband.Enabled = false;
            _big.Text = "LISTENING";
            _sub.Text = "A second and a half on each COM port at 19200, then at 9600. Nothing is sent to any of them.";
            Action<string> say = delegate(string line) { Post(delegate { AppendLog(line); }); };
            // Handed to the scan so it can tell which ports the application already holds.
            Func<string, string> held = DashForm.PortHeld;
            _worker = new Thread(delegate()
            {
                // Starting from an empty list means a scan that throws still reaches
                // WidebandScanDone, and it ends in NO WIDEBAND HEARD.
                var found = new System.Collections.Generic.List<WidebandScan.Finding>();
                try { found = WidebandScan.ScanPorts(held, 1500, say); }
                catch (Exception e) { say("scan failed: " + e.Message); }
                var f = found;
                Post(delegate { WidebandScanDone(f); });
            });
            _worker.IsBackground = true; _worker.Start();
        }

        private void WidebandScanDone(System.Collections.Generic.List<WidebandScan.Finding> found)
        {
            _start.Enabled = true; _stop.Enabled = false;
            _sidrive.Enabled = _verify.Enabled = _scan.Enabled = _wideband.Enabled = true;
            _start.Caption = "SCAN AGAIN"; _start.Invalidate();
            Finished = true;

            // The surest meter heard: recognised, confident, and with the most frames.
            WidebandScan.Finding best = null;
            // A finding qualifies only with a Kind, Confident set and no Note. Among those the
            // most frames wins and a tie keeps the earlier one, so findings with 40 and 55 frames
            // give the 55.
            foreach (WidebandScan.Finding f in found)
                if (f.Kind != null && f.Confident && f.Note == null && (best == null || f.Frames > best.Frames))
                    best = f;

            if (best != null)
            {
                _foundWideband = best;
                _big.Text = best.Kind.Name.ToUpperInvariant() + " ON " + best.Port;
                _sub.Text = "USE AS WIDEBAND remembers " + best.Kind.Key + " on " + best.Port + " in settings.txt and reads it from now on."
                          + (double.IsNaN(best.Afr) ? "" : "  It read " + best.Afr.ToString("0.0") + " AFR.");
                _useMode = "wideband"; _use.Caption = "USE AS WIDEBAND"; _use.Visible = true; _use.Invalidate();
                return;
            }
            // Findings exist but none qualifies, such as a recognised packet shape with no
            // reading.
            if (found.Count > 0)
            {
                _big.Text = "SOMETHING, NOT SURE WHAT";
                _sub.Text = "A meter's packet shape was heard but no reading came through - a sensor still warming up, or the oil gauge alone. The log says which.";
                return;
            }
            _big.Text = "NO WIDEBAND HEARD";
            _sub.Text = "Nothing recognised on any free port. Ecotrons and 14Point7 meters stay silent until asked, and a CAN adapter is never scanned for:\r\n"
                      + "those are picked by name once - ZendeRio.exe --wideband ecotrons COM5, or --wideband can COM9 - and remembered.";
        }

        /// <summary>
        /// Writes wideband_baud only when it differs from the stored value (0 when absent), then
        /// hands the kind and port to the dashboard's attach hook. The headline depends on whether
        /// the returned message starts with "Wideband is now".
        /// </summary>
        private void UseAsWideband()
        {
            WidebandScan.Finding f = _foundWideband;
            if (f == null || DashForm.WidebandAttach == null) return;
            Settings s = _engine.Settings;
            int baud = WidebandScan.BaudToSave(f);
            if (s != null && s.GetInt("wideband_baud", 0) != baud)
                s.Set("wideband_baud", baud);
            string result = DashForm.WidebandAttach(f.Kind.Key, f.Port);
            Note(result);
            _big.Text = result.StartsWith("Wideband is now") ? "WIDEBAND SET" : "COULD NOT ATTACH";
            _use.Visible = false;
        }

        // ---------------------------------------------------------- SI-DRIVE

        public void StartSiDrive()
        {
            if (Busy || _engine.Link == null) return;
            if (Obd.On) { Note(SubaruOnlyLine); return; }
            IEcuLink link = _engine.Link;
            bool sim = link is SimEcuLink;
            double hold = HoldOverride;
            string phase = _phase;
            Hunt.Run run = new Hunt.Run(); _run = run; _found = null;
            Finished = false; _use.Visible = false; _useMode = "sidrive";
            _use.Caption = "USE RESULT";
            _start.Enabled = false; _stop.Enabled = true;
            _sidrive.Enabled = _verify.Enabled = _scan.Enabled = _wideband.Enabled = false;
            _big.Text = phase == "quick" ? "STARTING  /  STANDARD BLOCK" : "STARTING  /  RAM";
            _sub.Text = "";
            AppendLog((phase == "quick" ? "--- quick pass" : "--- RAM pass") + (sim ? " (simulator: it presses the button itself)" : ""));

            run.Say = delegate(string s) { Post(delegate { AppendLog(s); }); };
            run.Cue = delegate(Hunt.Window w)
            {
                Hunt.Beep();
                if (sim) PullModel.SiDrive = w.Mode == "I" ? 0 : w.Mode == "S" ? 1 : 2;
                Post(delegate
                {
                    _big.Text = "SI-DRIVE  ->  " + w.Mode;
                    _sub.Text = string.Format("Change it now, then leave it alone. {0:0} s in this mode.", w.End - w.Start);
                    AppendLog("=====> SI-DRIVE to " + w.Mode);
                });
            };
            run.Progress = delegate(double t, Hunt.Window w, int sweeps, int reads)
            {
                // Called on the worker; updates closer than 500 ms are dropped, so calls at 0, 0.3
                // and 0.6 s post only the first and the third.
                if ((DateTime.UtcNow - _lastProgress).TotalMilliseconds < 500) return;
                _lastProgress = DateTime.UtcNow;
                Post(delegate
                {
                    if (w != null) _sub.Text = string.Format("{0}: {1:0} s to go.      {2} sweeps, {3} reads", w.Mode, w.End - t, sweeps, reads);
                });
            };
            _worker = new Thread(delegate()
            {
                try
                {
                    // The bus is locked for the whole run, so any other code that locks the same
                    // object waits until it ends; the run writes its files under the tool output
                    // path for "hunt".
                    lock (_engine.Bus) run.Execute(link, phase, Paths.ToolOut("hunt"), hold);
                }
                catch (Exception e) { run.Say("error: " + e.Message); }
                Post(delegate { HuntDone(run); });
            });
            _worker.IsBackground = true; _worker.Start();
        }

        /// <summary>
        /// Cases are tested in order: could not run, stopped with no result, a single best byte,
        /// several matching bytes, flags only, and nothing found. The last two advance _phase so
        /// the next START runs the other pass.
        /// </summary>
        private void HuntDone(Hunt.Run run)
        {
            _stop.Enabled = false;
            _sidrive.Enabled = _verify.Enabled = _scan.Enabled = _wideband.Enabled = true;
            Finished = true;

            if (run.CouldNotRun != null)
            {
                _big.Text = "COULD NOT RUN";
                _sub.Text = run.CouldNotRun + "\r\nThis says nothing about where SI-DRIVE is. Check the status line, CONNECT again if it asks, then START.";
                _start.Enabled = true; _start.Invalidate();
                return;
            }
            if (run.Result == null)
            { _big.Text = "STOPPED"; _sub.Text = "Nothing was analysed. START runs the same pass again."; _start.Enabled = true; _start.Invalidate(); return; }

            string summary = Hunt.Report(run.Result, run.Sched, run.CsvPath);
            foreach (string line in summary.Split('\n')) AppendLog(line.TrimEnd('\r'));

            Hunt.Candidate cand = run.Result.Best;
            if (cand != null)
            {
                _found = cand;
                _big.Text = "FOUND  " + cand.Name;
                // Values holds the readings in I, S and S# at indexes 0, 1 and 2. START stays off
                // after a find, leaving USE RESULT as the next step.
                _sub.Text = string.Format("Reads {0} in I, {1} in S, {2} in S#.\r\nUSE RESULT saves it; after a restart the gauge shows the mode.", cand.Values[0], cand.Values[1], cand.Values[2]);
                _use.Visible = true; _start.Enabled = false;
            }
            else if (run.Result.Ambiguous)
            {
                _big.Text = run.Result.ThreeState.Count + " BYTES MATCH";
                _sub.Text = "More than one byte followed the button, so none of them is the answer yet.\r\n"
                          + "Run it again: the real one matches every time, a coincidence will not.";
                _start.Caption = "RUN IT AGAIN"; _start.Enabled = true;
            }
            else if (run.Result.AnyFlag)
            {
                _big.Text = "FLAGS ONLY";
                _sub.Text = "No single byte holds all three modes, but flag bytes or bits matched - see the log and hunt\\" + Path.GetFileName(run.ReportPath) + "."
                          + (run.Phase == "quick" ? "\r\nPut SI-DRIVE back in I, then START RAM PASS to look wider." : "");
                // After a quick pass the next START runs the RAM pass; after a RAM pass it goes
                // back to the quick one.
                if (run.Phase == "quick") { _phase = "ram"; _start.Caption = "START RAM PASS"; _start.Enabled = true; }
                else { _phase = "quick"; _start.Caption = "START AGAIN"; _start.Enabled = true; }
            }
            else if (run.Phase == "quick")
            {
                _phase = "ram";
                _big.Text = "NOT IN THE STANDARD BLOCK";
                _sub.Text = "Put SI-DRIVE back in I, then START RAM PASS: every implemented address, one-minute holds, about 4 minutes.";
                _start.Caption = "START RAM PASS"; _start.Enabled = true;
            }
            else
            {
                _phase = "quick";
                _big.Text = "NOTHING FOLLOWED THE BUTTON";
                _sub.Text = "Not in memory with the key on. Try once more with the engine idling; if still nothing,\r\n"
                          + "sidrive.cmd can listen to the CAN bus for a broadcast.";
                _start.Caption = "START AGAIN"; _start.Enabled = true;
            }
            _start.Invalidate();
        }

        /// <summary>
        /// Dispatches on _useMode; the SI-DRIVE save is the default path and needs a found byte and
        /// loaded settings.
        /// </summary>
        public void UseResult()
        {
            if (_useMode == "gps") { UseAsGps(); return; }
            if (_useMode == "wideband") { UseAsWideband(); return; }
            if (_useMode == "hunt") { UseHunt(); return; }
            if (_found == null || _engine.Settings == null) return;
            if (_engine.Simulated) { Note(SimNotSaved); return; }
            Settings s = _engine.Settings;
            // The address is stored as six upper-case hex digits, so 0xFF1234 becomes "FF1234".
            s.Set("sidrive_address", _found.Address.ToString("X6"));
            s.Set("sidrive_i", _found.Values[0]);
            s.Set("sidrive_s", _found.Values[1]);
            s.Set("sidrive_sharp", _found.Values[2]);
            _big.Text = "SAVED";
            _sub.Text = "Restart RPM Tuner Log. SI-DRIVE is then read from " + _found.Name + " every poll and shown on the gauge as I / S / S#.";
            AppendLog(string.Format("saved to settings.txt: sidrive_address={0:X6} sidrive_i={1} sidrive_s={2} sidrive_sharp={3}", _found.Address, _found.Values[0], _found.Values[1], _found.Values[2]));
            _use.Visible = false;
        }

        // The meter's lines go to the engine's log and, when given, to a window's own log too.
        public static Action<string> GpsLog(Engine engine, Action<string> window)
        {
            // The returned logger always writes to the engine's log and also calls the window's
            // action when one is given.
            return delegate(string s) { engine.Log(s); if (window != null) window(s); };
        }

        /// <summary>
        /// Saves the meter's address, and switches gps_source only when its stored value is
        /// something else; because the default passed in is "dragy", an absent key is left
        /// unwritten. It then builds and attaches the GPS source and shows any exception from that.
        /// </summary>
        private void UseAsGps()
        {
            if (_foundMeter == 0) return;
            Settings s = _engine.Settings;
            s.Set("dragy_mac", DragyBleSource.Mac(_foundMeter));
            AppendLog("saved to settings.txt: dragy_mac=" + DragyBleSource.Mac(_foundMeter));
            if (s.Get("gps_source", "dragy") != "dragy")
            {
                s.Set("gps_source", "dragy");
                AppendLog("saved to settings.txt: gps_source=dragy (it was an NMEA receiver)");
            }
            try
            {
                _engine.SetGps(DragyBleSource.Create(_engine.Settings,
                    DiagForm.GpsLog(_engine, delegate(string sline) { Post(delegate { AppendLog(sline); }); })));
                _big.Text = "GPS CONNECTING";
                _sub.Text = "The meter is remembered, so it connects on its own from now on. Close this to watch the status line.";
            }
            catch (Exception e) { _big.Text = "GPS FAILED"; _sub.Text = e.Message; }
            _use.Visible = false;
        }

        /// <summary>
        /// Needs the link to be an Ssm2CanLink and a J2534 device; the simulator passes neither
        /// test.
        /// </summary>
        private void StartVerify()
        {
            Ssm2CanLink link = _engine.Link as Ssm2CanLink;
            J2534Device dev = _engine.Device;
            if (link == null || dev == null)
            { Note("Needs the real adapter and the car; it cannot run against the simulator."); return; }

            Finished = false;
            // STOP stays off: StopRun has no flag that this run reads.
            _start.Enabled = false; _stop.Enabled = false;
            _sidrive.Enabled = _verify.Enabled = _scan.Enabled = _wideband.Enabled = false;
            _big.Text = "VERIFYING"; _sub.Text = "Reading the same quantities through OBD2 mode 01 and through SSM2...";
            _worker = new Thread(delegate()
            {
                bool ok = false; VerifyVerdict verdict = new VerifyVerdict();
                try
                {
                    // 0x7E0 and 0x7E8 are the standard OBD-II request and response CAN identifiers
                    // of the engine ECU. The bus is locked for the whole comparison, and Listen
                    // lets the verdict see each logged line on its way to the log.
                    lock (_engine.Bus) ok = Verify.Run(dev, link, 0x7E0, 0x7E8,
                        verdict.Listen(delegate(string s) { Post(delegate { AppendLog(s); }); }));
                }
                catch (Exception e) { string m = e.Message; Post(delegate { AppendLog("error: " + m); }); }
                // The verdict turns the run's result and the lines it saw into an outcome code,
                // which Headline and Advice then turn into text.
                int outcome = verdict.Outcome(ok);
                Post(delegate
                {
                    _big.Text = VerifyVerdict.Headline(outcome);
                    _sub.Text = VerifyVerdict.Advice(outcome);
                    _start.Enabled = true;
                    _sidrive.Enabled = _verify.Enabled = _scan.Enabled = _wideband.Enabled = true;
                    Finished = true;
                });
            });
            _worker.IsBackground = true; _worker.Start();
        }

        // ---------------------------------------------------------- value hunt

        /// <summary>Buttons off while the hunt owns the car, on when it lets go.</summary>
        private void ToolButtons(bool on)
        {
            _sidrive.Enabled = on;
            _verify.Enabled = on;
            _scan.Enabled = on;
            _wideband.Enabled = on;
            _hunt.Enabled = on;
        }

        /// <summary>
        /// Validates VALUE, +/- and the range, and on the first bad input notes a hint and returns.
        /// It then reads the range twice on the worker and compares the two reads.
        /// </summary>
        private void StartHunt()
        {
            double target, tol;
            int lo, hi;
            if (Busy || _engine.Link == null) return;
            if (!double.TryParse(_huntValue.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out target))
            { Note("VALUE: the number the Accessport shows, e.g. 10.7"); return; }
            // A negative tolerance is rejected, while 0 is allowed.
            if (!double.TryParse(_huntTol.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out tol) || tol < 0)
            { Note("+/-: how far a reading may be from it, e.g. 0.15"); return; }
            // The two boxes are joined with a hyphen for ParseRange, so the defaults give
            // "FF0000-FFBFFF", which is lo 0xFF0000 and hi 0xFFBFFF.
            if (!RamHunt.ParseRange(_huntFrom.Text.Trim() + "-" + _huntTo.Text.Trim(), out lo, out hi))
            { Note("FROM / TO: six hex digits each, FF0000 to FFBFFF for the whole RAM"); return; }

            IEcuLink link = _engine.Link;
            // The bus object is handed to RamHunt.Run here rather than locked for the whole hunt,
            // as SI-DRIVE and verify do.
            object bus = _engine.Bus;
            _huntFound = null; _huntStop = false; Finished = false; _use.Visible = false;
            _useMode = "hunt";
            _start.Enabled = false; _stop.Enabled = true; ToolButtons(false);
            _big.Text = "PASS 1 OF 2";
            _sub.Text = string.Format("Reading 0x{0:X6}-0x{1:X6}: {2} reads of {3}, a few at a time between the logger's polls. Nothing is written.",
                lo, hi, RamHunt.Requests(lo, hi).Count, 64);
            AppendLog(string.Format(CultureInfo.InvariantCulture, "--- hunt {0} +/- {1} over 0x{2:X6}-0x{3:X6}", target, tol, lo, hi));

            Func<bool> stop = delegate { return _huntStop; };
            _worker = new Thread(delegate()
            {
                System.Collections.Generic.List<RamHunt.Candidate> found = null;
                string error = null;
                bool stopped = false;
                try
                {
                    byte[] a = RamHunt.Run(link, bus, lo, hi, 12, stop,
                        delegate(double p) { HuntProgress(1, p); });
                    // A null snapshot means the stop flag ended the pass; the second pass starts
                    // only after the first completes.
                    if (a == null) { stopped = true; }
                    else
                    {
                        Post(delegate { _big.Text = "PASS 2 OF 2"; });
                        byte[] b = RamHunt.Run(link, bus, lo, hi, 12, stop,
                            delegate(double p) { HuntProgress(2, p); });
                        if (b == null) stopped = true;
                        else found = RamHunt.Candidates(a, b, lo, target, tol, ParamsExt.Extended);
                    }
                }
                catch (Exception e) { error = e.Message; }
                System.Collections.Generic.List<RamHunt.Candidate> f = found;
                // Copies are captured into locals so the posted delegate carries fixed values to
                // HuntValueDone.
                string err = error; bool st = stopped; double tg = target;
                Post(delegate { HuntValueDone(f, err, st, tg); });
            });
            _worker.IsBackground = true; _worker.Start();
        }

        private void HuntProgress(int pass, double p)
        {
            // Updates within 400 ms of the last are dropped unless p has reached 1, so 100 % is
            // always shown.
            if ((DateTime.UtcNow - _lastProgress).TotalMilliseconds < 400 && p < 1) return;
            _lastProgress = DateTime.UtcNow;
            Post(delegate
            {
                _sub.Text = string.Format("Pass {0} of 2: {1:0} %.  Only what reads the same in both passes counts.", pass, p * 100);
            });
        }

        /// <summary>
        /// Re-enables everything, then reports in order an error, a stop, no matches, or the
        /// candidates.
        /// </summary>
        private void HuntValueDone(System.Collections.Generic.List<RamHunt.Candidate> found,
            string error, bool stopped, double target)
        {
            _stop.Enabled = false; _start.Enabled = true; ToolButtons(true);
            _start.Caption = "HUNT AGAIN"; _start.Invalidate();
            Finished = true;

            if (error != null)
            {
                _big.Text = "HUNT STOPPED";
                _sub.Text = error + "\r\nStill connected? CONNECT again if the status line says otherwise, then START.";
                AppendLog("error: " + error);
                return;
            }
            if (stopped || found == null)
            {
                _big.Text = "STOPPED";
                _sub.Text = "Nothing was analysed. START runs both passes again.";
                return;
            }
            _huntFound = found;
            // The first sixty go to the log, numbered as USE # counts them.
            int shown = Math.Min(found.Count, 60);
            for (int i = 0; i < shown; i++)
                AppendLog(string.Format("{0,3}  {1}{2}", i + 1, found[i].Text,
                    found[i].Rank == 0 ? "   <- a float reading it outright" : ""));
            if (found.Count > shown) AppendLog("     ... and " + (found.Count - shown) + " more");

            if (found.Count == 0)
            {
                _big.Text = "NOTHING READS " + target.ToString("0.###", CultureInfo.InvariantCulture);
                _sub.Text = "Nothing in that range reads the value and stays put. Widen +/- a little, check the Accessport's number, or the ECU keeps it\r\n"
                          + "in a shape not tried - then the Y-splitter route: --sniff while the Accessport logs only Ethanol Final.";
                return;
            }
            _big.Text = found.Count + (found.Count == 1 ? " CANDIDATE" : " CANDIDATES");
            _sub.Text = "Likeliest first; two addresses close together reading it are FINAL and RAW. USE AS saves #1 (or the USE # you type) to settings.txt;\r\n"
                      + "after a restart it is a tile and a log column. The next fill at a different blend proves it: the real one moves with the Accessport.";
            // The USE caption takes the NAME typed at the time the hunt finished.
            _use.Caption = "USE AS " + _huntName.Text.Trim().ToUpperInvariant();
            _use.Visible = true; _use.Invalidate();
        }

        /// <summary>
        /// Checks USE #, derives a settings key from NAME and refuses a name that yields an empty
        /// key or a simulated engine. It then checks the key for a save from a different address,
        /// asking before it replaces one, and logs the value that RamHunt.Save returns.
        /// </summary>
        private void UseHunt()
        {
            if (_huntFound == null || _huntFound.Count == 0 || _engine.Settings == null) return;
            int pick;
            // With 3 candidates, an entry of 0, 4 or text is rejected.
            if (!int.TryParse(_huntPickBox.Text.Trim(), out pick) || pick < 1 || pick > _huntFound.Count)
            { Note("USE #: a number from 1 to " + _huntFound.Count + ", the candidate to keep"); return; }
            string name = _huntName.Text.Trim();
            string key = RamHunt.KeyFor(name);
            if (key.Length == 0) { Note("NAME: what the tile and the log column are called, e.g. Ethanol Concentration"); return; }
            RamHunt.Candidate c = _huntFound[pick - 1];
            if (_engine.Simulated) { Note(SimNotSaved); return; }
            string already = RamHunt.Existing(_engine.Settings, key);
            // The question is asked only when the saved entry reads differently from this
            // candidate; if it reads the same, it is saved again without asking.
            if (already != null && !RamHunt.SameRead(already, c))
            {
                // A name already saved from another address is only replaced when asked.
                DialogResult replace = MessageBox.Show(this,
                    "settings.txt already reads \"" + name + "\" from another place:\r\n\r\n    " + already
                    + "\r\n\r\nReplace it with 0x" + c.Address.ToString("X6") + " (" + c.Storage + ", " + c.Expr
                    + ")?\r\n\r\nNo keeps the saved address. To keep both, change NAME and press USE AS again.",
                    "Replace the saved address?", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                // The dialog defaults to No, so Enter keeps the saved address.
                if (replace != DialogResult.Yes)
                {
                    Note("Kept the saved address. Change NAME to save this find beside it.");
                    return;
                }
                AppendLog("replaced in settings.txt, was: " + already);
            }
            string value = RamHunt.Save(_engine.Settings, key, name, _huntUnits.Text, c);
            _big.Text = "SAVED";
            _sub.Text = string.Format("Restart RPM Tuner Log. {0} is then read from 0x{1:X6} every poll: a tile on MAIN and the column \"{0} ({2})\" in every log.\r\n"
                                    + "Prove it at the next fill of a different blend, then send the address to the Mac.",
                name, c.Address, _huntUnits.Text.Trim());
            AppendLog("saved to settings.txt: custom_params=" + value);
            _use.Visible = false;
        }

        /// <summary>
        /// Raises every stop flag whatever tool is running, since each worker reads only its own.
        /// The buttons come back when that worker's Done method is posted.
        /// </summary>
        private void StopRun()
        {
            _scanStop = true;
            _huntStop = true;
            if (_run != null) _run.Stop = true;
            _stop.Enabled = false; _sub.Text = "Stopping...";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // These are the three fonts held in fields.
                _bigFont.Dispose(); _subFont.Dispose(); _logFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
