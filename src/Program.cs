/*
 * Entry point and process-wide plumbing for the logger. It parses command-line flags, runs
 * one-shot console tools or the dashboard window, and connects the Engine to the adapter, serial
 * sensors, GPS, weather and a local web server. Main hooks the crash handlers, calls Run, and ends
 * in Shutdown through finally; Shutdown waits for a connect in progress, then disposes the listen
 * session, engine, server and sensors in that order. Run checks arguments and branches early for
 * tools that need no ECU. It then takes a single-copy mutex, builds the Engine from settings, and
 * connects either through the window's connect action or inline. Lines for the user go through Say
 * into AppLog, which folds repeats, keeps one writer open and sets app.log aside past 8 MB.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZendeRio
{
    public static class Program
    {
        // Lines said before the log file's path is known are held here until
        // EnsureAppLog writes them out.
        private static readonly List<string> _startup = new List<string>();
        /// <summary>
        /// Set as the last step of Shutdown. OnConsoleCtrl waits on it to learn that the normal
        /// shutdown has finished before it answers Windows.
        /// </summary>
        private static readonly System.Threading.ManualResetEvent _shutDownDone =
            new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Guards the log writer, its byte count, the held-run fields and _lastLine. WatchHeld's
        /// timer, RotateAppLog and AppLogFlush take it as well.
        /// </summary>
        private readonly static object _appLogLock = new object();
        // app.log is set aside (renamed app-<stamp>.log) once it passes this.
        // When setting it aside fails, the next try is one megabyte later.
        private static long _appLogSetAsideAt = AppLogSetAsideBytes;

        /// <summary>
        /// Called with ATTACH_PARENT_PROCESS in console mode, so a windowed executable can write to
        /// the terminal that started it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        private static extern bool AttachConsole(int pid);
        /// <summary>
        /// timeBeginPeriod(1) in Main asks Windows for 1 ms timer resolution for the rest of the
        /// process, which tightens Thread.Sleep and timer granularity.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint ms);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint ms);
        /// <summary>
        /// Registers OnConsoleCtrl to hear Ctrl+C, Ctrl+Break and the console window closing.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlHandler handler, bool add);
        // Kept so the unmanaged handler is not collected while Windows can
        // still call it.
        private static ConsoleCtrlHandler _onConsoleCtrl;
        /// <summary>
        /// kind is the console control event code. Returning true tells Windows the event was
        /// handled; false passes it to the next handler, ending with the default one that
        /// terminates the process.
        /// </summary>
        private delegate bool ConsoleCtrlHandler(int kind);
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// Set once by StartWeb. PhoneLink reads the port, LAN and control flags back to rebuild
        /// the address it hands out.
        /// </summary>
        private static DashServer _server;
        private static int _webPort;
        private static bool _webLan;
        private static bool _webControl;
        private static bool _lan;
        private static bool _lanControl;
        /// <summary>
        /// Created in Run before most services. Callbacks that can fire earlier, such as
        /// OnConsoleCtrl and OpenFirstWorking, check it for null.
        /// </summary>
        private static Engine _engine;
        /// <summary>
        /// Come from --no-lm1 or --no-wideband, and from --no-aux. They stop ResolvePort, the port
        /// watcher and the simulated sources from attaching that gauge.
        /// </summary>
        private static bool _noLm1;
        private static bool _noAux;
        /// <summary>
        /// The last line written to app.log, used to spot repeats. It is null after a failed write
        /// or a set-aside, so the next line cannot be folded into a run the current file does not
        /// show.
        /// </summary>
        private static string _lastLine;
        /// <summary>
        /// A run of repeats not yet written: how many there were, which text, and the times of the
        /// first and last repeat.
        /// </summary>
        private static int _held;
        private static string _heldLine;
        private static DateTime _heldSince;
        private static DateTime _heldLast;
        /// <summary>
        /// While null, logging is not yet possible: Say buffers lines in _startup and AppLog
        /// returns at once.
        /// </summary>
        private static string _appLogPath;
        // Held open for the whole run rather than reopened with File.AppendAllText
        // on every line.
        private static bool _appLogKeepOpen = false;
        private static System.IO.StreamWriter _appLogWriter;
        /// <summary>
        /// A running size estimate: the file's length when the writer opened, plus text.Length + 2
        /// per line. It counts characters, not UTF-8 bytes.
        /// </summary>
        private static long _appLogBytes;
        /// <summary>
        /// Set by SetAsideWhileRunning inside Append, so AppLog knows a new file has just begun and
        /// leaves _lastLine null.
        /// </summary>
        private static bool _setAsideNow;
        /// <summary>
        /// Built by AttachWideband and rebuilt there if the engine changes. It is also published as
        /// SerialSearch.Current.
        /// </summary>
        private static SerialSearch _sensors;
        private static StartupIntro _intro;
        /// <summary>
        /// Created once by WatchSerialPorts. _portsSeen is its previous snapshot of port names,
        /// compared case-insensitively.
        /// </summary>
        private static System.Threading.Timer _serialWatch;
        private static readonly object _serialWatchLock = new object();
        private static HashSet<string> _portsSeen;
        /// <summary>
        /// Set by OpenFirstWorking when only the driver remembered in settings was tried, so
        /// OpenAdapter's error can name it.
        /// </summary>
        private static string _onlyDriverTried;
        /// <summary>
        /// Settings loaded by OpenFirstWorking when no engine exists yet, cached so later calls
        /// reuse the same object.
        /// </summary>
        private static Settings _bareSettings;
        /// <summary>
        /// The last quarter HuntTick reported. Starting at -1 makes the 0% line of each pass print.
        /// </summary>
        private static int _huntTick = -1;

        /// <summary>
        /// Formats only when arguments are given, so a single string holding braces, such as a
        /// device message, passes through untouched. While no log path is known the line is
        /// buffered for app.log. It is then written to the console with errors ignored, since
        /// window mode may have none, and handed to AppLog.
        /// </summary>
        private static void Say(string fmt, params object[] args)
        {
            string line = args.Length == 0 ? fmt : string.Format(fmt, args);
            lock (_startup)
            {
                if (_appLogPath == null) _startup.Add(line);
            }
            try { Console.WriteLine(line); } catch { }
            AppLog(line);
        }

        // A fault in the window is logged and counted and the app stays open;
        // a fatal fault is logged, the adapter released, and the process ends.
        private static int _windowFaults;
        /// <summary>
        /// Holds 0 or 1, swapped with Interlocked so only the first fatal fault runs the closing
        /// sequence in Crash.
        /// </summary>
        private static int _crashing;
        /// <summary>
        /// Brief text of the previous window fault. WindowFault compares against it to decide
        /// whether a repeat is worth logging again.
        /// </summary>
        private static string _lastWindowFault;

        /// <summary>
        /// Time and brief text of the latest window fault, for the UI to show. It is volatile
        /// because any thread can fault and write it.
        /// </summary>
        public static volatile string WindowFaultNote;
        public static int WindowFaults { get { return _windowFaults; } }

        /// <summary>
        /// Held in a field so the crash-test timer stays reachable until it fires.
        /// </summary>
        private static System.Threading.Timer _crashTimer;
        /// <summary>
        /// _shutDown makes Shutdown run once, and _closing tells a running connect to give up.
        /// _connectThread is the thread inside connect, which Shutdown waits for.
        /// </summary>
        private static int _shutDown;
        private static volatile bool _closing;
        private static volatile System.Threading.Thread _connectThread;

        // One copy at a time: each copy opens its own ECU session.
        private static System.Threading.Mutex _oneCopy;
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current Windows session.
        /// </summary>
        private const string OneCopyName = @"Local\ZendeRio-one-copy";

        private const long AppLogSetAsideBytes = 8L * 1024 * 1024;

        // How long to sit on a run of identical lines before saying how it
        // ended.
        private const int HeldQuietSeconds = 5;
        private static System.Threading.Timer _heldTimer;

        /// <summary>
        /// How long a fatal crash waits for engine.Dispose. A second crashing thread sleeps this
        /// plus 10 s before forcing an exit, which gives the first one time to finish.
        /// </summary>
        private static int CrashCloseMs { get { return 12000; } }

        /// <summary>
        /// A non-fatal fault only goes to WindowFault. A fatal one is handled once: the first
        /// caller marks the app closing, emergency-stops the engine and any listen session, logs
        /// the fault and flushes. It then disposes the engine and releases the adapter on
        /// background threads with bounded waits, flushes again and exits with code 70. Each step
        /// has its own try, so one failing step does not skip the rest.
        /// </summary>
        private static void Crash(string what, Exception ex, bool fatal)
        {
            if (!fatal)
            {
                WindowFault(what, ex);
                return;
            }
            // A second fatal fault while the first is closing does not run the sequence again. It
            // sleeps 22 s in all (CrashCloseMs plus 10 s) and then exits.
            if (Interlocked.Exchange(ref _crashing, 1) != 0)
            {
                try { Thread.Sleep(CrashCloseMs + 10000); } catch { }
                try { Environment.Exit(70); } catch { }
                return;
            }
            _closing = true;
            Engine engine = _engine;
            try { if (engine != null) engine.EmergencyStop(); } catch { }
            try
            {
                ListenSession listen = ListenSession.Current;
                if (listen != null) listen.EmergencyStop();
            }
            catch { }
            try
            {
                // Run may not have set the path yet if the crash comes early. The default lets the
                // fault still reach app.log.
                if (_appLogPath == null) _appLogPath = Path.Combine(Paths.Logs, "app.log");
            }
            catch { }
            string text = null;
            try { text = ex == null ? "(no exception object)" : ex.ToString(); } catch { }
            try
            {
                // Covers ex.ToString() itself throwing. A null ex already produced a text above,
                // so ex is non-null whenever this line builds one.
                if (text == null) text = ex.GetType().FullName + " (its own text could not be built)";
                // AccessViolationException and SEHException come from native code, so the log line
                // warns that memory may have been damaged before the fault.
                if (ex is AccessViolationException || ex is System.Runtime.InteropServices.SEHException)
                    text = "a fault in native code (the adapter's driver is the likely place), so this process's memory may have been damaged before it: " + text;
                AppLog("FATAL: " + what + ": " + text);
            }
            catch { }
            try { AppLogFlush(); } catch { }
            if (engine != null)
            {
                Stopwatch clock = Stopwatch.StartNew();
                // Dispose runs on its own background thread so a hung driver call cannot hold the
                // process open; the join below bounds the wait.
                Thread disposer = Spawn(() =>
                {
                    try { engine.Dispose(); } catch { }
                });
                // The releaser waits 200 ms so Dispose gets the first try, then tries to take the
                // Bus lock itself and drop the adapter.
                Thread releaser = Spawn(() =>
                {
                    Thread.Sleep(200);
                    ReleaseAdapter(engine);
                });
                // If the releaser thread could not start, the adapter is released inline, but only
                // when this thread does not already hold the Bus lock. Monitor is re-entrant, so
                // otherwise TryEnter would succeed and dispose the link under a bus operation this
                // same thread is in the middle of.
                if (releaser == null && !Monitor.IsEntered(engine.Bus)) ReleaseAdapter(engine);
                try { if (disposer != null) disposer.Join(CrashCloseMs); } catch { }
                try
                {
                    // The releaser gets what is left of 6 s since clock started, never below 0. If
                    // the disposer join took 4 s the releaser gets 2 s; if it took the full 12 s,
                    // it gets Join(0).
                    if (releaser != null) releaser.Join((int)Math.Max(0L, 6000L - clock.ElapsedMilliseconds));
                }
                catch { }
            }
            try { AppLogFlush(); } catch { }
            try { Environment.Exit(70); } catch { }
        }

        /// <summary>
        /// Starts work on a background thread, which does not keep the process alive. Returns null
        /// instead of throwing if the thread cannot be created or started.
        /// </summary>
        private static Thread Spawn(ThreadStart work)
        {
            try
            {
                Thread thread = new Thread(work);
                thread.IsBackground = true;
                thread.Start();
                return thread;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Waits up to 1.5 s for the Bus lock; if it cannot get it, the adapter is left to Dispose
        /// and that is logged. With the lock, Link and Device are cleared on the engine before the
        /// link is disposed, so code that next takes the lock finds null, not a closed link. The
        /// lock is released in finally only if it was taken.
        /// </summary>
        private static void ReleaseAdapter(Engine e)
        {
            bool taken = false;
            try
            {
                try
                {
                    Monitor.TryEnter(e.Bus, 1500, ref taken);
                    if (!taken)
                    {
                        AppLog("closing: the bus was busy, so the adapter was not released ahead of the rest");
                        return;
                    }
                    IEcuLink link = e.Link;
                    e.Link = null;
                    e.Device = null;
                    if (link != null)
                    {
                        link.Dispose();
                        if (!e.Simulated) AppLog("closing: adapter released");
                    }
                }
                catch { }
            }
            finally
            {
                if (taken)
                {
                    try { Monitor.Exit(e.Bus); } catch { }
                }
            }
        }

        /// <summary>
        /// Counts every window fault and updates WindowFaultNote each time. The full text is
        /// written only for the first five, for any fault whose brief text differs from the
        /// previous one, and for every 500th. So the same fault 1000 times in a row logs entries 1
        /// to 5, 500 and 1000. The first fault also marks the dashboard title, and anything thrown
        /// here is swallowed.
        /// </summary>
        private static void WindowFault(string what, Exception ex)
        {
            try
            {
                if (_appLogPath == null) _appLogPath = Path.Combine(Paths.Logs, "app.log");
                string text = ex == null ? "(no exception object)" : ex.ToString();
                string brief = ex == null ? "" : ex.GetType().Name + ": " + ex.Message;
                int count = Interlocked.Increment(ref _windowFaults);
                bool same = brief == _lastWindowFault;
                _lastWindowFault = brief;
                WindowFaultNote = DateTime.Now.ToString("HH:mm:ss") + "  " + brief;
                if (count <= 5 || !same || count % 500 == 0)
                    AppLog(what + " (" + count + "): " + text);
                if (count == 1) MarkWindow();
            }
            catch { }
        }

        /// <summary>
        /// Appends a note to the title of the first open DashForm and stops there. Other forms are
        /// left alone, and errors are ignored.
        /// </summary>
        private static void MarkWindow()
        {
            try
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is DashForm)
                    {
                        form.Text = form.Text + "   -   a fault was logged (logs\\app.log)";
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// On .NET Framework these attributes let corrupted-state exceptions such as access
        /// violations reach this handler. Every unhandled exception that arrives here is treated as
        /// fatal.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            Crash("unhandled fault, the app is closing", e.ExceptionObject as Exception, true);
        }

        /// <summary>
        /// Nothing happens without --crash. A one-shot timer fires after afterMs, which defaults to
        /// 6000 through --crash-after. Kind "ui" posts a throwing delegate to the first open form,
        /// so the exception surfaces on the UI thread through Application.ThreadException as a
        /// window fault. Any other kind, or "ui" with no form open, throws on the timer's pool
        /// thread and reaches OnUnhandled as a fatal fault.
        /// </summary>
        private static void ArmCrashTest(string kind, int afterMs)
        {
            if (kind == null) return;
            _crashTimer = new System.Threading.Timer(delegate(object _) {
                if (kind == "ui")
                {
                    // On the UI thread, inside an event handler.
                    foreach (Form f in Application.OpenForms)
                    {
                        f.BeginInvoke(new System.Action(delegate { throw new InvalidOperationException("--crash ui: deliberate test fault"); }));
                        return;
                    }
                }
                throw new InvalidOperationException("--crash thread: deliberate test fault");
            }, null, afterMs, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Both fault handlers are hooked before anything else. CatchException mode routes
        /// UI-thread exceptions to ThreadException instead of ending the process. An exception
        /// escaping Run is reported by Failed as a start-up failure with exit code 1, and Shutdown
        /// runs in finally however Run ends. Among Run's other codes, 2 marks bad or unusable
        /// arguments, 3 a tool stopped early, 5 a failed code clear, and 6 another copy already
        /// running.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
            Application.ThreadException += (s, e) => Crash("fault in the window", e.Exception, false);
            try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
            SafeFile.Failed = s => Say(s);
            try { timeBeginPeriod(1); } catch { }
            // Console mode is decided before Run, so Failed knows whether it may show a message
            // box.
            bool console = ConsoleMode(args);
            try
            {
                return Run(args, console);
            }
            catch (Exception ex)
            {
                return Failed(ex, console, true);
            }
            finally
            {
                Shutdown();
            }
        }

        /// <summary>
        /// Any one of the listed tool flags, matched exactly anywhere in args, means console mode.
        /// --sim alone, or no flags at all, leaves the app in window mode.
        /// </summary>
        public static bool ConsoleMode(string[] args)
        {
            string[] flags = { "--console", "--list", "--verify", "--scan-map", "--scan-live", "--scan-capture", "--dtc", "--clear-dtc", "--sniff", "--hunt-sidrive", "--hunt", "--probe", "--peek", "--test-dragy", "--test-aux", "--test-wideband", "--scan-wideband", "--tune", "--test-tune", "--scan-ble", "--rules", "--spec", "--export-accessport" };
            foreach (string flag in flags)
            {
                if (Has(args, flag)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 1 every time. During start-up it first writes the buffered start-up lines to
        /// app.log and logs the full exception there. In window mode it also closes the splash and
        /// shows a message box.
        /// </summary>
        private static int Failed(Exception ex, bool console, bool settingUp)
        {
            try
            {
                if (settingUp) EnsureAppLog();
                Say("");
                Say("FAILED: " + ex.Message);
                if (settingUp) AppLog("that failure was during start-up, before anything was connected: " + ex);
            }
            catch { }
            if (!console)
            {
                try { if (_intro != null) _intro.Close(); } catch { }
                try
                {
                    MessageBox.Show(settingUp ? "RPM Tuner Log could not start:\n\n" + ex.Message + "\n\nThe details are in logs\\app.log." : ex.Message,
                        "RPM Tuner Log", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                catch { }
            }
            return 1;
        }

        /// <summary>
        /// Runs once, and the order matters. A connect in progress is waited for up to 3 s, unless
        /// Shutdown is running on that thread, so it does not attach to a half-closed engine. Then
        /// the listen session, engine, web server and serial sensors are disposed, the log is
        /// flushed, and _shutDownDone is set for OnConsoleCtrl.
        /// </summary>
        private static void Shutdown()
        {
            if (Interlocked.Exchange(ref _shutDown, 1) != 0) return;
            _closing = true;
            try
            {
                Thread connecting = _connectThread;
                if (connecting != null && connecting != Thread.CurrentThread && connecting.IsAlive)
                    connecting.Join(3000);
            }
            catch { }
            try
            {
                ListenSession listen = ListenSession.Current;
                if (listen != null) listen.Dispose();
            }
            catch { }
            try
            {
                if (_engine != null) _engine.Dispose();
            }
            catch (Exception ex)
            {
                Say("closing: " + ex.Message);
            }
            try { if (_server != null) _server.Dispose(); } catch { }
            try { if (_sensors != null) _sensors.Dispose(); } catch { }
            AppLogFlush();
            try { _shutDownDone.Set(); } catch { }
        }

        /// <summary>
        /// Under the Bus lock, detaches Link and Device from the engine and then disposes the link.
        /// Used when connecting must stop partway; it needs _engine to be set.
        /// </summary>
        private static void DropLink()
        {
            lock (_engine.Bus)
            {
                IEcuLink link = _engine.Link;
                _engine.Link = null;
                _engine.Device = null;
                if (link != null)
                {
                    try { link.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns the first problem as a sentence for the user, or null. Only arguments before
        /// --tune are checked. Whole-number flags need a value TryWhole accepts, decimal or 0x hex:
        /// "--from 0xFF1300" reads as 16716544. "--hz 0" and "--port 70000" fail their range
        /// checks, and any negative fails the last check.
        /// </summary>
        public static string ArgProblem(string[] args)
        {
            int end = Array.IndexOf(args, "--tune");
            if (end < 0) end = args.Length;
            string[] own = new string[end];
            Array.Copy(args, own, end);

            string[] whole = { "--hz", "--port", "--seconds", "--shot-delay", "--replay-zoom", "--crash-after", "--from", "--to", "--stride", "--batch", "--samples", "--interval", "--max-capture" };
            foreach (string flag in whole)
            {
                int at = Array.IndexOf(own, flag);
                if (at < 0) continue;
                if (at + 1 >= own.Length) return flag + " needs a number after it.";
                int v;
                if (!TryWhole(own[at + 1], out v))
                    return flag + " wants a whole number" + (flag == "--from" || flag == "--to" ? " (0x... for hex)" : "") + ", not '" + own[at + 1] + "'.";
                if (flag == "--hz" && (v < 1 || v > 100))
                    return "--hz wants polls a second, from 1 to 100, not " + v + ".";
                if (flag == "--port" && (v < 1 || v > 65535))
                    return "--port wants a port from 1 to 65535, not " + v + ".";
                if (v < 0) return flag + " cannot be negative (" + v + ").";
            }

            // Decimal numbers are read with the invariant culture and must be finite and not
            // negative: "0.5" passes, while "1,5" and "-1" do not.
            string[] real = { "--replay-speed", "--diag-hold", "--hold" };
            foreach (string flag in real)
            {
                int at = Array.IndexOf(own, flag);
                if (at < 0) continue;
                double d;
                if (at + 1 >= own.Length
                    || !double.TryParse(own[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                    || double.IsNaN(d) || double.IsInfinity(d) || d < 0)
                    return flag + " wants a number, e.g. " + flag + " 2 or " + flag + " 0.5" + (at + 1 < own.Length ? ", not '" + own[at + 1] + "'." : ".");
            }

            // --ids takes "all" or hex ids separated by commas. Empty entries between commas are
            // skipped, so "7E0,,7E8" passes, but a missing or blank value fails.
            int idsAt = Array.IndexOf(own, "--ids");
            if (idsAt >= 0)
            {
                string ids = idsAt + 1 < own.Length ? own[idsAt + 1] : "";
                bool good = ids.Trim().Length > 0;
                if (ids != "all")
                {
                    foreach (string id in ids.Split(','))
                    {
                        uint parsed;
                        if (id.Trim().Length > 0 && !uint.TryParse(id.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
                            good = false;
                    }
                }
                if (!good)
                    return "--ids wants CAN ids in hex with commas between them, e.g. --ids 7E0,7E8 (or all), not '" + ids + "'.";
            }

            // Ends not given fall back to the Scan.Options defaults. A --to below the default
            // start is therefore caught here, before any link is opened.
            if (Has(own, "--scan-map"))
            {
                Scan.Options defaults = new Scan.Options();
                int from = Num(own, "--from", defaults.From);
                int to = Num(own, "--to", defaults.To);
                if (to < from)
                    return string.Format("--scan-map: the range ends (0x{0:X6}) before it starts (0x{1:X6}). Give both ends, e.g. --from 0xFF1300 --to 0xFFBFFF.", to, from);
            }
            return null;
        }

        /// <summary>
        /// Trims, then reads a 0x prefix as hex and anything else as a signed decimal. Hex fills
        /// all 32 bits, so "0xFFFFFFFF" parses as -1 and ArgProblem then refuses it as negative. A
        /// bare "0x" fails.
        /// </summary>
        private static bool TryWhole(string s, out int v)
        {
            v = 0;
            if (s == null) return false;
            s = s.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return int.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Creates the named mutex and asks for ownership. If another process created it,
        /// WaitOne(0) still wins it once that process has let it go, and an abandoned mutex counts
        /// as won. If the mutex cannot be created at all, the run goes ahead. The Mutex stays in
        /// _oneCopy for the life of the process, so ownership is kept.
        /// </summary>
        private static string AnotherCopy()
        {
            bool mine = false;
            try
            {
                _oneCopy = new System.Threading.Mutex(true, OneCopyName, out mine);
                if (!mine)
                {
                    try { mine = _oneCopy.WaitOne(0); }
                    catch (AbandonedMutexException) { mine = true; }
                }
            }
            catch
            {
                return null;
            }
            if (mine) return null;
            return AnotherCopyText(OtherCopies());
        }

        /// <summary>
        /// Finds other processes with this executable's process name and notes whether each has a
        /// main window. A process that cannot be inspected is skipped.
        /// </summary>
        private static List<KeyValuePair<int, bool>> OtherCopies()
        {
            List<KeyValuePair<int, bool>> others = new List<KeyValuePair<int, bool>>();
            try
            {
                Process self = Process.GetCurrentProcess();
                foreach (Process other in Process.GetProcessesByName(self.ProcessName))
                {
                    try
                    {
                        if (other.Id != self.Id)
                            others.Add(new KeyValuePair<int, bool>(other.Id, other.MainWindowHandle != IntPtr.Zero));
                    }
                    catch { }
                }
            }
            catch { }
            return others;
        }

        /// <summary>
        /// If any other copy has a window, the advice is to close it. Otherwise the process ids are
        /// listed, e.g. "(process 1234, 5678)", with steps for a copy running in a terminal or left
        /// behind.
        /// </summary>
        public static string AnotherCopyText(List<KeyValuePair<int, bool>> others)
        {
            bool windowed = false;
            string ids = "";
            foreach (KeyValuePair<int, bool> other in others)
            {
                if (other.Value) windowed = true;
                ids = ids + (ids.Length > 0 ? ", " : "") + other.Key;
            }
            string head = "Another RPM Tuner Log is already running and holding the ECU session.\n";
            if (windowed) return head + "Close it first (Esc in its window), then run this again.";
            return head + "It has no window" + (ids.Length > 0 ? " (process " + ids + ")" : "")
                + ": either it is running in a terminal - press Q there -\nor it was left behind when its window closed. Then end it: Task Manager, Details, ZendeRio.exe, End task.\nUnplug the Openport and plug it back in afterwards, and run this again.";
        }

        /// <summary>
        /// Handles every way of running in one pass. It checks arguments and runs tools that need
        /// neither ECU nor engine, then does the single-copy check. Next it sets up the engine and
        /// services from settings. Finally it runs, in this order of checks, a window replay, a
        /// window that connects on demand, or console and simulator runs with their tools. The
        /// return value is the process exit code.
        /// </summary>
        private static int Run(string[] args, bool console)
        {
            bool verify = Has(args, "--verify");
            bool scanMap = Has(args, "--scan-map");
            bool scanLive = Has(args, "--scan-live");
            bool scanCapture = Has(args, "--scan-capture");
            bool scanning = scanMap || scanLive || scanCapture;
            if (console)
            {
                // After attaching, Console.Out is rebuilt over the new standard output with
                // AutoFlush, so each line reaches the terminal as it is written. Stream.Null means
                // there is nowhere to write, and the old writer is kept.
                AttachConsole(ATTACH_PARENT_PROCESS);
                try
                {
                    Stream stdout = Console.OpenStandardOutput();
                    if (stdout != Stream.Null)
                        Console.SetOut(new StreamWriter(stdout) { AutoFlush = true });
                }
                catch { }
                HookConsoleClose();
            }

            // Argument problems stop the run with exit code 2 before any device, file or window is
            // touched.
            string problem = ArgProblem(args);
            if (problem != null)
            {
                Say(problem);
                Say("Nothing was started.");
                if (!console)
                    MessageBox.Show(problem, "RPM Tuner Log", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return 2;
            }

            bool sim = Has(args, "--sim");
            bool all = Has(args, "--all");
            string dllPick = Opt(args, "--dll", null);
            string wbKind = Opt(args, "--wideband", null);
            string wbPort = null;
            // The port is the second token after --wideband, unless it starts with "-".
            // "--wideband X COM5" gives kind X on COM5, while "--wideband X --sim" gives no port.
            if (wbKind != null)
            {
                int k = Array.IndexOf(args, "--wideband");
                if (k + 2 < args.Length && !args[k + 2].StartsWith("-")) wbPort = args[k + 2];
            }
            string lm1 = Opt(args, "--lm1", null);
            // --lm1 COM5 is shorthand for the default wideband kind on COM5, and is used only when
            // --wideband is absent.
            if (lm1 != null && wbKind == null)
            {
                wbKind = "innovate";
                wbPort = lm1;
            }
            bool noLm1 = Has(args, "--no-lm1") || Has(args, "--no-wideband");
            string auxPort = Opt(args, "--aux", null);
            bool noAux = Has(args, "--no-aux");
            string replay = Opt(args, "--replay", null);
            int hz = Num(args, "--hz", 0);
            int httpPort = Num(args, "--port", 8733);
            bool noHttp = Has(args, "--no-http");
            // Any --shot value also turns the intro off.
            bool noIntro = Has(args, "--no-intro") || Opt(args, "--shot", null) != null;
            DashForm.StartSection = Opt(args, "--section", null);
            DashForm.StudioRootOverride = Opt(args, "--studio", null);
            string canDll = Opt(args, "--dll", null);
            // A simulator run gets no factory. Otherwise DashForm can open the adapter later
            // through OpenAdapter with the --dll choice.
            DashForm.AdapterFactory = sim ? null : new Func<J2534Device>(() => OpenAdapter(canDll));

            string root = Paths.ProgramDir;
            string data = Paths.DataDir;

            // These tools need no ECU session and return before app.log's path is set. Their
            // output therefore goes only to the console.
            if (Has(args, "--list"))
            {
                ListDevices();
                return 0;
            }
            if (Has(args, "--test-dragy")) return DragyTest.Run(s => Say(s));
            if (Has(args, "--test-aux")) return AuxTest.Run(s => Say(s));
            if (Has(args, "--test-wideband")) return WidebandTest.Run(s => Say(s));
            if (Has(args, "--tune") || Has(args, "--test-tune"))
            {
                Say("TUNE is locked in the Logger Edition: the ROM tools (--tune, --test-tune) are not part of this release.");
                return 2;
            }
            if (Has(args, "--scan-wideband"))
            {
                // --seconds is floored at 1 and turned into milliseconds; the default is 2 s.
                WidebandScan.ScanPorts(null, Math.Max(1, Num(args, "--seconds", 2)) * 1000, s => Say(s));
                return 0;
            }

            if (Has(args, "--rules"))
            {
                // Each argument ending in .csv is resolved through ResolveLog. If none is given,
                // every pull-*.csv and sim-*.csv in the logs folder is checked, sorted by full
                // path. Exit code 2 means there was nothing to check.
                string rulesFile = Opt(args, "--danger", Paths.Defs("danger.txt"));
                List<DangerRule> rules = DangerRule.Load(rulesFile, s => Say(s));
                List<string> logs = new List<string>();
                foreach (string arg in args)
                {
                    if (!arg.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) continue;
                    string found = ResolveLog(arg, data);
                    if (found != null) logs.Add(found);
                    else Say("no such log: {0}", arg);
                }
                if (logs.Count == 0)
                {
                    string dir = Paths.Logs;
                    if (Directory.Exists(dir))
                    {
                        logs.AddRange(Directory.GetFiles(dir, "pull-*.csv"));
                        logs.AddRange(Directory.GetFiles(dir, "sim-*.csv"));
                        logs.Sort();
                    }
                }
                if (logs.Count == 0)
                {
                    Say("no logs to check.");
                    return 2;
                }
                Say("{0}: {1} rule(s)", Path.GetFileName(rulesFile), rules.Count);
                RuleCheck.RulesOverLogs(rules, logs, s => Say(s));
                return 0;
            }

            if (Has(args, "--export-accessport"))
            {
                int at = Array.IndexOf(args, "--export-accessport");
                // The log is the token after the flag and the output file the token after that,
                // each only if it does not start with "-". Settings, aux channel definitions and
                // ParamsExt.Runtime are loaded before the export runs.
                string given = at + 1 < args.Length && !args[at + 1].StartsWith("-") ? args[at + 1] : null;
                if (given == null)
                {
                    Say("usage: --export-accessport <log.csv> [out.csv]");
                    return 2;
                }
                string log = ResolveLog(given, data);
                if (log == null)
                {
                    Say("no such log: {0}", given);
                    return 2;
                }
                string outFile = at + 2 < args.Length && !args[at + 2].StartsWith("-") ? args[at + 2] : null;
                Settings settings = new Settings(Path.Combine(data, "settings.txt"));
                AuxDefs.Load(Paths.Defs("aux-gauge.txt"));
                ParamsExt.Runtime = ParamsExt.FromSettings(settings);
                try
                {
                    AccessportExport.Made made = outFile != null ? AccessportExport.MakeTo(log, outFile, null) : AccessportExport.Make(log, null, null);
                    Say("wrote {0}", made.File);
                    foreach (string line in AccessportExport.ForLog(made)) Say(line);
                    return 0;
                }
                catch (Exception exportFault)
                {
                    Say("could not export: {0}", exportFault.Message);
                    return 1;
                }
            }

            if (Has(args, "--scan-ble")) return ScanBle(Num(args, "--seconds", 8), !Has(args, "--no-probe"));

            // A copy that cannot take the mutex stops here with exit code 6, plus a message box in
            // window mode.
            string another = AnotherCopy();
            if (another != null)
            {
                Say(another);
                if (!console)
                    MessageBox.Show(another, "RPM Tuner Log", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return 6;
            }

            if (!console)
            {
                // Visual styles and the text rendering default are set before any form is created,
                // as Windows Forms requires. DoEvents lets the splash paint before the slower
                // set-up below.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (!noIntro)
                {
                    _intro = new StartupIntro();
                    _intro.Show();
                    Application.DoEvents();
                }
            }

            bool obd = false;
            // A settings file that cannot be read is treated as not OBD.
            try { obd = Obd.Selected(new Settings(Path.Combine(data, "settings.txt"))); } catch { }
            Say("RPM Tuner Log 1.0.0" + (obd ? " - OBD-II datalogger" : " - SSM2 datalogger") + "   started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say(obd
                ? "Parameters from defs\\obd-pids.txt, generic OBD-II mode 01; no write to the ECU is implemented. The one thing it can change on the car is clearing trouble codes (CODES, --clear-dtc)."
                : "Parameters from RomRaider logger.xml; no SSM2 write is implemented. The one thing it can change on the car is clearing trouble codes (CODES, --clear-dtc).");
            Say(Paths.Describe());
            Say("");

            PullModel model = new PullModel();
            J2534Device dev = null;
            _engine = new Engine();
            _engine.Simulated = sim;
            // The log path is set, an oversized app.log is set aside, and only then is the writer
            // kept open. The "--- started" marker is written first, and EnsureAppLog then writes
            // the lines Say buffered above, so they appear under the marker.
            _appLogPath = Path.Combine(Paths.Logs, "app.log");
            RotateAppLog();
            _appLogKeepOpen = true;
            _engine.OnLog += s => Say(s);
            AppLog("--- started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + AppVersion.Text + (sim ? "  --sim" : "") + " ---");
            EnsureAppLog();

            _lan = Has(args, "--lan");
            _lanControl = Has(args, "--lan-control");
            ArmCrashTest(Opt(args, "--crash", null), Num(args, "--crash-after", 6000));
            DashForm.FirstRun = SetupForm.FirstStart(data);
            _engine.Settings = new Settings(Path.Combine(data, "settings.txt"));
            AuxDefs.Load(Paths.Defs("aux-gauge.txt"));
            if (AuxDefs.Current.Count == 0)
                Say("Oil gauge  defs\\aux-gauge.txt is missing or defines no channels - no oil tiles, columns or alarms");
            // When Obd.StartFrom returns false, the parameter definitions come from settings
            // through ParamsExt instead.
            if (!Obd.StartFrom(_engine.Settings, Paths.Defs("obd-pids.txt"), s => Say(s)))
                ParamsExt.Runtime = ParamsExt.FromSettings(_engine.Settings);
            _engine.ShiftRpm = _engine.Settings.GetInt("shift_rpm", 6500);
            double oilPsi;
            // oil_light_psi is used only if it parses and lies strictly between 0 and 100;
            // otherwise the engine keeps its own threshold.
            if (double.TryParse(_engine.Settings.Get("oil_light_psi", "10"), NumberStyles.Float, CultureInfo.InvariantCulture, out oilPsi) && oilPsi > 0 && oilPsi < 100)
                _engine.Oil.Threshold = oilPsi;
            int pollHz = _engine.Settings.GetInt("poll_hz", 25);
            if (hz > 0 && hz != pollHz)
                Say("Polling    --hz {0} for this run; poll_hz in settings.txt stays {1}", hz, pollHz);
            // --hz overrides poll_hz for this run only, and both are clamped to 1..100. poll_hz 25
            // with --hz 50 polls at 50 and leaves settings.txt at 25. poll_slow_every is clamped
            // to 1..50.
            _engine.TargetHz = Math.Max(1, Math.Min(100, hz > 0 ? hz : pollHz));
            _engine.SlowEvery = Math.Max(1, Math.Min(50, _engine.Settings.GetInt("poll_slow_every", 4)));
            _engine.LogColumns = new LogSet(Path.Combine(data, "logcolumns.txt"));
            _engine.Perf = new PerfMeter(data, sim ? "sim" : null);
            _engine.Perf.RolloutFt = _engine.Settings.GetInt("perf_rollout_ft", 0);
            _engine.Perf.MinThrottle = _engine.Settings.GetInt("perf_min_throttle", 75);
            _noLm1 = noLm1;
            _noAux = noAux;
            // GPS is refused by its opt-out flag and during a replay.
            AttachGps(sim, Has(args, "--dragy"), Opt(args, "--dragy", null), Has(args, "--no-dragy") || replay != null, model);
            // Weather is fetched only on a real run, or a simulated one with --weather, in window
            // mode, when not replaying, and with weather=1, the default.
            if (!sim || Has(args, "--weather"))
            {
                if (replay == null && !console && _engine.Settings.GetInt("weather", 1) == 1)
                {
                    _engine.Weather = new WeatherSource(_engine.Settings, () => _engine.LastPosition, s => Say(s));
                    _engine.Weather.Start();
                }
            }

            // Decided once here, so the GPS factory below keeps using the choice made at start.
            bool nmea = UseNmea(Has(args, "--dragy"));
            DashForm.PortHeld = PortHeld;
            DashForm.WidebandAttach = UseWideband;
            if (sim)
            {
                DashForm.ListenSource = () => new SimListenSource(model);
            }
            else
            {
                DashForm.SensorAttach = () =>
                {
                    // Holding _serialWatchLock keeps this attach from running at the same time as
                    // the port watcher's own AttachWideband.
                    lock (_serialWatchLock)
                    {
                        AttachWideband(wbKind, wbPort, auxPort, model, false);
                    }
                    WatchSerialPorts(model);
                };
            }
            // The factory uses NMEA when it was chosen, the BLE meter on a real run, and a
            // simulated source otherwise.
            DashForm.GpsFactory = () =>
            {
                if (nmea) return MakeNmea(sim, model);
                if (!sim) return DragyBleSource.Create(_engine.Settings, s => Say(s));
                return new SimGpsSource(model);
            };
            _engine.Rules = DangerRule.Load(Opt(args, "--danger", Paths.Defs("danger.txt")), s => Say(s));
            if (Has(args, "--spec"))
                return Spec.Write(_engine, _engine.Settings, Opt(args, "--spec-out", Path.Combine(data, "spec-" + Environment.MachineName + ".json")), s => Say(s));

            try
            {
                // Replay in window mode needs no adapter. Playback waits until the intro finishes,
                // or until the dashboard is first shown, so it starts with the window on screen.
                // The speed string is parsed with no fallback because ArgProblem has already
                // checked it.
                if (replay != null && !console)
                {
                    string file = ResolveLog(replay, data);
                    if (file == null)
                    {
                        Say("no such log: {0}", replay);
                        return 2;
                    }
                    DashForm.ShotDelayMs = Num(args, "--shot-delay", 3000);
                    DashForm.ShotOpen = Opt(args, "--shot-open", null);
                    StartWeb(root, httpPort, noHttp);
                    DashForm dash = new DashForm(_engine, Opt(args, "--shot", null), null);
                    double speed = double.Parse(Opt(args, "--replay-speed", "1"), CultureInfo.InvariantCulture);
                    int zoom = Num(args, "--replay-zoom", 1);
                    Action play = () =>
                    {
                        dash.StartReplay(file);
                        if (_engine.Replay != null) _engine.Replay.Speed = speed;
                        if (zoom > 1) dash.SetReplayZoom(zoom);
                    };
                    if (_intro != null) _intro.Finished += play;
                    else dash.Shown += (sender, ev) => play();
                    return RunDashboard(dash);
                }

                if (!console && !sim)
                {
                    DashForm.ShotDelayMs = Num(args, "--shot-delay", 3000);
                    DashForm.ShotOpen = Opt(args, "--shot-open", null);
                    DiagForm.HoldOverride = double.Parse(Opt(args, "--diag-hold", "0"), CultureInfo.InvariantCulture);
                    // This action is handed to the DashForm instead of being run here. Whichever
                    // thread runs it records itself, so Shutdown can wait for it.
                    Action connect = () =>
                    {
                        _connectThread = Thread.CurrentThread;
                        try
                        {
                            J2534Device opened = OpenAdapter(dllPick);
                            // _closing is checked after each slow step. If the app began closing
                            // while the adapter opened, the device is disposed; if it began during
                            // ECU start-up, the link is dropped. The exception tells the caller
                            // the connect did not finish.
                            if (_closing)
                            {
                                opened.Dispose();
                                throw new Exception("the app is closing");
                            }
                            AttachEcu(opened);
                            InitEcu(all);
                            if (_closing)
                            {
                                DropLink();
                                throw new Exception("the app is closing");
                            }
                            // Sensors, the port watcher and the web server are attached before
                            // _engine.Start(), so polling begins with them in place. AutoRecord
                            // comes after Start.
                            lock (_serialWatchLock)
                            {
                                AttachWideband(wbKind, wbPort, auxPort, model, false);
                            }
                            WatchSerialPorts(model);
                            StartWeb(root, httpPort, noHttp);
                            _engine.Start();
                            AutoRecord(false);
                        }
                        finally
                        {
                            _connectThread = null;
                        }
                    };
                    return RunDashboard(new DashForm(_engine, Opt(args, "--shot", null), connect));
                }

                if (sim)
                {
                    // A simulated run gets a simulated link over the shared PullModel and a fixed
                    // 13.9 V battery reading.
                    _engine.Link = Obd.On ? Obd.SimLink(model, _engine.Log) : new SimEcuLink(model, ParamSet.All);
                    _engine.Batt = 13.9;
                    _engine.AdapterPresent = true;
                }
                else
                {
                    dev = OpenAdapter(dllPick);
                    // --sniff listens only, at 500 kbit/s, filtered to the hex ids given; the list
                    // is empty for "all". With --sidrive, a seven-phase schedule of 15 s each is
                    // passed along. The device is disposed afterwards whatever Sniff.Run does.
                    if (Has(args, "--sniff"))
                    {
                        List<uint> ids = new List<uint>();
                        string idList = Opt(args, "--ids", "all");
                        if (idList != "all")
                        {
                            foreach (string id in idList.Split(','))
                            {
                                if (id.Trim().Length > 0) ids.Add(Convert.ToUInt32(id.Trim(), 16));
                            }
                        }
                        try
                        {
                            dev.ConnectListenOnlyCan(500000, ids.ToArray());
                            Hunt.Schedule schedule = Has(args, "--sidrive")
                                ? Hunt.Schedule.Of(new[] { "I", "S", "S#", "I", "S", "S#", "I" }, new double[] { 15, 15, 15, 15, 15, 15, 15 })
                                : null;
                            Sniff.Run(dev, Opt(args, "--out", Paths.ToolOut("sniff")), Num(args, "--seconds", 0), s => Say(s), schedule);
                        }
                        finally
                        {
                            dev.Dispose();
                        }
                        return 0;
                    }
                    AttachEcu(dev);
                }
                Say("Link       {0}", _engine.Link.Describe());

                // Sends a few raw requests straight through the device, bypassing the link, and
                // prints each reply in hex or "(no answer)". Buffers are cleared first so an old
                // frame is not taken as the reply.
                if (Has(args, "--probe"))
                {
                    if (dev == null)
                    {
                        Say("--probe needs the real adapter.");
                        return 2;
                    }
                    Say("");
                    foreach (byte pid in new byte[] { 0x00, 0x0C, 0x05 })
                    {
                        dev.ClearBuffers();
                        dev.Write(0x7E0, new byte[] { 0x01, pid }, 1000);
                        byte[] reply = dev.Read(0x7E8, 1000);
                        Say("  OBD2 01 {0:X2}  -> {1}", pid, reply == null ? "(no answer)" : Ssm2CanLink.Hex(reply));
                    }
                    foreach (byte cmd in new byte[] { 0xAA, 0xBF })
                    {
                        dev.ClearBuffers();
                        dev.Write(0x7E0, new byte[] { cmd }, 2000);
                        byte[] reply = dev.Read(0x7E8, 2000);
                        Say("  SSM2 {0:X2}     -> {1}", cmd, reply == null ? "(no answer)" : Ssm2CanLink.Hex(reply));
                    }
                    Say("");
                    return 0;
                }

                if (Has(args, "--dtc") || Has(args, "--clear-dtc"))
                {
                    if (dev == null)
                    {
                        Say("reading codes needs the real adapter and a car.");
                        return 2;
                    }
                    // The status and the stored codes are both read before anything is shown. They
                    // are read again after a clear to show the result.
                    EcuStatus status = DtcOps.ReadStatus((ISsm2Port)dev, 0x7E0, 0x7E8);
                    List<Dtc> codes = DtcOps.ReadAll(dev, 0x7E0, 0x7E8);
                    Say("");
                    Say(DtcOps.Describe(codes, status));
                    if (Has(args, "--clear-dtc"))
                    {
                        Say("Clearing erases stored codes AND freeze frame data, AND resets every");
                        Say("readiness monitor. Until they re-run over a full drive cycle the car");
                        Say("will fail an emissions test - not because anything is wrong, but");
                        Say("because it cannot yet prove otherwise. It cannot be undone.");
                        Say("");
                        Say("Type exactly:  clear codes");
                        Console.Out.Flush();
                        string typed = Console.ReadLine();
                        // The typed line is trimmed and lowercased, so " Clear Codes " confirms.
                        // End of input (null) or any other text clears nothing and exits 0.
                        if (typed == null || typed.Trim().ToLowerInvariant() != "clear codes")
                        {
                            Say("Not confirmed - nothing was cleared.");
                            return 0;
                        }
                        string result;
                        bool cleared = DtcOps.Clear(dev, 0x7E0, 0x7E8, out result);
                        Say(result);
                        Say("");
                        Say("Reading back:");
                        Say(DtcOps.Describe(DtcOps.ReadAll(dev, 0x7E0, 0x7E8), DtcOps.ReadStatus((ISsm2Port)dev, 0x7E0, 0x7E8)));
                        // Exit code 5 means DtcOps.Clear returned false.
                        return cleared ? 0 : 5;
                    }
                    return 0;
                }

                // The address-reading tools need an SSM2 link, so an OBD session refuses them with
                // exit code 2 before the ECU is started.
                if (Obd.On && (verify || scanning || Has(args, "--peek") || Has(args, "--hunt") || Has(args, "--hunt-sidrive")))
                {
                    Say("That tool reads Subaru SSM2 addresses, and this session is OBD-II (ecu_protocol=obd2 in settings.txt).");
                    Say("Remove that line, or set ecu_protocol=ssm2, to use it. Nothing was read.");
                    return 2;
                }

                // The remaining tools and the normal run all need the ECU started and the decoder
                // built.
                InitEcu(all);

                if (verify)
                {
                    if (dev == null)
                    {
                        Say("--verify needs the real adapter and a car; it cannot run against --sim.");
                        return 2;
                    }
                    VerifyVerdict verdict = new VerifyVerdict();
                    bool ran = false;
                    try
                    {
                        ran = Verify.Run(dev, (Ssm2CanLink)_engine.Link, 0x7E0, 0x7E8, verdict.Listen(s => Say(s)));
                    }
                    catch (Exception checkFault)
                    {
                        Say("the cross-check stopped: " + checkFault.Message);
                    }
                    // Outcome 0 exits 0, 1 exits 4, and anything else exits 2. A check that threw
                    // leaves ran false for Outcome to judge.
                    int outcome = verdict.Outcome(ran);
                    if (outcome == 2)
                        Say("COULD NOT RUN: nothing here says the decoding is wrong - the comparison was not made. Key on, then try again.");
                    return outcome == 0 ? 0 : outcome == 1 ? 4 : 2;
                }

                if (Has(args, "--peek"))
                {
                    Ssm2CanLink link = _engine.Link as Ssm2CanLink;
                    if (link == null)
                    {
                        Say("--peek needs the real adapter and a car.");
                        return 2;
                    }
                    string peekFile = Opt(args, "--peek", "");
                    if (!File.Exists(peekFile))
                    {
                        Say("--peek wants the file of addresses to read, e.g. --peek defs\\ap-request.txt (no such file: {0})", peekFile);
                        return 2;
                    }
                    List<Peek.Target> targets = Peek.Load(peekFile);
                    Peek.Run(link, _engine.Decoder, targets, Num(args, "--seconds", 20), Opt(args, "--out", Paths.ToolOut("peek")), s => Say(s));
                    return 0;
                }

                if (Has(args, "--hunt"))
                {
                    double target, tolerance;
                    // The target is the number after --hunt. --tolerance defaults to 0.15, and
                    // --range is parsed by RamHunt.ParseRange.
                    if (!double.TryParse(Opt(args, "--hunt", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out target))
                    {
                        Say("--hunt needs the number the Accessport shows, e.g. --hunt 10.7  [--tolerance 0.15] [--range FF0000-FFBFFF]");
                        return 2;
                    }
                    if (!double.TryParse(Opt(args, "--tolerance", "0.15"), NumberStyles.Float, CultureInfo.InvariantCulture, out tolerance) || tolerance < 0)
                    {
                        Say("--tolerance wants a number, e.g. 0.15");
                        return 2;
                    }
                    int from, to;
                    if (!RamHunt.ParseRange(Opt(args, "--range", null), out from, out to))
                    {
                        Say("--range wants two hex addresses, e.g. --range FF0000-FFBFFF");
                        return 2;
                    }
                    IEcuLink huntLink = _engine.Link;
                    Say(string.Format("Hunting {0} +/- {1} over 0x{2:X6}-0x{3:X6}: two passes of {4} reads. Parked, key on; nothing is written.",
                        target, tolerance, from, to, RamHunt.Requests(from, to).Count));
                    Func<bool> stop = () => ConsoleStop.Asked;
                    // Two full read passes of the same range, stoppable from the console.
                    // HuntTick's counter is reset between them so pass 2 reports from 0%. A null
                    // from either pass means it was stopped, and the tool exits 3.
                    byte[] first = RamHunt.Run(huntLink, _engine.Bus, from, to, 12, stop, p => HuntTick(1, p));
                    _huntTick = -1;
                    byte[] second = first == null ? null : RamHunt.Run(huntLink, _engine.Bus, from, to, 12, stop, p => HuntTick(2, p));
                    if (second == null)
                    {
                        Say("stopped before both passes were read; nothing analysed");
                        return 3;
                    }
                    List<RamHunt.Candidate> found = RamHunt.Candidates(first, second, from, target, tolerance, ParamsExt.Extended);
                    Say("");
                    // At most 60 candidates are printed, then a count of the rest. None found
                    // exits 4; otherwise the settings line for the first candidate is printed.
                    int shown = Math.Min(found.Count, 60);
                    for (int n = 0; n < shown; n++)
                        Say(string.Format("{0,3}  {1}", n + 1, found[n].Text));
                    if (found.Count > shown)
                        Say("     ... and " + (found.Count - shown) + " more");
                    if (found.Count == 0)
                    {
                        Say("nothing reads " + target + " and stays put - widen --tolerance a little, or try the Y-splitter route (--sniff while the Accessport logs only Ethanol Final)");
                        return 4;
                    }
                    Say(found.Count + " candidate(s), likeliest first; two close together are FINAL and RAW. To log #1, add this line to settings.txt and restart:");
                    Say("  custom_params=" + RamHunt.Entry("ethanol", "Ethanol Concentration", "%", found[0]));
                    return 0;
                }

                if (Has(args, "--hunt-sidrive"))
                {
                    Ssm2CanLink link = _engine.Link as Ssm2CanLink;
                    if (link == null)
                    {
                        Say("--hunt-sidrive needs the real adapter and the key on (the engine can stay off).");
                        return 2;
                    }
                    string whyNot;
                    bool ok = Hunt.SiDrive(link, Opt(args, "--phase", "quick"), Opt(args, "--out", Paths.ToolOut("hunt")),
                        double.Parse(Opt(args, "--hold", "0"), CultureInfo.InvariantCulture), s => Say(s), out whyNot);
                    // A reason from Hunt.SiDrive means the test could not start, and the tool
                    // exits 2. Otherwise the run's result gives 0 or 1.
                    if (whyNot != null)
                    {
                        Say("COULD NOT RUN: " + whyNot);
                        return 2;
                    }
                    return ok ? 0 : 1;
                }

                if (scanning)
                {
                    Ssm2CanLink link = _engine.Link as Ssm2CanLink;
                    if (link == null)
                    {
                        Say("the scanner needs the real adapter and a car; it cannot run against --sim.");
                        return 2;
                    }
                    // Each scan option falls back to its Scan.Options default when its flag is
                    // absent or not a number. A failed map exits 3, and live and capture are
                    // skipped once a console stop has been asked for.
                    Scan.Options options = new Scan.Options();
                    options.From = Num(args, "--from", options.From);
                    options.To = Num(args, "--to", options.To);
                    options.Stride = Num(args, "--stride", options.Stride);
                    options.Batch = Num(args, "--batch", options.Batch);
                    options.LiveSamples = Num(args, "--samples", options.LiveSamples);
                    options.LiveIntervalMs = Num(args, "--interval", options.LiveIntervalMs);
                    options.MaxCapture = Num(args, "--max-capture", options.MaxCapture);
                    options.CaptureSeconds = Num(args, "--seconds", options.CaptureSeconds);
                    options.OutDir = Opt(args, "--out", options.OutDir);
                    Action<string> say = s => Say(s);
                    Say("");
                    if (scanMap && !Scan.Map(link, options, say)) return 3;
                    if (scanLive && !ConsoleStop.Asked) Scan.Live(link, options, say);
                    if (scanCapture && !ConsoleStop.Asked) Scan.Capture(link, _engine.Decoder, options, say);
                    return 0;
                }

                // The normal run in console or as a simulator window: sensors, web server,
                // polling, then auto-record.
                AttachWideband(wbKind, wbPort, auxPort, model, sim);
                StartWeb(root, httpPort, noHttp);
                _engine.Start();
                AutoRecord(sim);

                if (console)
                {
                    Say("");
                    Say("R = start/stop recording, Q = quit");
                    // Polls for a key every 50 ms so ConsoleStop, which Ctrl+C sets, is seen
                    // promptly. Q quits and R toggles recording.
                    while (!ConsoleStop.Asked)
                    {
                        if (!Console.KeyAvailable)
                        {
                            Thread.Sleep(50);
                            continue;
                        }
                        ConsoleKeyInfo key = Console.ReadKey(true);
                        if (key.Key == ConsoleKey.Q) break;
                        if (key.Key == ConsoleKey.R) _engine.ToggleRecord();
                    }
                    return 0;
                }

                DashForm.ShotDelayMs = Num(args, "--shot-delay", 3000);
                DashForm.ShotOpen = Opt(args, "--shot-open", null);
                // What is left here is the simulator in window mode.
                DiagForm.HoldOverride = double.Parse(Opt(args, "--diag-hold", "0"), CultureInfo.InvariantCulture);
                _engine.Status = "simulator";
                return RunDashboard(new DashForm(_engine, Opt(args, "--shot", null), null));
            }
            catch (Exception fault)
            {
                // Faults after start-up go to Failed without the start-up note.
                return Failed(fault, console, false);
            }
        }

        private static void HookConsoleClose()
        {
            try
            {
                // A failure to register is ignored, leaving Ctrl+C with Windows' default
                // behaviour.
                _onConsoleCtrl = new ConsoleCtrlHandler(OnConsoleCtrl);
                SetConsoleCtrlHandler(_onConsoleCtrl, true);
            }
            catch { }
        }

        /// <summary>
        /// Returns false before the engine exists, leaving Windows' default. For Ctrl+C (0) and
        /// Ctrl+Break (1), it asks the run to stop and gives the normal shutdown 3 s. If that has
        /// not finished, it emergency-stops, flushes, waits 5 s more and exits with code 130;
        /// otherwise it returns true so the process is not killed. When the terminal closes, it
        /// emergency-stops at once, waits up to 4 s and returns false.
        /// </summary>
        private static bool OnConsoleCtrl(int kind)
        {
            try
            {
                if (_engine == null) return false;
                ConsoleStop.Asked = true;
                bool keyPress = kind == 0 || kind == 1;
                AppLog(kind == 0 ? "Ctrl+C: stopping" : kind == 1 ? "Ctrl+Break: stopping" : "the terminal is closing: stopping");
                Engine engine = _engine;
                if (!keyPress || !_shutDownDone.WaitOne(3000))
                {
                    if (engine != null) engine.EmergencyStop();
                    AppLogFlush();
                }
                if (!keyPress)
                {
                    _shutDownDone.WaitOne(4000);
                    return false;
                }
                if (!_shutDownDone.WaitOne(5000))
                {
                    AppLog("still running 8 s after Ctrl+C: ending the process");
                    AppLogFlush();
                    Environment.Exit(130);
                }
            }
            catch { }
            return true;
        }

        private static J2534Device OpenAdapter(string dllPick)
        {
            Engine engine = _engine;
            // If no driver opens, the engine is marked adapter-absent and the error names the
            // remembered driver when it was the only one tried. After opening, any fault in the
            // version or pin 16 checks disposes the device. The caller gets either a working
            // device or an exception.
            J2534Device dev = OpenFirstWorking(dllPick);
            if (dev == null)
            {
                if (engine != null) engine.AdapterPresent = false;
                string only = _onlyDriverTried;
                throw new Exception((only == null ? "Openport not found." : "Openport not found by " + only + ", the only driver tried.")
                    + " Plug it into the Surface's USB - and if it is plugged in,\nunplug it and plug it back in ('Tactrix not found' and 'rejected identify'\nboth clear that way)."
                    + (only == null ? "" : "\nIf it still is not found, remove the j2534_dll line from settings.txt (app closed) to search every installed driver once."));
            }
            try
            {
                if (engine != null) engine.AdapterPresent = true;
                string[] version = dev.ReadVersion();
                Say("Adapter    {0}", dev.VendorName);
                Say("Firmware   {0}   DLL {1}   API {2}", version[0], version[1], version[2]);
                double volts = dev.BatteryVolts();
                if (engine != null) engine.Batt = volts;
                Say("Pin 16     {0}", double.IsNaN(volts) ? "unreadable" : volts.ToString("0.00") + " V");
                // Under 6 V on pin 16 means the adapter is powered only over USB. An unreadable
                // (NaN) voltage is let through.
                if (!double.IsNaN(volts) && volts < 6)
                    throw new Exception(string.Format("Adapter found, pin 16 reads {0:0.00} V - USB power only, it is not in the car.\nPlug into the OBD port, start the engine, then Connect.", volts));
                return dev;
            }
            catch
            {
                dev.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens ISO 15765 at 500 kbit/s with requests on 0x7E0 and replies on 0x7E8, disposing the
        /// device if that fails. The link type then follows Obd.On.
        /// </summary>
        private static void AttachEcu(J2534Device dev)
        {
            try
            {
                dev.ConnectIso15765(0x7E0, 0x7E8, 500000);
            }
            catch
            {
                dev.Dispose();
                throw;
            }
            _engine.Link = Obd.On ? Obd.Link(dev, _engine.Log) : new Ssm2CanLink(dev, 0x7E0, 0x7E8, _engine.Log);
            _engine.Device = dev;
            Say("Link       {0}", _engine.Link.Describe());
        }

        /// <summary>
        /// True when any supported runtime parameter's key starts with keyStart. A null runtime
        /// list gives false.
        /// </summary>
        private static bool ReadsCustom(string keyStart)
        {
            ParamDef[] defs = ParamsExt.Runtime;
            if (defs == null) return false;
            foreach (ParamDef def in defs)
            {
                if (def != null && def.Key != null && def.Key.StartsWith(keyStart) && def.Supported) return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the ECU under the Bus lock. On failure, the link is dropped and the error is
        /// rethrown with advice that depends on Obd.On. An OBD session then finishes through
        /// Obd.Ready. An SSM2 session builds the decoder, passing !all from --all along with the
        /// slow tier, and reports supported, unsupported and unloggable parameters.
        /// </summary>
        private static void InitEcu(bool all)
        {
            try
            {
                lock (_engine.Bus)
                {
                    _engine.Ecu = _engine.Link.Init();
                }
            }
            catch (Exception ex)
            {
                DropLink();
                throw new Exception("Adapter and car found, but the ECU did not answer: " + ex.Message
                    + (Obd.On
                        ? "\nKey on is normally enough. If another scan tool or dongle is on the OBD port, unplug it; otherwise try with the engine running, then Connect."
                        : "\nKey on is normally enough. If the Accessport is plugged in it holds the ECU's session - unplug it; otherwise try with the engine running, then Connect."));
            }
            Say("ECU id     {0}", _engine.Ecu.EcuId);
            if (Obd.On)
            {
                try
                {
                    Obd.Ready(_engine, LoadSlowTier(), s => Say(s));
                }
                catch
                {
                    DropLink();
                    throw;
                }
                return;
            }
            _engine.Ecu.AlsoExtended = ParamsExt.AcceptedIds(_engine.Settings);
            string note = ParamsExt.OffNote(_engine.Ecu);
            _engine.ExtendedNote = note;
            if (note != null)
            {
                Say(note);
                _engine.Status = note;
            }
            foreach (string problem in ParamsExt.UnsaidProblems()) Say(problem);

            ParamDef[] defs = ParamSet.For(_engine.Ecu);
            _engine.Decoder = new Decoder(defs, Params.Derived, _engine.Ecu, !all, LoadSlowTier());
            if (_engine.Decoder.SlowCount > 0 && _engine.SlowEvery > 1)
                Say("Polling    {0} addresses every cycle, {1} channels on a 1-in-{2} tier", _engine.Decoder.FastAddresses.Length, _engine.Decoder.SlowCount, _engine.SlowEvery);
            int supported = 0;
            foreach (ParamDef def in defs)
            {
                if (def.Supported) supported++;
            }
            Say("{0} of {1} parameters supported by this ECU, {2} SSM2 addresses per poll", supported, defs.Length, _engine.Decoder.Addresses.Length);
            foreach (ParamDef def in defs)
            {
                if (def.Supported) continue;
                if (def.Extended) Say("   not read: {0} (measured on another ECU id)", def.Label);
                else Say("   unsupported: {0} (capability bit {1}.{2} clear)", def.Label, def.ByteIndex, def.Bit);
            }
            // An unloggable Ethanol entry is left out when a supported custom parameter whose key
            // starts with "ethanol" is already being read.
            for (int i = 0; i < Params.Unavailable.GetLength(0); i++)
            {
                if (!Params.Unavailable[i, 0].StartsWith("Ethanol") || !ReadsCustom("ethanol"))
                    Say("   not loggable: {0} - {1}", Params.Unavailable[i, 0], Params.Unavailable[i, 1]);
            }
        }

        /// <summary>
        /// Tries the path as given, then root\logs\given, then the same with .csv added, so
        /// "pull-12" finds root\logs\pull-12.csv. Returns null if none exists.
        /// </summary>
        private static string ResolveLog(string given, string root)
        {
            if (File.Exists(given)) return Path.GetFullPath(given);
            string inLogs = Path.Combine(Path.Combine(root, "logs"), given);
            if (File.Exists(inLogs)) return inLogs;
            if (!given.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                string withCsv = inLogs + ".csv";
                if (File.Exists(withCsv)) return withCsv;
            }
            return null;
        }

        /// <summary>
        /// Does nothing until the path is known. A non-empty line equal to the last one written is
        /// counted instead of written. The count is written when a different line arrives, when the
        /// run reaches 5 minutes, or by WatchHeld's timer after 5 quiet seconds. So A, A, A, B
        /// writes A, then "(the line above came 2 more times, from ... to ...)", then B.
        /// </summary>
        private static void AppLog(string line)
        {
            if (_appLogPath == null) return;
            try
            {
                lock (_appLogLock)
                {
                    DateTime now = DateTime.Now;
                    if (line.Length > 0 && line == _lastLine)
                    {
                        // A held run for a different text is written out first, so two runs never
                        // merge.
                        if (_held > 0 && _heldLine != line)
                        {
                            WriteHeld();
                            _held = 0;
                        }
                        if (_held == 0)
                        {
                            _heldSince = now;
                            _heldLine = line;
                        }
                        _held++;
                        _heldLast = now;
                        if ((now - _heldSince).TotalMinutes >= 5) WriteHeld();
                        WatchHeld();
                        return;
                    }
                    WriteHeld();
                    _setAsideNow = false;
                    // _lastLine is kept only if the append worked and no set-aside happened during
                    // it. The first repeat in a fresh file is therefore written in full.
                    _lastLine = Append(now.ToString("HH:mm:ss") + "  " + line) && !_setAsideNow ? line : null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Names the line "the line above" when it is still the last one written; otherwise it
        /// quotes the first 100 characters. The count is cleared only when the write succeeds, so a
        /// failed write keeps it for the next try. The timestamp is the last repeat's.
        /// </summary>
        private static void WriteHeld()
        {
            if (_held == 0) return;
            try
            {
                int count = _held;
                string which = _heldLine == _lastLine
                    ? "the line above"
                    : "an earlier line, \"" + (_heldLine.Length > 100 ? _heldLine.Substring(0, 100) + "..." : _heldLine) + "\",";
                if (Append(_heldLast.ToString("HH:mm:ss") + "    (" + which + " came " + count + " more time" + (count == 1 ? "" : "s")
                    + ", from " + _heldSince.ToString("HH:mm:ss") + " to " + _heldLast.ToString("HH:mm:ss") + ")"))
                    _held = 0;
            }
            catch { }
        }

        /// <summary>
        /// Starts a single 2-second timer for the process on first use, and it is not stopped
        /// later. Each tick writes out a held run that has been quiet for HeldQuietSeconds.
        /// </summary>
        private static void WatchHeld()
        {
            if (_heldTimer != null) return;
            _heldTimer = new System.Threading.Timer(delegate
            {
                try
                {
                    lock (_appLogLock)
                    {
                        if (_held > 0 && (DateTime.Now - _heldLast).TotalSeconds >= HeldQuietSeconds) WriteHeld();
                    }
                }
                catch { }
            }, null, 2000, 2000);
        }

        /// <summary>
        /// Before _appLogKeepOpen is set, each line is a separate append that also creates the
        /// folder. After that the shared writer is used with two tries: a failed write closes the
        /// writer, and the second try reopens it. The byte count adds text.Length + 2 for the line
        /// break, and passing the threshold sets the file aside.
        /// </summary>
        private static bool Append(string text)
        {
            if (!_appLogKeepOpen)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_appLogPath));
                    File.AppendAllText(_appLogPath, text + Environment.NewLine);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    if (_appLogWriter == null) OpenAppLogWriter();
                    _appLogWriter.WriteLine(text);
                    _appLogBytes += text.Length + 2;
                    if (_appLogBytes >= _appLogSetAsideAt) SetAsideWhileRunning();
                    return true;
                }
                catch
                {
                    CloseAppLogWriter();
                }
            }
            return false;
        }

        /// <summary>
        /// FileShare.Read lets other programs read app.log while it is open. UTF-8 is written
        /// without a byte order mark, and AutoFlush pushes each line to the OS. The byte count
        /// restarts from the file's current length, and the stream is disposed if the writer cannot
        /// be built.
        /// </summary>
        private static void OpenAppLogWriter()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_appLogPath));
            FileStream stream = new FileStream(_appLogPath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096);
            try
            {
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.AutoFlush = true;
                _appLogBytes = stream.Length;
                _appLogWriter = writer;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        private static void CloseAppLogWriter()
        {
            // The field is cleared before disposing, so a throwing Dispose still leaves no writer
            // and the next Append reopens.
            StreamWriter writer = _appLogWriter;
            _appLogWriter = null;
            if (writer != null)
            {
                try { writer.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Writes any held run, then flushes the writer and asks the FileStream to flush through to
        /// disk, not just to the OS cache.
        /// </summary>
        private static void AppLogFlush()
        {
            try
            {
                lock (_appLogLock)
                {
                    WriteHeld();
                    StreamWriter writer = _appLogWriter;
                    if (writer != null)
                    {
                        writer.Flush();
                        FileStream stream = writer.BaseStream as FileStream;
                        if (stream != null) stream.Flush(true);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies and clears the buffer under its lock, then logs outside it. The path is set
        /// first, so Say stops buffering and no line is added after the copy.
        /// </summary>
        private static void EnsureAppLog()
        {
            if (_appLogPath == null) _appLogPath = Path.Combine(Paths.Logs, "app.log");
            string[] held;
            lock (_startup)
            {
                held = _startup.ToArray();
                _startup.Clear();
            }
            foreach (string line in held) AppLog(line);
        }

        /// <summary>
        /// Runs at start-up only. An app.log of 8 MB or more is renamed
        /// app-&lt;date&gt;-&lt;time&gt;.log with a stamp to the second. If a file of that name
        /// already exists, app.log is kept as it is.
        /// </summary>
        private static void RotateAppLog()
        {
            try
            {
                lock (_appLogLock)
                {
                    FileInfo current = new FileInfo(_appLogPath);
                    if (!current.Exists || current.Length < AppLogSetAsideBytes) return;
                    CloseAppLogWriter();
                    string aside = Path.Combine(current.DirectoryName, "app-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                    if (!File.Exists(aside)) File.Move(_appLogPath, aside);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs inside Append under the log lock. If the rename fails, including when a file with
        /// this second's name exists, the next try moves to 1 MB past the current size: a failure
        /// at 8 MB tries again near 9 MB. On success the counter and threshold reset, _setAsideNow
        /// is set, and a new app.log opens with a note naming the set-aside file. If that open
        /// fails, the writer stays closed until Append reopens it.
        /// </summary>
        private static void SetAsideWhileRunning()
        {
            string aside = Path.Combine(Path.GetDirectoryName(_appLogPath), "app-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            try
            {
                CloseAppLogWriter();
                if (File.Exists(aside)) throw new IOException("a log was already set aside this second");
                File.Move(_appLogPath, aside);
            }
            catch
            {
                _appLogSetAsideAt = _appLogBytes + 1024 * 1024;
                return;
            }
            _appLogSetAsideAt = AppLogSetAsideBytes;
            _appLogBytes = 0;
            _setAsideNow = true;
            try
            {
                OpenAppLogWriter();
                string note = DateTime.Now.ToString("HH:mm:ss") + "  --- app.log passed " + AppLogSetAsideBytes / (1024 * 1024)
                    + " MB and was set aside as " + Path.GetFileName(aside) + "; this file carries on.  " + AppVersion.Text + " ---";
                _appLogWriter.WriteLine(note);
                _appLogBytes += note.Length + 2;
            }
            catch
            {
                CloseAppLogWriter();
            }
        }

        /// <summary>
        /// One key per non-empty line, skipping lines that start with #, compared case-sensitively.
        /// A missing file gives an empty set. A read error is reported and also gives an empty set,
        /// since the file is read whole before any key is added.
        /// </summary>
        private static HashSet<string> LoadSlowTier()
        {
            HashSet<string> keys = new HashSet<string>();
            try
            {
                string file = Paths.Defs("poll-tiers.txt");
                if (!File.Exists(file)) return keys;
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.Length != 0 && !line.StartsWith("#")) keys.Add(line);
                }
            }
            catch (Exception ex)
            {
                Say("poll-tiers.txt: " + ex.Message);
            }
            return keys;
        }

        /// <summary>
        /// First-run setup waits for the intro to finish or for the dashboard to be first shown. If
        /// the intro was cancelled, the dashboard is disposed unshown and the run ends with 0.
        /// Otherwise the intro hands over, and Application.Run blocks until the dashboard closes.
        /// </summary>
        private static int RunDashboard(DashForm dash)
        {
            if (DashForm.FirstRun)
            {
                if (_intro != null) _intro.Finished += () => dash.FirstRunSetup();
                else dash.Shown += (sender, e) => dash.FirstRunSetup();
            }
            if (_intro != null)
            {
                if (_intro.Cancelled)
                {
                    dash.Dispose();
                    return 0;
                }
                _intro.HandOver(dash);
            }
            Application.Run(dash);
            return 0;
        }

        /// <summary>
        /// The kind comes from the argument, else from settings, else the default kind, and is
        /// lower-cased; an unknown kind other than "can" becomes the default. An explicit kind that
        /// differs from the saved one is saved, and wideband_baud is reset to 0. Ports come from
        /// ResolvePort, with lm1_port as a fallback. A SerialSearch tied to another engine is
        /// replaced, and in a simulator, simulated sources fill whatever is still missing unless
        /// refused.
        /// </summary>
        private static void AttachWideband(string kindOpt, string portOpt, string auxPort, PullModel model, bool sim)
        {
            Settings settings = _engine.Settings;
            string kind = kindOpt;
            if (kindOpt == null)
            {
                kind = settings == null ? null : settings.Get("wideband", null);
                if (kind == null) kind = "innovate";
            }
            kind = kind.Trim().ToLowerInvariant();
            bool onCan = kind == "can";
            if (!onCan && WidebandKind.Find(kind) == null)
            {
                Say("Wideband   '{0}' is not a kind this app knows (one of: {1}, can) - taking innovate", kind, WidebandKind.KeyList);
                kind = "innovate";
            }
            if (kindOpt != null && settings != null && settings.Get("wideband", null) != kind)
            {
                settings.Set("wideband", kind);
                Say("saved to settings.txt: wideband=" + kind);
                if (settings.GetInt("wideband_baud", 0) != 0)
                {
                    settings.Set("wideband_baud", 0);
                    Say("saved to settings.txt: wideband_baud=0 (the speed saved for the last meter does not go with this one)");
                }
            }
            string port = ResolvePort("wideband_port", portOpt, sim || _noLm1);
            if (port == null && portOpt == null && !sim && !_noLm1 && settings != null)
                port = settings.Get("lm1_port", null);
            auxPort = ResolvePort("aux_port", auxPort, sim || _noAux);
            int auxRaw = settings == null ? 0 : settings.GetInt("aux_raw", 0);
            int baud = settings == null ? 0 : settings.GetInt("wideband_baud", 0);
            Action<string> log = s => _engine.Log(s);
            ComPort.Log = log;
            if (_sensors == null || _sensors.Engine != _engine)
            {
                if (_sensors != null)
                {
                    try { _sensors.Dispose(); } catch { }
                }
                _sensors = new SerialSearch(_engine, log);
                _sensors.Say = s => Say(s);
                _sensors.OpenOther = OpenWideband;
                _sensors.Search = !sim && SerialSearch.On(settings);
                SerialSearch.Current = _sensors;
            }
            _sensors.Attach(kind, port, auxPort, baud, auxRaw);
            if (_engine.Afr == null && sim && !_noLm1) _engine.Afr = new SimAfrSource(model);
            if (_engine.Aux == null && sim && !_noAux) _engine.Aux = new SimAuxSource(model);
            Say("Wideband   {0}", _engine.Afr == null ? "no meter attached (AFR column stays empty)" : _engine.Afr.Describe());
            Say("Oil gauge  {0}", _engine.Aux == null ? "no sensor box attached (its columns stay empty)" : _engine.Aux.Describe());
        }

        /// <summary>
        /// Starts one watcher, or none when SerialSearch searches for devices itself. After 10 s,
        /// then every 10 s, it compares port names with the last snapshot. It attaches again under
        /// _serialWatchLock only when the configured wideband or aux port has just appeared, that
        /// gauge is missing and not refused, and a link exists. So COM5, configured but unplugged
        /// at start, is attached on the first tick after it appears.
        /// </summary>
        private static void WatchSerialPorts(PullModel model)
        {
            if (_serialWatch != null) return;
            if (_sensors != null && _sensors.Search) return;
            _portsSeen = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
            _serialWatch = new System.Threading.Timer(delegate
            {
                try
                {
                    HashSet<string> now = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
                    HashSet<string> before = _portsSeen;
                    _portsSeen = now;
                    if (_engine == null || _engine.Link == null || _engine.Settings == null) return;
                    bool wantAfr = _engine.Afr == null && !_noLm1;
                    bool wantAux = _engine.Aux == null && !_noAux;
                    if (!wantAfr && !wantAux) return;
                    string afrPort = _engine.Settings.Get("wideband_port", null) ?? _engine.Settings.Get("lm1_port", null);
                    string auxPort = _engine.Settings.Get("aux_port", null);
                    string arrived = null;
                    // If both configured ports arrive on the same tick, the aux port's name is the
                    // one reported; AttachWideband still attaches both.
                    if (wantAfr && afrPort != null && now.Contains(afrPort) && !before.Contains(afrPort)) arrived = afrPort;
                    if (wantAux && auxPort != null && now.Contains(auxPort) && !before.Contains(auxPort)) arrived = auxPort;
                    if (arrived == null) return;
                    lock (_serialWatchLock)
                    {
                        Say("Serial     {0} is there now - attaching the gauge(s) on it", arrived);
                        AttachWideband(null, null, null, model, false);
                    }
                }
                catch (Exception ex)
                {
                    Say("serial watch: " + ex.Message);
                }
            }, null, 10000, 10000);
        }

        /// <summary>
        /// Kinds other than "can" open a serial meter. For "can", the port must answer as an slcan
        /// adapter, or it is closed and the error thrown. Speed 0 and format "auto" are the
        /// defaults. A wideband_can_id that is not hex is reported and left as 0, to be worked out
        /// from the bus.
        /// </summary>
        private static IAfrSource OpenWideband(string kindKey, string port, int baud)
        {
            if (kindKey != "can") return Wideband.Open(WidebandKind.Find(kindKey), port, baud);
            Settings settings = _engine.Settings;
            SlcanBus bus = new SlcanBus(port);
            try
            {
                if (!bus.Probe()) throw new IOException(port + " is not an slcan adapter (no version reply)");
            }
            catch
            {
                bus.Dispose();
                throw;
            }
            int kbps = settings == null ? 0 : settings.GetInt("wideband_can_kbps", 0);
            string format = settings == null ? "auto" : settings.Get("wideband_can_format", "auto");
            string idText = settings == null ? null : settings.Get("wideband_can_id", null);
            uint id;
            if (!CanIdFrom(idText, out id))
                Say("Wideband   wideband_can_id={0} in settings.txt is not a CAN id in hex (180 or 0x180) - working the id out from the bus instead", idText);
            return new CanWidebandSource(bus, format, kbps, id, s => _engine.Log(s), true);
        }

        /// <summary>
        /// Null, empty, a bare "0x" or "auto" return true with id 0. Hex with or without 0x parses,
        /// so "0x180" and "180" both give 384. Anything else returns false with id 0.
        /// </summary>
        public static bool CanIdFrom(string text, out uint id)
        {
            id = 0;
            if (text == null) return true;
            string hex = text.Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
            if (hex.Length == 0 || string.Equals(hex, "auto", StringComparison.OrdinalIgnoreCase)) return true;
            if (uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id)) return true;
            id = 0;
            return false;
        }

        /// <summary>
        /// Names who holds a port, asking SerialSearch first, then the current wideband (serial or
        /// CAN), then the oil gauge. Names are compared case-insensitively, and null means the port
        /// is free.
        /// </summary>
        private static string PortHeld(string port)
        {
            string holder = _sensors == null ? null : _sensors.Held(port);
            if (holder != null) return holder;
            SerialAfrSource serial = _engine.Afr as SerialAfrSource;
            if (serial != null && string.Equals(serial.PortName, port, StringComparison.OrdinalIgnoreCase))
                return "the wideband";
            CanWidebandSource can = _engine.Afr as CanWidebandSource;
            if (can != null && can.PortName != null && string.Equals(can.PortName, port, StringComparison.OrdinalIgnoreCase))
                return "the CAN adapter";
            InnovateAuxSource aux = _engine.Aux as InnovateAuxSource;
            if (aux != null && string.Equals(aux.PortName, port, StringComparison.OrdinalIgnoreCase))
                return "the oil gauge";
            return null;
        }

        /// <summary>
        /// Switches the wideband by hand. The kind and port are saved before the open is tried, so
        /// a failed open leaves them saved but the old meter in place. An open SerialSearch tap on
        /// that port is reused only for the default kind at 19200 baud; otherwise the port is
        /// opened afresh with the saved baud. The old meter is disposed unless it was simulated.
        /// </summary>
        private static string UseWideband(string kindKey, string port)
        {
            WidebandKind kind = WidebandKind.Find(kindKey);
            if (kind == null) return kindKey + " is not a kind this app knows";
            lock (_serialWatchLock)
            {
                Settings settings = _engine.Settings;
                if (settings != null)
                {
                    settings.Set("wideband", kind.Key);
                    settings.Set("wideband_port", port);
                }
                IAfrSource old = _engine.Afr;
                if (ComPort.Log == null) ComPort.Log = s => _engine.Log(s);
                SerialTap tap = null;
                IAfrSource meter;
                try
                {
                    tap = _sensors == null ? null : _sensors.TapOn(port);
                    if (tap != null && (kind.Key != "innovate" || tap.Baud != 19200)) tap = null;
                    meter = tap != null ? Wideband.OnTap(kind, tap) : Wideband.Open(kind, port, settings == null ? 0 : settings.GetInt("wideband_baud", 0));
                }
                catch (Exception ex)
                {
                    return port + " would not open: " + ex.Message;
                }
                if (_sensors != null) _sensors.WidebandByHand(meter, tap);
                else _engine.Afr = meter;
                if (old != null && !(old is SimAfrSource))
                {
                    try { old.Dispose(); } catch { }
                }
                _engine.Log("wideband: now " + _engine.Afr.Describe() + " (DIAG, saved to settings.txt)");
                return "Wideband is now " + _engine.Afr.Describe();
            }
        }

        /// <summary>
        /// Starts recording on connect only on a real run with auto_record=1, and not while
        /// replaying or already recording. A failed start is reported with its reason.
        /// </summary>
        private static void AutoRecord(bool sim)
        {
            if (sim || _engine.Settings == null || _engine.Settings.GetInt("auto_record", 0) != 1) return;
            if (_engine.Replaying || _engine.Recording) return;
            if (_engine.SetRecord(true))
            {
                Say("Recording  started on connect (auto_record=1 in settings.txt; F5 stops it)");
                return;
            }
            Say("Recording  COULD NOT START on connect - this drive is not being logged: " + (_engine.RecordFault ?? "no reason given"));
        }

        /// <summary>
        /// A given value wins and is saved when it differs from the setting. With none given,
        /// refuse or missing settings give null; otherwise the saved value is returned.
        /// </summary>
        private static string ResolvePort(string key, string given, bool refuse)
        {
            if (given != null)
            {
                if (_engine.Settings != null && _engine.Settings.Get(key, null) != given)
                {
                    _engine.Settings.Set(key, given);
                    Say("saved to settings.txt: " + key + "=" + given);
                }
                return given;
            }
            if (refuse || _engine.Settings == null) return null;
            return _engine.Settings.Get(key, null);
        }

        /// <summary>
        /// Skipped when refused. NMEA is used when settings choose it and the BLE meter flag was
        /// not given, and a simulator gets a simulated source. Otherwise a MAC given after the flag
        /// is saved. The BLE meter is created only if its flag was given or a MAC is already saved.
        /// Failures are reported and leave GPS unset.
        /// </summary>
        private static void AttachGps(bool sim, bool wanted, string opt, bool refused, PullModel model)
        {
            if (refused) return;
            if (UseNmea(wanted))
            {
                try
                {
                    _engine.Gps = MakeNmea(sim, model);
                    Say("GPS        {0}", _engine.Gps.Describe());
                }
                catch (Exception ex)
                {
                    Say("GPS        unavailable: {0}", ex.Message);
                }
                return;
            }
            if (sim)
            {
                _engine.Gps = new SimGpsSource(model);
                return;
            }
            ulong mac;
            if (DragyBleSource.TryParseMac(opt, out mac)) _engine.Settings.Set("dragy_mac", DragyBleSource.Mac(mac));
            if (!wanted && _engine.Settings.Get("dragy_mac", null) == null) return;
            try
            {
                _engine.Gps = DragyBleSource.Create(_engine.Settings, s => Say(s));
                Say("GPS        {0}", _engine.Gps.Describe());
            }
            catch (Exception ex)
            {
                Say("GPS        unavailable: {0}", ex.Message);
            }
        }

        private static bool UseNmea(bool dragyAsked)
        {
            return !dragyAsked && GpsChoice.IsNmea(_engine.Settings);
        }

        private static IGpsSource MakeNmea(bool sim, PullModel model)
        {
            Action<string> say = s => Say(s);
            if (!sim) return NmeaGpsSource.Create(_engine.Settings, say);
            return NmeaGpsSource.Simulated(model, say);
        }

        /// <summary>
        /// Listens for the given seconds, reporting recognised devices as they appear, then prints
        /// a table of everything heard. Without probing, exit 0 means something was heard and 1
        /// means nothing. With probing, each recognised device that Ble.MayProbe allows is
        /// connected to, and its report is printed with a verdict. If no device is recognised, it
        /// exits 1.
        /// </summary>
        private static int ScanBle(int seconds, bool probe)
        {
            Say("Listening for Bluetooth LE advertisements for {0} s. Nothing is connected to yet.", seconds);
            List<Ble.Device> found;
            try
            {
                found = Ble.Scan(seconds, (Ble.Device d) =>
                {
                    if (d.Kind != "")
                        Say("  {0}  {1}  {2}", d.Mac, string.IsNullOrEmpty(d.Name) ? "(no name)" : d.Name, d.Kind);
                }, s => Say(s));
            }
            catch (Exception ex)
            {
                Say("Bluetooth is unavailable: {0}", ex.Message);
                return 2;
            }
            Say("");
            Say("{0,-18} {1,-26} {2,6}  {3}", "ADDRESS", "NAME", "RSSI", "WHAT IT LOOKS LIKE");
            foreach (Ble.Device dev in found)
                Say("{0,-18} {1,-26} {2,4} dB  {3}", dev.Mac, string.IsNullOrEmpty(dev.Name) ? "-" : Trim(dev.Name, 26), dev.Rssi, dev.Kind);
            if (!probe) return found.Count > 0 ? 0 : 1;

            List<Ble.Device> worth = new List<Ble.Device>();
            foreach (Ble.Device dev in found)
            {
                if (dev.Kind != "") worth.Add(dev);
            }
            if (worth.Count == 0)
            {
                Say("");
                Say("Nothing recognised as a GPS meter or an OBD2 adapter. Switch it on and scan again.");
                return 1;
            }
            Say("");
            Say("Reading the structure of the {0} that could matter. This connects, but writes", worth.Count);
            Say("nothing and reads no value. A Dragy meter is not connected to at all.");
            foreach (Ble.Device dev in worth)
            {
                Say("");
                Say("{0}  {1}  ({2})", dev.Mac, string.IsNullOrEmpty(dev.Name) ? "(no name)" : dev.Name, dev.Kind);
                if (!Ble.MayProbe(dev))
                {
                    Say("  not connected to: a link dropped in a Dragy's first seconds wedges the meter. Its advertisement is enough to use it as the GPS.");
                    continue;
                }
                string report = Ble.Probe(dev.Address, s => Say(s));
                foreach (string line in report.Split('\n')) Say(line.TrimEnd('\r'));
                Say("  -> " + Ble.Verdict(report));
            }
            return 0;
        }

        /// <summary>
        /// Shortens to n characters ending in ".": a 30-character name with n = 26 keeps 25
        /// characters and adds the dot.
        /// </summary>
        private static string Trim(string s, int n)
        {
            if (s.Length > n) return s.Substring(0, n - 1) + ".";
            return s;
        }

        /// <summary>
        /// Runs once, and only when PhonePage.Resolve allows a server. The server is given
        /// MetaJson, ToggleRecord and StateJson as callbacks, and a pairing token only when control
        /// is on. Each engine sample is turned into JSON only while a client is connected. A
        /// failure is reported, with the one-time URL reservation command when LAN access was
        /// wanted.
        /// </summary>
        private static void StartWeb(string root, int httpPort, bool noHttp)
        {
            if (_server != null) return;
            bool lan, control;
            if (!PhonePage.Resolve(_engine == null ? null : _engine.Settings, noHttp, _lan, _lanControl, out lan, out control)) return;
            try
            {
                string webRoot = Path.Combine(root, "web");
                _server = new DashServer(httpPort, webRoot, MetaJson, ToggleRecord, lan, control);
                _webPort = httpPort;
                _webLan = lan;
                _webControl = control;
                if (control && _engine != null) _server.PairToken = DashServer.EnsureToken(_engine.Settings);
                _server.OnReset = () => _engine.ResetMinMax();
                _server.StateJson = StateJson;
                if (lan)
                    Say("Dashboard at http://<this-pc>:{0}/ on the local network, and http://127.0.0.1:{0}/ here. Other devices {1}", httpPort,
                        control
                            ? "can start and stop a recording once paired: Logger > Copy Phone Page Link gives the link to open on each (--lan-control, or the phone page's last choice in SETUP)."
                            : "can watch only; --lan-control, or the phone page's last choice in SETUP, lets them start and stop a recording.");
                else
                    Say("Dashboard also at http://127.0.0.1:{0}/ (this PC only - SETUP's phone page row, or --lan, lets a phone watch)", httpPort);
                _engine.OnSample += s =>
                {
                    if (_server.ClientCount > 0) _server.Publish(SampleJson(s));
                };
            }
            catch (Exception ex)
            {
                Say("web dashboard unavailable: " + ex.Message);
                if (lan)
                    Say("  Other devices can watch only once the URL is reserved, one time, from an administrator prompt (--lan, or SETUP's phone page row):\n  netsh http add urlacl url=http://+:{0}/ user=%USERNAME%", httpPort);
            }
        }

        /// <summary>
        /// Builds the try order. With --dll, it is every driver whose key or value contains the
        /// text. Otherwise it is the driver remembered as j2534_dll; if that is not registered, it
        /// is likely-named drivers first, then the rest. The first driver that opens wins, and one
        /// found by a full search with an engine present is remembered. Without an engine, settings
        /// are read from the data folder once and cached.
        /// </summary>
        private static J2534Device OpenFirstWorking(string pick)
        {
            List<KeyValuePair<string, string>> drivers = J2534Device.Registered();
            _onlyDriverTried = null;
            Settings settings = _engine == null ? null : _engine.Settings;
            if (_engine == null)
            {
                try
                {
                    if (_bareSettings == null) _bareSettings = new Settings(Paths.Data("settings.txt"));
                    settings = _bareSettings;
                }
                catch
                {
                    settings = null;
                }
            }
            string remembered = pick == null && settings != null ? settings.Get("j2534_dll", null) : null;
            List<KeyValuePair<string, string>> order = new List<KeyValuePair<string, string>>();
            if (pick != null)
            {
                foreach (KeyValuePair<string, string> driver in drivers)
                {
                    if (driver.Key.IndexOf(pick, StringComparison.OrdinalIgnoreCase) >= 0 || driver.Value.IndexOf(pick, StringComparison.OrdinalIgnoreCase) >= 0)
                        order.Add(driver);
                }
            }
            else
            {
                if (remembered != null)
                {
                    foreach (KeyValuePair<string, string> driver in drivers)
                    {
                        if (string.Equals(driver.Key, remembered, StringComparison.OrdinalIgnoreCase)) order.Add(driver);
                    }
                }
                if (order.Count == 0)
                {
                    remembered = null;
                    foreach (KeyValuePair<string, string> driver in drivers)
                    {
                        if (LooksLikeOpenport(driver)) order.Add(driver);
                    }
                    foreach (KeyValuePair<string, string> driver in drivers)
                    {
                        if (!LooksLikeOpenport(driver)) order.Add(driver);
                    }
                }
            }
            foreach (KeyValuePair<string, string> driver in order)
            {
                J2534Device dev = null;
                try
                {
                    dev = new J2534Device(driver.Value, driver.Key);
                    dev.Open();
                    if (pick == null && remembered == null && settings != null && _engine != null)
                    {
                        settings.Set("j2534_dll", driver.Key);
                        Say("  remembered in settings.txt: j2534_dll={0} (the only adapter driver tried from now on)", driver.Key);
                    }
                    return dev;
                }
                catch (Exception ex)
                {
                    Say("  {0}: {1}", driver.Key, ex.Message);
                    if (dev != null) dev.Dispose();
                }
            }
            // Only a remembered driver that failed sets _onlyDriverTried; after a full search it
            // stays null.
            if (remembered != null)
            {
                _onlyDriverTried = remembered;
                Say("  only {0} was tried (j2534_dll in settings.txt). Remove that line to search every installed J2534 driver.", remembered);
            }
            return null;
        }

        /// <summary>
        /// True when either the key or the value contains any of the three words, ignoring case.
        /// </summary>
        private static bool LooksLikeOpenport(KeyValuePair<string, string> driver)
        {
            foreach (string word in new[] { "tactrix", "openport", "opta" })
            {
                if (driver.Key.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 || driver.Value.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Opens and disposes each registered driver to test it, printing OK or the error. Output
        /// goes straight to the console, not to app.log.
        /// </summary>
        private static void ListDevices()
        {
            Console.WriteLine("Registered J2534 devices:");
            foreach (KeyValuePair<string, string> driver in J2534Device.Registered())
            {
                string result;
                J2534Device dev = null;
                try
                {
                    try
                    {
                        dev = new J2534Device(driver.Value, driver.Key);
                        dev.Open();
                        result = "OK";
                    }
                    catch (Exception ex)
                    {
                        result = ex.Message;
                    }
                }
                finally
                {
                    if (dev != null) dev.Dispose();
                }
                Console.WriteLine("  [{0}] {1}\n      {2}", result == "OK" ? "OK  " : "fail", driver.Key, result);
            }
        }

        /// <summary>
        /// The web server's record callback. Starting is refused while replaying, or when not
        /// connected and not already recording. A failure to start, or a fault found when stopping
        /// a recording that was running, goes into "error". The reply is JSON such as
        /// {"recording":true,"file":...}, with error included only when there is one.
        /// </summary>
        private static string ToggleRecord(bool on)
        {
            string error = null;
            if (on && _engine.Replaying)
            {
                error = "a file is being replayed - leave the replay in the app first";
            }
            else if (on && !_engine.Recording && !_engine.Connected)
            {
                error = "not connected - press CONNECT in the app first";
            }
            else
            {
                bool was = _engine.Recording;
                _engine.SetRecord(on);
                if (on && !_engine.Recording) error = _engine.RecordFault ?? "the recording did not start";
                if (!on && was && _engine.RecordFault != null) error = _engine.RecordFault;
            }
            return "{\"recording\":" + (_engine.Recording ? "true" : "false") + ",\"file\":" + Json.Str(_engine.CsvPath)
                + (error == null ? "" : ",\"error\":" + Json.Str(error)) + "}";
        }

        /// <summary>
        /// Null until the web server exists. LAN mode uses the LAN address, or the machine name if
        /// none is found; otherwise the host is 127.0.0.1. The token is added as ?token= only when
        /// LAN and control are both on.
        /// </summary>
        public static string PhoneLink()
        {
            DashServer server = _server;
            if (server == null) return null;
            string host = _webLan ? (DashServer.LanAddress() ?? Environment.MachineName) : "127.0.0.1";
            string link = "http://" + host + ":" + _webPort + "/";
            string token = server.PairToken;
            if (_webLan && _webControl && !string.IsNullOrEmpty(token)) link = link + "?token=" + token;
            return link;
        }

        /// <summary>
        /// Reads engine fields into locals, so each is read once while building. A throwing
        /// Describe leaves the link text empty. "meta" carries MetaSig, so a client can compare it
        /// with the signature MetaJson gave it.
        /// </summary>
        private static string StateJson()
        {
            Engine engine = _engine;
            ReplaySource replay = engine.Replay;
            IEcuLink link = engine.Link;
            string linkText = "";
            string ecu = engine.Ecu == null ? "" : engine.Ecu.EcuId;
            try
            {
                linkText = replay != null ? "replay of " + replay.Name : link == null ? "" : link.Describe();
            }
            catch { }
            string csv = engine.CsvPath;
            StringBuilder json = new StringBuilder("{\"rec\":").Append(engine.Recording ? "true" : "false");
            json.Append(",\"replaying\":").Append(replay != null ? "true" : "false");
            json.Append(",\"rows\":").Append(engine.RowCount);
            json.Append(",\"connected\":").Append(engine.Connected ? "true" : "false");
            json.Append(",\"file\":").Append(string.IsNullOrEmpty(csv) ? "null" : Json.Str(Path.GetFileName(csv)));
            json.Append(",\"fault\":").Append(Json.Str(engine.RecordFault));
            json.Append(",\"replay\":").Append(replay == null ? "null" : Json.Str(replay.Name));
            json.Append(",\"link\":").Append(Json.Str(linkText));
            json.Append(",\"ecu\":").Append(Json.Str(ecu));
            json.Append(",\"status\":").Append(Json.Str(engine.Status));
            json.Append(",\"version\":").Append(Json.Str("1.0.0"));
            json.Append(",\"meta\":").Append(Json.Str(MetaSig()));
            return json.Append('}').ToString();
        }

        /// <summary>
        /// Joins the link text, ECU id, address count, GPS and aux presence, and the wideband name
        /// with "|". A change to any one of them changes the string.
        /// </summary>
        private static string MetaSig()
        {
            Engine engine = _engine;
            ReplaySource replay = engine.Replay;
            IEcuLink link = engine.Link;
            IAfrSource afr = engine.Afr;
            string linkText = "";
            try
            {
                linkText = replay != null ? "replay of " + replay.Name : link == null ? "" : link.Describe();
            }
            catch { }
            return linkText + "|" + (engine.Ecu == null ? "" : engine.Ecu.EcuId)
                + "|" + (engine.Decoder == null ? 0 : engine.Decoder.Addresses.Length)
                + "|" + (engine.Gps != null ? "gps" : "")
                + "|" + (engine.Aux != null ? "aux" : "")
                + "|" + (afr == null ? "" : afr.Name);
        }

        /// <summary>
        /// Built for each sample sent to web clients. AFR is null when invalid, "v" maps every
        /// value key, and "min" and "max" come from engine snapshots. "danger" and "held" list
        /// keys, and "shift" reports ShiftNow.
        /// </summary>
        private static string SampleJson(Sample s)
        {
            StringBuilder json = new StringBuilder("{\"t\":").Append(s.TimeMs);
            json.Append(",\"hz\":").Append(Json.Num(_engine.Hz));
            json.Append(",\"poll_ms\":").Append(Json.Num(s.PollMs));
            json.Append(",\"rec\":").Append(_engine.Recording ? "true" : "false");
            ReplaySource replay = _engine.Replay;
            json.Append(",\"replay\":").Append(replay == null ? "null" : Json.Str(replay.Name));
            json.Append(",\"afr\":").Append(s.AfrValid ? Json.Num(s.Afr) : "null");
            json.Append(",\"afr_status\":").Append(Json.Str(s.AfrStatus));
            json.Append(",\"afr_name\":").Append(Json.Str(s.AfrName ?? ""));
            json.Append(",\"gps_status\":").Append(Json.Str(s.GpsStatus));
            json.Append(",\"gps_valid\":").Append(s.GpsValid ? "true" : "false");
            json.Append(",\"v\":{");
            bool first = true;
            foreach (KeyValuePair<string, double> pair in s.Values)
            {
                if (!first) json.Append(',');
                first = false;
                json.Append(Json.Str(pair.Key)).Append(':').Append(Json.Num(pair.Value));
            }
            json.Append('}');
            Dictionary<string, double> mins, maxes;
            _engine.SnapshotMinMax(out mins, out maxes);
            AppendMap(json, "min", mins);
            AppendMap(json, "max", maxes);
            HashSet<string> danger, held;
            _engine.SnapshotDanger(out danger, out held);
            AppendList(json, "danger", danger);
            AppendList(json, "held", held);
            json.Append(",\"shift\":").Append(_engine.ShiftNow ? "true" : "false");
            return json.Append('}').ToString();
        }

        /// <summary>
        /// Writes a leading comma, so it only follows an existing member: ,"danger":["a","b"].
        /// </summary>
        private static void AppendList(StringBuilder sb, string name, IEnumerable<string> keys)
        {
            sb.Append(",\"").Append(name).Append("\":[");
            bool first = true;
            foreach (string key in keys)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Json.Str(key));
            }
            sb.Append(']');
        }

        /// <summary>
        /// The map form of AppendList, e.g. ,"min":{"rpm":800}.
        /// </summary>
        private static void AppendMap(StringBuilder sb, string name, Dictionary<string, double> m)
        {
            sb.Append(",\"").Append(name).Append("\":{");
            bool first = true;
            foreach (KeyValuePair<string, double> pair in m)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Json.Str(pair.Key)).Append(':').Append(Json.Num(pair.Value));
            }
            sb.Append('}');
        }

        /// <summary>
        /// Describes the session for clients. The params array holds every ParamSet entry with its
        /// address as 6 hex digits. Then come the aux channels, marked supported only while an aux
        /// source is attached. Derived channels follow, then the GPS keys tagged "gps" when GPS
        /// exists, and unavailable parameters come last.
        /// </summary>
        private static string MetaJson()
        {
            StringBuilder json = new StringBuilder("{");
            ReplaySource replay = _engine.Replay;
            json.Append("\"link\":").Append(Json.Str(replay != null ? "replay of " + replay.Name : _engine.Link == null ? "" : _engine.Link.Describe()));
            json.Append(",\"replay\":").Append(replay == null ? "null" : Json.Str(replay.Name));
            json.Append(",\"version\":").Append(Json.Str("1.0.0"));
            json.Append(",\"built\":").Append(Json.Str(AppVersion.Text));
            json.Append(",\"sig\":").Append(Json.Str(MetaSig()));
            IAfrSource afr = _engine.Afr;
            json.Append(",\"afr_name\":").Append(Json.Str(afr == null ? "" : afr.Name));
            json.Append(",\"ecu\":").Append(Json.Str(_engine.Ecu == null ? "" : _engine.Ecu.EcuId));
            json.Append(",\"init_hex\":").Append(Json.Str(_engine.Ecu == null ? "" : _engine.Ecu.RawHex));
            json.Append(",\"batt\":").Append(Json.Num(_engine.Batt));
            json.Append(",\"addresses\":").Append(_engine.Decoder == null ? 0 : _engine.Decoder.Addresses.Length);
            json.Append(",\"wideband\":").Append(Json.Str(_engine.Afr == null ? "" : _engine.Afr.Describe()));
            json.Append(",\"gps\":").Append(Json.Str(_engine.Gps == null ? "" : _engine.Gps.Describe()));
            json.Append(",\"aux\":").Append(Json.Str(_engine.Aux == null ? "" : _engine.Aux.Describe()));
            json.Append(",\"shift_rpm\":").Append(_engine.ShiftRpm);
            json.Append(",\"rules\":[");
            bool firstRule = true;
            foreach (DangerRule rule in _engine.Rules)
            {
                if (!firstRule) json.Append(',');
                firstRule = false;
                json.Append(Json.Str(rule.Source));
            }
            json.Append(']');
            json.Append(",\"params\":[");
            bool first = true;
            foreach (ParamDef def in ParamSet.All)
            {
                if (!first) json.Append(',');
                first = false;
                json.Append("{\"key\":").Append(Json.Str(def.Key))
                    .Append(",\"label\":").Append(Json.Str(def.Label))
                    .Append(",\"units\":").Append(Json.Str(def.Units))
                    .Append(",\"rr\":").Append(Json.Str(def.RrId))
                    .Append(",\"addr\":").Append(Json.Str("0x" + def.Address.ToString("X6")))
                    .Append(",\"supported\":").Append(def.Supported ? "true" : "false")
                    .Append('}');
            }
            foreach (AuxChannel channel in AuxDefs.Current)
            {
                json.Append(",{\"key\":").Append(Json.Str(channel.Key))
                    .Append(",\"label\":").Append(Json.Str(channel.Display))
                    .Append(",\"units\":").Append(Json.Str(channel.Units))
                    .Append(",\"rr\":\"\",\"addr\":\"\",\"supported\":").Append(_engine.Aux != null ? "true" : "false")
                    .Append('}');
            }
            json.Append("],\"derived\":[");
            first = true;
            foreach (DerivedDef derived in Params.Derived)
            {
                if (!first) json.Append(',');
                first = false;
                json.Append("{\"key\":").Append(Json.Str(derived.Key))
                    .Append(",\"label\":").Append(Json.Str(derived.Label))
                    .Append(",\"units\":").Append(Json.Str(derived.Units))
                    .Append(",\"expr\":").Append(Json.Str(derived.Expr))
                    .Append('}');
            }
            if (_engine.Gps != null)
            {
                for (int k = 0; k < GpsKeys.Keys.GetLength(0); k++)
                {
                    json.Append(",{\"key\":").Append(Json.Str(GpsKeys.Keys[k, 0]))
                        .Append(",\"label\":").Append(Json.Str(GpsKeys.Keys[k, 1]))
                        .Append(",\"units\":").Append(Json.Str(GpsKeys.Keys[k, 2]))
                        .Append(",\"expr\":").Append(Json.Str("gps"))
                        .Append('}');
                }
            }
            json.Append("],\"unavailable\":[");
            for (int i = 0; i < Params.Unavailable.GetLength(0); i++)
            {
                if (i > 0) json.Append(',');
                json.Append("{\"name\":").Append(Json.Str(Params.Unavailable[i, 0]))
                    .Append(",\"reason\":").Append(Json.Str(Params.Unavailable[i, 1]))
                    .Append('}');
            }
            return json.Append("]}").ToString();
        }

        /// <summary>
        /// An exact, case-sensitive match anywhere in args.
        /// </summary>
        private static bool Has(string[] args, string flag)
        {
            return Array.IndexOf(args, flag) >= 0;
        }

        /// <summary>
        /// Reports each quarter of p in 0..1 once: p = 0.49 gives quarter 1 and prints "25%", and
        /// later calls in the same quarter print nothing.
        /// </summary>
        private static void HuntTick(int pass, double p)
        {
            int quarter = (int)(p * 4);
            if (quarter == _huntTick) return;
            _huntTick = quarter;
            Say(string.Format("  pass {0}: {1}%", pass, quarter * 25));
        }

        /// <summary>
        /// The value is whatever follows the first occurrence, even another flag: "--out --seconds"
        /// gives "--seconds". A flag in last position gives the default.
        /// </summary>
        private static string Opt(string[] args, string name, string dflt)
        {
            int at = Array.IndexOf(args, name);
            if (at < 0 || at + 1 >= args.Length) return dflt;
            return args[at + 1];
        }

        /// <summary>
        /// Reads decimal or 0x hex, so "--seconds 0x10" gives 16, and falls back to the default on
        /// any parse failure. Malformed values for flags that ArgProblem checks have already been
        /// rejected there.
        /// </summary>
        private static int Num(string[] args, string name, int dflt)
        {
            string text = Opt(args, name, null);
            if (string.IsNullOrEmpty(text)) return dflt;
            text = text.Trim();
            try
            {
                return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(text.Substring(2), 16) : int.Parse(text);
            }
            catch
            {
                return dflt;
            }
        }
    }
}
