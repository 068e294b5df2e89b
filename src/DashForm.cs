/*
 * The main dashboard window, built entirely in code in the constructor: a header with the RPM arc
 * gauge and page tabs, a footer of buttons, a tile board (MAIN), a PERF view, user-defined pages,
 * a LOG/TUNE/LISTEN strip and a menu bar. A 66 ms Windows Forms timer calls Tick, and Tick calls
 * Repaint. Repaint takes the engine's latest sample, danger sets and min/max snapshot and pushes
 * them into the tiles, the alarm strip, the status line and the record line. MAIN's tile order
 * lives in layout.txt and the user's pages in pages.txt, and both are read once at start and
 * rewritten on each change. Slow device work (connecting, opening the GPS, reading or clearing
 * trouble codes) runs on background threads and hands its result back through BeginInvoke. The
 * static delegates let the entry point or a test supply the devices the form uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace ZendeRio
{
    /// <summary>The main window: readings tiles, a RECORD button and a status strip. Built entirely in code.</summary>
    public class DashForm : Form
    {
        /// <summary>Page indexes: MAIN, PERF, then the user's own pages.</summary>
        const int PageMain = 0;
        /// <summary>
        /// PERF has no PageSpec behind it. CurrentPage returns null for PERF and for MAIN, and that
        /// null is how the menus and BuildPage tell the two built-in pages from the user's own.
        /// </summary>
        const int PagePerf = 1;
        /// <summary>
        /// User page j of _pages sits at tab index j + PageFirstUser. With three pages, LastPage is
        /// 4 and the digit keys 3, 4 and 5 reach them.
        /// </summary>
        const int PageFirstUser = 2;

        /// <summary>
        /// Appended under the code report in the Yes/No box that CodesRead shows. That box has No
        /// as its default button, so Enter alone never clears anything.
        /// </summary>
        public const string ClearWarning = "Clear these codes?\r\n\r\nThis erases the stored codes and the freeze frame data, and resets every\r\nreadiness monitor. Until those re-run over a full drive cycle the car will\r\nfail an emissions test - not because anything is wrong, but because it\r\ncannot yet prove otherwise.\r\n\r\nIt may also reset what the ECU has learned - the fuel trims, the knock\r\nlearning with the advance multiplier (DAM), the idle - as a clear does on\r\nmany ECUs. That is not confirmed either way for this one: assume it does,\r\nand tell the tuner the codes were cleared.\r\n\r\nIt cannot be undone. If a mechanic or tuner has not seen these yet, they\r\nlose the evidence too.";
        /// <summary>
        /// Shown in two places: when MayOfferClear refuses because a recording is running, and when
        /// a recording started while the clear question was still open.
        /// </summary>
        public const string ClearOffWhileRecording = "Clearing is off while a recording is running: it would change what the\r\nECU holds in the middle of the pull, and leave a gap in the log.\r\nStop the recording (RECORD or F5), then press CODES again to clear.";
        /// <summary>How long a danger that has sounded stays quiet before it may sound again.</summary>
        public const int BeepHoldoffMs = 10000;

        /// <summary>
        /// The first board of MAIN's default order. Together with "afr" and the KNOCK keys it makes
        /// the first eight tiles, which LayoutTiles sizes big and Repaint updates on every tick.
        /// </summary>
        static readonly string[] HERO = { "rpm", "boost", "af_ratio1" };
        /// <summary>
        /// The second board of four. The constructor captions dam_ext specially and takes every
        /// other label from the parameter definition.
        /// </summary>
        static readonly string[] KNOCK = { "dam_ext", "fbk", "fkl_ext", "fuel_psi" };
        /// <summary>
        /// The keys DefaultAccent paints pink. WatchKeys hands out a copy of this array, so callers
        /// cannot change it.
        /// </summary>
        static readonly string[] WATCH = { "afr", "af_ratio1", "dam_ext", "fb_knock", "fbk", "fine_knock", "fkl_ext", "fuel_press", "fuel_psi", "fuel_psi_f" };

        /// <summary>
        /// The source of every reading, state flag and setting. The form reads its state and acts
        /// only through its methods: toggling a recording, connecting, disconnecting, replaying.
        /// </summary>
        readonly Engine _engine;
        /// <summary>
        /// One MAIN tile per key, all made once in the constructor. Rebuild only chooses which of
        /// them are children of _flow; a tile that is not shown has a null Parent, and Repaint
        /// checks for that.
        /// </summary>
        readonly Dictionary<string, Tile> _tiles = new Dictionary<string, Tile>();
        /// <summary>
        /// The header's arc gauge with its lamps. Repaint feeds it the rpm, gear, drive mode and
        /// lamp states, and clears it to NaN when there is no data.
        /// </summary>
        readonly ArcGauge _rpmGauge = new ArcGauge();
        FlowLayoutPanel _flow;
        /// <summary>
        /// MAIN's display order of every known key, shown or not. Rebuild filters it by what is
        /// logged, and SaveOrder writes it to layout.txt.
        /// </summary>
        List<string> _order = new List<string>();
        /// <summary>
        /// The three board headings Rebuild places before the shown tiles 0, 4 and 8.
        /// </summary>
        Label[] _sections;
        /// <summary>
        /// _drag stays null until the pointer has moved 12 scaled pixels from the press. _hover is
        /// the tile currently marked as the drop target.
        /// </summary>
        Tile _drag, _hover;
        /// <summary>
        /// The screen point of the left press, used for the drag threshold.
        /// </summary>
        Point _dragStart;

        /// <summary>
        /// The user's pages in tab order. The list is empty when pages.txt could not be read, and
        /// in that case _pagesUnread stops every save.
        /// </summary>
        List<PageSpec> _pages = new List<PageSpec>();
        /// <summary>
        /// The tab on show, from PageMain up to LastPage.
        /// </summary>
        int _page = PageMain;
        PerfView _perf;
        Panel _pageBar;
        readonly List<BigButton> _tabs = new List<BigButton>();
        readonly BigButton _addPage = new BigButton();
        readonly BigButton _pageMenu = new BigButton();
        /// <summary>
        /// The tiles built for the current user page, each paired with its spec. ClearViews
        /// disposes them on every page rebuild or page switch.
        /// </summary>
        readonly List<KeyValuePair<GaugeSpec, Tile>> _views = new List<KeyValuePair<GaugeSpec, Tile>>();

        /// <summary>The parameters the window knows how to show, by wire key.</summary>
        readonly Dictionary<string, ParamDef> _byKey = new Dictionary<string, ParamDef>();
        /// <summary>
        /// The single status line docked at the bottom of the header.
        /// </summary>
        readonly SmoothLabel _status = new SmoothLabel();
        Masthead _masthead;
        readonly SmoothLabel _recInfo = new SmoothLabel();
        /// <summary>
        /// Both start as a one-character NUL string, which no real text equals, so the first call
        /// to SetStatus or SetRecInfo on a fourth tick always writes.
        /// </summary>
        string _statusWas = "\x0000", _recInfoWas = "\x0000";
        readonly BigButton _rec = new BigButton();
        readonly BigButton _codes = new BigButton();
        readonly BigButton _logs = new BigButton();
        readonly BigButton _diag = new BigButton();
        readonly BigButton _gps = new BigButton();
        /// <summary>
        /// Called on a worker thread by ToggleGps. When it is null, GPS reports that no source is
        /// available in this mode.
        /// </summary>
        public static Func<IGpsSource> GpsFactory;
        /// <summary>Who holds a COM port, by port name (empty when nobody).</summary>
        public static Func<string, string> PortHeld;
        /// <summary>Opens the wideband on the USB port when there is one free:
        /// (afrPort, aux) to nothing. aux is none, logger, or owner.</summary>
        public static Func<string, string, string> WidebandAttach;
        /// <summary>
        /// True while the GPS worker thread runs. It keeps the GPS button disabled and makes
        /// ToggleGps do nothing.
        /// </summary>
        bool _gpsBusy;

        /// <summary>
        /// Shares the RECORD button's rectangle. It shows while a connect action exists and no car
        /// is connected.
        /// </summary>
        readonly BigButton _connect = new BigButton();
        readonly BigButton _disconnect = new BigButton();
        /// <summary>
        /// Set by Disconnect so MaybeRetry stops reconnecting. CONNECT and Ctrl+K clear it.
        /// </summary>
        bool _noAutoConnect;
        /// <summary>
        /// Caches the button's visibility so RefreshDisconnect only touches the control when the
        /// value changes.
        /// </summary>
        bool _disconnectShown;
        readonly BigButton _shiftDown = new BigButton();
        readonly BigButton _shift = new BigButton();
        readonly BigButton _shiftUp = new BigButton();

        /// <summary>
        /// Shown only during a replay. The constructor and OnLayout size it with HeightFor.
        /// </summary>
        readonly ReplayBar _replayBar = new ReplayBar();
        /// <summary>
        /// Runs Tick on the window thread. FormClosed disposes it, and RepaintNow does nothing once
        /// it is no longer enabled.
        /// </summary>
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Null when this window has no connect step. Then RECORD shows in place of CONNECT and
        /// CODES starts enabled. TryConnect runs the action on a worker thread.
        /// </summary>
        readonly Action _connectAction;
        /// <summary>
        /// Read once from the setting auto_connect = 1. It makes the window connect when first
        /// shown and lets MaybeRetry keep trying.
        /// </summary>
        readonly bool _autoConnect;
        /// <summary>
        /// UTC time of the last TryConnect. MaybeRetry waits five seconds from it.
        /// </summary>
        DateTime _lastTry = DateTime.MinValue;
        bool _fullscreen;
        /// <summary>
        /// Edge detector for _engine.Connected. A false value makes the next connected Repaint run
        /// OnConnected, and ExitReplay resets it for that reason.
        /// </summary>
        bool _wasConnected;
        bool _shotClosing;   // set by the screenshot path: the window is already saved, nothing asks
        bool _wasStale;      // the data had stopped arriving: the tiles must grey again when it returns
        /// <summary>
        /// Built on the first shift flash and reused for every later flash.
        /// </summary>
        FlashOverlay _overlay;
        /// <summary>
        /// Counts Repaint calls. It sets the flash phase and throttles the work: texts every fourth
        /// tick, PERF every eighth when idle, notices every fifteenth, and the small tiles every
        /// other tick.
        /// </summary>
        int _tick;

        /// <summary>
        /// The section strip: the three section tabs, a note, the alarm strip and the help button.
        /// </summary>
        readonly Panel _strip = new Panel();
        readonly BigButton _logTab = new BigButton();
        readonly BigButton _tuneTab = new BigButton();
        readonly BigButton _listenTab = new BigButton();
        /// <summary>
        /// Both are built once by EnsureListen and stay for the window's life. FormClosed disposes
        /// the session.
        /// </summary>
        ListenSession _listen;
        ListenPanel _listenPanel;
        /// <summary>LISTEN opens the Openport by itself when there is no logger. Overridden in the tests:
        /// a unit test must never reach for the driver.</summary>
        public static Action SensorAttach;
        /// <summary>
        /// When set, OpenListenSource returns what it makes before it tries any adapter.
        /// </summary>
        public static Func<ZendeRio.Tune.ICanSource> ListenSource;
        readonly SmoothLabel _stripNote = new SmoothLabel();
        readonly BigButton _helpBtn = new BigButton();
        /// <summary>
        /// Two lines of text, NOW and EARLIER, plus the notice. It is hidden while empty, and
        /// PlaceAlarm sizes it.
        /// </summary>
        readonly AlarmStrip _alarm = new AlarmStrip();
        /// <summary>
        /// The danger sets of the previous frame. UpdateAlarm compares against them to see a change
        /// and a new danger, then replaces them.
        /// </summary>
        HashSet<string> _alarmNowWas = new HashSet<string>(), _alarmHeldWas = new HashSet<string>();
        /// <summary>
        /// For each key, the rule text it had the last time it fired. The EARLIER line shows that
        /// text, and AlarmTexts drops a key once it is neither firing nor held.
        /// </summary>
        readonly Dictionary<string, string> _alarmRule = new Dictionary<string, string>();
        /// <summary>
        /// The _alarmClock millisecond at which each key last sounded. BeepDue reads and updates
        /// it.
        /// </summary>
        readonly Dictionary<string, long> _beeped = new Dictionary<string, long>();
        readonly System.Diagnostics.Stopwatch _alarmClock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// A shared empty set that stands in for the firing set when data is stale. Nothing ever
        /// adds to it.
        /// </summary>
        static readonly HashSet<string> NoDanger = new HashSet<string>();
        /// <summary>
        /// Read from the setting alarm_sound = 1 at start, and again by SettingsChanged.
        /// </summary>
        bool _alarmSound;
        /// <summary>
        /// Replaceable. UpdateAlarm swallows any exception it throws so a sound fault cannot stop a
        /// frame.
        /// </summary>
        public static Action Beep = () => System.Media.SystemSounds.Beep.Play();

        /// <summary>
        /// Filled once in the constructor from DangerRule.Problems and ParamsExt.Problems, each
        /// with null read as empty.
        /// </summary>
        string[] _ruleProblems = new string[0], _paramProblems = new string[0];
        /// <summary>
        /// _pagesUnread holds the read error of pages.txt. While it is set, SavePages refuses and
        /// the notice says so.
        /// </summary>
        string _gearProblem, _pagesUnread;
        /// <summary>
        /// _rulesSeen and _setupSeen are set once TakeNotices has shown those problems, which hides
        /// them from the strip. _pagesSaid limits the save-blocked box to one per session.
        /// </summary>
        bool _rulesSeen, _setupSeen, _pagesSaid;
        /// <summary>
        /// The state for Climbing. Because the count starts at zero, nothing reads as climbing
        /// until the discard count first changes.
        /// </summary>
        int _discardSeen, _discardTick = -100000;
        /// <summary>
        /// The strip text shown while _engine.TwinNote is set. TakeNotices gives the full wording.
        /// </summary>
        public const string TwinNotice = "COBB channels disagree with their standard twins: do not trust DAM, knock or fuel pressure";
        /// <summary>
        /// 150 ticks at the 66 ms interval is about ten seconds.
        /// </summary>
        public const int ClimbTicks = 150;
        /// <summary>
        /// True while count has changed within the last ClimbTicks ticks. Example: the count goes
        /// from 0 to 3 at tick 1000, so seen becomes 3 and seenTick 1000, and it returns true up to
        /// tick 1149 and false from tick 1150 unless the count moves again. A count of zero is
        /// always false.
        /// </summary>
        public static bool Climbing(int count, int tick, ref int seen, ref int seenTick)
        {
            if (count != seen) { seen = count; seenTick = tick; }
            return count > 0 && tick - seenTick < ClimbTicks;
        }
        /// <summary>
        /// Example: 1 gives "1 reply not ours discarded", and 4 gives "4 replies not ours
        /// discarded".
        /// </summary>
        public static string DiscardText(int n) { return n + (n == 1 ? " reply" : " replies") + " not ours discarded"; }

        /// <summary>
        /// Created the first time ToggleHelp is asked for it on LOG, then only shown or hidden.
        /// </summary>
        ZendeRio.Tune.HelpPane _logHelp;
        Panel _header, _footer;
        /// <summary>
        /// Always "log", "tune" or "listen". SetSection is the only method that changes it.
        /// </summary>
        string _section = "log";
        /// <summary>
        /// When set, it wins over the saved "section" setting at construction.
        /// </summary>
        public static string StartSection;
        /// <summary>STUDIO_ROOT overrides the sibling STUDIO\ folder.</summary>
        public static string StudioRootOverride;
        /// <summary>Builds the real Openport driver. Set by the entry point; the form builds nothing on its own.</summary>
        public static Func<J2534Device> AdapterFactory;
        /// <summary>How long a screenshot waits before it looks, in milliseconds.</summary>
        public static int ShotDelayMs = 3000;
        /// <summary>Screenshot mode only: opens one window over LOG before the screenshot is taken.</summary>
        public static string ShotOpen;
        /// <summary>Keys from older layouts and the names that replaced them.</summary>
        static readonly string[,] RENAMED = {
            {"fbk_a","fbk"}, {"fbk_b","fkl_ext"}, {"fuel_raw_a","fuel_psi"}, {"fuel_raw_b","fuel_psi_f"},
        };
        /// <summary>
        /// Pairs of a standard key and the channel it stands beside. LoadOrder uses them to insert
        /// a newly known standard key right after its partner.
        /// </summary>
        static readonly string[,] STANDARD_FOR = { {"fb_knock","fbk"}, {"fuel_press","fuel_psi"} };
        /// <summary>
        /// Built the first time Rebuild finds nothing to show, then reused.
        /// </summary>
        Label _nothingLogged;
        // One context menu at a time, owned by the form and disposed when the next one is built or on FormClosed.
        ContextMenuStrip _menu;
        /// <summary>
        /// The tile under the last left press. A left release on that same page tile, without a
        /// drag, opens its gauge menu.
        /// </summary>
        Tile _dragCandidate;
        /// <summary>
        /// Counts the docking-order repairs. Only the first five are logged, so a repeating fault
        /// cannot flood the log.
        /// </summary>
        int _orderFixes;
        /// <summary>
        /// OnLayout fires while the constructor is still adding controls. KeepDockOrder does
        /// nothing until every edge panel exists.
        /// </summary>
        bool _panelsBuilt;
        Panel _locked;
        /// <summary>
        /// The keys that act once per press and are held down. HashSet.Add returns false on an
        /// auto-repeat, and that marks the repeat. Deactivate clears the set so a key released in
        /// another window does not stay held.
        /// </summary>
        readonly HashSet<Keys> _keysDown = new HashSet<Keys>();
        /// <summary>
        /// The session's own GPS source, kept aside while a replay puts its own in its place, and
        /// restored by ExitReplay.
        /// </summary>
        IGpsSource _replayGpsWas;
        /// <summary>
        /// When true, FirstRunSetup opens the setup dialog once and then clears the flag.
        /// </summary>
        public static bool FirstRun;
        /// <summary>
        /// Screenshot mode. FirstRunSetup checks it so no setup dialog covers a capture.
        /// </summary>
        readonly bool _shot;
        /// <summary>Replace the device half of CODES (tests).</summary>
        public static Func<Engine, CodeRead> CodesReader;
        /// <summary>
        /// When set, CodesRead uses it in place of ClearCodesOnCar, and a missing device no longer
        /// blocks a clear.
        /// </summary>
        public static Func<Engine, CodeRead> CodesClearer;
        /// <summary>
        /// The cached notice text. _noticeStale forces it to be rebuilt on the next alarm update,
        /// and _tickFaults counts Repaint failures in a row.
        /// </summary>
        string _notice = "";
        bool _noticeStale = true;
        int _tickFaults;
        /// <summary>
        /// Set by RepaintNow so the next Repaint updates every tile, not only the big ones.
        /// </summary>
        bool _allTiles;
        MenuStrip _menuBar;
        readonly Dictionary<string, ToolStripMenuItem> _menuItems = new Dictionary<string, ToolStripMenuItem>();
        ToolStripMenuItem _viewPages;
        ToolStripMenuItem _windowList;
        /// <summary>
        /// Shared by the menu bar and every drop-down MenuStyle styles, so no per-menu fonts are
        /// made.
        /// </summary>
        static readonly Font BarFont = new Font("Segoe UI", 9.5f);
        static readonly Font BarItemFont = new Font("Segoe UI", 10f);

        /// <summary>
        /// Clone returns a new array, so changing what a caller gets back never touches WATCH.
        /// </summary>
        public static string[] WatchKeys { get { return (string[])WATCH.Clone(); } }

        /// <summary>Pink for the readings worth watching, cyan for the rest.</summary>
        public static Color DefaultAccent(string key)
        {
            // IndexOf returns -1 for a key not in WATCH, and that key gets cyan.
            return Array.IndexOf(WATCH, key) < 0 ? Skin.Cyan : Skin.Pink;
        }

        public bool DisconnectOffered { get { return _disconnectShown; } }
        /// <summary>
        /// Only counts while the button is shown: a hidden DISCONNECT reads as disabled even if its
        /// Enabled flag is still true.
        /// </summary>
        public bool DisconnectEnabled { get { return _disconnectShown && _disconnect.Enabled; } }
        public ListenSession Listen { get { return _listen; } }
        public ListenPanel ListenView { get { return _listenPanel; } }
        public string CurrentSection { get { return _section; } }

        /// <summary>WS_EX_COMPOSITED: the whole window is painted double-buffered.</summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The OR adds the flag and keeps every extended style the base class already set.
                cp.ExStyle |= 0x02000000;
                return cp;
            }
        }

        /// <summary>The screen rectangle of the board on show (LISTEN's panel, or the tile board).</summary>
        public Rectangle BoardScreenRect
        {
            get
            {
                // The LISTEN panel is only used once its handle exists. Before the board has a
                // handle, the whole window's bounds stand in.
                if (_section == "listen" && _listenPanel != null && _listenPanel.IsHandleCreated)
                    return _listenPanel.RectangleToScreen(_listenPanel.ClientRectangle);
                if (_flow == null || !_flow.IsHandleCreated) return Bounds;
                return _flow.RectangleToScreen(_flow.ClientRectangle);
            }
        }

        /// <summary>
        /// The screenshot timer uses this to wait for a flash's ON phase. A disabled tile's danger
        /// does not count.
        /// </summary>
        bool AnyDanger()
        {
            if (_alarm.Now.Length > 0) return true;
            foreach (Tile t in _tiles.Values) if (t.Danger && !t.Disabled) return true;
            return false;
        }

        /// <summary>
        /// No screenshot and no connect action, so RECORD shows and CODES starts enabled.
        /// </summary>
        public DashForm(Engine engine) : this(engine, null, null) { }

        /// <summary>
        /// Builds the whole window, and the order matters. Panels are added and then re-indexed so
        /// docking lays them out. Every tile exists before LoadOrder, which drops keys without a
        /// tile. _sections exist before Rebuild. Pages load before the saved page index is checked
        /// against LastPage. The timer starts near the end.
        /// </summary>
        public DashForm(Engine engine, string shotPath, Action connectAction)
        {
            _engine = engine;
            _connectAction = connectAction;
            // Any non-empty path turns on screenshot mode, and the staged timer at the end of the
            // constructor takes the capture.
            _shot = !string.IsNullOrEmpty(shotPath);
            _autoConnect = engine.Settings != null && engine.Settings.GetInt("auto_connect", 0) == 1;
            // Shows the prompt on the status line until a connect is tried.
            if (connectAction != null && !_autoConnect) engine.Status = "press CONNECT";
            _alarmSound = engine.Settings != null && engine.Settings.GetInt("alarm_sound", 0) == 1;
            // Set before any tile is made, so every tile's units caption comes out in the chosen
            // system.
            DisplayUnits.Use(engine.Settings != null ? engine.Settings.Get("units", "imperial") : "imperial");
            Text = AppVersion.Text + (engine.Simulated ? " - SIMULATOR" : "");
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Skin.Bg;
            ForeColor = Skin.Text;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            // Sets the factor every Skin.S size below is computed with. At 144 DPI the factor is
            // 1.5.
            using (Graphics g = CreateGraphics()) Skin.Scale = g.DpiX / 96f; // the 1080p design, scaled to the screen
            MinimumSize = new Size(Skin.S(900), Skin.S(560));
            WindowState = FormWindowState.Maximized;

            _header = new Panel();
            _header.Dock = DockStyle.Top;
            // The header holds the masthead, the arc gauge, the status line and the page bar.
            _header.Height = Skin.S(250);
            _header.BackColor = Skin.Panel;
            // The status line is one thin grey line, docked to the bottom of the masthead.
            _status.Dock = DockStyle.Fill;
            _status.Font = new Font("Segoe UI", 10f);
            _status.ForeColor = Skin.Dim;
            _status.Padding = new Padding(Skin.S(12), Skin.S(9), 0, 0);
            _status.Dock = DockStyle.Bottom;
            _status.Height = Skin.S(34);
            _status.AutoEllipsis = true;
            _status.Padding = new Padding(Skin.S(18), Skin.S(7), Skin.S(18), 0);

            _masthead = new Masthead(engine.Simulated);
            // Without settings, the masthead keeps whatever name it was built with.
            if (engine.Settings != null) _masthead.CarName = engine.Settings.Get("car_name", "WRX STI");
            _masthead.Dock = DockStyle.Fill;
            _header.Controls.Add(_masthead);
            _rpmGauge.Dock = DockStyle.Bottom;
            _rpmGauge.Height = Skin.S(156);
            _header.Controls.Add(_rpmGauge);
            // A tap on the check-engine lamp opens CODES only when the button itself would, and
            // only when TapMayReadCodes allows it.
            _rpmGauge.LampClicked += which =>
            {
                if (which == "cel" && _codes.Enabled && TapMayReadCodes(_engine.Latest)) ShowCodes();
            };
            _header.Controls.Add(_status);
            // The page switcher must survive a resize, so it is NOT docked: it is anchored in the masthead's top right.
            _pageBar = new Panel();
            _pageBar.BackColor = Skin.Bg;
            _pageBar.Height = Skin.S(44);
            // Anchored top-right so it follows the header's right edge. PlacePageBar recomputes
            // its width and left edge on every header resize.
            _pageBar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _addPage.Click += (s, e) => AddPage();
            _pageMenu.Click += (s, e) => ShowPageMenu();
            _header.Controls.Add(_pageBar);
            // Brought in front of the masthead, which fills the header, so the tabs stay
            // clickable.
            _pageBar.BringToFront();
            Controls.Add(_header);
            Panel footer = new Panel();
            _footer = footer;
            footer.Dock = DockStyle.Bottom;
            footer.Height = Skin.S(78);
            footer.BackColor = Skin.Panel;
            // Only the starting rectangle: ArrangeFooter sets the real one on every footer resize.
            _rec.SetBounds(Skin.S(12), Skin.S(10), Skin.S(280), Skin.S(56));
            // One of the two, never both: they sit on the same rectangle and each hides while the other's on.
            _rec.Primary = true;
            _rec.Click += (s, e) => Toggle();
            _connect.Caption = "CONNECT";
            _connect.SetBounds(Skin.S(12), Skin.S(10), Skin.S(280), Skin.S(56));
            _connect.Primary = true;
            // Clearing _noAutoConnect lets MaybeRetry resume after a manual CONNECT that follows a
            // Disconnect.
            _connect.Click += (s, e) => { _noAutoConnect = false; TryConnect(); };
            // With a connect action, CONNECT shows first and OnConnected swaps in RECORD once the
            // car is up.
            _connect.Visible = connectAction != null;
            _rec.Visible = connectAction == null;
            footer.Controls.Add(_connect);
            _codes.Caption = "CODES";
            _codes.SetBounds(Skin.S(302), Skin.S(10), Skin.S(120), Skin.S(56));
            _codes.Click += (s, e) => ShowCodes();
            // With a connect action, CODES waits for OnConnected to enable it.
            _codes.Enabled = connectAction == null;
            footer.Controls.Add(_codes);

            _logs.Caption = "LOGS";
            _logs.SetBounds(Skin.S(432), Skin.S(10), Skin.S(120), Skin.S(56));
            _logs.Click += (s, e) => ShowLogs();
            footer.Controls.Add(_logs);
            _diag.Caption = "DIAG";
            _diag.SetBounds(Skin.S(562), Skin.S(10), Skin.S(120), Skin.S(56));
            _diag.Click += (s, e) => ShowDiag();
            footer.Controls.Add(_diag);
            _gps.Caption = "GPS";
            _gps.SetBounds(Skin.S(692), Skin.S(10), Skin.S(110), Skin.S(56));
            _gps.Click += (s, e) => ToggleGps();
            footer.Controls.Add(_gps);
            _disconnect.Caption = "DISCONNECT";
            _disconnect.Click += (s, e) => Disconnect();
            _disconnect.Visible = false;
            footer.Controls.Add(_disconnect);
            // The shift light setting.
            _shiftDown.Caption = "-";
            _shiftDown.SetBounds(Skin.S(816), Skin.S(10), Skin.S(56), Skin.S(56));
            // SetShift clamps, so pressing minus at 1000 rpm stays at 1000.
            _shiftDown.Click += (s, e) => SetShift(_engine.ShiftRpm - 100);
            _shift.SetBounds(Skin.S(876), Skin.S(10), Skin.S(190), Skin.S(56));
            _shift.Click += (s, e) => EditShift();
            _shiftUp.Caption = "+";
            _shiftUp.SetBounds(Skin.S(1070), Skin.S(10), Skin.S(56), Skin.S(56));
            _shiftUp.Click += (s, e) => SetShift(_engine.ShiftRpm + 100);
            footer.Controls.Add(_shiftDown);
            footer.Controls.Add(_shift);
            footer.Controls.Add(_shiftUp);
            // Clamps the starting value to the same 1000 to 9000 range SetShift uses, so a stored
            // value outside it is never shown.
            _engine.ShiftRpm = Math.Max(1000, Math.Min(9000, _engine.ShiftRpm));
            ShowShift();
            // Stretches to the footer's right edge: the record clock and the file are small and grey.
            _recInfo.SetBounds(Skin.S(1144), Skin.S(10), Skin.S(1100), Skin.S(56));
            _recInfo.Font = new Font("Segoe UI", 9.5f);
            _recInfo.ForeColor = Skin.Dim;
            footer.Controls.Add(_rec);
            _recInfo.AutoEllipsis = true;
            _recInfo.TextAlign = ContentAlignment.MiddleLeft;
            footer.Controls.Add(_recInfo);
            // Keeps the buttons and the record line in one or two rows as the width changes.
            footer.Resize += (s, e) => ArrangeFooter(footer);
            Controls.Add(footer);
            // One call now, because no Resize may fire before the first paint.
            ArrangeFooter(footer);

            _replayBar.Visible = false;
            _replayBar.ApplyScale();
            // Leaving the replay is handled by ExitReplay, which puts the live GPS and buttons
            // back.
            _replayBar.ExitClicked += (s, e) => ExitReplay();
            Controls.Add(_replayBar);

            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Fill;
            flow.AutoScroll = true;
            flow.BackColor = Skin.Bg;
            flow.Padding = new Padding(Skin.S(8));
            Controls.Add(flow);
            // Dock fills in the reverse of the order controls are added, so the filling panel must be first in
            // the child order: otherwise it takes the whole client area behind the footer and the masthead.
            Controls.SetChildIndex(flow, 0);
            Controls.SetChildIndex(_replayBar, 1);
            Controls.SetChildIndex(_header, 2);
            Controls.SetChildIndex(footer, 3);

            // PERF fills the same area as the board and is hidden until its tab is chosen.
            // ShowPage and SetSection switch between the two.
            _perf = new PerfView(engine);
            _perf.Dock = DockStyle.Fill;
            _perf.Visible = false;
            // Abandons the run the meter is timing, then redraws PERF with nothing in progress.
            _perf.Discard.Click += (s, e) =>
            {
                if (_engine.Perf != null) _engine.Perf.Abandon();
                RefreshPerf();
            };
            // The question names the bests file of the meter's kind: replay, simulator or the car.
            // The bests are reset only on Yes.
            _perf.ResetBests.Click += (s, e) =>
            {
                PerfMeter meter = _engine.Perf;
                if (meter == null) return;
                string question = meter.Kind == "replay" ? "Forget every best of the replays (perf-replay.txt)?\n\nThe car's own bests are not touched."
                    : meter.Kind == "sim" ? "Forget every best of the simulator (perf-sim.txt)?"
                    : "Forget every best performance number of the car (perf.txt)?";
                if (Confirm(question)) { meter.ResetBests(); RefreshPerf(); }
            };
            Controls.Add(_perf);
            // Index 1 puts PERF next to the board in the fill position, ahead of the edge panels
            // that dock first.
            Controls.SetChildIndex(_perf, 1);

            // The section strip: LOG / TUNE / LISTEN, a note, the alarm and the help button.
            _strip.BackColor = Skin.Panel;
            _strip.Dock = DockStyle.Top;
            _strip.Height = Skin.S(32);
            _logTab.Caption = "LOG";
            _logTab.Primary = true;
            _logTab.SetBounds(Skin.S(8), Skin.S(3), Skin.S(90), Skin.S(26));
            _logTab.Click += (s, e) => SetSection("log");
            _tuneTab.Caption = "TUNE (LOCKED)";
            _tuneTab.SetBounds(Skin.S(102), Skin.S(3), Skin.S(90), Skin.S(26));
            _tuneTab.Click += (s, e) => SetSection("tune");
            _listenTab.Caption = "LISTEN";
            _listenTab.SetBounds(Skin.S(196), Skin.S(3), Skin.S(90), Skin.S(26));
            _listenTab.Click += (s, e) => SetSection("listen");
            _stripNote.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _stripNote.ForeColor = Skin.Dim;
            _stripNote.TextAlign = ContentAlignment.MiddleLeft;
            _stripNote.AutoEllipsis = true;
            _stripNote.SetBounds(Skin.S(304), 0, Skin.S(900), Skin.S(32));
            _helpBtn.Caption = "?";
            _helpBtn.Click += (s, e) => ToggleHelp();
            _alarm.Visible = false;
            _alarm.Click += (s, e) => AlarmTapped();
            _strip.Controls.Add(_logTab);
            _strip.Controls.Add(_tuneTab);
            _strip.Controls.Add(_listenTab);
            _strip.Controls.Add(_stripNote);
            _strip.Controls.Add(_helpBtn);
            _strip.Controls.Add(_alarm);
            _strip.Resize += (s, e) =>
            {
                // The help button sits 44 scaled pixels in from the strip's right edge. PlaceAlarm
                // places the alarm strip against its Left, so the button must be placed first.
                _helpBtn.SetBounds(_strip.ClientSize.Width - Skin.S(44), Skin.S(3), Skin.S(36), Skin.S(26));
                PlaceAlarm();
            };
            Controls.Add(_strip);
            // The strip goes to the last child index, so it docks first and takes the top edge.
            // The menu bar is moved there next and so ends up above it.
            Controls.SetChildIndex(_strip, Controls.Count - 1);
            BuildMenuBar();
            Controls.Add(_menuBar);
            Controls.SetChildIndex(_menuBar, Controls.Count - 1);
            // From here on, KeepDockOrder checks and repairs the order of the edge panels on every
            // layout.
            _panelsBuilt = true;

            // Every public parameter is added first. The raw parameters listed in Supersedes are
            // added after them, so a standard twin can be looked up by its own key.
            foreach (ParamDef p in ParamSet.All) _byKey[p.Key] = p;
            foreach (ParamDef p in Params.Raw)
                if (Array.IndexOf(ParamsExt.Supersedes, p.Key) >= 0) _byKey[p.Key] = p;

            _flow = flow;
            // The headline tiles get fixed captions. A tile whose parameter is not supported
            // starts disabled and shows "n/a".
            foreach (string k in HERO) Add(k, k == "boost" ? "Boost / manifold" : k == "af_ratio1" ? "ECU air / fuel" : "Engine speed", _byKey[k].Units, true, !_byKey[k].Supported);
            // The wideband tile always starts enabled. Repaint greys it each frame when the sample
            // has no valid AFR.
            Add("afr", "Wideband", "AFR", true, false);
            foreach (string k in KNOCK) Add(k, k == "dam_ext" ? "DAM / advance multiplier" : _byKey[k].Label, _byKey[k].Units, true, !_byKey[k].Supported);
            // Standard twins start small and disabled. OnConnected enables one only while the
            // active decoder polls it.
            foreach (string k in StandardTwins()) Add(k, _byKey[k].Label, _byKey[k].Units, false, true);
            // The rest of the parameters, skipping the ones the HERO and KNOCK loops already made.
            foreach (ParamDef d in ParamSet.All)
                if (!Array.Exists(HERO, h => h == d.Key) && !Array.Exists(KNOCK, h => h == d.Key))
                    Add(d.Key, d.Label, d.Units, false, !d.Supported);
            foreach (DerivedDef d in Params.Derived) Add(d.Key, d.Label, d.Units, false, false);
            string gpsLabel, gpsUnits;
            for (int i = 0; i < LogSet.GpsColumns.GetLength(0); i++)
            { GpsLabel(i, out gpsLabel, out gpsUnits); Add(LogSet.GpsColumns[i,0], gpsLabel, gpsUnits, false, false); }
            // Aux tiles start disabled when no aux instrument is attached.
            foreach (AuxChannel ch in AuxDefs.Current)
                Add(ch.Key, ch.Display, ch.Units, false, engine.Aux == null);
            // A fixed ethanol tile is added only when no aux channel's key already starts with
            // "ethanol", so the two never compete.
            bool ethanolTile = false; foreach (string k in _tiles.Keys) if (k.StartsWith("ethanol")) ethanolTile = true;
            if (!ethanolTile) Add("ethanol", "Ethanol content", "%", false, true);
            Add("da", "Density altitude", "ft", false, false);
            Add("lambda", "Wideband lambda", "lambda", false, false);
            // One heading per board of four shown tiles, picked by Rebuild as _sections[i / 4].
            _sections = new Label[] { MakeSection("01   /   BOARD", Skin.Cyan), MakeSection("02   /   BOARD", Skin.Pink), MakeSection("03   /   CHANNELS", Skin.Dim) };
            // Must follow every Add, because LoadOrder keeps only the keys that have a tile.
            LoadOrder();
            Rebuild();
            // The tiles are sized from the board's width, so every resize lays out whichever board
            // is on show.
            flow.Resize += (s, e) => Relayout();
            LoadPages();
            BuildPageBar();
            _header.Resize += (s, e) => PlacePageBar();
            {
                // Only a saved user page in range is restored. 0 is MAIN already, and a page
                // deleted since then falls back to MAIN.
                int saved = engine.Settings != null ? engine.Settings.GetInt("page", 0) : 0;
                if (saved > 0 && saved <= LastPage) ShowPage(saved);
                // StartSection, when set, wins over the saved section. Anything other than tune or
                // listen stays on LOG.
                string start = StartSection ?? (engine.Settings != null ? engine.Settings.Get("section", "log") : "log");
                if (start == "tune") SetSection("tune");
                else if (start == "listen") SetSection("listen");
                // Null problem lists become empty arrays, so NoticeText and TakeNotices can read
                // Length without a check.
                _ruleProblems = DangerRule.Problems ?? new string[0]; _paramProblems = ParamsExt.Problems ?? new string[0];
                Gear.EnsureLoaded(); _gearProblem = Gear.LoadError;
            }
            _timer.Interval = 66; // ~15 Hz
            _timer.Tick += (s, e) => Tick();
            _timer.Start();
            // Waits for Shown, so the window is on screen before the first connect attempt starts.
            if (connectAction != null && _autoConnect) Shown += (s, e) => TryConnect();
            KeyDown += OnKey;
            KeyUp += OnKeyReleased;
            // A key released while another window has focus never raises KeyUp here, so the held
            // set is cleared when focus leaves.
            Deactivate += (s, e) => _keysDown.Clear();
            FormClosing += (s, e) =>
            {
                // Only a close the user started asks. No cancels and keeps recording. A screenshot
                // close and a system shutdown go straight through.
                if (e.CloseReason == CloseReason.UserClosing && !_shotClosing && _engine.Recording)
                    if (!Confirm("A recording is running (" + Path.GetFileName(_engine.CsvPath) + ", " + _engine.RowCount + " rows)." + Environment.NewLine + Environment.NewLine + "Close RPM Tuner Log and end the recording here?" + Environment.NewLine + Environment.NewLine + "Yes closes: what has been recorded is kept. No goes back, still recording.")) { e.Cancel = true; return; }
                // The same question for a LISTEN recording, checked after the LOG one.
                if (e.CloseReason == CloseReason.UserClosing && !_shotClosing && _listen != null && _listen.Recording)
                    if (!Confirm("A LISTEN recording is running (" + Path.GetFileName(_listen.CsvPath) + ", " + _listen.Rows + " rows)." + Environment.NewLine + Environment.NewLine + "Close RPM Tuner Log and end the recording here?" + Environment.NewLine + Environment.NewLine + "Yes closes: what has been recorded is kept. No goes back, still recording.")) e.Cancel = true;
            };
            FormClosed += (s, e) =>
            {
                // Stops further Ticks before the session and the menu are disposed.
                _timer.Dispose();
                // A failure while disposing LISTEN is swallowed so the settings still get flushed.
                if (_listen != null) { try { _listen.Dispose(); } catch { } }
                if (_menu != null) { _menu.Dispose(); _menu = null; }
                // Flushed last, after everything else is torn down.
                if (_engine.Settings != null) _engine.Settings.Flush();
            };

            // The screenshot sequence runs on its own timer in stages. The first tick may open
            // something, later ticks wait for it, and the last one captures the window and closes
            // it.
            if (!string.IsNullOrEmpty(shotPath))
            {
                System.Windows.Forms.Timer shot = new System.Windows.Forms.Timer();
                shot.Interval = ShotDelayMs;
                int stage = 0;                       // 0 = main, 1 = the window, 2 = clicked
                LogsForm logsWin = null;
                DiagForm diagWin = null;
                shot.Tick += (s, e) =>
                {
                    // The first tick with ShotOpen set performs the opening action, moves to stage
                    // 1 and re-arms the timer. Without ShotOpen the capture happens on the first
                    // tick.
                    if (ShotOpen != null && stage == 0)
                    {
                        stage = 1;
                        // Shows the first user page when there is one, else MAIN, then opens its
                        // menu.
                        if (ShotOpen == "pagemenu") { ShowPage(_pages.Count > 0 ? PageFirstUser : PageMain); ShowPageMenu(); shot.Interval = ShotDelayMs; return; }
                        if (ShotOpen == "loghelp") { ToggleHelp(); shot.Interval = ShotDelayMs; return; }
                        // "listenrec" re-arms after one second so the next tick can start the
                        // recording.
                        if (ShotOpen == "listen" || ShotOpen == "listenrec") { SetSection("listen"); _listenPanel.ToggleListen(); shot.Interval = ShotOpen == "listenrec" ? 1000 : ShotDelayMs; return; }
                        if (ShotOpen.StartsWith("tune")) { SetSection("tune"); shot.Interval = ShotDelayMs; return; }
                        // "page" is followed by a tab index, as in "page2". A suffix that is not a
                        // number leaves the page as it is.
                        if (ShotOpen.StartsWith("page")) { int pg; if (int.TryParse(ShotOpen.Substring(4), out pg)) { ShowPage(pg); } shot.Interval = ShotDelayMs; return; }
                        if (ShotOpen == "replayexit") { ExitReplay(); shot.Interval = ShotDelayMs; return; }
                        if (ShotOpen == "full") { SetFullscreen(true); shot.Interval = ShotDelayMs; return; }
                        if (ShotOpen == "logcolumns") { new LogColumnsForm(_engine, _engine.LogColumns).Show(this); shot.Interval = ShotDelayMs; return; }
                        if (ShotOpen == "diagscan") { diagWin = new DiagForm(_engine); diagWin.Show(this); diagWin.SelectToolForShot("scan"); shot.Interval = ShotDelayMs; return; }
                        if (ShotOpen == "diaghunt") { diagWin = new DiagForm(_engine); diagWin.Show(this); diagWin.SelectToolForShot("hunt"); shot.Interval = ShotDelayMs; return; }
                        if (ShotOpen.StartsWith("diag")) { diagWin = new DiagForm(_engine); diagWin.Show(this); diagWin.StartSiDrive(); shot.Interval = ShotOpen == "diagdone" ? 1000 : ShotDelayMs; return; }
                        // Any other ShotOpen value opens the logs window. "view" then opens its
                        // first file on the next tick.
                        logsWin = new LogsForm(_engine);
                        logsWin.Show(this);
                        shot.Interval = 1500;                 // let the window paint the empty state first
                        return;
                    }
                    if (ShotOpen == "view" && stage == 1) { stage = 2; logsWin.OpenFirstForShot(); shot.Interval = 2500; return; }
                    if (ShotOpen == "listenrec" && stage == 1) { stage = 2; _listenPanel.ToggleRecord(); shot.Interval = ShotDelayMs; return; }
                    // Polls every second until the DIAG run has finished, then uses its result and
                    // captures 800 ms later.
                    if (ShotOpen == "diagdone" && stage == 1)
                    {
                        if (!diagWin.Finished) { shot.Interval = 1000; return; }   // wait on the result, not a guess at its length
                        stage = 2;
                        diagWin.UseResult();
                        shot.Interval = 800; return;
                    }
                    // A flashing danger or shift light has to be captured in its ON phase.
                    if (_engine.ShiftNow || AnyDanger()) { if (!Tile.FlashOn) { shot.Interval = 40; return; } }
                    // The timer stops before the capture, so no later tick can capture again.
                    shot.Stop();
                    try { Grab(shotPath); }
                    catch (Exception ex) { Console.WriteLine("shot failed: " + ex.Message); }
                    _shotClosing = true;   // the capture is made, whatever happens next
                    Close();
                };
                shot.Start();
            }
        }

        /// <summary>Captures the window's screen area to a PNG.</summary>
        void Grab(string path)
        {
            // Bounds is the whole window in screen coordinates. CopyFromScreen takes whatever is
            // on screen there, including any window on top of it.
            Rectangle r = Bounds;
            using (Bitmap bmp = new Bitmap(r.Width, r.Height)) using (Graphics g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        // ---------------------------------------------------------------- tiles ---

        /// <summary>The low and high end of a tile's bar.</summary>
        static void Range(Tile t, string key)
        {
            double lo = 0, hi = 0; double[] cust;
            // A custom range from the settings always wins over the built-in table.
            if (ParamsExt.CustomRange.TryGetValue(key, out cust)) { t.Low = cust[0]; t.High = cust[1]; return; }
            // The low and high ends are raw values. A key not listed leaves both at 0, and the aux
            // fallback below handles that.
            switch (key)
            {
                case "rpm": hi = 8000; break;
                case "boost": case "boost_ext": case "boost_corr": lo = -15; hi = 30; break;
                case "afr": case "af_ratio1": lo = 8.0; hi = 22.0; break;
                case "dam_ext": hi = 1.0; break;
                case "coolant": lo = 100; hi = 250; break;
                case "intake_temp": lo = 32; hi = 212; break;
                case "tps": case "accel_pos": case "inj_duty": case "wgdc": hi = 100; break;
                case "maf": hi = 300; break;
                case "map": case "map_ext": hi = 45; break;
                case "speed": hi = 160; break;
                case "calc_load": case "load_ext": hi = 3; break;
                case "ign_timing": lo = -5; hi = 40; break;
                case "fuel_psi": case "fuel_psi_f": case "fuel_press": hi = 80; break;
                case "baro": lo = 10; hi = 16; break;
                case "da": lo = -3000; hi = 8000; break;
                case "ethanol": hi = 100; break;
                case "maf_v": case "tgv_l": case "tgv_r": hi = 5.0; break;
                case "req_torque": hi = 400; break;
                case "tgv_ratio": hi = 1.0; break;
                case "idle_air": hi = 20; break;
                case "avcs_in_l": case "avcs_in_r": case "avcs_ex_l": case "avcs_ex_r": hi = 50; break;
                case "af_corr1": case "af_learn1": case "af_trims_total": lo = -25; hi = 25; break;
                case "inj_pw": hi = 20; break;
                case "gear": case "gear_ecu": hi = 6; break;
                case "sidrive": hi = 3; break;   // 1 = I, 2 = S, 3 = S#
                case "gps_speed": hi = 160; break;
                case "gps_acc": hi = 5.0; break;
                case "gps_sats": hi = 20; break;
                case "gps_alt": hi = 3000; break;
                case "gps_head": hi = 360; break;
            }
            // Logged channels the list above does not know about fall back to their own definition,
            // so a new aux channel does not inherit a "0..0" bar.
            if (hi <= lo)
            {
                // A key that is neither listed nor an aux channel keeps 0..0.
                AuxChannel ch = AuxDefs.Find(key);
                if (ch != null) { lo = ch.Lo; hi = ch.Hi; }
            }
            t.Low = lo; t.High = hi;
        }

        /// <param name="big">Whether this tile is a headline figure.</param>
        Tile Add(string key, string caption, string units, bool big, bool disabled)
        {
            // Shared by every MAIN tile: accent, range, caption, units, disabled state and the
            // three drag handlers.
            Tile t = new Tile(big);
            t.Key = key;
            t.Accent = DefaultAccent(key);
            Range(t, key);
            t.Caption = caption;
            t.SetUnits(units);
            t.Disabled = disabled;
            // A disabled tile shows "n/a" until OnConnected or Repaint decides otherwise.
            if (disabled) t.Value = "n/a";
            t.MouseDown += TileMouseDown;
            t.MouseMove += TileMouseMove;
            t.MouseUp += TileMouseUp;
            // Adding the same key twice replaces the first tile in the dictionary, which is why
            // the ethanol tile is guarded by a check.
            _tiles[key] = t;
            return t;
        }

        /// <summary>The label and units for a GPS column: the GPS key table, else the column's own
        /// "name (units)" text, else the raw column name.</summary>
        static void GpsLabel(int i, out string label, out string units)
        {
            // Column 0 is the key and column 1 the text of the log column.
            string key = LogSet.GpsColumns[i, 0];
            string col = LogSet.GpsColumns[i, 1];
            for (int k = 0; k < GpsKeys.Keys.GetLength(0); k++)
                if (GpsKeys.Keys[k, 0] == key) { label = GpsKeys.Keys[k, 1]; units = GpsKeys.Keys[k, 2]; return; }
            // Example: "Speed (km/h)" has " (" at index 5. The label is "Speed", and the units
            // start at index 7 and are 12 - 5 - 3 = 4 characters long: "km/h".
            int cut = col.LastIndexOf(" (");
            if (cut > 0 && col.EndsWith(")")) { label = col.Substring(0, cut); units = col.Substring(cut + 2, col.Length - cut - 3); return; }
            label = col; units = "";
        }

        /// <summary>
        /// The same small bold heading is used for board titles, empty-page notes and group
        /// headers. Its width comes from LayoutTiles or LayoutPage.
        /// </summary>
        Label MakeSection(string title, Color color)
        {
            Label s = new Label();
            s.Text = title;
            s.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            s.ForeColor = color;
            s.Height = Skin.S(27);
            s.TextAlign = ContentAlignment.MiddleLeft;
            s.Margin = new Padding(Skin.S(5), Skin.S(3), 0, 0);
            return s;
        }

        /// <summary>Every raw parameter that has a standard twin it could disagree with.</summary>
        static List<string> StandardTwins()
        {
            // Sorted with the ordinal comparer, so the twins come in the same order on every
            // machine and every run.
            List<string> keys = new List<string>();
            foreach (ParamDef p in Params.Raw)
                if (Array.IndexOf(ParamsExt.Supersedes, p.Key) >= 0) keys.Add(p.Key);
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        /// <summary>True when key is among what the active decoder polls.</summary>
        bool Polled(string key)
        {
            // With no decoder yet, nothing counts as polled, and every twin stays disabled.
            Decoder d = _engine.Decoder;
            if (d == null) return false;
            foreach (ParamDef p in d.Active) if (p.Key == key) return true;
            return false;
        }

        /// <summary>
        /// Follows the constructor's tile order: HERO, afr, KNOCK, twins, parameters, derived, aux,
        /// ethanol, da, lambda, and GPS last.
        /// </summary>
        List<string> DefaultOrder()
        {
            List<string> order = new List<string>();
            foreach (string k in HERO) order.Add(k);
            order.Add("afr");
            foreach (string k in KNOCK) order.Add(k);
            foreach (string k in StandardTwins()) order.Add(k);
            foreach (ParamDef p in ParamSet.All)
                if (!order.Contains(p.Key)) order.Add(p.Key);
            foreach (DerivedDef d in Params.Derived)
                order.Add(d.Key);
            foreach (AuxChannel ch in AuxDefs.Current) order.Add(ch.Key);
            bool hasEthanol = order.Exists(k => k.StartsWith("ethanol"));
            if (!hasEthanol) order.Add("ethanol");
            order.Add("da"); order.Add("lambda");
            for (int i = 0; i < LogSet.GpsColumns.GetLength(0); i++) order.Add(LogSet.GpsColumns[i, 0]);
            return order;
        }

        static string LayoutPath { get { return Paths.Data("layout.txt"); } }

        /// <summary>Reads data\layout.txt: one key per line, in display order. Unknown keys are dropped,
        /// and anything new is appended in its default place.</summary>
        void LoadOrder()
        {
            // Starts from an empty list, so a failed read leaves only what the default order adds
            // below.
            _order = new List<string>();
            try
            {
                if (File.Exists(LayoutPath))
                    foreach (string raw in File.ReadAllLines(LayoutPath))
                    {
                        string k = raw.Trim();
                        for (int i = 0; i < RENAMED.GetLength(0); i++) if (k == RENAMED[i,0]) k = RENAMED[i,1];   // an older name
                        // A key with no tile, and a repeat of a key already seen, are dropped.
                        if (_tiles.ContainsKey(k) && !_order.Contains(k)) _order.Add(k);
                    }
            }
            catch { /* fall through to the default order */ }
            foreach (string k in DefaultOrder())
            {
                if (_order.Contains(k)) continue;
                int at = -1;
                // Example: when fuel_press is missing from the file and fuel_psi is at index 5,
                // fuel_press goes to index 6. A partner that is not in the order appends the key
                // at the end.
                for (int i = 0; i < STANDARD_FOR.GetLength(0); i++) if (STANDARD_FOR[i,0] == k) at = _order.IndexOf(STANDARD_FOR[i,1]);
                if (at >= 0) _order.Insert(at + 1, k);          // a standard reading sits beside the channel it stands for
                else _order.Add(k);
            }
        }

        /// <summary>
        /// Written after every drag and reset, so the order survives a crash.
        /// </summary>
        void SaveOrder() { SafeFile.WriteLines(LayoutPath, _order); }

        void ResetOrder()
        {
            // Refused unless the user answers Yes. No is the default.
            if (!Confirm("Put every tile on MAIN back in its default order?" + Environment.NewLine + Environment.NewLine +
                         "The order you dragged them into is kept in a dated copy of layout.txt.")) return;
            try
            {
                if (File.Exists(LayoutPath))
                    File.Copy(LayoutPath, Paths.Data("layout.before-reset-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt"), false);
            }
            catch (Exception ex) { _engine.Log("could not keep a copy of layout.txt: " + ex.Message); }
            // Replaces the whole order, including the keys not shown now.
            _order = DefaultOrder();
            SaveOrder();
            Rebuild();
        }

        /// <summary>Show the tiles whose keys are being logged, in stored order.</summary>
        void Rebuild()
        {
            // Only the keys being logged, in _order's sequence. In a replay that means the
            // recording's channels.
            HashSet<string> logged = LoggedKeys();
            List<string> show = new List<string>();
            foreach (string k in _order) if (logged.Contains(k) && _tiles.ContainsKey(k)) show.Add(k);
            _flow.SuspendLayout();
            _flow.Controls.Clear();
            for (int i = 0; i < show.Count; i++)
            {
                // Puts a heading before the shown tiles 0, 4 and 8. With ten shown tiles: 01
                // before the first, 02 before the fifth, 03 before the ninth, and no more headings
                // after that.
                if (i == 0 || i == 4 || i == 8) { Label sec = _sections[i / 4]; _flow.Controls.Add(sec); _flow.SetFlowBreak(sec, true); }
                Tile t = _tiles[show[i]];
                _flow.Controls.Add(t);
                _flow.SetFlowBreak(t, i == 3 || i == 7);   // let the next board start a new row
            }
            if (show.Count == 0)
            {
                // Nothing ticked is a state to say something about, not an empty window.
                if (_nothingLogged == null)
                {
                    _nothingLogged = new Label();
                    _nothingLogged.Text = "Nothing is ticked in LOGS > LOG COLUMNS, so there is nothing to show here.";
                    _nothingLogged.ForeColor = Skin.Dim;
                    _nothingLogged.Font = new Font("Segoe UI", 11f);
                    _nothingLogged.Height = Skin.S(48);
                    _nothingLogged.TextAlign = ContentAlignment.MiddleLeft;
                    _nothingLogged.Margin = new Padding(Skin.S(5), Skin.S(12), 0, 0);
                }
                // The same label is reused on every empty rebuild. Clearing the board's controls
                // above removes it from the board without disposing it.
                _flow.Controls.Add(_nothingLogged);
            }
            _flow.ResumeLayout();
            // Sizes are applied after layout resumes, which also makes the first eight shown tiles
            // the big, every-tick ones.
            LayoutTiles(_flow);
        }

        /// <summary>The keys the tiles should show. A replay shows what the recording holds, because the
        /// ECU's log plan is not what was captured in it.</summary>
        HashSet<string> LoggedKeys()
        {
            // In a replay, the file's channels are the answer, and the log-column choices are not
            // looked at.
            HashSet<string> keys = new HashSet<string>();
            ReplaySource rs = _engine.Replay;
            if (rs != null)
            {
                foreach (string c in rs.Channels) keys.Add(c);
                return keys;
            }
            foreach (KeyValuePair<string, string> col in LogSet.Recordable(_engine))
                if (_engine.LogColumns == null || _engine.LogColumns.On(col.Key)) keys.Add(col.Key);
            return keys;
        }

        /// <summary>Resizes whichever board is on the screen now.</summary>
        void Relayout()
        {
            // PERF sizes itself, so only MAIN and the user pages are laid out here.
            if (_page == PageMain) LayoutTiles(_flow);
            else if (_page != PagePerf) LayoutPage();
        }

        // -------------------------------------------------------------- pages ---

        /// <summary>Reads data\pages.txt. A file that exists but cannot be read is not the same as there being
        /// no pages: the second would let the first be replaced by what is on screen, losing a created page.</summary>
        void LoadPages()
        {
            // Per-entry problems are logged. An exception reading the whole file leaves the
            // session with no pages of its own.
            List<string> problems = new List<string>();
            try { _pages = Pages.Load(Pages.PathOf, problems); }
            catch (Exception ex) { _pages = new List<PageSpec>(); _pagesUnread = ex.Message; _engine.Log("pages.txt could not be read (" + ex.Message + ") - no pages of your own this session, and none will be saved over it"); }
            foreach (string p in problems) _engine.Log(p);
        }

        void SavePages()
        {
            // While pages.txt is unread, nothing is saved. Only the first attempt shows the box;
            // later ones return silently.
            if (_pagesUnread != null)
            {
                if (_pagesSaid) return;
                _pagesSaid = true;
                MessageBox.Show(this, "pages.txt could not be read when the app started:\n" + _pagesUnread +
                    "\n\nPages are not saved in this session: saving would replace that file with what is on screen now.\nClose the app, put the file right, and start again.",
                    "RPM Tuner Log", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Pages.Save(Pages.PathOf, _pages);
        }

        void PageChanged()
        {
            SavePages();
            PageSpec cur = CurrentPage;
            if (cur != null) BuildPage(cur);
        }

        void BuildPageBar()
        {
            // Every tab is made again from _pages, so names, order and the highlighted tab always
            // match the data.
            _pageBar.SuspendLayout();
            _pageBar.Controls.Clear();
            _tabs.Clear();
            for (int i = 0; i <= LastPage; i++)
            {
                // Copied per iteration so each click handler keeps its own index.
                int idx = i;
                BigButton b = new BigButton();
                b.Caption = i == PageMain ? "MAIN" : i == PagePerf ? "PERF" : _pages[i - PageFirstUser].Name.ToUpperInvariant();
                b.Primary = i == _page;
                b.Click += (s, e) => ShowPage(idx);
                // A right click on a user tab opens that page and its menu. MAIN and PERF ignore
                // it.
                b.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right && idx >= PageFirstUser) { ShowPage(idx); ShowPageMenu(); } };
                _pageBar.Controls.Add(b);
                _tabs.Add(b);
            }
            _addPage.Caption = "+ PAGE";
            _pageBar.Controls.Add(_addPage);
            _pageMenu.Caption = "...";
            _pageBar.Controls.Add(_pageMenu);
            _pageBar.ResumeLayout();
            PlacePageBar();
        }

        void PlacePageBar()
        {
            // MAIN and PERF are fixed width; the user's tabs shrink when the row runs out of room.
            int h = Skin.S(2), bh = Skin.S(40), gap = Skin.S(8), wFixed = Skin.S(100), wWant = Skin.S(150), wPlus = Skin.S(110), wDots = Skin.S(64), minLeft = Skin.S(220), rightGap = Skin.S(18);
            int headerWidth = _pageBar.Parent != null ? _pageBar.Parent.ClientSize.Width : 0;
            int userTabs = Math.Max(0, _tabs.Count - PageFirstUser);
            if (headerWidth > 0 && userTabs > 0)
            {
                // At scale 1, MAIN, PERF, "+ PAGE" and "..." need 2 * 108 + 110 + 8 + 64 = 398. In
                // a 1400-wide header, room is 1400 - 18 - 220 - 398 = 764, so six tabs wanting 158
                // each get 764 / 6 - 8 = 119, and never less than 70.
                int need = PageFirstUser * (wFixed + gap) + wPlus + gap + wDots;       // MAIN + PERF, + PAGE, ...
                int room = headerWidth - rightGap - minLeft - need;                          // what the tabs may take
                if (userTabs * (wWant + gap) > room)
                    wWant = Math.Max(Skin.S(70), room / userTabs - gap);
            }
            int x = 0;
            for (int i = 0; i < _tabs.Count; i++)
            {
                _tabs[i].SetBounds(x, h, i < PageFirstUser ? wFixed : wWant, bh);
                x += _tabs[i].Width + gap;
            }
            _addPage.SetBounds(x, h, wPlus, bh);
            x += wPlus + gap;
            _pageMenu.SetBounds(x, h, wDots, bh);
            x += wDots;
            _pageBar.Width = x;
            _pageBar.Top = Skin.S(8);
            // The left edge never goes below minLeft, so a full row runs off the right side before
            // it covers the masthead's left side.
            if (headerWidth > 0) _pageBar.Left = Math.Max(minLeft, headerWidth - x - rightGap);
        }

        /// <summary>The last index the tab bar goes to.</summary>
        int LastPage { get { return PageFirstUser + _pages.Count - 1; } }
        /// <summary>The saved page for the current tab, or null on MAIN and PERF.</summary>
        PageSpec CurrentPage
        {
            get
            {
                int at = _page - PageFirstUser;
                // Null on MAIN and PERF, and for any index past the list.
                return at < 0 || at >= _pages.Count ? null : _pages[at];
            }
        }

        void ShowPage(int i)
        {
            // Out-of-range indexes are ignored, so a digit key beyond the last tab does nothing.
            if (i < 0 || i > LastPage) return;
            _page = i;
            BuildPageBar();
            // SetLater keeps the page for the next start without writing at once.
            if (_engine.Settings != null) _engine.Settings.SetLater("page", i);
            // The previous user page's tiles are disposed even when going to MAIN or PERF.
            ClearViews();
            _perf.Visible = i == PagePerf;
            _flow.Visible = i != PagePerf;
            if (i == PagePerf)
            {
                _perf.BringToFront();
                RefreshPerf();
                return;
            }
            _flow.BringToFront();
            if (i == PageMain) Rebuild();
            else BuildPage(_pages[i - PageFirstUser]);
            // Fills the new board straight away, without waiting for the next timer tick.
            RepaintNow();
        }

        void ClearViews()
        {
            // Disposing a control also removes it from the board's Controls.
            foreach (var v in _views) v.Value.Dispose();
            _views.Clear();
        }

        void BuildPage(PageSpec page)
        {
            _flow.SuspendLayout();
            _flow.Controls.Clear();
            ClearViews();
            // An empty page shows a hint line, not a blank board.
            if (page.Groups.Count == 0)
            {
                Label empty = MakeSection("THIS PAGE IS EMPTY   -   THE  ...  MENU BY THE TABS ADDS A GROUP, THEN GAUGES TO IT", Skin.Dim);
                _flow.Controls.Add(empty);
                _flow.SetFlowBreak(empty, true);
            }
            int n = 0;
            foreach (GroupSpec g in page.Groups)
            {
                // Group headers alternate cyan and pink, starting with cyan.
                Label head = MakeGroupHeader(n++, g);
                _flow.Controls.Add(head);
                _flow.SetFlowBreak(head, true);
                Tile last = null;
                foreach (GaugeSpec gs in g.Gauges)
                {
                    Tile t = MakeView(gs);
                    _flow.Controls.Add(t);
                    _views.Add(new KeyValuePair<GaugeSpec, Tile>(gs, t));
                    last = t;
                }
                // The break after a group's last gauge makes the next group's header start its own
                // row.
                if (last != null) _flow.SetFlowBreak(last, true);
            }
            _flow.ResumeLayout();
            LayoutPage();
        }

        Label MakeGroupHeader(int index, GroupSpec grp)
        {
            // Example: the second group named "Boost" reads "02   /   BOOST".
            string text = string.Format("{0:00}   /   {1}", index + 1, grp.Name.ToUpperInvariant());
            if (grp.Gauges.Count == 0) text += "   -   EMPTY: ADD GAUGES FROM THE  ...  MENU";
            return MakeSection(text, index % 2 == 0 ? Skin.Cyan : Skin.Pink);
        }

        /// <summary>The caption, units and availability of a gauge's reading.</summary>
        string LabelOf(string key, out string units, out bool disabled)
        {
            // Looks up in this order: afr, da, the GPS keys, aux channels, parameters, derived
            // values, ethanol. A key none of them knows shows disabled as "key (unknown)".
            units = ""; disabled = false;
            if (key == "afr") { units = "AFR"; return "Wideband"; }
            if (key == "da") { units = "ft"; return "Density altitude"; }
            for (int i = 0; i < GpsKeys.Keys.GetLength(0); i++)
                if (GpsKeys.Keys[i,0] == key) { units = GpsKeys.Keys[i,2]; disabled = _engine.Gps == null; return GpsKeys.Keys[i,1]; }
            AuxChannel ch = AuxDefs.Find(key);
            if (ch != null) { units = ch.Units; disabled = _engine.Aux == null; return ch.Display; }
            ParamDef d;
            // A parameter's availability follows Available: the file in a replay, polling for
            // twins, support otherwise.
            if (_byKey.TryGetValue(key, out d)) { units = d.Units; disabled = !Available(key, d); return d.Label; }
            foreach (DerivedDef d4 in Params.Derived) if (d4.Key == key) { units = d4.Units; return d4.Label; }
            if (key == "ethanol") { units = "%"; disabled = true; return "Ethanol content"; }
            disabled = true; return key + " (unknown)";
        }

        /// <summary>A tile for one saved gauge: chosen style and size, colour override applied.</summary>
        Tile MakeView(GaugeSpec gs)
        {
            string units; bool disabled;
            string label = LabelOf(gs.Key, out units, out disabled);
            bool big = gs.Size == "big";
            // Style "round" gets a dial, "bar" turns on the bar, and any other style is a plain
            // number tile.
            Tile t = gs.Style == "round" ? new DialTile(big) : new Tile(big);
            t.Key = gs.Key; t.Tag = gs;
            t.Caption = label; t.SetUnits(units);
            Range(t, gs.Key);
            // "auto" keeps the key's default accent. Any other colour also colours the number
            // itself.
            t.Accent = Pages.ColorOf(gs.Color, DefaultAccent(gs.Key));
            t.ColorValue = gs.Color != "auto";
            t.ShowBar = gs.Style == "bar";
            t.Disabled = disabled;
            if (disabled) t.Value = "n/a";
            t.MouseDown += TileMouseDown;
            t.MouseMove += TileMouseMove;
            // Page tiles share the drag start and move handlers with MAIN but release through
            // PageTileMouseUp, which moves specs, not keys.
            t.MouseUp += PageTileMouseUp;
            return t;
        }

        /// <summary>Size and width each gauge: big gauges four a row, the rest by the window's width.</summary>
        void LayoutPage()
        {
            // The scrollbar's width is always subtracted, so the scrollbar appearing does not
            // reflow the tiles.
            int width = _flow.ClientSize.Width - _flow.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - Skin.S(2);
            // Columns are the width over 185 scaled pixels, clamped to 4..8. At scale 1, a width
            // of 1500 gives 8 and 900 gives 4.
            int cols = Math.Max(4, Math.Min(8, width / Skin.S(185)));
            _flow.SuspendLayout();
            foreach (Control c in _flow.Controls)
            {
                Tile t = c as Tile;
                // Any label takes the full row.
                if (t == null) { c.Width = Math.Max(1, width - c.Margin.Horizontal); continue; }
                GaugeSpec gs = t.Tag as GaugeSpec;
                bool big = gs != null && gs.Size == "big";
                bool round = gs != null && gs.Style == "round";
                t.SetBig(big);
                // Big gauges go four to a row whatever the width. The others use the column count.
                t.Width = Math.Max(1, width / (big ? 4 : cols) - t.Margin.Horizontal);
                // Heights: a round gauge is 230 big or 160 small, any other big gauge 120, a small
                // bar 100, and the rest 78.
                t.Height = Skin.S(round ? (big ? 230 : 160) : (big ? 120 : gs != null && gs.Style == "bar" ? 100 : 78));
            }
            _flow.ResumeLayout();
        }

        // ------------------------------------------------------ repaint / poll ---

        void ShowIfCarried(string key, Sample s)
        {
            // Used on MAIN for aux, GPS and da tiles, whose availability is decided by each
            // sample, not by the connection.
            Tile t;
            if (!_tiles.TryGetValue(key, out t)) return;
            // A below-range reading counts as carried, so the tile stays enabled.
            if (ShowBelowRange(t, key, s)) return;
            bool carried = s.Values.ContainsKey(key);
            t.Disabled = !carried;
            if (!carried) t.Set("-");
        }

        /// <summary>Shows the instrument's 'below the measurable range' reading instead of a blank.</summary>
        static bool ShowBelowRange(Tile t, string key, Sample s)
        {
            // Only aux channels have a low end to show, so any other key falls through.
            if (s.BelowRange == null || !s.BelowRange.Contains(key)) return false;
            AuxChannel ch = AuxDefs.Find(key);
            if (ch == null) return false;
            t.Disabled = false;
            t.Reading = ch.Lo;                                // the low end of the bar
            t.Set("<" + DisplayUnits.EndLabel(key, ch.Lo));
            return true;
        }

        /// <summary>Paints one page tile from the latest sample: its number, its knock colour, its
        /// min/max line and the danger outline.</summary>
        void ApplyView(Tile t, Sample s, Dictionary<string, double> min, Dictionary<string, double> max,
                       HashSet<string> dangerNow, HashSet<string> dangerHeld, bool phaseChanged)
        {
            // The GPS, aux and da blocks return early when the sample lacks the key. Otherwise
            // everything falls through to the common number, min/max and danger steps.
            string key = t.Key;
            if (GpsKeys.Is(key))
            {
                bool got = s.Values.ContainsKey(key);
                t.Disabled = !got;
                if (!got) { t.Set("-"); return; }
            }
            if (AuxDefs.Is(key))
            {
                if (ShowBelowRange(t, key, s)) return;
                bool got = s.Values.ContainsKey(key);
                t.Disabled = !got;
                if (!got) { t.Set("-"); return; }
            }
            if (key == "da")
            {
                bool got = s.Values.ContainsKey("da");
                t.Disabled = !got;
                string cap = "Density altitude" + (string.IsNullOrEmpty(s.DaSource) ? "" : " / " + s.DaSource);
                if (t.Caption != cap) { t.Caption = cap; t.Invalidate(); }
                if (!got) { t.Set("-"); return; }
            }
            if (key == "afr")
            {
                t.Disabled = !s.AfrValid;
                t.Reading = s.AfrValid ? s.Afr : double.NaN;
                t.Set(s.AfrValid ? s.Afr.ToString("0.00") : "-");
                string cap = "Wideband" + (string.IsNullOrEmpty(s.AfrName) ? "" : " / " + s.AfrName);
                if (t.Caption != cap) { t.Caption = cap; t.Invalidate(); }
            }
            else
            {
                // A disabled tile keeps "n/a" and takes no number, min/max or danger from this
                // frame.
                if (t.Disabled) return;
                double v;
                if (!s.Values.TryGetValue(key, out v)) { Blank(t); }
                else
                {
                    t.Reading = v; t.Set(Fmt(v, key));
                    t.SetAlert(KnockAlert(key, v));
                }
            }
            // Runs for every tile that got this far, the wideband included.
            t.SetMinMax(MinMaxText(min, key), MinMaxText(max, key));
            t.SetDanger(dangerNow.Contains(key), dangerHeld.Contains(key));
            // On a phase change a danger tile is redrawn so its outline visibly flashes.
            if (t.Danger && phaseChanged) t.Invalidate();
        }

        static void Blank(Tile t) { t.Reading = double.NaN; t.Set("-"); t.SetAlert(false); }

        /// <summary>Knock feedback below -0.5, or the DAM below 0.95.</summary>
        static bool KnockAlert(string key, double v)
        {
            // Example: fbk at -0.7 alerts and at -0.5 does not. DAM at 0.94 alerts and at 0.95
            // does not. Every other key is false.
            if (key == "fine_knock" || key == "fbk" || key == "fkl_ext" || key == "fb_knock") return v < -0.5;
            return key == "dam_ext" && v < 0.95;
        }

        /// <summary>Finds a gauge and the group it lives in on the current page.</summary>
        bool FindSpec(GaugeSpec gs, out GroupSpec grp, out int idx)
        {
            // Only the current user page is searched. On MAIN or PERF this returns false.
            grp = null; idx = -1;
            PageSpec cur = CurrentPage;
            if (cur == null) return false;
            foreach (GroupSpec gr in cur.Groups)
            {
                int i = gr.Gauges.IndexOf(gs);
                if (i >= 0) { grp = gr; idx = i; return true; }
            }
            return false;
        }

        /// <summary>Move a into b's place, across groups if need be.</summary>
        void MoveSpec(GaugeSpec a, GaugeSpec b)
        {
            // Nothing is moved when either spec is missing, they are the same, or either one is
            // not on this page.
            if (a == null || b == null || ReferenceEquals(a, b)) return;
            GroupSpec ga, gb;
            int ia, ib;
            if (!FindSpec(a, out ga, out ia) || !FindSpec(b, out gb, out ib)) return;
            // Within a group, Reorder.Bump moves a to b's place. Across groups, a is taken out and
            // inserted at b's index, clamped to the group's count.
            if (ReferenceEquals(ga, gb)) Reorder.Bump(ga.Gauges, ia, ib);
            else { ga.Gauges.RemoveAt(ia); gb.Gauges.Insert(Math.Min(ib, gb.Gauges.Count), a); }
            PageChanged();
        }

        /// <summary>
        /// Example: "round" gives "Round". An empty string comes back unchanged.
        /// </summary>
        static string Cap(string s) { return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        bool Confirm(string text)
        {
            // No is the default button, so Enter alone never confirms.
            return MessageBox.Show(this, text, "RPM Tuner Log", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>Every channel a page can show, as the labels a person reads and the keys behind them.</summary>
        void AllGaugeChoices(out string[] labels, out string[] values)
        {
            // Two parallel lists: labels[i] is what Ask.Pick shows and values[i] is the key it
            // returns.
            List<string> l = new List<string>(), v = new List<string>();
            l.Add("Wideband   (afr)"); v.Add("afr");
            foreach (ParamDef d in ParamSet.All) { l.Add(WithUnits(d.Label, d.Key, d.Units) + "   (" + d.Key + ")" + (d.Supported ? "" : "   n/a on this ECU")); v.Add(d.Key); }
            // A twin is offered only while the decoder polls it.
            foreach (string key in StandardTwins()) if (Polled(key)) { ParamDef d = _byKey[key]; l.Add(WithUnits(d.Label, d.Key, d.Units) + "   (" + d.Key + ")"); v.Add(d.Key); }
            foreach (DerivedDef d in Params.Derived) { l.Add(WithUnits(d.Label, d.Key, d.Units) + "   (" + d.Key + ")"); v.Add(d.Key); }
            foreach (AuxChannel ch in AuxDefs.Current) { l.Add(WithUnits(ch.Display, ch.Key, ch.Units) + "   (" + ch.Key + ")" + (_engine.Aux == null ? "   not attached" : "")); v.Add(ch.Key); }
            for (int i = 0; i < GpsKeys.Keys.GetLength(0); i++) { l.Add(WithUnits(GpsKeys.Keys[i,1], GpsKeys.Keys[i,0], GpsKeys.Keys[i,2]) + "   (" + GpsKeys.Keys[i,0] + ")" + (_engine.Gps == null ? "   no GPS attached" : "")); v.Add(GpsKeys.Keys[i,0]); }
            l.Add(WithUnits("Density altitude", "da", "ft") + "   (da)"); v.Add("da");
            labels = l.ToArray(); values = v.ToArray();
        }

        static string WithUnits(string label, string key, string units)
        {
            // Example: a label with units "psi" reads "Label  psi". Empty display units add
            // nothing.
            string u = DisplayUnits.Caption(key, units); return label + (u.Length > 0 ? "  " + u : "");
        }

        void AddGauge(GroupSpec grp)
        {
            string[] labels, values;
            AllGaugeChoices(out labels, out values);
            // Null means the picker was cancelled.
            string key = Ask.Pick(this, "Add a gauge to " + grp.Name, labels, values, "");
            if (key == null) return;
            // Style, size and colour take the GaugeSpec defaults.
            grp.Gauges.Add(new GaugeSpec { Key = key });
            PageChanged();
        }

        void AddPage()
        {
            // The default name counts the existing pages: with two pages the prompt offers "Page
            // 3".
            string name = Ask.Text(this, "New page", "Page name:", "Page " + (_pages.Count + 1));
            if (name == null) return;
            PageSpec pg = new PageSpec { Name = name };
            // A new page starts with one group, so its first gauge can be added at once.
            pg.Groups.Add(new GroupSpec { Name = "Group 1" });
            _pages.Add(pg);
            SavePages();
            BuildPageBar();
            // The new page is the last tab.
            ShowPage(LastPage);
        }

        void ShowGaugeMenu(Tile t)
        {
            GroupSpec grp; int idx;
            // Only for tiles whose spec is found on the current page. MAIN tiles have no spec and
            // get no menu.
            GaugeSpec gs = t.Tag as GaugeSpec;
            if (gs == null || !FindSpec(gs, out grp, out idx)) return;
            ContextMenuStrip m = NewMenu();
            DarkMenu.Header(m, t.Caption);
            DarkMenu.Header(m, "style");
            foreach (string s in Pages.Styles)
            {
                // Copied so each menu item's handler keeps its own choice.
                string v = s;
                DarkMenu.Item(m, Cap(s), gs.Style == s, (o, e) => { gs.Style = v; PageChanged(); });
            }
            m.Items.Add(new ToolStripSeparator());
            DarkMenu.Header(m, "size");
            foreach (string s in Pages.Sizes)
            {
                string v = s;
                DarkMenu.Item(m, Cap(s), gs.Size == s, (o, e) => { gs.Size = v; PageChanged(); });
            }
            m.Items.Add(new ToolStripSeparator());
            DarkMenu.Header(m, "colour");
            foreach (string s in Pages.Colors)
            {
                string v = s;
                DarkMenu.Item(m, Cap(s), gs.Color == s, (o, e) => { gs.Color = v; PageChanged(); });
            }
            m.Items.Add(new ToolStripSeparator());
            PageSpec cur = CurrentPage; if (cur == null) return;
            if (cur.Groups.Count > 1)
            {
                ToolStripMenuItem to = DarkMenu.Sub(m.Items, "Move to group", m.Renderer);
                foreach (GroupSpec g in cur.Groups)
                {
                    if (ReferenceEquals(g, grp)) continue;
                    GroupSpec target = g;
                    // The gauge leaves its group and is appended at the end of the target.
                    DarkMenu.Leaf(to.DropDownItems, g.Name, (o, e) => { grp.Gauges.Remove(gs); target.Gauges.Add(gs); PageChanged(); });
                }
            }
            DarkMenu.Item(m, "Remove gauge", false, (o, e) => { grp.Gauges.Remove(gs); PageChanged(); });
            m.Show(t, new Point(Skin.S(10), Skin.S(10)));
        }

        /// <summary>One menu at a time: the previous one is disposed when the next is built, the last on FormClosed.</summary>
        ContextMenuStrip NewMenu()
        {
            // Disposing the previous menu before making the next keeps only one alive.
            if (_menu != null) _menu.Dispose();
            _menu = DarkMenu.Make();
            return _menu;
        }

        void ShowPageMenu()
        {
            ContextMenuStrip m = BuildPageMenu();
            // Opens under the "..." button.
            m.Show(_pageMenu, new Point(0, _pageMenu.Height));
        }

        /// <summary>The window-level items at the end of the page menu, on every page.</summary>
        void WindowItems(ContextMenuStrip m)
        {
            DarkMenu.Header(m, "window");
            DarkMenu.Item(m, "Full screen   (F11)", _fullscreen, (o, e) => SetFullscreen(!_fullscreen));
            DarkMenu.Item(m, "Reset min / max and held dangers   (F6)", false, (o, e) => ResetExtremes());
            if (_page == PageMain) DarkMenu.Item(m, "Reset MAIN's tile order...   (F7)", false, (o, e) => ResetOrder());
            DarkMenu.Item(m, "Setup", false, (o, e) => ShowSetup(false));
            // Offered only when this window can connect and a real ECU is on the link.
            if (_connectAction != null && LoggerOnEcu) DarkMenu.Item(m, "Disconnect the Openport", false, (o, e) => Disconnect());
        }

        ContextMenuStrip BuildPageMenu()
        {
            ContextMenuStrip m = NewMenu();
            PageSpec pg = CurrentPage;
            // MAIN and PERF get the window items only.
            if (pg == null) { WindowItems(m); return m; }   // MAIN and PERF have no page items
            DarkMenu.Header(m, pg.Name);
            ToolStripMenuItem add = DarkMenu.Sub(m.Items, "Add gauge to", m.Renderer);
            if (pg.Groups.Count == 0)
            {
                ToolStripMenuItem none = DarkMenu.Leaf(add.DropDownItems, "(add a group first)", null);
                none.Enabled = false;
            }
            foreach (GroupSpec g in pg.Groups)
            {
                GroupSpec grp = g;
                DarkMenu.Leaf(add.DropDownItems, g.Name, (o, e) => AddGauge(grp));
            }
            DarkMenu.Leaf(m.Items, "Add group", (o, e) =>
            {
                string name = Ask.Text(this, "New group", "Group name:", "Group " + (pg.Groups.Count + 1));
                if (name != null) { pg.Groups.Add(new GroupSpec { Name = name }); PageChanged(); }
            });
            if (pg.Groups.Count > 0)
            {
                ToolStripMenuItem grps = DarkMenu.Sub(m.Items, "Group", m.Renderer);
                foreach (GroupSpec g in pg.Groups)
                {
                    GroupSpec grp = g;
                    // Captured when the menu is built. The menu is built again on every open, so
                    // the index matches the list then.
                    int here = pg.Groups.IndexOf(g);
                    ToolStripMenuItem sub = DarkMenu.Sub(grps.DropDownItems, g.Name, m.Renderer);
                    DarkMenu.Leaf(sub.DropDownItems, "Rename", (o, e) =>
                    {
                        string name = Ask.Text(this, "Rename group", "Group name:", grp.Name);
                        if (name != null) { grp.Name = name; PageChanged(); }
                    });
                    if (here > 0) DarkMenu.Leaf(sub.DropDownItems, "Move up", (o, e) => { pg.Groups.RemoveAt(here); pg.Groups.Insert(here - 1, grp); PageChanged(); });
                    if (here < pg.Groups.Count - 1) DarkMenu.Leaf(sub.DropDownItems, "Move down", (o, e) => { pg.Groups.RemoveAt(here); pg.Groups.Insert(here + 1, grp); PageChanged(); });
                    DarkMenu.Leaf(sub.DropDownItems, grp.Gauges.Count > 0 ? "Remove (" + grp.Gauges.Count + " gauges)" : "Remove", (o, e) =>
                    {
                        // An empty group goes without asking. A group with gauges asks first.
                        if (grp.Gauges.Count == 0 || Confirm("Remove the group \"" + grp.Name + "\" and its " + grp.Gauges.Count + " gauges?")) { pg.Groups.Remove(grp); PageChanged(); }
                    });
                }
            }
            m.Items.Add(new ToolStripSeparator());
            DarkMenu.Leaf(m.Items, "Rename page", (o, e) =>
            {
                string name = Ask.Text(this, "Rename page", "Page name:", pg.Name);
                if (name != null) { pg.Name = name; SavePages(); BuildPageBar(); }
            });
            int here2 = _page - PageFirstUser;
            // After a move the tab follows the page to its new index.
            if (here2 > 0) DarkMenu.Leaf(m.Items, "Move page left", (o, e) => { _pages.RemoveAt(here2); _pages.Insert(here2 - 1, pg); SavePages(); ShowPage(_page - 1); });
            if (here2 < _pages.Count - 1) DarkMenu.Leaf(m.Items, "Move page right", (o, e) => { _pages.RemoveAt(here2); _pages.Insert(here2 + 1, pg); SavePages(); ShowPage(_page + 1); });
            // After a delete, the same tab index is shown when it still exists, else the new last
            // tab. With three pages, deleting the last page at tab 4 shows tab 3.
            DarkMenu.Leaf(m.Items, "Delete page", (o, e) => { if (!Confirm("Delete the page \"" + pg.Name + "\"?")) return; _pages.Remove(pg); SavePages(); ShowPage(Math.Min(_page, LastPage)); });
            m.Items.Add(new ToolStripSeparator());
            WindowItems(m);
            return m;
        }

        /// <summary>Resets the session's lows and highs through the engine, which owns them.</summary>
        void ResetExtremes() { _engine.ResetMinMax(); }

        /// <summary>
        /// Three cases: a drag drops onto a target spec; a right click, or a left click with no
        /// drag, opens the gauge menu; anything else only resets the drag state.
        /// </summary>
        void PageTileMouseUp(object sender, MouseEventArgs e)
        {
            Tile t = (Tile)sender;
            if (_drag != null)
            {
                Tile target = TileAt(Cursor.Position);
                _drag.SetDrag(false, false);
                if (_hover != null) _hover.SetDrag(false, false);
                // A drop onto a non-page tile gives a null spec, and MoveSpec ignores it.
                if (target != null && target != _drag) MoveSpec(_drag.Tag as GaugeSpec, target.Tag as GaugeSpec);
                Cursor = Cursors.Default;
            }
            else if (e.Button == MouseButtons.Right || (e.Button == MouseButtons.Left && _dragCandidate == t))
                ShowGaugeMenu(t);
            _drag = null; _hover = null; _dragCandidate = null;
        }

        void TileMouseDown(object sender, MouseEventArgs e)
        {
            // Left starts the reorder drag; any other button does nothing here.
            if (e.Button != MouseButtons.Left) return;
            _drag = null; _hover = null;
            // Records where the press was; the drag only starts once TileMouseMove sees enough
            // movement.
            _dragStart = Cursor.Position;
            _dragCandidate = (Tile)sender;
        }

        void TileMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _dragCandidate == null) return;
            Point now = Cursor.Position;
            if (_drag == null)
            {
                // The threshold is the sum of the horizontal and vertical distance. Under 12
                // scaled pixels is still a click.
                if (Math.Abs(now.X - _dragStart.X) + Math.Abs(now.Y - _dragStart.Y) < Skin.S(12)) return;
                _drag = _dragCandidate;
                _drag.SetDrag(true, false);
                Cursor = Cursors.SizeAll;
            }
            Tile over = TileAt(now);
            if (!ReferenceEquals(over, _hover))
            {
                if (_hover != null) _hover.SetDrag(false, false);
                // The dragged tile is never marked as its own drop target.
                _hover = over != null && !ReferenceEquals(over, _drag) ? over : null;
                if (_hover != null) _hover.SetDrag(false, true);
            }
        }

        void TileMouseUp(object sender, MouseEventArgs e)
        {
            if (_drag != null)
            {
                Tile target = TileAt(Cursor.Position);
                _drag.SetDrag(false, false);
                if (_hover != null) _hover.SetDrag(false, false);
                if (target != null && !ReferenceEquals(target, _drag))
                {
                    // Indexes in _order, which holds every key, so a hidden key keeps its place
                    // when two shown tiles swap.
                    int a = _order.IndexOf(_drag.Key), b = _order.IndexOf(target.Key);
                    if (a >= 0 && b >= 0 && a != b)
                    {
                        Reorder.Bump(_order, a, b);
                        SaveOrder();
                        Rebuild();
                    }
                }
                Cursor = Cursors.Default;
            }
            _drag = null; _hover = null; _dragCandidate = null;
        }

        Tile TileAt(Point screen)
        {
            // Only the board's direct visible children count. A heading label gives null.
            Point p = _flow.PointToClient(screen);
            Control c = _flow.GetChildAtPoint(p, GetChildAtPointSkip.Invisible);
            return c as Tile;
        }

        void Section(FlowLayoutPanel flow, string title, Color color)
        {
            Label l = new Label();
            l.Text = title;
            l.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            l.ForeColor = color;
            l.Height = Skin.S(27);
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Margin = new Padding(Skin.S(5), Skin.S(3), 0, 0);
            flow.Controls.Add(l);
            flow.SetFlowBreak(l, true);
        }

        /// <summary>Resize all tiles: the first eight are the large rows.</summary>
        void LayoutTiles(FlowLayoutPanel flow)
        {
            // The same width rule as LayoutPage, including the reserved scrollbar width.
            int width = flow.ClientSize.Width - flow.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - Skin.S(2);
            int cols = Math.Max(4, Math.Min(8, width / Skin.S(185)));
            flow.SuspendLayout();
            int n = 0;
            foreach (Control c in flow.Controls)
            {
                Tile t = c as Tile;
                if (t == null) { c.Width = Math.Max(1, width - c.Margin.Horizontal); continue; }
                // The first eight tiles in the board, whatever their keys, are big and Primary.
                // Repaint updates Primary tiles on every tick.
                bool big = n < 8;
                t.SetBig(big);
                t.Primary = big;
                t.Width = Math.Max(1, width / (big ? 4 : cols) - t.Margin.Horizontal);
                t.Height = Skin.S(big ? 120 : 78);
                n++;
            }
            flow.ResumeLayout();
        }

        /// <summary>Below this width the footer takes two rows: the buttons on the first, the shift
        /// light and the record line on the second.</summary>
        static bool FooterCompact(int width) { return width < Skin.S(1300); }
        /// <summary>
        /// A compact footer is two rows of 68 scaled pixels each, plus the margins.
        /// </summary>
        static int FooterHeight(int width) { return Skin.S(FooterCompact(width) ? 144 : 78); }

        /// <summary>Checks the docking order and sizes the footer and the replay bar on every layout.</summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            // Runs before the base layout, so any repair applies to the docking of this same pass.
            KeepDockOrder();
            if (_footer != null)
            {
                Size s = ClientSize;
                int want = FooterHeight(s.Width);
                // Example at scale 1: a 1200-wide client is compact, so the footer grows to 144.
                if (_footer.Height != want) _footer.Height = want;
            }
            if (_replayBar != null)
            {
                // The replay bar's height depends on the width.
                int barH = _replayBar.HeightFor(ClientSize.Width);
                if (_replayBar.Height != barH) _replayBar.Height = barH;
            }
            base.OnLayout(e);
        }

        /// <summary>A docked control fills whatever is left of the client area, so the edge panels must
        /// stay last in the child order. Any that are out of order are moved back and the fix is logged.</summary>
        void KeepDockOrder()
        {
            if (!_panelsBuilt) return;
            List<Control> wanted = new List<Control>();
            // The order these panels must take at the end of the child list. The menu bar, last,
            // docks first and sits outermost.
            Control[] found = { _replayBar, _logHelp, _header, _footer, _strip, _menuBar };
            foreach (Control c in found) if (c != null && ReferenceEquals(c.Parent, this)) wanted.Add(c);
            // The edge panels should occupy the last wanted.Count indexes, in the listed order.
            int first = Controls.Count - wanted.Count, i;
            bool sound = true;
            for (i = 0; i < wanted.Count; i++)
                if (Controls.GetChildIndex(wanted[i]) != first + i) { sound = false; break; }
            if (sound) return;
            string was = "";
            foreach (Control c in Controls) was += (was.Length > 0 ? ", " : "") + PanelName(c);
            // Moving each wanted panel to the end, in sequence, rebuilds exactly the wanted order
            // at the tail.
            foreach (Control c in wanted) Controls.SetChildIndex(c, Controls.Count - 1);
            if (_orderFixes++ < 5)
                _engine.Log("layout: the panels' docking order was put right (it was: " + was + ")");
        }

        string PanelName(Control c)
        {
            // The names used in the docking-order log line. Other controls fall back to their type
            // name.
            return ReferenceEquals(c, _menuBar) ? "menu bar"
                : ReferenceEquals(c, _replayBar) ? "replay bar"
                : ReferenceEquals(c, _header) ? "header"
                : ReferenceEquals(c, _footer) ? "footer"
                : ReferenceEquals(c, _strip) ? "strip"
                : ReferenceEquals(c, _flow) ? "board"
                : ReferenceEquals(c, _perf) ? "perf"
                : ReferenceEquals(c, _logHelp) ? "help"
                : ReferenceEquals(c, _locked) ? "tune (locked)"
                : ReferenceEquals(c, _listenPanel) ? "listen"
                : c.GetType().Name;
        }

        void ArrangeFooter(Panel footer)
        {
            // Places the buttons left to right, then the shift controls and the record line,
            // wrapping to a second row when compact.
            bool compact = FooterCompact(footer.ClientSize.Width);
            int x = Skin.S(12), top = Skin.S(10), gap = Skin.S(8), h = Skin.S(56);
            bool logger = _connectAction != null;
            // The primary button is 240 when compact, 260 with a connect action, and 280
            // otherwise.
            int primaryW = Skin.S(compact ? 240 : logger ? 260 : 280);
            _rec.SetBounds(x, top, primaryW, h);
            _connect.SetBounds(x, top, primaryW, h);
            x += primaryW + gap;
            foreach (BigButton b in new[] { _codes, _logs, _diag, _gps })
            {
                b.SetBounds(x, top, Skin.S(compact || logger ? 104 : 110), h);
                x += b.Width + gap;
            }
            // The DISCONNECT slot exists only when this window can connect, so its space is not
            // taken otherwise.
            if (logger) { _disconnect.SetBounds(x, top, Skin.S(compact ? 124 : 132), h); x += _disconnect.Width + gap; }
            // Compact mode starts the second row at the left margin, 78 scaled pixels down.
            if (compact) { x = Skin.S(12); top = Skin.S(78); }
            // The shift button is narrower only when a wide footer also holds DISCONNECT.
            int sw = compact || !logger ? 180 : 160;
            _shiftDown.SetBounds(x, top, Skin.S(56), h); x += Skin.S(60);
            _shift.SetBounds(x, top, Skin.S(sw), h); x += Skin.S(sw + 4);
            _shiftUp.SetBounds(x, top, Skin.S(56), h);
            x += Skin.S(72);
            // The record line takes what is left on its row, never less than 80 scaled pixels.
            _recInfo.SetBounds(x, top, Math.Max(Skin.S(80), footer.ClientSize.Width - x - Skin.S(12)), h);
        }

        /// <summary>The TUNE placeholder panel, once it has been built.</summary>
        public Control LockedTune { get { return _locked; } }

        /// <summary>Built on the first TUNE tap: says TUNE is not part of this edition.</summary>
        void EnsureLocked()
        {
            // Built once; later TUNE taps only show it.
            if (_locked != null) return;
            Panel p = new Panel();
            p.BackColor = Skin.Bg;
            p.Dock = DockStyle.Fill;
            p.Visible = false;
            Label big = new Label();
            big.Text = "TUNE";
            big.Font = new Font("Segoe UI", 28f, FontStyle.Bold);
            big.ForeColor = Skin.Text;
            big.TextAlign = ContentAlignment.MiddleCenter;
            Label sub = new Label();
            sub.Text = "LOCKED IN THIS RELEASE";
            sub.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            sub.ForeColor = Skin.Cyan;
            sub.TextAlign = ContentAlignment.MiddleCenter;
            Label body = new Label();
            body.Font = new Font("Segoe UI", 10.5f);
            body.ForeColor = Skin.Dim;
            body.TextAlign = ContentAlignment.TopCenter;
            body.Text = "This is RPM Tuner Log's Logger Edition: the datalogger (LOG) and LISTEN." + Environment.NewLine
                + "TUNE - the ROM editor, CAN capture, the brain and MAF scaling - is not part of it." + Environment.NewLine
                + Environment.NewLine
                + "Nothing in this edition can change a ROM or the ECU's calibration. The one thing it can change on the car" + Environment.NewLine
                + "is clearing stored trouble codes, and only when you ask (CODES, with a confirmation).";
            BigButton back = new BigButton();
            back.Caption = "BACK TO LOG";
            back.Primary = true;
            back.Click += (s, a) => SetSection("log");
            p.Controls.Add(big); p.Controls.Add(sub); p.Controls.Add(body); p.Controls.Add(back);
            // Centres the text block vertically, never higher than 30 scaled pixels from the top,
            // and centres the button under it.
            p.Resize += (s, a) =>
            {
                int w = p.ClientSize.Width, top = Math.Max(Skin.S(30), p.ClientSize.Height / 2 - Skin.S(150));
                big.SetBounds(0, top, w, Skin.S(56));
                sub.SetBounds(0, top + Skin.S(58), w, Skin.S(28));
                body.SetBounds(Skin.S(20), top + Skin.S(100), Math.Max(10, w - Skin.S(40)), Skin.S(110));
                back.SetBounds((w - Skin.S(220)) / 2, top + Skin.S(220), Skin.S(220), Skin.S(52));
            };
            _locked = p;
            // Added at the end of the child list. On the next layout KeepDockOrder moves the edge
            // panels back behind it.
            Controls.Add(p);
        }

        /// <summary>LISTEN's session and panel are built once, when the tab is first shown.</summary>
        void EnsureListen()
        {
            if (_listenPanel != null) return;
            // The session takes the engine's simulator flag, its log, a live wideband reading and
            // the sensor attach delegate.
            ListenSession session = new ListenSession();
            session.Simulated = _engine.Simulated;
            session.Log = _engine.Log;
            session.Afr = () => _engine.Afr;
            session.Sensors = SensorAttach;
            // Unopened until LISTEN is pressed: the adapter is never taken over by just having a tab open.
            session.Open = OpenListenSource;
            // Video is on unless the setting listen_video is set to something other than 1.
            if (_engine.Settings == null || _engine.Settings.GetInt("listen_video", 1) == 1)
                session.Video = path =>
                {
                    WindowVideo wv = new WindowVideo();
                    wv.Log = _engine.Log;
                    // Records this window through its handle.
                    wv.Start(Handle, path);
                    return wv;
                };
            _listen = session;
            // The panel asks ListenRefusal before it starts.
            _listenPanel = new ListenPanel(session, ListenRefusal);
            _listenPanel.LoggerConnected = () => LoggerOnEcu;
            _listenPanel.OpenLogs = ShowListenLogs;
            _listenPanel.DisconnectLogger = () => Disconnect();
            _listenPanel.Dock = DockStyle.Fill;
            _listenPanel.Visible = false;
            Controls.Add(_listenPanel);
        }

        /// <summary>Why the logger cannot be disconnected just now, or null.</summary>
        string DisconnectRefusal()
        {
            // The refusals are checked in this order and the first one found is returned.
            if (_engine.Simulated) return "This is the simulator: there is no adapter to let go of.";
            if (_engine.Link == null) return "The logger is not connected.";
            if (_engine.Recording) return "A recording is running. Stop it first (RECORD or F5), then disconnect.";
            if (_engine.Replaying) return "A replay is showing. Leave it first, then disconnect.";
            if (_codesBusy) return "The trouble codes are being read. Wait for that to finish, then disconnect.";
            if (_listen != null && _listen.Recording) return "LISTEN is recording through this adapter. Stop that recording first, then disconnect.";
            return null;
        }

        /// <summary>Lets go of the adapter, stopping LISTEN first if it is using it. False when refused.</summary>
        public bool Disconnect()
        {
            string refusal = DisconnectRefusal();
            if (refusal == null)
            {
                // LISTEN gets up to 3000 ms to stop before the adapter is released from under it.
                if (_listen != null && _listen.On) _listen.StopAndWait("LISTEN was stopped: the logger was disconnected. Press LISTEN to open the adapter by itself.", 3000);
                Cursor was = Cursor;
                Cursor = Cursors.WaitCursor;
                // The engine can still refuse, through the out parameter. The cursor is restored
                // even if it throws.
                try { _engine.Disconnect(out refusal); }
                finally { Cursor = was; }
            }
            if (refusal != null) { MessageBox.Show(this, refusal, "Disconnect", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            _noAutoConnect = true;                       // stay disconnected until CONNECT is pressed
            RefreshDisconnect();
            RepaintNow();
            // Any failure while refreshing the LISTEN panel after a disconnect is ignored.
            if (_listenPanel != null) { try { _listenPanel.UpdateView(); } catch { } }
            return true;
        }
        void RefreshDisconnect()
        {
            // Shown with a connect action, a real ECU, a connection and no replay. Usable only
            // when nothing is recording and no codes are being read.
            bool show = _connectAction != null && LoggerOnEcu && _engine.Connected && !_engine.Replaying;
            bool enable = show && !_engine.Recording && !_codesBusy && (_listen == null || !_listen.Recording);
            if (_disconnectShown != show) { _disconnectShown = show; _disconnect.Visible = show; }
            if (_disconnect.Enabled != enable) { _disconnect.Enabled = enable; _disconnect.Invalidate(); }
        }
        void ShowListenLogs()
        {
            // Opens LOGS in its LISTEN mode with this session, then refreshes the LISTEN panel
            // once it closes.
            using (LogsForm lf = new LogsForm(_engine, true, _listen)) lf.ShowDialog(this);
            if (_listenPanel != null) _listenPanel.UpdateView();
        }

        /// <summary>Whether the logger is connected to a real ECU.</summary>
        bool LoggerOnEcu { get { return !_engine.Simulated && _engine.Link != null; } }

        /// <summary>Opens the adapter for LISTEN: a test's own source, else the logger's open device, else a
        /// freshly made adapter.</summary>
        ZendeRio.Tune.ICanSource OpenListenSource()
        {
            // The order is: a source supplied from outside, then the logger's own open device on
            // the engine's bus, then a new adapter from AdapterFactory.
            var custom = ListenSource; if (custom != null) return custom();
            J2534Device logger = _engine.Simulated ? null : _engine.Device;
            if (logger != null && _engine.Link != null) return new ZendeRio.Tune.OpenportCanSource(logger, _engine.Bus);
            // Without a factory there is no adapter to open, and the exception tells LISTEN so.
            var factory = AdapterFactory; if (factory == null) throw new InvalidOperationException("No adapter can be opened in this mode.");
            return new ZendeRio.Tune.OpenportCanSource(factory);
        }

        /// <summary>Why LISTEN cannot start just now, or null.</summary>
        string ListenRefusal()
        {
            // Null means LISTEN may start.
            if (_engine.Connecting) return "CONNECT is still running. Wait until it has connected or given up, then LISTEN.";
            return null;
        }
        /// <summary>Is a LISTEN recording going on. Only a recording holds the section.</summary>
        bool ListenHeld { get { return _listen != null && _listen.Recording; } }

        public void SetSection(string section)
        {
            // While LISTEN records, any section other than LISTEN is refused; only the strip note
            // is refreshed.
            if (ListenHeld && section != "listen") { RefreshStripNote(); return; }
            bool tune = section == "tune", listen = section == "listen", log = !tune && !listen;
            if (tune) EnsureLocked();
            if (listen) EnsureListen();
            _section = tune ? "tune" : listen ? "listen" : "log";
            _logTab.Primary = log;
            _tuneTab.Primary = tune;
            _listenTab.Primary = listen;
            _logTab.Invalidate(); _tuneTab.Invalidate(); _listenTab.Invalidate();
            // Layout is suspended so the many visibility changes lay out in one pass.
            this.SuspendLayout();
            _header.Visible = log;
            _footer.Visible = log;
            // The tile board shows on MAIN and the user's pages; PERF has its own view.
            _flow.Visible = log && _page != PagePerf;
            _perf.Visible = log && _page == PagePerf;
            // The replay bar shows only on LOG during a replay.
            _replayBar.Visible = log && _engine.Replaying;
            if (_logHelp != null && !log) _logHelp.Visible = false;   // the cheat sheet is a LOG page: gone with it
            if (_locked != null) { _locked.Visible = tune; if (tune) _locked.BringToFront(); }
            if (_listenPanel != null) { _listenPanel.Visible = listen; if (listen) { _listenPanel.BringToFront(); _listenPanel.UpdateView(); } }
            this.ResumeLayout();
            // The section is kept for the next start.
            if (_engine.Settings != null) _engine.Settings.SetLater("section", _section);
            RefreshStripNote();
            // Coming back to LOG fills the board at once.
            if (log) RepaintNow();
        }

        // ------------------------------------------------------ the cheat sheet ---

        /// <summary>Shows or hides the LOG cheat sheet, built the first time it is asked for.
        /// On LISTEN it opens the full help instead; on TUNE it does nothing.</summary>
        public void ToggleHelp()
        {
            // TUNE has no cheat sheet, and the call does nothing there.
            if (_section == "tune") return;
            if (_section == "listen") { ZendeRio.Tune.HelpContent.OpenFull(); return; }
            if (_logHelp == null)
            {
                _logHelp = new ZendeRio.Tune.HelpPane();
                _logHelp.Sheet = ZendeRio.Tune.HelpContent.Log;
                _logHelp.Dock = DockStyle.Right;
                _logHelp.Visible = false;
                _logHelp.Closed += () => ToggleHelp();
                Controls.Add(_logHelp);
                // Placed right after the replay bar, the position KeepDockOrder expects for it.
                Controls.SetChildIndex(_logHelp, Controls.GetChildIndex(_replayBar) + 1);
            }
            _logHelp.Visible = !_logHelp.Visible;
            // The board's width changes with the sheet, so the tiles are laid out again.
            Relayout();
        }
        /// <summary>Whether the cheat sheet is on screen.</summary>
        public bool HelpVisible { get { return _section == "log" && _logHelp != null && _logHelp.Visible; } }

        /// <summary>The strip's note: what the current tab is, and any recording that is running.</summary>
        void RefreshStripNote()
        {
            // Builds the strip note from the LOG state and the LISTEN state, with a different
            // layout per section.
            bool listening = _listen != null && _listen.Recording;
            string rec = _engine.Recording ? "●  LOG IS RECORDING" : _engine.Connected ? "LOG CONNECTED" : "";
            string lren   = listening ? "●  LISTEN IS RECORDING" : _listen != null && _listen.On ? "LISTENING" : "";
            string text;
            if (_section == "tune")
            {
                string other = "TUNE IS LOCKED IN THIS EDITION   /   LOG AND LISTEN ARE ALL OF IT";
                string both = rec.Length > 0 && lren.Length > 0 ? rec + "      " + lren : rec + lren;
                // With the alarm showing, the note is narrower and cut at the end, so the
                // recording state comes first to keep it in view.
                text = _alarm.Empty ? other + (both.Length > 0 ? "      " + both : "") : (both.Length > 0 ? both + "      " : "") + other;
            }
            else if (_section == "listen") text = listening ? "●  RECORDING   /   STOP THE RECORDING TO GO TO LOG OR TUNE" : (LoggerOnEcu ? "LISTEN   /   THE LOGGER IS CONNECTED AND IS ASKING THE ECU ITSELF" : "LISTEN ONLY   /   NOTHING IS SENT TO THE CAR") + (rec.Length > 0 ? "      " + rec : "");
            else text = lren;
            // Red while either kind of recording runs, grey otherwise.
            Color colour = _engine.Recording || listening ? Skin.Bad : Skin.Dim;
            if (_stripNote.Text != text || _stripNote.ForeColor != colour) { _stripNote.Text = text; _stripNote.ForeColor = colour; }
            // No other section can be chosen while LISTEN is recording.
            bool held = ListenHeld;
            // The two tabs are only touched when their enabled state no longer matches the hold.
            if (_logTab.Enabled == held || _tuneTab.Enabled == held) { _logTab.Enabled = !held; _tuneTab.Enabled = !held; _logTab.Invalidate(); _tuneTab.Invalidate(); }
        }

        static bool ActsOnce(Keys k)
        {
            // Keys listed here fire once per press. Any other key, such as the arrows,
            // auto-repeats.
            return k == Keys.F5 || k == Keys.F6 || k == Keys.F7 || k == Keys.F8 || k == Keys.F9
                || k == Keys.F11 || k == Keys.Escape || k == Keys.Space;
        }

        void OnKeyReleased(object sender, KeyEventArgs e) { _keysDown.Remove(e.KeyCode); }

        void OnKey(object sender, KeyEventArgs e)
        {
            // The Ctrl shortcuts come first and work in every section.
            if (e.Control && (e.KeyCode == Keys.D1 || e.KeyCode == Keys.NumPad1)) { SetSection("log"); e.Handled = true; return; }
            if (e.Control && (e.KeyCode == Keys.D2 || e.KeyCode == Keys.NumPad2)) { SetSection("tune"); e.Handled = true; return; }
            if (e.Control && (e.KeyCode == Keys.D3 || e.KeyCode == Keys.NumPad3)) { SetSection("listen"); e.Handled = true; return; }
            if (e.Control && (e.KeyCode == Keys.OemQuestion || e.KeyCode == Keys.Divide)) { ToggleHelp(); e.Handled = true; return; }
            // Ctrl+K with Shift or Alt is swallowed without acting.
            if (e.Control && e.KeyCode == Keys.K) { if (!e.Shift && !e.Alt) ConnectOrDisconnect(); e.Handled = true; return; }
            // F1 is the full help, in every section.
            if (e.KeyCode == Keys.F1) { ZendeRio.Tune.HelpContent.OpenFull(); e.Handled = true; return; }

            // The keys that act once per press: drop their auto-repeats.
            bool repeat = ActsOnce(e.KeyCode) && !_keysDown.Add(e.KeyCode);

            // TUNE owns its own keys: only full screen works here.
            if (_section == "tune")
            {
                // TUNE reacts only to F11 and to Escape while full screen.
                if (e.KeyCode == Keys.F11) { if (!repeat) SetFullscreen(!_fullscreen); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape && _fullscreen) { if (!repeat) SetFullscreen(false); e.Handled = true; }
                return;
            }

            // LISTEN owns its own keys too: full screen, record and logs.
            if (_section == "listen")
            {
                // Escape leaves full screen here but never closes the window.
                if (e.KeyCode == Keys.F11) { if (!repeat) SetFullscreen(!_fullscreen); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) { if (_fullscreen) { if (!repeat) SetFullscreen(false); e.Handled = true; } }
                else if (e.KeyCode == Keys.F5)
                {
                    if (!repeat && _listenPanel != null) { _listenPanel.ToggleRecord(); }
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.F8) { if (!repeat && _listenPanel != null && _listenPanel.LogsEnabled) _listenPanel.ShowLogs(); e.Handled = true; }
                return;
            }

            // While a log is playing, the arrow keys move the position and space plays/pauses.
            if (repeat) { e.Handled = true; return; }
            // During a replay these keys return before the general ones, so the arrows and
            // PageUp/PageDown never change the shift light.
            if (_engine.Replaying)
            {
                if (e.KeyCode == Keys.Space) { _replayBar.TogglePlay(); e.Handled = true; return; }
                if (e.KeyCode == Keys.Left) { _replayBar.Nudge(-1); e.Handled = true; return; }
                if (e.KeyCode == Keys.Right) { _replayBar.Nudge(1); e.Handled = true; return; }
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus) { _replayBar.Zoom(1); e.Handled = true; return; }
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus) { _replayBar.Zoom(-1); e.Handled = true; return; }
                if (e.KeyCode == Keys.PageUp) { _replayBar.JumpFlag(-1); e.Handled = true; return; }
                if (e.KeyCode == Keys.PageDown) { _replayBar.JumpFlag(1); e.Handled = true; return; }
            }
            // F5 with RECORD disabled does nothing.
            if (e.KeyCode == Keys.F5)
            {
                if (_rec.Enabled) { Toggle(); return; }
            }
            else if (e.KeyCode == Keys.F6) { ResetExtremes(); return; }
            else if (e.KeyCode == Keys.F7) { if (_page == PageMain) ResetOrder(); return; }
            else if (e.KeyCode == Keys.F8) { if (_logs.Enabled) ShowLogs(); return; }
            else if (e.KeyCode == Keys.F9) { if (_diag.Enabled) ShowDiag(); return; }
            // 1 - 9 are the pages: MAIN, PERF and the user's own.
            else if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9) ShowPage(e.KeyCode - Keys.D1);
            else if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad9) ShowPage(e.KeyCode - Keys.NumPad1);
            else if (e.KeyCode == Keys.PageUp) SetShift(_engine.ShiftRpm + 100);
            else if (e.KeyCode == Keys.PageDown) SetShift(_engine.ShiftRpm - 100);
            else if (e.KeyCode == Keys.F11) SetFullscreen(!_fullscreen);
            else if (e.KeyCode == Keys.Escape) { if (_fullscreen) SetFullscreen(false); else Close(); }
        }

        /// <summary>
        /// An information box used for the replay refusals.
        /// </summary>
        void ReplayRefusedBox(string why)
        {
            MessageBox.Show(this, why, "Replay", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Opens a file from logs\ (replay). Loads fully first, so a half-written
        /// file is judged as a whole and a bad one leaves LIVE running.</summary>
        public void StartReplay(string path)
        {
            // A replay is refused while recording or connecting. Otherwise the whole file loads
            // before anything live changes.
            if (_engine.Recording)
            { ReplayRefusedBox("A recording is running. Stop it first (RECORD or F5), then replay."); return; }
            if (_engine.Connecting)
            { ReplayRefusedBox("CONNECT is still running. Wait until it has connected or given up, then replay."); return; }
            ReplaySource src;
            // A file that cannot be read is shown in its friendly form and LIVE keeps running.
            try { src = new ReplaySource(path); }
            catch (Exception ex)
            { MessageBox.Show(this, "Cannot replay " + Path.GetFileName(path) + Environment.NewLine + Environment.NewLine + LogFile.Friendly(ex), "Replay", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // A time column that runs backwards refuses the whole file. The count of backward
            // steps is logged.
            if (src.TimeProblem != null)
            {
                _engine.Log("replay: " + src.Name + " not replayed - its time goes backwards (" + src.BackwardSteps + " step(s))");
                MessageBox.Show(this, "Cannot replay " + src.Name + Environment.NewLine + Environment.NewLine + src.TimeProblem, "Replay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Rows whose time was not a number are only logged; the replay goes ahead without
            // them.
            if (src.BadTimeRows > 0) _engine.Log("replay: " + src.BadTimeRows + " row(s) of " + Path.GetFileName(path) + " left out - their time was not a number");
            // Only the first replay stores the live GPS, so going from one replay to another still
            // restores the session's own source.
            if (!_engine.Replaying) _replayGpsWas = _engine.Gps;     // the session's own GPS, put back on exit
            // A file with GPS columns gets a GPS source fed from the replay.
            if (src.HasGps) _engine.Gps = new ReplayGpsSource(_engine);
            // The engine may still refuse. Then the GPS swap above is undone.
            if (!_engine.StartReplay(src))
            {
                if (!_engine.Replaying) _engine.Gps = _replayGpsWas; // refused: put the session's GPS back
                ReplayRefusedBox(_engine.ReplayRefused ?? "A recording is running. Stop it first, then replay.");
                return;
            }
            // The bar now drives the replay position; keys and clicks go through it.
            _replayBar.Attach(src);
            _replayBar.Visible = true;
            ClearTiles();
            OnConnected();                   // fixes which tiles are available (not the ECU: the file's)
            SetLiveButtons(false);
            RefreshPerf();
            // A failure while finding warnings is only logged; the replay still shows.
            try
            {
                List<ReplaySource.KindCover> covers;
                List<ReplaySource.Warning> flags = src.FindWarnings(_engine.Rules, out covers);
                _replayBar.SetFlags(flags, covers);
            }
            catch (Exception ex) { _engine.Log("replay warnings: " + ex.Message); }
            Repaint();
        }

        public void SetReplayZoom(int zoom) { _replayBar.SetZoom(zoom); }

        public void ExitReplay()
        {
            // Does nothing outside a replay.
            if (!_engine.Replaying) return;
            _engine.StopReplay();
            // The live GPS goes back even when it is null.
            _engine.Gps = _replayGpsWas;
            _replayGpsWas = null;
            _replayBar.Visible = false;
            _replayBar.Attach(null);
            SetLiveButtons(true);
            ClearTiles();
            RefreshBoard();
            // Forces OnConnected on the next connected frame, so tile availability is judged on
            // the live ECU again.
            _wasConnected = false;
            if (!_engine.Connected) ShowNotConnected();
            RefreshPerf();
            Repaint();
        }

        void ShowNotConnected()
        {
            // With a connect action, CONNECT takes RECORD's place. Without one, RECORD stays but
            // is disabled.
            if (_connectAction != null)
            {
                _rec.Visible = false;
                _connect.Visible = true;
            }
            else if (_rec.Enabled)
            {
                // Stays on screen, but greyed: the log cannot start from nothing.
                _rec.Enabled = false;
                _rec.Primary = false;
                _rec.Invalidate();
            }
            // CODES is disabled either way.
            if (_codes.Enabled) { _codes.Enabled = false; _codes.Invalidate(); }
        }

        void RefreshPerf()
        {
            if (_page != PagePerf) return;
            // PERF gets null when no car is connected.
            _perf.Refresh(_engine.Connected ? _engine.Latest : null);
        }

        void ClearTiles()
        {
            // Both MAIN's tiles and the current page's tiles are cleared.
            foreach (Tile t in _tiles.Values) ClearTile(t);
            foreach (KeyValuePair<GaugeSpec, Tile> v in _views) ClearTile(v.Value);
            _rpmGauge.SetReading(double.NaN);
            _rpmGauge.SetExtra("-", "-");
        }

        static void ClearTile(Tile t)
        {
            t.Reading = double.NaN;
            t.Set("-");
            t.SetAlert(false);
            t.SetDanger(false, false);
            // Every tile is left disabled. OnConnected or the next sample decides again.
            t.Disabled = true;
        }

        void SetLiveButtons(bool live)
        {
            // Live off disables every live button.
            _rec.Enabled = live;
            _rec.Primary = live;
            // CODES comes back only for a window without a connect action, and not while codes are
            // busy.
            _codes.Enabled = live && _connectAction == null && !_codesBusy;
            _diag.Enabled = live;
            _gps.Enabled = live && !_gpsBusy;
            foreach (BigButton b in new[] { _rec, _codes, _diag, _gps }) b.Invalidate();
        }

        // The texts change at most every fourth tick; a colour change is applied at once.
        void SetStatus(string text, Color colour)
        {
            // A colour change applies at once.
            if (_status.ForeColor != colour) _status.ForeColor = colour;
            // Text is written only on every fourth tick, about every 264 ms, and only when it
            // differs.
            if (_tick % 4 != 0 || text == _statusWas) return;
            _statusWas = text; _status.Text = text;
        }

        void SetRecInfo(string text, Color colour)
        {
            if (_recInfo.ForeColor != colour) _recInfo.ForeColor = colour;
            if (_tick % 4 != 0 || text == _recInfoWas) return;
            _recInfoWas = text; _recInfo.Text = text;
        }

        void SetFullscreen(bool on)
        {
            // The menu bar hides in full screen and returns when it ends.
            _fullscreen = on;
            if (_menuBar != null) _menuBar.Visible = !on;
            // From a maximised window straight to fullscreen does not change the client area, so no
            // Resize fires. Drop to normal first so the bounds really change.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = on ? FormBorderStyle.None : FormBorderStyle.Sizable;
            WindowState = FormWindowState.Maximized;
            // Full screen also stays on top of other windows.
            TopMost = on;
        }

        void Toggle()
        {
            // RECORD does nothing while not connected.
            if (!_engine.Connected) return;
            // The button shows the state ToggleRecord returns.
            _rec.On = _engine.ToggleRecord();
            _rec.Invalidate();
        }

        void TryConnect()
        {
            // Nothing happens without a connect action, while connecting, or once connected.
            if (_connectAction == null || _engine.Connecting || _engine.Connected) return;
            // LISTEN holds the adapter, so connecting is refused with a status message.
            if (_listen != null && _listen.On)
            {
                _engine.Status = "LISTEN is on. Stop it on the LISTEN tab first, then Connect.";
                return;
            }
            // Set on the window thread before the worker starts, so a second press in the meantime
            // stops at the check above.
            _engine.Connecting = true;
            _engine.Status = "connecting...";
            _lastTry = DateTime.UtcNow;
            // The connect runs off the window thread. Its exception message becomes the status,
            // and Connecting is cleared however it ends.
            new Thread(() =>
            {
                try { _connectAction(); _engine.Status = "connected"; }
                catch (Exception ex) { _engine.Status = ex.Message; }
                finally { _engine.Connecting = false; }
            }) { IsBackground = true }.Start();
        }

        void MaybeRetry()
        {
            // Retries only when auto-connect is on and no Disconnect has stopped it.
            if (!_autoConnect || _noAutoConnect) return;
            if (_connectAction == null || _engine.Connecting || _engine.Connected) return;
            if (_engine.AdapterPresent) return;   // it is there - a failure is not a missing adapter
            // At most one attempt every five seconds.
            if ((DateTime.UtcNow - _lastTry).TotalSeconds >= 5) TryConnect();
        }

        /// <summary>
        /// In a replay, a key is available when the file has it. Live: a superseded twin only while
        /// polled, ethanol without a parameter never, an unknown key always, and a parameter when
        /// supported.
        /// </summary>
        bool Available(string key, ParamDef p)
        {
            ReplaySource rs = _engine.Replay;
            if (rs != null) return rs.Has(key);
            if (Array.IndexOf(ParamsExt.Supersedes, key) >= 0) return Polled(key);
            if (p == null && key == "ethanol") return false;
            return p == null || p.Supported;
        }

        /// <summary>Whether the tiles must be re-enabled now that stale data has started arriving again.
        /// Pure so the tests can reach it.</summary>
        public static bool Relight(bool stale, bool replaying, ref bool wasStale)
        {
            // Example: a stale frame sets wasStale and returns false. The next fresh frame clears
            // it and returns true, so OnConnected lights the tiles again. Staleness during a
            // replay is ignored.
            if (stale && !replaying) { wasStale = true; return false; }
            if (!wasStale) return false;
            wasStale = false;
            return !replaying;
        }

        void OnConnected()
        {
            // Availability is judged per tile against the live ECU or, in a replay, the file.
            ReplaySource rs = _engine.Replay;
            foreach (KeyValuePair<string, Tile> kv in _tiles)
            {
                ParamDef p = null;
                foreach (ParamDef d in ParamSet.All) if (d.Key == kv.Key) { p = d; break; }
                bool available = Available(kv.Key, p);
                kv.Value.Disabled = !available;
                // An unavailable tile shows "-" in a replay and "n/a" live.
                if (!available) kv.Value.Set(rs != null ? "-" : "n/a");
            }
            _connect.Visible = false;
            _rec.Visible = true;
            // RECORD is enabled only for a live car, and only touched when its state changes.
            if (_rec.Enabled != (rs == null)) { _rec.Enabled = rs == null; _rec.Primary = rs == null; _rec.Invalidate(); }
            _codes.Enabled = rs == null && !_codesBusy;
            RefreshBoard();
            { PageSpec cur = CurrentPage; if (cur != null) BuildPage(cur); }
        }

        void ShowLogs()
        {
            // LOGS can change the logged columns, so MAIN is rebuilt when it closes.
            using (LogsForm f = new LogsForm(_engine)) f.ShowDialog(this);
            RefreshBoard();
        }

        void ShowDiag()
        {
            using (DiagForm f = new DiagForm(_engine)) f.ShowDialog(this);
            RefreshBoard();
        }

        /// <summary>The setup dialog.</summary>
        public void ShowSetup(bool firstRun)
        {
            // Without settings there is nothing to set up.
            if (_engine.Settings == null) return;
            using (SetupForm f = new SetupForm(_engine, this, firstRun)) f.ShowDialog(this);
        }

        /// <summary>The very first start, once the window is up: opens the setup dialog. Once, ever,
        /// and never in screenshot mode.</summary>
        public void FirstRunSetup()
        {
            // Happens once per process: the flag is cleared before the dialog is queued.
            if (!FirstRun || _shot || IsDisposed) return;
            FirstRun = false;
            // BeginInvoke opens the dialog after the current message, once the window is up. A
            // failure to queue it is ignored.
            try { BeginInvoke((Action)(() => { if (!IsDisposed) ShowSetup(true); })); }
            catch { }
        }

        /// <summary>SetupForm's "Yes": the running app takes the new settings on the spot, without
        /// reopening the bus or the device.</summary>
        public void SettingsChanged()
        {
            Settings s = _engine.Settings;
            if (s == null) return;
            _alarmSound = s.GetInt("alarm_sound", 0) == 1;
            _masthead.CarName = s.Get("car_name", "WRX STI");
            bool wasMetric = DisplayUnits.Metric;
            DisplayUnits.Use(s.Get("units", "imperial"));
            // Tiles are relabelled only when the unit system really flipped.
            if (DisplayUnits.Metric != wasMetric) UnitsChanged();
        }

        /// <summary>The unit system changed: every tile relabels and forgets its extremes.</summary>
        void UnitsChanged()
        {
            foreach (Tile t in _tiles.Values) Reunit(t);
            foreach (KeyValuePair<GaugeSpec, Tile> v in _views) Reunit(v.Value);
            RepaintNow();
        }

        static void Reunit(Tile t)
        {
            t.ShowUnits();
            if (t.Value != "n/a") t.Set("-");   // a live number is converted on the next frame
            t.SetMinMax("", "");           // same number, different units: forget the old extremes
            t.Invalidate();
        }

        /// <summary>Opens or closes the GPS position source. Opening can take a while, so it runs on its
        /// own thread and hands the result back to the window.</summary>
        void ToggleGps()
        {
            // Ignored while the GPS worker is still running.
            if (_gpsBusy) return;
            // Turning the GPS off is immediate and needs no thread.
            if (_engine.Gps != null) { _engine.SetGps(null); _gps.Primary = false; _gps.Invalidate(); RefreshBoard(); return; }
            if (GpsFactory == null) { MessageBox.Show(this, "No GPS source is available in this mode.", "GPS"); return; }
            _gpsBusy = true;
            _gps.Enabled = false;
            new Thread(() =>
            {
                IGpsSource src = null;
                string failure = null;
                try { src = GpsFactory(); }
                catch (Exception ex) { failure = ex.Message; }
                // Copies captured by the callback below.
                IGpsSource made = src; string problem = failure;
                try
                {
                    // BeginInvoke throws once the window is gone. The catch below then disposes
                    // the new source so it is not left open.
                    BeginInvoke((Action)(() =>
                    {
                        _gpsBusy = false;
                        bool replaying = _engine.Replaying;
                        _gps.Enabled = !replaying;
                        // Started during a replay, the new source is kept for when the replay
                        // ends. One it replaces is disposed on a worker thread.
                        if (made != null && replaying)
                        {
                            // Turned on during playback: kept for when the replay ends.
                            IGpsSource was = _replayGpsWas; _replayGpsWas = made;
                            if (was != null && !ReferenceEquals(was, made)) DisposeLater(was);
                        }
                        else if (made != null) { _engine.SetGps(made); RefreshBoard(); }
                        else MessageBox.Show(this, "The GPS could not be started:\r\n" + problem, "GPS");
                    }));
                }
                catch { if (made != null) { try { made.Dispose(); } catch { } } }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Rebuilds MAIN's board when it is the page on show.</summary>
        void RefreshBoard() { if (_page == PageMain) Rebuild(); }

        /// <summary>A tap on the check-engine lamp reads codes only with the throttle at 50% or less.
        /// A sample without a throttle reading is not refused.</summary>
        static bool TapMayReadCodes(Sample latest)
        {
            // Example: tps 60 refuses the read, and 50 allows it. A missing sample, a missing tps
            // or NaN also allow it.
            double tps;
            return latest == null || !latest.Values.TryGetValue("tps", out tps) || double.IsNaN(tps) || tps <= 50;
        }

        static void DisposeLater(IGpsSource src)
        {
            // Disposes on a background thread, so a slow close cannot freeze the window. Errors
            // are ignored.
            new Thread(() => { try { src.Dispose(); } catch { } }) { IsBackground = true }.Start();
        }

        /// <summary>Clearing is offered only when nothing is recording and a non-permanent code is held.</summary>
        public static bool MayOfferClear(Engine engine, List<Dtc> codes)
        {
            // False for a null list, an all-permanent list, or a running recording.
            return !engine.Recording && codes != null && codes.Exists(d => d.Kind != "permanent");
        }
        bool _codesBusy;
        /// <summary>
        /// A caption marks codes as busy and shows it on the button. Null restores "CODES" and
        /// re-enables it when connected and not replaying.
        /// </summary>
        void CodesBusy(string caption) { _codesBusy = caption != null; _codes.Caption = caption ?? "CODES"; _codes.Enabled = !_codesBusy && _engine.Connected && !_engine.Replaying; _codes.Invalidate(); }

        /// <summary>Runs the bus work off the window thread and hands its result back on it,
        /// so a slow ECU never freezes the gauges.</summary>
        void OffWindow(Func<CodeRead> work, Action<CodeRead> then)
        {
            // Whatever work returns is passed back on the window thread. The caller must catch its
            // own exceptions, and the result is dropped once the window is disposed or gone.
            new Thread(() =>
            {
                CodeRead made = work();
                try { BeginInvoke((Action)(() => { if (!IsDisposed) then(made); })); } catch { }
            }) { IsBackground = true, Name = "codes" }.Start();
        }

        /// <summary>The device half of CODES: the status and every code, under the engine's bus lock.</summary>
        static CodeRead ReadCodesFromCar(Engine engine)
        {
            // Takes the engine's Bus lock, which other users of the same device also take, so
            // their traffic does not mix with this.
            CodeRead r = new CodeRead();
            J2534Device dev = engine.Device;
            if (dev == null) { r.Error = "the adapter is not open any more."; return r; }
            lock (engine.Bus)
            {
                r.Status = DtcOps.ReadStatus(dev, 0x7E0u, 0x7E8u);
                r.Codes = DtcOps.ReadAll(dev, 0x7E0u, 0x7E8u);
                // False when the ECU did not answer every request, which the log and report mark
                // as incomplete.
                r.Complete = DtcOps.LastReadComplete;
            }
            return r;
        }

        /// <summary>The device half of CLEAR: the clear, then the codes read back.</summary>
        static CodeRead ClearCodesOnCar(Engine engine)
        {
            CodeRead r = new CodeRead();
            J2534Device dev = engine.Device;
            // With no device nothing is sent, and the report says so.
            if (dev == null) { r.Detail = "The adapter is not open any more: nothing was sent."; r.Complete = false; return r; }
            string detail;
            lock (engine.Bus)
            {
                // The clear and the read-back happen under one lock, so the codes shown are the
                // ones right after the clear.
                r.Cleared = DtcOps.Clear(dev, 0x7E0u, 0x7E8u, out detail);
                r.Detail = detail;
                r.Status = DtcOps.ReadStatus(dev, 0x7E0u, 0x7E8u);
                r.Codes = DtcOps.ReadAll(dev, 0x7E0u, 0x7E8u);
                r.Complete = DtcOps.LastReadComplete;
            }
            return r;
        }

        /// <summary>"P0112, P0113" or "none".</summary>
        static string CodeList(List<Dtc> codes)
        {
            // Example: two codes give "P0112, P0113", and an empty list gives "none".
            return codes.Count == 0 ? "none" : string.Join(", ", codes.ConvertAll(d => d.Code).ToArray());
        }

        void ShowCodes()
        {
            // Ignored while a read or clear is running.
            if (_codesBusy) return;
            if (_engine.Replaying)
            { MessageBox.Show(this, "A recorded log is playing. Leave the replay to read codes from the car.", "Codes"); return; }
            // Reading needs a device unless CodesReader is set.
            if (_engine.Device == null && CodesReader == null)
            { MessageBox.Show(this, "Reading codes needs the real adapter and a car.", "Codes"); return; }
            Func<Engine, CodeRead> read = CodesReader ?? ReadCodesFromCar;
            CodesBusy("READING");
            // Exceptions and a null result both become an error read, so CodesRead always gets an
            // object.
            OffWindow(() => { try { CodeRead r = read(_engine); return r ?? new CodeRead { Error = "nothing came back." }; } catch (Exception ex) { return new CodeRead { Error = ex.Message }; } }, CodesRead);
        }

        /// <summary>CODES has come back from the ECU: say what the MIL is, show the codes
        /// and offer to clear the leftovers - refused while a recording is running (see MayOfferClear).</summary>
        void CodesRead(CodeRead r)
        {
            // The button is freed first, whatever the result.
            CodesBusy(null);
            if (r.Error != null) { MessageBox.Show(this, "Could not read codes: " + r.Error, "Codes"); return; }
            var status = r.Status;
            var codes = r.Codes ?? new List<Dtc>();
            // The lamp state is updated from the status just read.
            _engine.Mil.Note(status);
            _engine.Log("codes read: " + (status != null && status.Read ? "check engine light " + (status.MilOn ? "ON" : "off") + ", " : "") + (codes.Count == 0 ? "none" : string.Join(", ", codes.ConvertAll(d => d.Code + " (" + d.Kind + ") " + DtcNames.Describe(d.Code)).ToArray())) + (r.Complete ? "" : " - INCOMPLETE, the ECU did not answer every request"));
            string report = DtcOps.Describe(codes, status);
            // Permanent codes cannot be cleared, so only the others count as leftovers.
            var leftover = codes.FindAll(d => d.Kind != "permanent");
            if (leftover.Count == 0)
            { MessageBox.Show(this, report, "Trouble codes", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!MayOfferClear(_engine, codes))
            {
                MessageBox.Show(this, report + "\r\n" + ClearOffWhileRecording, "Trouble codes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The report comes first, the question after it.
            if (MessageBox.Show(this, report + "\r\n" + ClearWarning, "Clear trouble codes?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // A recording may have started while the question was open.
            if (_engine.Recording)
            { MessageBox.Show(this, ClearOffWhileRecording, "Trouble codes", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The device may have gone while the question was open.
            if (_engine.Replaying || (_engine.Device == null && CodesClearer == null))
            { MessageBox.Show(this, "The car is not connected any more: nothing was sent.", "Codes"); return; }
            _engine.Log("codes: clear requested from CODES: " + CodeList(leftover));
            Func<Engine, CodeRead> clear = CodesClearer ?? ClearCodesOnCar;
            CodesBusy("CLEARING");
            // Exceptions and a null result become a detail that asks for a new read.
            OffWindow(() => { try { var got = clear(_engine); return got ?? new CodeRead { Detail = "Nothing came back: the codes may not have been cleared - read them again.", Complete = false }; } catch (Exception ex) { return new CodeRead { Detail = "The clear failed: " + ex.Message + " Read the codes again.", Complete = false }; } }, CodesCleared);
        }

        /// <summary>The clear's reply has come back: the codes shown are what the ECU says is left.</summary>
        void CodesCleared(CodeRead r)
        {
            // The read-back codes are logged and shown, along with whether the clear itself
            // succeeded.
            CodesBusy(null);
            var codes = r.Codes ?? new List<Dtc>();
            _engine.Log("codes: " + r.Detail + " Read back: " + CodeList(codes) + (r.Complete ? "" : " - INCOMPLETE, the ECU did not answer every request"));
            _engine.Mil.Note(r.Status);
            // Soon is called after the clear, next to the lamp update from the read-back status.
            _engine.Mil.Soon();
            MessageBox.Show(this, r.Detail + Environment.NewLine + Environment.NewLine + "Read back afterwards:" + Environment.NewLine + DtcOps.Describe(codes, r.Status),
                r.Cleared ? "Cleared" : "Clear may have failed", MessageBoxButtons.OK, r.Cleared ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        // ------------------------------------------------------ warning levels ---

        /// <summary>How a value is written on its tile, in the display units.</summary>
        static string Fmt(double v, string key)
        {
            // NaN and infinities show as "-".
            if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
            UnitConv u = DisplayUnits.For(key);
            // A unit conversion applies first, and its own format, when present, ends formatting.
            if (u != null) { v = u.Shown(v); if (u.Format != null) return v.ToString(u.Format); }
            // Example: 0.3 gives "N" and 2.4 gives "2".
            if (key == "gear" || key == "gear_ecu") return v < 0.5 ? "N" : ((int)Math.Round(v)).ToString();
            if (key == "rpm") return Math.Round(v).ToString("0");
            if (key == "gps_sats" || key == "gps_itow") return Math.Round(v).ToString("0");
            if (key == "da") return Math.Round(v).ToString("#,0");   // feet, separated: "6,500"
            if (key == "lambda") return v.ToString("0.000");
            if (key == "gps_lat" || key == "gps_lon") return v.ToString("0.000000");
            // The fix type as words.
            if (key == "gps_fix")
                switch ((int)Math.Round(v))
                {
                    case 0: return "none";
                    case 1: return "DR";
                    case 2: return "2D";
                    case 3: return "3D";
                    case 4: return "3D+DR";
                    case 5: return "time";
                    default: return Math.Round(v).ToString("0");
                }
            // The precision follows the size. Example: 123.4 gives "123", -12.34 gives "-12.3",
            // and 0.957 gives "0.96".
            double a = Math.Abs(v);
            if (a >= 100) return v.ToString("0");
            if (a >= 10) return v.ToString("0.0");
            return v.ToString("0.00");
        }

        /// <summary>The text of the rules on key that fire on the given values, or of all its rules
        /// when none fires; the key itself when it has no rule.</summary>
        public static string RuleText(IList<DangerRule> rules, string key, IDictionary<string, double> values)
        {
            // Each text is kept once, in rule order, so a repeated text is listed only once.
            List<string> firing = new List<string>();
            List<string> all = new List<string>();
            if (rules != null)
                foreach (DangerRule r in rules)
                {
                    if (r.Key != key) continue;
                    string t = r.Text;
                    if (!all.Contains(t)) all.Add(t);
                    // With values null nothing fires, so all texts come back.
                    if (values != null && r.Fires(values) && !firing.Contains(t)) firing.Add(t);
                }
            List<string> shown = firing.Count > 0 ? firing : all;
            // Example: two rules on "boost", one firing, return only the firing text. A key with
            // no rule returns the key itself.
            return shown.Count == 0 ? key : string.Join(" / ", shown.ToArray());
        }

        /// <summary>The alarm strip's two lines. NOW is every key still firing; EARLIER is what was firing
        /// and is held, with the words it had when it fired. Pure, so it can be driven from a fake rule set.</summary>
        public static void AlarmTexts(IList<DangerRule> rules, ICollection<string> now,
                                      ICollection<string> held, IDictionary<string, double> values,
                                      IDictionary<string, string> seen, out string nowText, out string earlierText)
        {
            // done holds the keys already handled, so a key with several rules appears once.
            List<string> n = new List<string>(), e = new List<string>(), done = new List<string>();
            if (rules != null)
                foreach (DangerRule r in rules)
                {
                    bool firing = now.Contains(r.Key);
                    if (done.Contains(r.Key) || (!firing && !held.Contains(r.Key))) continue;
                    done.Add(r.Key);
                    if (firing) { string t = RuleText(rules, r.Key, values); seen[r.Key] = t; n.Add(t); }
                    else { string t; if (!seen.TryGetValue(r.Key, out t)) t = RuleText(rules, r.Key, null); e.Add(t); }
                }
            // Keys that are neither firing nor held now lose their saved words.
            List<string> drop = new List<string>();
            foreach (string k in seen.Keys) if (!done.Contains(k)) drop.Add(k);
            foreach (string k in drop) seen.Remove(k);
            nowText = string.Join("   |   ", n.ToArray());
            earlierText = string.Join("   |   ", e.ToArray());
        }

        /// <summary>Whether anything fired or became held since the last frame and is due to sound
        /// (at most once per BeepHoldoffMs per key).</summary>
        public static bool NewDanger(ICollection<string> now, ICollection<string> held, ICollection<string> nowWas,
                                     ICollection<string> heldWas, IDictionary<string, long> sounded, long ms)
        {
            // Every key is checked, even after one is found, because BeepDue stamps each key it
            // allows.
            bool rose = false;
            foreach (string key in now) if (!nowWas.Contains(key) && BeepDue(key, sounded, ms)) rose = true;
            // A key counts as newly held only if it is not also firing now.
            foreach (string key in held) if (!heldWas.Contains(key) && !now.Contains(key) && BeepDue(key, sounded, ms)) rose = true;
            return rose;
        }

        static bool BeepDue(string key, IDictionary<string, long> sounded, long ms)
        {
            long at;
            // Example: a key sounds at 3000 ms. It is refused at 9000 ms, since 6000 < 10000, and
            // allowed again and stamped at 13000 ms.
            if (sounded.TryGetValue(key, out at) && ms - at < BeepHoldoffMs) return false;
            sounded[key] = ms;
            return true;
        }

        /// <summary>The alarm strip and the alarm sound, both driven by the same snapshot the tiles were given.</summary>
        void UpdateAlarm(Sample s, bool fresh, bool car, HashSet<string> now, HashSet<string> held, bool phaseChanged)
        {
            // Stale data fires nothing, but held dangers still show.
            if (!fresh) now = NoDanger;   // stale data fires nothing
            bool changed = !now.SetEquals(_alarmNowWas) || !held.SetEquals(_alarmHeldWas);
            // Sound needs the setting, fresh data and a live car; a replay never beeps.
            if (_alarmSound && fresh && car && NewDanger(now, held, _alarmNowWas, _alarmHeldWas, _beeped, _alarmClock.ElapsedMilliseconds))
                try { Beep(); } catch { }
            // The texts are rebuilt only when a rule fired or cleared, or every fourth tick while one is firing.
            string a = _alarm.Now, b = _alarm.Earlier;
            // The texts are rebuilt when the sets change, or every fourth tick while something
            // fires.
            if (changed || (now.Count > 0 && _tick % 4 == 0))
            {
                // The rule texts are judged on the live sample, with the wideband's AFR added.
                Dictionary<string, double> cur = null;
                if (now.Count > 0 && s != null)
                {
                    // A copy, so adding the AFR never changes the sample.
                    cur = new Dictionary<string, double>(s.Values);
                    if (s.AfrValid) cur["afr"] = s.Afr;
                }
                AlarmTexts(_engine.Rules, now, held, cur, _alarmRule, out a, out b);
            }
            _alarmNowWas = now; _alarmHeldWas = held;
            // The notice is rebuilt when marked stale, or every fifteenth tick, about once a
            // second.
            if (_noticeStale || _tick % 15 == 0) { _notice = NoticeText(); _noticeStale = false; }
            // When Say reports a change the strip is placed again. Otherwise, on a flash phase
            // change, a firing strip is only redrawn.
            if (_alarm.Say(a, b, _notice)) PlaceAlarm();
            else if (phaseChanged && a.Length > 0) _alarm.Invalidate();
        }

        /// <summary>The alarm strip sits right-aligned against the help button; the note gets what is left.</summary>
        void PlaceAlarm()
        {
            // The alarm's right edge is 8 scaled pixels left of the help button.
            int room = _helpBtn.Left - Skin.S(8);   // between the note field and the help button
            bool don = !_alarm.Empty;
            // The strip gets its wanted width, never more than the room right of the note's left
            // edge.
            if (don) { int w = Math.Max(0, Math.Min(room - _stripNote.Left, _alarm.Wanted)); _alarm.SetBounds(room - w, Skin.S(3), w, Skin.S(26)); }
            if (_alarm.Visible != don) _alarm.Visible = don;
            // The note shrinks to end 12 scaled pixels before the alarm or the help button, never
            // below 10 or 100.
            _stripNote.Width = Math.Max(Skin.S(don ? 10 : 100), (don ? _alarm.Left : _helpBtn.Left) - _stripNote.Left - Skin.S(12));
        }

        /// <summary>
        /// A short line per problem, joined on one strip line and ending in "tap". Empty when there
        /// is nothing to say.
        /// </summary>
        string NoticeText()
        {
            List<string> n = new List<string>();
            if (!_rulesSeen && _ruleProblems.Length > 0) n.Add("rule file: " + _ruleProblems.Length + (_ruleProblems.Length == 1 ? " problem" : " problems"));
            if (_engine.ExtendedNote != null)
            {
                if (Obd.On) { Decoder d = _engine.Decoder; n.Add("generic OBD-II" + (d == null ? "" : ": " + d.Active.Count + (d.Active.Count == 1 ? " channel" : " channels"))); }
                else { EcuInfo e = _engine.Ecu; string id = e == null || e.EcuId == null || e.EcuId.Trim().Length == 0 ? "" : " " + e.EcuId.Trim(); n.Add("ECU" + id + ": COBB channels not read"); }
            }
            if (_engine.TwinNote != null) n.Add(TwinNotice);
            if (!_setupSeen && _paramProblems.Length > 0) n.Add("settings: " + _paramProblems.Length + " custom parameter" + (_paramProblems.Length == 1 ? "" : "s") + " left out");
            if (!_setupSeen && _gearProblem != null) n.Add("gears.txt: a problem");
            if (_pagesUnread != null) n.Add("pages.txt: not read, pages are not saved");
            // The trailing "tap" points to AlarmTapped, which shows the full text.
            if (n.Count > 0) return string.Join("   |   ", n.ToArray()) + "   -   tap";
            return "";
        }

        /// <summary>The alarm strip's click: every problem in full, after which the one-off ones are marked seen.</summary>
        string TakeNotices()
        {
            // Rule and setup problems are shown once here and then marked seen. The
            // extended-channel, twin and pages notes stay.
            List<string> n = new List<string>();
            if (!_rulesSeen && _ruleProblems.Length > 0)
            {
                n.Add("The danger rules:");
                foreach (string line in _ruleProblems) n.Add("  " + line);
                n.Add("");
            }
            if (_engine.ExtendedNote != null)
            {
                n.Add(Obd.On ? "This session:" : "This ECU:");
                n.Add("  " + _engine.ExtendedNote);
                n.Add("");
            }
            if (_engine.TwinNote != null)
            {
                n.Add("The COBB channels:");
                n.Add("  " + char.ToUpperInvariant(_engine.TwinNote[0]) + _engine.TwinNote.Substring(1) + ".");
                if (_engine.TwinLine != null) n.Add("  What was found: " + _engine.TwinLine);
                n.Add("  This stays on the strip until the app is closed. The channels are still read and recorded.");
                n.Add("");
            }
            if (!_setupSeen && _paramProblems.Length > 0)
            {
                n.Add("settings.txt:");
                foreach (string line in _paramProblems) n.Add("  " + line);
                n.Add("");
            }
            if (!_setupSeen && _gearProblem != null)
            {
                n.Add("defs\\gears.txt:");
                n.Add("  " + _gearProblem);
                n.Add("");
            }
            if (_pagesUnread != null)
            {
                n.Add("pages.txt:");
                n.Add("  It could not be read when the app started (" + _pagesUnread + "), so your own pages are not shown");
                n.Add("  and none are saved in this session. Close the app, put the file right, and start again.");
                n.Add("");
            }
            if (n.Count == 0) return "";
            // Marking them seen removes them from the strip on the next update.
            _rulesSeen = _setupSeen = true;
            _noticeStale = true;
            n.Add("All of this is in logs\\app.log as well.");
            return string.Join(Environment.NewLine, n.ToArray());
        }

        void AlarmTapped()
        {
            // Nothing is shown when there are no notices.
            string text = TakeNotices();
            if (text.Length == 0) return;
            MessageBox.Show(this, text, "RPM Tuner Log", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>A recording's elapsed time as mm:ss.</summary>
        public static string RecClock(TimeSpan d)
        {
            // Hours are not split off: 75 minutes and 5 seconds gives "75:05". A negative time
            // shows "00:00".
            if (d < TimeSpan.Zero) d = TimeSpan.Zero;
            int minutes = (int)d.TotalMinutes;
            return minutes.ToString("00") + ":" + d.Seconds.ToString("00");
        }

        // ------------------------------------------------------------ the tick ---

        void Tick()
        {
            // LISTEN's view refreshes with the timer while on show. Its errors are ignored.
            if (_section == "listen" && _listenPanel != null) { try { _listenPanel.UpdateView(); } catch { } }
            RefreshDisconnect();
            bool painted = false;
            // An exception still leaves Tick after the finally block has run. painted tells that
            // block whether it came.
            try { Repaint(); painted = true; }
            finally
            {
                // A good frame resets the count. The second failure in a row blanks the readings
                // once.
                if (painted) _tickFaults = 0;
                else if (++_tickFaults == 2)
                {
                    // The second failure in a row: blank the readings and say so, rather than show frozen numbers.
                    try
                    {
                        ClearTiles();
                        _wasConnected = false;
                        ShowOverlay(false);
                        SetStatus("THE WINDOW CANNOT DRAW ITS READINGS - " + (Program.WindowFaultNote ?? "a fault in the window") + " - the car is still being polled; see logs\\app.log", Skin.Bad);
                    }
                    catch { }
                }
            }
        }

        void Repaint()
        {
            // One frame: flash phase, danger and min/max snapshots, status texts, the gauge, and
            // the tiles of the board on show.
            _tick++;
            // Two ticks on, two ticks off: the phase changes every two ticks, about 132 ms.
            bool flash = _tick / 2 % 2 == 0;
            bool phaseChanged = flash != Tile.FlashOn;
            Tile.FlashOn = flash;
            HashSet<string> dangerNow, dangerHeld;
            // One danger snapshot serves the tiles and the alarm alike in this frame.
            _engine.SnapshotDanger(out dangerNow, out dangerHeld);
            if (!_engine.Connected)
            {
                // Losing the connection clears once. After that PERF refreshes only every eighth
                // tick.
                if (_wasConnected) { _wasConnected = false; ClearTiles(); ShowNotConnected(); RefreshPerf(); }
                else if (_tick % 8 == 0) RefreshPerf();
                UpdateAlarm(null, false, false, dangerNow, dangerHeld, phaseChanged);
                RefreshStripNote();
                ShowOverlay(false);
                _rpmGauge.SetReading(double.NaN);
                _rpmGauge.SetExtra("-", "-");
                // The oil lamp shows off when no aux instrument is attached.
                _rpmGauge.SetLamps(LampState.Unknown, 0, _engine.Aux == null ? LampState.Off : LampState.Unknown);
                MaybeRetry();
                string said = _engine.Status.Replace("\n", "  ");
                SetStatus((_engine.Connecting ? "CONNECTING...   " : "NOT CONNECTED   ") + said + (_engine.Gps == null ? "" : "   |   " + _engine.Gps.Status), _engine.Connecting ? Skin.Text : Skin.Bad);
                // The record line explains what to do, depending on the connect action, the
                // adapter and auto-connect.
                SetRecInfo(_connectAction == null ? "No car behind this window: it was opened for a replay, or the simulator has stopped.\nLOGS plays a recorded pull."
                    : _engine.AdapterPresent ? "Adapter found. Start the engine, then press Connect."
                    : _autoConnect ? "Waiting for the Openport on USB - retrying every 5 s. Plug it in, or press Connect."
                    : "Plug in the Openport and start the engine, then press Connect.", Skin.Dim);
                return;
            }
            // The first connected frame re-judges tile availability.
            if (!_wasConnected)
            {
                _wasConnected = true;
                _status.ForeColor = Skin.Dim;
                OnConnected();
            }
            Sample s = _engine.Latest;
            double age = _engine.DataAgeSeconds;
            // A sample more than two seconds old counts as stale.
            bool stale = s != null && age > 2;
            IGpsSource gps = _engine.Gps;
            ReplaySource rs = _engine.Replay;
            if (Relight(stale, rs != null, ref _wasStale)) OnConnected();
            // In a replay the data is fresh whatever its age. Only a live car may sound.
            UpdateAlarm(s, s != null && (!stale || rs != null), rs == null, dangerNow, dangerHeld, phaseChanged);
            RefreshStripNote();
            if (rs != null)
            {
                _replayBar.Sync();
                SetStatus(string.Format("REPLAY   |   {0}   |   {1} of {2}   |   {3:0.##}x   |   row {4} of {5}",
                    rs.Name, ReplaySource.Clock(rs.Position), ReplaySource.Clock(rs.Length), rs.Speed, rs.Index + 1, rs.Rows), Skin.Cyan);
                SetRecInfo("Space play/pause   left/right 5 s" + Environment.NewLine + "Not recording - no car is being read.", Skin.Dim);
            }
            else
            {
                // Red when stale or the engine reports an error.
                Color colour = stale || _engine.LastError != null ? Skin.Bad : Skin.Dim;
                if (_tick % 4 != 0)
                {
                    if (_status.ForeColor != colour) _status.ForeColor = colour;
                }
                else
                {
                    double batt = _engine.Batt;
                    string state = stale ? string.Format("NO DATA FOR {0:0} s - these readings are frozen", age)
                        : _engine.LastError ?? (_engine.Afr == null ? "" : "wideband: " + _engine.Afr.Status);
                    state += (_engine.Aux == null ? "" : "   |   " + (AuxDefs.Device.Length > 0 ? AuxDefs.Device : "oil") + ": " + _engine.Aux.Status)
                        + (gps == null ? "" : "   |   " + gps.Status)
                        + (_engine.Weather == null ? "" : "   |   " + _engine.Weather.Status);
                    // The discard count shows for about ten seconds after each change.
                    string discards = Climbing(_engine.DiscardedReplies, _tick, ref _discardSeen, ref _discardTick) ? "   |   " + DiscardText(_engine.DiscardedReplies) : "";
                    // {5}, the discards, sits right after the Hz figure.
                    string line = string.Format("{0}   |   ECU {1}   |   {2:0.0} Hz{5}   |   {3}   |   {4}",
                        _engine.Link == null ? "-" : _engine.Link.Describe(),
                        _engine.Ecu == null ? "-" : _engine.Ecu.EcuId,
                        _engine.Hz,
                        double.IsNaN(batt) ? "pin16 -" : batt.ToString("0.0") + " V",
                        state,
                        discards);
                    if (Program.WindowFaults > 0)
                        line += "   |   window faults: " + Program.WindowFaults + " (last " + Program.WindowFaultNote + ") - see logs\\app.log";
                    SetStatus(line, colour);
                }
            }
            // While codes are busy, the record line says the gauges hold.
            if (_codesBusy)
            {
                SetRecInfo(_codes.Caption == "CLEARING" ? "Clearing the trouble codes, then reading them back.\nThe gauges hold until the ECU has answered."
                    : "Reading the trouble codes from the ECU.\nThe gauges hold until it has answered.", Skin.Text);
            }
            else if (rs == null)
            {
                if (_engine.Recording)
                {
                    if (_tick % 4 == 0)
                    {
                        string note = _engine.RecordNote;
                        SetRecInfo(string.Format("recording {0}   {1} rows{2}\n{3}", RecClock(DateTime.UtcNow - _engine.RecordStartedUtc), _engine.RowCount,
                            stale ? "   -   NO DATA FROM THE ECU" : "", string.IsNullOrEmpty(note) ? _engine.CsvPath : note), Skin.Bad);
                    }
                }
                else if (!string.IsNullOrEmpty(_engine.RecordFault)) SetRecInfo("NOT RECORDING\n" + _engine.RecordFault, Skin.Bad);
                else if (!string.IsNullOrEmpty(_engine.CsvPath)) SetRecInfo("saved " + _engine.CsvPath + "   (" + _engine.RowCount + " rows)", Skin.Dim);
                else SetRecInfo("F5 rec   F6 min/max   F7 layout   F8 logs\nF9 diag   F11 full   1-9 pages   Esc quit", Skin.Dim);
            }
            // RECORD follows the engine's real state, whoever started or stopped the recording.
            if (_rec.On != _engine.Recording) { _rec.On = _engine.Recording; _rec.Invalidate(); }
            // GPS lights only for a live connected source, never in a replay.
            bool gpsOn = rs == null && gps != null && gps.Connected;
            if (_gps.Primary != gpsOn) { _gps.Primary = gpsOn; _gps.Invalidate(); }

            Tile rpmTile = _tiles["rpm"];
            double rpm;
            // The arc shows NaN when there is no sample, an error is reported, or the rpm tile is
            // disabled.
            _rpmGauge.SetReading(s != null && _engine.LastError == null && !rpmTile.Disabled && s.Values.TryGetValue("rpm", out rpm) ? rpm : double.NaN);
            bool noData = !_engine.Replaying && (stale || _engine.LastError != null);
            LampState oil = _engine.Oil.State;
            // With no data, a lit oil lamp turns unknown, while an off one stays off.
            if (noData && oil != LampState.Off) oil = LampState.Unknown;
            // During a replay or with no data, the check-engine lamp shows unknown.
            _rpmGauge.SetLamps(_engine.Replaying || noData ? LampState.Unknown : _engine.Mil.State, _engine.Mil.Codes, oil);
            if (s == null)
            {
                if (_tick % 8 == 0) RefreshPerf();
                return;
            }
            double gearValue;
            // gear_ecu wins over gear, and neither gives "-".
            string gear = s.Values.TryGetValue("gear_ecu", out gearValue) ? Fmt(gearValue, "gear_ecu")
                : s.Values.TryGetValue("gear", out gearValue) ? Fmt(gearValue, "gear") : "-";
            string mode = "-";
            double si;
            if (s.Values.TryGetValue("sidrive", out si) && _engine.Settings != null)
            {
                Settings cfg = _engine.Settings;
                int intelligent = cfg.GetInt("sidrive_i", 0), sport = cfg.GetInt("sidrive_s", 1), sharp = cfg.GetInt("sidrive_sharp", 2);
                // The settings map the drive-mode value, with defaults 0, 1 and 2. Example: 1
                // gives "S". An unmapped value shows as its number.
                mode = si == intelligent ? "I" : si == sport ? "S" : si == sharp ? "S#" : si.ToString("0");
            }
            _rpmGauge.SetExtra(gear, mode);

            bool onLog = _section == "log";
            bool onMain = onLog && _page == PageMain;
            bool onPage = onLog && _page >= PageFirstUser;
            // The big tiles every tick, the rest every other tick (or all at once after RepaintNow).
            bool allTiles = (_tick & 1) == 0 || _allTiles;
            // Each RepaintNow request covers exactly one frame.
            _allTiles = false;
            Dictionary<string, double> min = null, max = null;
            // Min/max is taken only when a tile board is on show.
            if (onMain || onPage) _engine.SnapshotMinMax(out min, out max);
            if (onMain)
            {
                Tile afr;
                if (_tiles.TryGetValue("afr", out afr))
                {
                    afr.Disabled = !s.AfrValid;
                    afr.Reading = s.AfrValid ? s.Afr : double.NaN;
                    afr.Set(s.AfrValid ? s.Afr.ToString("0.00") : "-");
                    string cap = "Wideband" + (string.IsNullOrEmpty(s.AfrName) ? "" : " / " + s.AfrName);
                    if (afr.Caption != cap) { afr.Caption = cap; afr.Invalidate(); }
                    afr.SetMinMax(MinMaxText(min, "afr"), MinMaxText(max, "afr"));
                    afr.SetDanger(dangerNow.Contains("afr"), dangerHeld.Contains("afr"));
                    if (afr.Danger && phaseChanged) afr.Invalidate();
                }
                foreach (KeyValuePair<string, double> kv in s.Values)
                {
                    Tile t;
                    // Only tiles on the board and enabled. The small ones only on every other
                    // tick.
                    if (_tiles.TryGetValue(kv.Key, out t) && !t.Disabled && t.Parent != null && (t.Primary || allTiles))
                    {
                        t.Reading = kv.Value;
                        t.Set(Fmt(kv.Value, kv.Key));
                        t.SetMinMax(MinMaxText(min, kv.Key), MinMaxText(max, kv.Key));
                        t.SetDanger(dangerNow.Contains(kv.Key), dangerHeld.Contains(kv.Key));
                        if (t.Danger && phaseChanged) t.Invalidate();
                        t.SetAlert(KnockAlert(kv.Key, kv.Value));
                    }
                }
                // Aux, GPS and da tiles follow the sample's own contents.
                foreach (AuxChannel ch in AuxDefs.Current) ShowIfCarried(ch.Key, s);
                for (int i = 0; i < LogSet.GpsColumns.GetLength(0); i++) ShowIfCarried(LogSet.GpsColumns[i, 0], s);
                ShowIfCarried("da", s);
                Tile da;
                if (_tiles.TryGetValue("da", out da))
                {
                    string cap = "Density altitude" + (string.IsNullOrEmpty(s.DaSource) ? "" : " / " + s.DaSource);
                    if (da.Caption != cap) { da.Caption = cap; da.Invalidate(); }
                }
                // On a full pass, a shown tile missing from the sample, and not below range, is
                // blanked.
                if (allTiles)
                    foreach (Tile t in _tiles.Values)
                        if (!t.Disabled && t.Parent != null && t.Key != "afr" && !s.Values.ContainsKey(t.Key)
                            && (s.BelowRange == null || !s.BelowRange.Contains(t.Key)))
                        {
                            Blank(t);
                            t.SetMinMax(MinMaxText(min, t.Key), MinMaxText(max, t.Key));
                            // A missing value cannot be firing, but a held danger still shows.
                            t.SetDanger(false, dangerHeld.Contains(t.Key));
                        }
            }
            if (onPage)
                foreach (KeyValuePair<GaugeSpec, Tile> v in _views)
                    if (allTiles || v.Value.Primary || v.Value.Danger)
                        ApplyView(v.Value, s, min, max, dangerNow, dangerHeld, phaseChanged);
            if (onLog && _page == PagePerf) _perf.Refresh(s);
            // Stale live data greys every tile until Relight lights them again.
            if (stale && rs == null)
            {
                // No data: grey every reading until it comes back (see Relight).
                foreach (Tile t in _tiles.Values)
                    if (!t.Disabled) { t.Disabled = true; t.Invalidate(); }
                foreach (KeyValuePair<GaugeSpec, Tile> v in _views)
                    if (!v.Value.Disabled) { v.Value.Disabled = true; v.Value.Invalidate(); }
            }
            // The shift flash follows the same phase as the danger flash.
            ShowOverlay(_engine.ShiftNow && flash);
        }

        /// <summary>Repaints every tile at once, outside the timer's rhythm.</summary>
        void RepaintNow()
        {
            // Does nothing once the timer is stopped, as after FormClosed.
            if (!_timer.Enabled) return;
            _allTiles = true;
            Repaint();
        }

        static string MinMaxText(Dictionary<string, double> m, string key)
        {
            double v;
            // An empty string when the key has no extreme yet.
            if (!m.TryGetValue(key, out v)) return "";
            return Fmt(v, key);
        }

        // ------------------------------------------------------- shift light ---

        internal void SetShift(int rpm)
        {
            // Example: 8950 + 100 clamps to 9000. SetLater keeps the value for the next start.
            _engine.ShiftRpm = Math.Max(1000, Math.Min(9000, rpm));
            if (_engine.Settings != null) _engine.Settings.SetLater("shift_rpm", _engine.ShiftRpm);
            ShowShift();
        }

        void ShowShift()
        {
            _shift.Caption = "SHIFT " + _engine.ShiftRpm.ToString("0");
            _shift.Invalidate();
        }

        void EditShift()
        {
            // The box's range and step match the clamp and the plus/minus buttons.
            using (Form f = new Form())
            {
                f.Text = "Shift light";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(Skin.S(300), Skin.S(120));
                f.BackColor = Skin.Panel;
                f.ForeColor = Skin.Text;
                Label prompt = new Label();
                prompt.Text = "Flash the screen at (rpm):";
                prompt.SetBounds(Skin.S(16), Skin.S(14), Skin.S(270), Skin.S(22));
                NumericUpDown num = new NumericUpDown();
                num.Minimum = 1000;
                num.Maximum = 9000;
                num.Increment = 100;
                num.Value = _engine.ShiftRpm;
                num.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
                num.SetBounds(Skin.S(16), Skin.S(42), Skin.S(150), Skin.S(34));
                Button ok = new Button();
                ok.Text = "Set";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(Skin.S(180), Skin.S(40), Skin.S(104), Skin.S(38));
                ok.FlatStyle = FlatStyle.Flat;
                ok.BackColor = Skin.Bad;
                ok.ForeColor = Color.White;
                f.Controls.Add(prompt);
                f.Controls.Add(num);
                f.Controls.Add(ok);
                f.AcceptButton = ok;
                // The value is taken only on OK.
                if (f.ShowDialog(this) == DialogResult.OK) SetShift((int)num.Value);
            }
        }

        /// <summary>The shift flash: a window-sized overlay shown over the client area.</summary>
        void ShowOverlay(bool on)
        {
            // Hiding keeps the overlay for the next flash.
            if (!on)
            {
                if (_overlay != null && _overlay.Visible) _overlay.Hide();
                return;
            }
            if (_overlay == null) _overlay = new FlashOverlay();
            // Covers the client area in screen coordinates, moved only when it differs.
            Rectangle r = RectangleToScreen(ClientRectangle);
            if (_overlay.Bounds != r) _overlay.Bounds = r;
            // Owned by this window, so it stays above it.
            if (!_overlay.Visible) _overlay.Show(this);
        }

        // ---------------------------------------------------------- menu bar ---

        public MenuStrip MenuBar { get { return _menuBar; } }

        public ToolStripMenuItem MenuItem(string id)
        {
            ToolStripMenuItem item;
            // Null for an unknown id.
            return _menuItems.TryGetValue(id, out item) ? item : null;
        }

        void BuildMenuBar()
        {
            ToolStripProfessionalRenderer renderer = new ToolStripProfessionalRenderer(new DarkBarColors());
            renderer.RoundedEdges = false;
            MenuStrip bar = new MenuStrip();
            bar.Renderer = renderer;
            bar.BackColor = Skin.Panel;
            bar.ForeColor = Skin.Text;
            bar.Font = BarFont;
            bar.Dock = DockStyle.Top;
            bar.Padding = new Padding(Skin.S(4), Skin.S(2), 0, Skin.S(2));
            bar.ShowItemToolTips = false;
            _menuBar = bar;

            ToolStripMenuItem file = MenuHead(bar, renderer, "&File");
            MenuAdd(file, "file.logs", "Logs...", "F8", (s, e) => { if (_logs.Enabled) ShowLogs(); });
            MenuAdd(file, "file.data", "Open Data Folder", null, (s, e) => MenuOpenFolder(Paths.DataDir));
            MenuSep(file);
            MenuAdd(file, "file.setup", "Setup...", null, (s, e) => ShowSetup(false));
            MenuSep(file);
            MenuAdd(file, "file.exit", "Exit", "Alt+F4", (s, e) => Close());

            ToolStripMenuItem edit = MenuHead(bar, renderer, "&Edit");

            ToolStripMenuItem view = MenuHead(bar, renderer, "&View");
            MenuAdd(view, "view.full", "Full Screen", "F11", (s, e) => SetFullscreen(!_fullscreen));
            MenuAdd(view, "view.help", "Cheat Sheet", "Ctrl+/", (s, e) => ToggleHelp());
            MenuSep(view);
            // Filled by RefreshMenu every time a menu opens.
            _viewPages = MenuAdd(view, "view.pages", "Page", null, null);
            MenuStyle(_viewPages.DropDown, renderer);

            ToolStripMenuItem logger = MenuHead(bar, renderer, "&Logger");
            // Record works only on LOG with RECORD enabled.
            MenuAdd(logger, "logger.record", "Record Pull", "F5", (s, e) => { if (_section == "log" && _rec.Enabled) Toggle(); });
            MenuAdd(logger, "logger.connect", "Connect", "Ctrl+K", (s, e) => ConnectOrDisconnect());
            MenuSep(logger);
            MenuAdd(logger, "logger.reset", "Reset Min/Max", "F6", (s, e) => ResetExtremes());
            MenuAdd(logger, "logger.order", "Restore Default Layout", "F7", (s, e) => { if (_page == PageMain) ResetOrder(); });
            MenuAdd(logger, "logger.logs", "Logs", "F8", (s, e) => { if (_logs.Enabled) ShowLogs(); });
            MenuAdd(logger, "logger.diag", "Diagnostics", "F9", (s, e) => { if (_diag.Enabled) ShowDiag(); });
            MenuAdd(logger, "logger.codes", "Trouble Codes", null, (s, e) => { if (_codes.Enabled) ShowCodes(); });
            MenuAdd(logger, "logger.full", "Full Screen", "F11", (s, e) => SetFullscreen(!_fullscreen));
            MenuSep(logger);
            MenuAdd(logger, "logger.phone", "Copy Phone Page Link", null, (s, e) => CopyPhoneLink());
            MenuSep(logger);
            MenuAdd(logger, "logger.data", "Open Data Folder", null, (s, e) => MenuOpenFolder(Paths.DataDir));

            ToolStripMenuItem section = MenuHead(bar, renderer, "&Section");
            MenuAdd(section, "section.log", "Log", "Ctrl+1", (s, e) => SetSection("log"));
            MenuAdd(section, "section.tune", "Tune", "Ctrl+2", (s, e) => SetSection("tune"));
            MenuAdd(section, "section.listen", "Listen", "Ctrl+3", (s, e) => SetSection("listen"));
            MenuSep(section);
            MenuAdd(section, "section.help", "Show Cheat Sheet", "Ctrl+/", (s, e) => ToggleHelp());
            MenuSep(section);
            MenuAdd(section, "section.intro", "Title Screen at Launch", null, (s, e) => ToggleIntro());
            MenuAdd(section, "section.replayintro", "Replay Title Screen", null, (s, e) => ReplayIntro());

            ToolStripMenuItem tune = MenuHead(bar, renderer, "&Tune");
            ToolStripMenuItem cells = MenuHead(bar, renderer, "&Cells");

            ToolStripMenuItem window = MenuHead(bar, renderer, "&Window");
            MenuAdd(window, "window.min", "Minimize", null, (s, e) => WindowState = FormWindowState.Minimized);
            MenuAdd(window, "window.full", "Full Screen", "F11", (s, e) => SetFullscreen(!_fullscreen));
            MenuSep(window);
            _windowList = MenuAdd(window, "window.list", "Open Windows", null, null);
            MenuStyle(_windowList.DropDown, renderer);

            ToolStripMenuItem help = MenuHead(bar, renderer, "&Help");
            MenuAdd(help, "help.sheet", "RPM Tuner Suite Cheat Sheet", "Ctrl+/", (s, e) => { if (!HelpVisible) ToggleHelp(); });
            MenuAdd(help, "help.full", "Full Help (manual)", "F1", (s, e) => ZendeRio.Tune.HelpContent.OpenFull());
            MenuSep(help);
            MenuAdd(help, "help.disclosure", "Disclosure (read before connecting)", null, (s, e) => MenuOpenDoc("DISCLOSURE.txt"));
            MenuAdd(help, "help.credits", "Credits", null, (s, e) => MenuOpenDoc("CREDITS.txt"));
            MenuAdd(help, "help.licence", "Licence", null, (s, e) => MenuOpenDoc("LICENSE.txt"));
            MenuSep(help);
            ToolStripMenuItem about = MenuAdd(help, "help.about", AppVersion.Text, null, null);
            about.Enabled = false;

            // Every top menu refreshes all items as it opens.
            foreach (ToolStripItem item in bar.Items)
            {
                ToolStripMenuItem head = item as ToolStripMenuItem;
                if (head != null) head.DropDownOpening += (s, e) => RefreshMenu();
            }
            // The editing menus are not part of the Logger Edition.
            foreach (ToolStripMenuItem locked in new[] { edit, tune, cells })
            {
                // Disabled with a tooltip, which is why tooltips are turned on below.
                locked.Enabled = false;
                locked.ToolTipText = "Locked in the Logger Edition";
            }
            bar.ShowItemToolTips = true;
            // Makes this the form's main menu strip.
            MainMenuStrip = bar;
            RefreshMenu();
        }

        ToolStripMenuItem MenuHead(MenuStrip bar, ToolStripRenderer r, string text)
        {
            // Each head gets the dark drop-down style.
            ToolStripMenuItem head = new ToolStripMenuItem(text);
            head.ForeColor = Skin.Text;
            MenuStyle(head.DropDown, r);
            bar.Items.Add(head);
            return head;
        }

        static void MenuStyle(ToolStripDropDown d, ToolStripRenderer r)
        {
            d.Renderer = r;
            d.BackColor = Skin.Panel;
            d.ForeColor = Skin.Text;
            d.Font = BarItemFont;
        }

        /// <summary>
        /// Registers the item under its id for MenuOn, MenuTick and MenuSay. A second item with the
        /// same id would replace the first.
        /// </summary>
        ToolStripMenuItem MenuAdd(ToolStripMenuItem into, string id, string text, string keys, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.ForeColor = Skin.Text;
            if (keys != null) item.ShortcutKeyDisplayString = keys;
            if (click != null) item.Click += click;
            into.DropDownItems.Add(item);
            _menuItems[id] = item;
            return item;
        }

        static void MenuSep(ToolStripMenuItem into) { into.DropDownItems.Add(new ToolStripSeparator()); }

        /// <summary>
        /// The colour is set together with Enabled, so a disabled item also looks dim.
        /// </summary>
        void MenuOn(string id, bool enabled)
        {
            ToolStripMenuItem item;
            if (_menuItems.TryGetValue(id, out item))
            {
                item.Enabled = enabled;
                item.ForeColor = enabled ? Skin.Text : Skin.Dim;
            }
        }

        void MenuTick(string id, bool on)
        {
            ToolStripMenuItem item;
            if (_menuItems.TryGetValue(id, out item)) item.Checked = on;
        }

        /// <summary>
        /// Text is assigned only when it differs.
        /// </summary>
        void MenuSay(string id, string text)
        {
            ToolStripMenuItem item;
            if (_menuItems.TryGetValue(id, out item) && item.Text != text) item.Text = text;
        }

        /// <summary>Brings every menu item's enabled, checked and text state up to date; run as a menu opens.</summary>
        public void RefreshMenu()
        {
            // Does nothing before the bar exists.
            if (_menuBar == null) return;
            bool log = _section == "log";
            bool tune = _section == "tune";
            bool held = ListenHeld;
            MenuOn("file.logs", log && _logs.Enabled);
            MenuTick("view.full", _fullscreen);
            MenuTick("view.help", HelpVisible);
            MenuOn("view.help", true);
            MenuOn("view.pages", log);
            // The page list is rebuilt each time, so added, renamed and removed pages always show.
            _viewPages.DropDownItems.Clear();
            for (int i = 0; i <= LastPage; i++)
            {
                int page = i;
                string caption = i == PageMain ? "MAIN" : i == PagePerf ? "PERF" : _pages[i - PageFirstUser].Name.ToUpperInvariant();
                ToolStripMenuItem item = new ToolStripMenuItem(caption);
                item.ForeColor = Skin.Text;
                // Only the first nine pages get the digit shortcut shown.
                if (i < 9) item.ShortcutKeyDisplayString = (i + 1).ToString();
                item.Checked = i == _page;
                item.Click += (s, e) => ShowPage(page);
                _viewPages.DropDownItems.Add(item);
            }
            MenuSay("logger.record", _engine.Recording ? "Stop Recording" : "Record Pull");
            MenuOn("logger.record", log && _rec.Visible && _rec.Enabled && _engine.Connected);
            // Connect needs a connect action, no connection in progress or made, and LISTEN off.
            bool mayConnect = _connectAction != null && !_engine.Connecting && !_engine.Connected && (_listen == null || !_listen.On);
            // Disconnect needs a real ECU, a connection and no recording.
            bool mayDisconnect = _connectAction != null && LoggerOnEcu && _engine.Connected && !_engine.Recording;
            // The same item reads Disconnect or Connect.
            MenuSay("logger.connect", _engine.Connected && _connectAction != null ? "Disconnect" : "Connect");
            MenuOn("logger.connect", mayConnect || mayDisconnect);
            MenuOn("logger.reset", true);
            MenuOn("logger.order", log && _page == PageMain);
            MenuOn("logger.logs", log && _logs.Enabled);
            MenuOn("logger.diag", log && _diag.Enabled);
            MenuOn("logger.codes", log && _codes.Enabled);
            MenuTick("logger.full", _fullscreen);
            // Copying the phone link needs a link to exist.
            MenuOn("logger.phone", Program.PhoneLink() != null);
            MenuOn("section.log", !held);
            MenuOn("section.tune", !held);
            MenuTick("section.log", log);
            MenuTick("section.tune", tune);
            MenuTick("section.listen", _section == "listen");
            MenuSay("section.help", HelpVisible ? "Hide Cheat Sheet" : "Show Cheat Sheet");
            // With no settings, the intro shows as on but cannot be changed.
            MenuTick("section.intro", _engine.Settings == null || _engine.Settings.GetInt("intro", 1) != 0);
            MenuOn("section.intro", _engine.Settings != null);
            MenuOn("section.replayintro", !_engine.Recording && !held);
            MenuTick("window.full", _fullscreen);
            _windowList.DropDownItems.Clear();
            // Every other visible open form is listed, by its text or its type name.
            foreach (Form f in Application.OpenForms)
            {
                if (ReferenceEquals(f, this) || !f.Visible) continue;
                Form w = f;
                ToolStripMenuItem item = new ToolStripMenuItem(f.Text.Length > 0 ? f.Text : f.GetType().Name);
                item.ForeColor = Skin.Text;
                item.Click += (s, e) =>
                {
                    // A window closed since the menu opened is skipped.
                    if (w.IsDisposed) return;
                    if (w.WindowState == FormWindowState.Minimized) w.WindowState = FormWindowState.Normal;
                    w.Activate();
                };
                _windowList.DropDownItems.Add(item);
            }
            MenuOn("window.list", _windowList.DropDownItems.Count > 0);
            // Each document item is enabled only when the file is beside the program.
            MenuOn("help.disclosure", MenuDocThere("DISCLOSURE.txt"));
            MenuOn("help.credits", MenuDocThere("CREDITS.txt"));
            MenuOn("help.licence", MenuDocThere("LICENSE.txt"));
        }

        static bool MenuDocThere(string name)
        {
            return File.Exists(Path.Combine(Paths.ProgramDir, name));
        }

        void MenuOpenDoc(string name)
        {
            string path = Path.Combine(Paths.ProgramDir, name);
            // A missing file is reported on the status line.
            if (!File.Exists(path)) { _engine.Status = name + " is not beside the program"; return; }
            // Opens the file with its associated program.
            try { Process.Start(path); }
            catch (Exception ex) { _engine.Status = "could not open " + name + ": " + ex.Message; }
        }

        /// <summary>Ctrl+K: connects when not connected, disconnects the logger when connected.</summary>
        void ConnectOrDisconnect()
        {
            // Does nothing for a window without a connect action.
            if (_connectAction == null) return;
            if (_engine.Connected)
            {
                // Connected to the simulator, Ctrl+K does nothing.
                if (LoggerOnEcu) Disconnect();
                return;
            }
            _noAutoConnect = false;
            TryConnect();
        }

        void CopyPhoneLink()
        {
            string link = Program.PhoneLink();
            if (link == null) return;
            try
            {
                // Clipboard errors go to the status line.
                Clipboard.SetText(link);
                _engine.Status = "phone page link copied: open it on the phone";
            }
            catch (Exception ex) { _engine.Status = "could not copy the link: " + ex.Message; }
        }

        void ToggleIntro()
        {
            if (_engine.Settings == null) return;
            // Writes the flipped value with Set, not SetLater.
            bool on = _engine.Settings.GetInt("intro", 1) != 0;
            _engine.Settings.Set("intro", on ? 0 : 1);
        }

        void ReplayIntro()
        {
            // Refused while any recording runs.
            if (_engine.Recording || ListenHeld) return;
            try
            {
                StartupIntro intro = new StartupIntro();
                intro.Show();
            }
            catch (Exception ex) { _engine.Log("title screen: " + ex.Message); }
        }

        static void MenuOpenFolder(string path)
        {
            // The path is quoted for Explorer. Failures are ignored.
            try { Process.Start("explorer.exe", "\"" + path + "\""); }
            catch (Exception) { }
        }
    }
}
