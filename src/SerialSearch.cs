using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ZendeRio
{
    // Finds the gauges when their port is not the one the settings say.
    //
    // Two questions are asked of the serial ports Windows knows, and both are
    // answered by listening only:
    //   * is it the wideband?  WidebandScan recognises the set meter's frames
    //     in what was heard.
    //   * is it the oil gauge?  At least OilPackets whole Innovate aux records
    //     in what was heard, by the same decoder InnovateAuxSource uses.
    //
    // Nothing here writes to a port.  Bluetooth ports are not listened to, and
    // a port that does not open within OpenTimeoutMs is left alone for the
    // rest of the run.  The listening runs on a thread of this class's own;
    // Dispose stops it and lets go of the ports.
    public sealed class SerialSearch : IDisposable
    {
        // Whole aux records that must be heard before a port is taken as the
        // oil gauge's.
        public const int OilPackets = 3;

        // The speed the oil gauge's box talks at.
        public const int AuxBaud = 19200;

        // How long the search first waits for the ports the settings name to
        // be heard before it looks anywhere else.
        public static int GraceMs = 3000;

        // How long a port is listened to before its stream is judged.
        public static int ListenMs = 1200;

        // How long after a round that had a reason to run another is started
        // anyway.
        public static int AgainMs = 15000;

        // How often Windows is asked for the list of serial ports.
        public static int PollMs = 2000;

        // How long a port may take to open before it is crossed off for the run.
        public static int OpenTimeoutMs = 3000;

        public static SerialSearch Current;
        private readonly Engine _engine;
        private readonly Action<string> _log;
        private readonly object _gate = new object();

        // The one port the wideband and the oil gauge share when both are set
        // to it and the search is off.  Let go of by Dispose.
        private SerialTap _shared;

        private readonly Dev _wb = new Dev(true);
        private readonly Dev _oil = new Dev(false);
        private readonly List<SerialTap> _taps = new List<SerialTap>();
        // Lines already written by LogOnce.
        private readonly HashSet<string> _said = new HashSet<string>();

        // The tap of ours that a wideband picked by hand in SETUP was put on,
        // so it is kept open.
        private SerialTap _byHand;

        // The kind the wideband is expected to speak, if any, and what Attach
        // was told, so a port opened later can be opened the way the first was.
        private WidebandKind _kind;
        private string _kindKey = "innovate";
        private int _baud;
        private int _raw;

        // A port that has been given up on for the run, and never opened again.
        private readonly HashSet<string> _hung = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The search's own thread, and how to stop it.
        private Thread _worker;
        private volatile bool _stop;
        // Whether Attach has been called, so a repeat of it only asks for
        // another round rather than building the search again.
        private bool _attached;
        // A round asked for while the one running was asleep.
        private bool _roundAsked;
        // The port the search is listening on right now, if any: read by Held
        // without taking the lock.
        private volatile string _listening;

        // Search turns the search on.  Say is where lines for the reader go,
        // instead of the log, when it is set.  OpenOther opens a wideband the
        // search does not listen for, when it is set.
        public bool Search;
        public Action<string> Say;
        public Func<string, string, int, IAfrSource> OpenOther;

        // The setting that says to find the gauges rather than trust the ports
        // in the settings: on unless sensor_search is 0.
        public static bool On(Settings s)
        {
            // No settings at all means the search is on.
            return s == null || s.GetInt("sensor_search", 1) != 0;
        }

        public SerialSearch(Engine engine, Action<string> log)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            _engine = engine;
            _log = log ?? delegate (string line) { };
        }

        public Engine Engine { get { return _engine; } }

        // The port a gauge is on now, or null if it has none.
        public string PortOf(bool wideband)
        {
            Dev d = wideband ? _wb : _oil;
            return d.Port;
        }

        public bool Looking
        {
            get
            {
                // True while the worker thread exists.
                lock (_gate) return _worker != null;
            }
        }

        /// <summary>
        /// Null never matches, not even null, so an unset port is never taken for a set one.
        /// </summary>
        private static bool Same(string a, string b)
        {
            return a != null && b != null &&
                   string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Gauge
        {
            get { string g = AuxDefs.Device; return g.Length > 0 ? g : "oil gauge"; }
        }

        // A line the reader needs to see: to Say if it is set, else the log.
        private void Tell(string line)
        {
            Action<string> say = Say ?? _log;
            // A throwing reader callback is swallowed, so writing a line can never stop the
            // search.
            try { say(line); } catch (Exception) { }
        }

        // A line for the log only.
        private void Log(string line)
        {
            try { _log(line); } catch (Exception) { }
        }

        // A line that restates itself while a port goes nowhere is written once.
        private void LogOnce(string line)
        {
            bool fresh;
            // _said has a lock of its own, so LogOnce can be called with or without _gate held.
            lock (_said) fresh = _said.Add(line);
            if (fresh) Log(line);
        }

        // ---- attaching -------------------------------------------------------

        public void Attach(string kindKey, string port, string auxPort,
                           int baud, int raw)
        {
            // A null kind key means innovate, and a key WidebandKind does not know falls back to
            // innovate. Only "can" is left with no kind.
            string key = (kindKey ?? "innovate").Trim().ToLowerInvariant();
            WidebandKind kind = key == "can" ? null : WidebandKind.Find(key);
            if (key != "can" && kind == null) { key = "innovate"; kind = WidebandKind.Find(key); }
            if (Search)
                AttachAndSearch(key, kind, port, auxPort, baud, raw);
            else
                AttachAsSet(key, kind, port, auxPort, baud, raw);
        }

        // Opens the wideband the settings name the ordinary way: through
        // OpenOther when it is set, else by its kind.  kindKey is "can" for a
        // meter on a CAN adapter.
        private IAfrSource Other(string kindKey, string port, int baud)
        {
            Func<string, string, int, IAfrSource> f = OpenOther;
            if (f != null) return f(kindKey, port, baud);
            WidebandKind kind = WidebandKind.Find(kindKey);
            if (kind == null)
                throw new NotSupportedException("a " + kindKey + " meter cannot be opened here");
            return Wideband.Open(kind, port, baud);
        }

        private void AttachAsSet(string kindKey, WidebandKind kind, string port,
                                 string auxPort, int baud, int raw)
        {
            bool can = kindKey == "can";
            string gauge = Gauge;
            bool same = Same(port, auxPort);
            // The one shared tap is only set up for an Innovate meter, and only when neither slot
            // is filled yet.
            if (same && kindKey == "innovate" &&
                _engine.Afr == null && _engine.Aux == null)
            {
                // One cable, one port, one connection: the wideband and the
                // oil gauge both read the same tap.
                try
                {
                    _shared = new SerialTap(port);
                    _engine.Afr = Wideband.OnTap(kind, _shared);
                    _engine.Aux = new InnovateAuxSource(_shared.Subscribe(), auxPort, _log, raw, true);
                    Tell("Innovate   one cable on " + port +
                         ": the wideband and the " + gauge + " both listen; whichever is plugged in answers");
                }
                catch (Exception ex)
                {
                    Tell("Innovate   " + port + " would not open: " + ex.Message);
                    Tell("           AFR and oil columns stay empty. --no-wideband and --no-aux stop it trying.");
                }
                return;
            }
            // The oil gauge keeps a port both are set to: the wideband stays empty.
            if (same && _engine.Afr == null)
            {
                Tell("Wideband   " + port + " is the " + gauge + "'s cable and a " +
                     (can ? "CAN adapter" : kind.Name + " meter") +
                     " cannot share it - the oil gauge keeps the port");
                port = null;
            }
            if (_engine.Afr == null && port != null)
            {
                try
                {
                    _engine.Afr = Other(kindKey, port, baud);
                }
                catch (Exception ex)
                {
                    Tell("Wideband   " + port + " would not open: " + ex.Message);
                    Tell("           AFR column stays empty. --no-wideband stops it trying.");
                }
            }
            if (_engine.Aux == null && auxPort != null)
            {
                try { _engine.Aux = new InnovateAuxSource(auxPort, _log, raw); }
                catch (Exception ex)
                {
                    Tell("Oil gauge  " + auxPort + " would not open: " + ex.Message);
                    Tell("           its columns stay empty. --no-aux stops it trying.");
                }
            }
        }

        // The search owns the ports: each gauge is opened on a tap of the
        // search's own and handed to the engine inside a slot, so it can be
        // moved to another port later; what is still missing is looked for on
        // the search's thread.
        private void AttachAndSearch(string kindKey, WidebandKind kind, string port,
                                     string auxPort, int baud, int raw)
        {
            lock (_gate)
            {
                // After Dispose the search never attaches again.
                if (_stop) return;
                if (_attached)
                {
                    // Attached already: a repeat only asks for another round
                    // while something is still missing.
                    if (Unfinished())
                    {
                        // A repeat Attach only wakes the worker. A worker still running sees
                        // _roundAsked on its next loop, and a finished one is started again
                        // without the grace wait.
                        _roundAsked = true;
                        StartWorker(false);
                        System.Threading.Monitor.PulseAll(_gate);
                    }
                    return;
                }
                _attached = true;
                _kindKey = kindKey;
                _kind = kind;
                _baud = baud;
                _raw = raw;

                bool can = kindKey == "can";
                string gauge = Gauge;
                bool same = Same(port, auxPort);
                bool oneCable = same && kindKey == "innovate";
                if (port != null && _engine.Afr == null)
                {
                    _wb.Wanted = true;
                    _wb.Set = port;
                    // A CAN meter has no kind and so is never searchable. It and the unscannable
                    // kinds are opened as set and, if that fails, retried when their port appears.
                    _wb.Searchable = kind != null && kind.Scannable;
                    if (same && !oneCable)
                    {
                        // The oil gauge keeps a port both are set to: the
                        // wideband stays empty.
                        string why = can ? "a CAN adapter" : A(kind.Name) + " meter";
                        Tell("Wideband   " + port + " is the " + gauge + "'s cable and " + why +
                             " cannot share it - the oil gauge keeps the port");
                        _wb.Why = port + " is the " + gauge + "'s cable, which " + why + " cannot share";
                    }
                    else if (_wb.Searchable)
                    {
                        try
                        {
                            // One cable for both: the wideband's port is opened
                            // at the oil gauge's speed, so the two share it.
                            SerialTap tap = Hold(port, oneCable ? AuxBaud
                                                 : (baud > 0 ? baud : kind.Baud));
                            _wb.Afr = Wideband.OnTap(kind, tap);
                            _wb.Tap = tap;
                            _wb.Port = port;
                        }
                        catch (Exception ex)
                        {
                            Tell("Wideband   " + port + " would not open: " + ex.Message);
                            Tell("           the other serial ports are listened to for it " +
                                 "(sensor_search=0 stops that; --no-wideband stops it trying).");
                            _wb.Why = WhyNot(port, ex);
                        }
                    }
                    else
                    {
                        try
                        {
                            _wb.Afr = Other(kindKey, port, baud);
                            _wb.Port = port;
                            _wb.Bound = true;
                        }
                        catch (Exception ex)
                        {
                            Tell("Wideband   " + port + " would not open: " + ex.Message);
                            Tell("           AFR column stays empty. --no-wideband stops it trying.");
                            _wb.Why = WhyNot(port, ex);
                            // Retry keeps the worker going, so Round can reopen this port through
                            // OpenAsSet once Windows lists it.
                            _wb.Retry = true;
                        }
                    }
                    if (!_wb.HasDecoder)
                        _wb.Note = _wb.Searchable
                            ? _wb.Why + " - listening on the other serial ports"
                            : _wb.Why + " - " + PickByHand();
                    // The slot goes in even with no decoder yet, so Bind and OpenAsSet can later
                    // swap the engine's Afr for a slot over the new one.
                    _engine.Afr = new AfrSlot(this, _wb, _wb.Afr);
                }

                if (auxPort != null && _engine.Aux == null)
                {
                    _oil.Wanted = true;
                    _oil.Set = auxPort;
                    _oil.Searchable = AuxDefs.Current.Count > 0;
                    try
                    {
                        // AuxBaud, or the box sends nothing to be heard at all.
                        SerialTap tap = Hold(auxPort, AuxBaud);
                        Func<byte> supply = tap.Subscribe();
                        // Silent: the search says whether the box is found.
                        _oil.Aux = new InnovateAuxSource(supply, auxPort, _log, raw, true);
                        _oil.Supplier = supply;
                        _oil.Tap = tap;
                        _oil.Port = auxPort;
                    }
                    catch (Exception ex)
                    {
                        Tell("Oil gauge  " + auxPort + " would not open: " + ex.Message);
                        Tell("           the other serial ports are listened to for it " +
                             "(sensor_search=0 stops that; --no-aux stops it trying).");
                        _oil.Why = WhyNot(auxPort, ex);
                    }
                    if (!_oil.HasDecoder)
                        _oil.Note = _oil.Searchable
                            ? _oil.Why + " - listening on the other serial ports"
                            : _oil.Why;
                    _engine.Aux = new AuxSlot(this, _oil, _oil.Aux, _oil.Tap, _oil.Supplier);
                }
                if (oneCable && _wb.HasDecoder && _oil.HasDecoder)
                    Tell("Innovate   one cable on " + port + ": the wideband and the " + gauge +
                         " both listen; whichever is plugged in answers");

                if (Unfinished()) StartWorker(true);
            }
            // Hold adds a tap to _taps before its decoder is made, so a decoder that throws leaves
            // a tap no gauge holds. CloseIdle closes it here, outside the lock.
            CloseIdle();
        }

        // Why a port that is set could not be opened: it is missing, or it is
        // there and the open failed.
        private static string WhyNot(string port, Exception ex)
        {
            // A port Windows still lists but would not open is told apart from one that is gone.
            foreach (PortInfo p in SerialPorts.List())
                if (Same(p.Name, port))
                    return port + " would not open (" + ex.Message + ")";
            return port + " is not there";
        }

        // What SETUP is told to do about a wideband the search cannot hear.
        private string PickByHand()
        {
            if (_kind == null)
                return "a CAN meter's adapter is not searched for: pick its port in SETUP > SENSORS > WIDEBAND > PORT";
            // The search only listens, so a meter that must be asked is not found.
            if (_kind.Polled)
                return A(_kind.Name) +
                       " meter only answers when it is asked, and the port search only listens: pick its port in SETUP > SENSORS > WIDEBAND > PORT";
            return A(_kind.Name) +
                   " meter's bytes cannot be told from noise, so it is not searched for: pick its port in SETUP > SENSORS > WIDEBAND > PORT";
        }

        // "a" or "an" before a decoder's name, by its first letter.
        private static string A(string name)
        {
            // For example, "Innovate" gives "an Innovate".
            return (name.Length > 0 && "AEIOUaeiou".IndexOf(name[0]) >= 0 ? "an " : "a ") + name;
        }

        private SerialTap Hold(string port, int baud)
        {
            SerialTap t = TapOf(port);
            if (t != null)
            {
                // A port is only shared at one speed. A second gauge needing another speed gets an
                // IOException, which the caller reports as the port not opening.
                if (t.Baud != baud)
                    throw new IOException(port + " is open at " + t.Baud +
                                          " for the other gauge, and this one needs " + baud);
                return t;
            }
            t = new SerialTap(port, baud, true);
            _taps.Add(t);
            return t;
        }

        private SerialTap TapOf(string port)
        {
            foreach (SerialTap t in _taps) if (Same(t.PortName, port)) return t;
            return null;
        }

        // The tap of ours on a port, or null if the port is no tap of ours.
        public SerialTap TapOn(string port)
        {
            lock (_gate)
            {
                if (_shared != null && Same(_shared.PortName, port)) return _shared;
                return TapOf(port);
            }
        }

        // What of ours has a port open, or null if nothing does.
        public string Held(string port)
        {
            lock (_gate)
            {
                if (_shared != null && Same(_shared.PortName, port))
                    return "the wideband and oil gauge cable";
                SerialTap t = TapOf(port);
                if (t != null)
                {
                    // A tap counts as the wideband's whether the search bound it or SETUP put a
                    // by-hand meter on it.
                    bool wb = ReferenceEquals(_wb.Tap, t) || ReferenceEquals(_byHand, t);
                    bool oil = ReferenceEquals(_oil.Tap, t);
                    return wb && oil ? "the wideband and oil gauge cable"
                         : wb        ? "the wideband"
                         : oil       ? "the oil gauge"
                         : "the port search";
                }
                if (_wb.Tap == null && _wb.HasDecoder && Same(_wb.Port, port))
                    return _kind == null ? "the CAN adapter" : "the wideband";
            }
            // A port being listened to on a tap of its own is the search's too.
            return Same(_listening, port) ? "the port search, listening for the gauges" : null;
        }

        // SETUP's by-hand boxes: the decoder the user named takes the wideband's
        // place and the one the search had is let go.
        public void WidebandByHand(IAfrSource meter, SerialTap onTap)
        {
            IAfrSource old;
            lock (_gate)
            {
                old = _wb.Afr;
                // Wanted false takes the wideband out of Missing and Unfinished, so the worker
                // stops looking for it. The pulse below wakes the worker to see that.
                _wb.Wanted = false;
                _wb.Bound = false;
                _wb.Afr = null;
                _wb.Tap = null;
                _wb.Port = null;
                _wb.Note = null;
                _wb.FoundFrom = null;
                // A tap not in _taps is not ours and is not kept. Keeping _byHand stops CloseIdle
                // from closing the tap under a by-hand meter.
                _byHand = onTap != null && _taps.Contains(onTap) ? onTap : null;
                _engine.Afr = meter;
                System.Threading.Monitor.PulseAll(_gate);
            }
            // old is disposed outside _gate.
            if (old != null) try { old.Dispose(); } catch (Exception) { }
            CloseIdle();
        }

        // Whether the search has anything left to find: a gauge it was asked
        // for that is not bound yet and can be looked for or retried.
        private bool Unfinished()
        {
            // Unlike Missing, this also counts a wideband that is not searchable but is marked
            // Retry. The worker then keeps running to reopen it as set when its port appears,
            // though no port is listened to for it.
            return _wb.Wanted && !_wb.Bound && (_wb.Searchable || _wb.Retry) ||
                   _oil.Wanted && !_oil.Bound && _oil.Searchable;
        }

        private List<Dev> Missing()
        {
            var r = new List<Dev>();
            // A gauge that cannot be recognised by listening is never listened for, even when it
            // is wanted and not bound.
            if (_wb.Wanted && !_wb.Bound && _wb.Searchable) r.Add(_wb);
            if (_oil.Wanted && !_oil.Bound && _oil.Searchable) r.Add(_oil);
            return r;
        }

        private void StartWorker(bool grace)
        {
            if (_worker != null || _stop) return;
            var t = new Thread(delegate () { Run(grace); });
            t.IsBackground = true;
            t.Name = "serial search";
            _worker = t;
            t.Start();
        }

        // Marks a missing gauge bound once its decoder on the port it was
        // opened on has heard enough.  Called under _gate.
        private void Hear()
        {
            foreach (Dev d in Missing())
            {
                bool heard;
                if (d.IsWideband)
                {
                    var s = d.Afr as SerialAfrSource;
                    heard = s != null && s.OwnFrames >= WidebandScan.Need(_kind);
                }
                else
                {
                    heard = d.Aux != null && d.Aux.Readings >= OilPackets;
                }
                if (heard)
                {
                    d.Bound = true;
                    if (d.Note != null)
                    {
                        d.Note = null;
                        Log(d.Title + " heard on " + d.Port + " after all, the port it is set to");
                    }
                }
            }
        }

        // Sleeps ms, or less because the search is woken or dismissed.
        private void Nap(int ms)
        {
            lock (_gate)
                if (!_stop) System.Threading.Monitor.Wait(_gate, Math.Max(1, ms));
        }

        private static HashSet<string> Names(PortInfo[] ports)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PortInfo p in ports) names.Add(p.Name);
            return names;
        }

        // The search's thread: runs until nothing is left to find.
        private void Run(bool grace)
        {
            try
            {
                long start = MonoClock.NowMs();
                // Listed before the grace wait, so a port plugged in during it counts as appeared.
                HashSet<string> seen = Names(SerialPorts.List());
                // During GraceMs the set ports get their chance first. The loop ends early once no
                // missing gauge has a decoder of its own to wait on.
                while (grace && !_stop && MonoClock.NowMs() - start < GraceMs)
                {
                    lock (_gate)
                    {
                        Hear();
                        // Only a missing gauge that has a decoder on its set
                        // port is worth waiting for.
                        bool waiting = false;
                        foreach (Dev d in Missing()) if (d.HasDecoder) waiting = true;
                        if (!waiting) break;
                    }
                    // Nap waits on _gate, so a pulse from Attach, WidebandByHand or Dispose cuts
                    // the wait short.
                    Nap(100);
                }

                long next = MonoClock.NowMs() + PollMs;
                long again = -1;
                bool first = true;
                while (!_stop)
                {
                    bool asked;
                    lock (_gate)
                    {
                        Hear();
                        // The worker clears _worker under the lock before it leaves. A StartWorker
                        // that comes after then sees no thread and can start a new one.
                        if (!Unfinished()) { _worker = null; return; }
                        asked = _roundAsked;
                        _roundAsked = false;
                    }
                    long now = MonoClock.NowMs();
                    // The ports that have appeared since the last poll, so one
                    // that has just been plugged in is tried at once.
                    List<string> fresh = new List<string>();
                    if (now >= next)
                    {
                        next = now + PollMs;
                        HashSet<string> got = Names(SerialPorts.List());
                        foreach (string p in got)
                            if (!seen.Contains(p)) fresh.Add(p);
                        seen = got;
                    }
                    // again is -1 when no follow-up is booked, so sooner is false then.
                    bool sooner = again >= 0 && now >= again;
                    if (first || asked || fresh.Count > 0 || sooner)
                    {
                        bool found = first || asked || fresh.Count > 0;
                        first = false;
                        Round(fresh);
                        // Only a round with a cause (the first round, one asked for, or a new
                        // port) books a follow-up AgainMs later. The follow-up itself books none.
                        // With AgainMs at 15000, rounds run at 0 s and 15 s, then none until a
                        // port appears or Attach asks again.
                        again = found ? (long)MonoClock.NowMs() + AgainMs : -1;
                    }
                    else Nap(Math.Min(250, PollMs));
                }
            }
            catch (Exception ex)
            {
                Log("serial: the port search stopped: " + ex.Message);
            }
            finally
            {
                lock (_gate)
                    if (ReferenceEquals(_worker, Thread.CurrentThread)) _worker = null;
            }
        }

        // One pass over the serial ports: first the ports our taps have open,
        // then the set ports of gauges that have no decoder (Bluetooth ones
        // left out), then every USB port.  Each is listened to unless it is
        // excluded, and a gauge is only moved to a port it was heard on.
        private void Round(List<string> appeared)
        {
            PortInfo[] listed = SerialPorts.List();
            var order = new List<string>();
            Dev redo = null;
            lock (_gate)
            {
                Hear();
                List<Dev> left = Missing();
                foreach (Dev d in left)
                    d.Note = Where(d) + " - listening on the other serial ports";
                if (left.Count > 0)
                {
                    // Ports our taps hold come first: they can be heard without opening anything.
                    foreach (SerialTap t in _taps) Add(order, t.PortName);
                    foreach (Dev d in left)
                        if (!d.HasDecoder)
                            foreach (PortInfo p in listed)
                                if (Same(p.Name, d.Set) &&
                                    p.Class != PortClass.Bluetooth) Add(order, p.Name);
                    foreach (PortInfo p in listed)
                        if (p.Class == PortClass.UsbSerial) Add(order, p.Name);
                }
                // A wideband whose set port was not there is opened as set once
                // that port appears.
                if (_wb.Wanted && !_wb.Bound && _wb.Retry)
                    foreach (string p in appeared)
                        if (Same(p, _wb.Set)) redo = _wb;
                foreach (Dev d in left) LogOnce("serial: " + d.Title + ": " + d.Note + PortsLine(listed));
            }
            // OpenAsSet runs outside _gate because Timed can wait up to OpenTimeoutMs.
            if (redo != null) OpenAsSet(redo);

            var wanted = new List<string>();
            foreach (string port in order)
            {
                if (_stop) return;
                // Excluded is asked outside _gate and takes the lock itself for the parts that
                // need it.
                if (Excluded(port) != null) continue;
                Listen(port, wanted);
            }
            lock (_gate)
            {
                Hear();
                foreach (Dev d in Missing())
                {
                    List<string> alt = new List<string>();
                    foreach (string p in wanted)
                        if (!(d.HasDecoder && Same(p, d.Port))) alt.Add(p);
                    string where = Where(d);
                    d.Note = (alt.Count == 0 ? where + ", and no other USB serial adapter to listen on"
                              : d.HasDecoder ? where + " or " + string.Join(", ", alt.ToArray())
                              : where + "; nothing on " + string.Join(", ", alt.ToArray())) +
                             " - looking again when a serial port appears";
                    LogOnce("serial: " + d.Title + ": " + d.Note);
                }
            }
            CloseIdle();
        }

        private static void Add(List<string> ports, string port)
        {
            foreach (string p in ports) if (Same(p, port)) return;
            ports.Add(port);
        }

        private static string Where(Dev d)
        {
            return d.HasDecoder ? "nothing on " + d.Port
                                : d.Why ?? d.Set + " is not there";
        }

        // Every port Windows has, and how the search treats it.
        private static string PortsLine(PortInfo[] listed)
        {
            if (listed.Length == 0) return " (Windows lists no serial port)";
            var parts = new List<string>();
            foreach (PortInfo p in listed)
                parts.Add(p.Name + " " +
                          (p.Class == PortClass.UsbSerial ? "USB"
                           : p.Class == PortClass.Bluetooth
                               ? "Bluetooth, never opened"
                               : "not a USB adapter, passed over"));
            return " (" + string.Join("; ", parts.ToArray()) + ")";
        }

        // Why a port is passed over rather than listened to, or null to listen.
        private string Excluded(string port)
        {
            Settings s = _engine.Settings;
            // The NMEA GPS receiver's port is never listened to.
            if (s != null && GpsChoice.IsNmea(s) && Same(GpsChoice.Port(s), port))
                return "the NMEA GPS receiver's";
            if (_hung.Contains(port)) return "it did not open in time";
            lock (_gate)
            {
                if (_wb.Wanted && !_wb.Searchable && Same(_wb.Set, port))
                    return "the wideband's, set by hand";
            }
            var keep = _engine.Afr as SerialAfrSource;
            if (keep != null && Same(keep.PortName, port)) return "the wideband's, set by hand";
            var can = _engine.Afr as CanWidebandSource;
            if (can != null && Same(can.PortName, port)) return "the CAN adapter's";
            var oil = _engine.Aux as InnovateAuxSource;
            if (oil != null && Same(oil.PortName, port)) return "the oil gauge's, set by hand";
            return null;
        }

        // A wideband whose set port has appeared: it is opened there as set.
        private void OpenAsSet(Dev d)
        {
            string port = d.Set;
            string kindKey = _kindKey;
            int baud = _baud;
            string why;
            IAfrSource meter = Timed(port, delegate () { return Other(kindKey, port, baud); },
                                     delegate (IAfrSource s) { s.Dispose(); }, out why);
            if (meter == null)
            {
                LogOnce("serial: " + port + " " + why + " - the wideband's port as set");
                return;
            }
            bool taken = false;
            lock (_gate)
            {
                // Checked under the lock after the slow open. If Dispose, WidebandByHand or a bind
                // got there first, the new meter is disposed instead.
                if (!_stop && d.Wanted && !d.Bound)
                {
                    d.Afr = meter;
                    d.Port = port;
                    d.Bound = true;
                    d.Note = null;
                    d.Why = null;
                    d.Retry = false;
                    _engine.Afr = new AfrSlot(this, d, meter);
                    taken = true;
                }
            }
            if (!taken)
            {
                try { meter.Dispose(); } catch (Exception) { }
                return;
            }
            Log("wideband on " + port + " now that the port is there: " + meter.Describe());
        }

        private void Listen(string port, List<string> listened)
        {
            // The missing gauges worth listening for on this port: not one whose
            // own decoder already has it, and, if a tap of ours has it open,
            // only those that can share the tap's speed.
            var want = new List<Dev>();
            SerialTap tap;
            lock (_gate)
            {
                Hear();
                tap = TapOf(port);
                foreach (Dev d in Missing())
                    if (!(d.HasDecoder && Same(d.Port, port)) &&
                        (tap == null || CanShare(d, tap.Baud))) want.Add(d);
            }
            if (want.Count == 0) return;

            // A port one of our taps already has is listened to on that tap.
            if (tap != null)
            {
                _listening = port;
                try { Take(want, Capture(tap, want), tap, port); }
                finally { _listening = null; }
                listened.Add(port);
                return;
            }

            // Otherwise the port is opened at one speed at a time, listened to,
            // and let go again unless a gauge was bound to it.
            bool howled = false;
            foreach (int baud in Speeds(want))
            {
                if (_stop) return;
                // Every open of this port after the first waits 250 ms before it.
                if (howled) Nap(250);
                var here = new List<Dev>();
                lock (_gate)
                {
                    Hear();
                    foreach (Dev d in want)
                        if (!d.Bound && d.Wanted && At(d, baud)) here.Add(d);
                }
                if (here.Count == 0) continue;
                string why;
                SerialTap t = Timed(port, delegate () { return new SerialTap(port, baud, true); },
                                    delegate (SerialTap o) { o.Dispose(); }, out why);
                if (t == null)
                {
                    LogOnce("serial: " + port + " " + why + " - passed over");
                    // A port that fails or times out at one speed is not tried at the others.
                    return;
                }
                howled = true;
                bool claimed = false;
                _listening = port;
                // Take gets the same list Capture judged, so heard[i] belongs to here[i].
                try { claimed = Take(here, Capture(t, here), t, port); }
                finally
                {
                    _listening = null;
                    // The tap is closed unless a gauge was bound to it. In that case Bind has put
                    // it in _taps and it lives on there.
                    if (!claimed)
                        try { t.Dispose(); } catch (Exception) { }
                }
                if (!listened.Contains(port)) listened.Add(port);
                // Once a gauge took the port at this speed, the other speeds are not tried, since
                // a port is held at one speed.
                if (claimed) return;
            }
        }

        // Whether a wanted gauge can listen on a tap already open at this
        // speed: only at the oil gauge's speed, and a wideband only if it is an
        // Innovate one.
        private bool CanShare(Dev d, int baud)
        {
            // A tap already open runs at one speed. Only the oil speed is shared, and only an
            // Innovate wideband joins a tap at it.
            return baud == AuxBaud && !(d.IsWideband && _kindKey != "innovate");
        }

        // Whether a wanted gauge speaks at this speed: the oil box at its own
        // only, a wideband at its kind's rate or its settings speed, and an AEM
        // one at any of the scan's speeds.
        private bool At(Dev d, int baud)
        {
            if (!d.IsWideband) return baud == AuxBaud;
            // _kind is not null here: a wideband is only in Missing when Searchable, and
            // Searchable needs a kind.
            if (baud == _kind.Baud || (_baud > 0 && baud == _baud)) return true;
            return _kind.Key == "aem" && Array.IndexOf(WidebandScan.ScanBauds, baud) >= 0;
        }

        // The speeds worth opening a port at for the gauges still wanted, in
        // order: the settings speed, the wideband kind's rate, the oil gauge's,
        // then the scan's speeds.
        private List<int> Speeds(List<Dev> want)
        {
            var order = new List<int>();
            // Candidates are kept in first-seen order, without repeats, and only where a wanted
            // gauge speaks. With a settings speed of 9600 and only the oil gauge wanted, just
            // AuxBaud is kept.
            if (_baud > 0) order.Add(_baud);
            if (_kind != null) order.Add(_kind.Baud);
            order.Add(AuxBaud);
            order.AddRange(WidebandScan.ScanBauds);
            var r = new List<int>();
            foreach (int b in order)
                if (!r.Contains(b))
                    foreach (Dev d in want)
                        if (At(d, b)) { r.Add(b); break; }
            return r;
        }

        // Listens to a tap for up to ListenMs and says which of the wanted
        // gauges were heard: it stops early when all were, when the port goes
        // down, or when MaxCapture bytes are in.
        private bool[] Capture(SerialTap tap, List<Dev> want)
        {
            var heard = new bool[want.Count];
            SerialTap.Ear ear = tap.Listen();
            try
            {
                var b = new List<byte>();
                long end = MonoClock.NowMs() + ListenMs;
                int count = 0;
                // The listen ends at ListenMs, at MaxCapture bytes or on Dispose, whichever comes
                // first.
                while (!_stop && MonoClock.NowMs() < end && b.Count < MaxCapture)
                {
                    // Nap doubles as the read interval here, so a pulse from Attach or Dispose
                    // makes the next read come early.
                    Nap(Math.Min(100, ListenMs));
                    b.AddRange(ear.Take());
                    if (tap.Down != null) break;
                    // The buffer is decoded again only when new bytes came in. Each pass judges
                    // everything heard so far, not just the new bytes.
                    if (b.Count == count) continue;
                    count = b.Count;
                    byte[] bytes = b.ToArray();
                    bool all = true;
                    for (int i = 0; i < want.Count; i++)
                    {
                        if (!heard[i])
                            heard[i] = want[i].IsWideband ? WidebandIn(bytes, _kind)
                                       // The oil gauge only on a port open at its speed.
                                       : tap.Baud == AuxBaud && OilIn(bytes) >= OilPackets;
                        all &= heard[i];
                    }
                    if (all) break;
                }
            }
            finally { tap.Unlisten(ear); }
            return heard;
        }

        // Whether WidebandScan finds this kind's frames, without a note, in
        // bytes already taken on a port.
        public static bool WidebandIn(byte[] bytes, WidebandKind kind)
        {
            if (kind == null || !kind.Scannable || bytes == null) return false;
            foreach (WidebandScan.Finding f in WidebandScan.Identify(bytes))
                if (ReferenceEquals(f.Kind, kind) && f.Note == null) return true;
            return false;
        }

        // How many whole Innovate aux records a capture holds, or 0 if none,
        // by running the bytes through an InnovateAuxSource of its own.
        public static int OilIn(byte[] bytes)
        {
            // Without aux definitions nothing can be decoded. The oil gauge is then never
            // Searchable either.
            if (bytes == null || AuxDefs.Current.Count == 0) return 0;

            int pos = 0;
            var src = new InnovateAuxSource(
                delegate () { if (pos >= bytes.Length) throw new TimeoutException(); return bytes[pos++]; },
                "search", null, 0, false);
            src.SetClock(delegate () { return 0L; });
            try
            {
                for (;;) src.Step();
            }
            catch (TimeoutException) { }

            int n = src.Readings;
            src.Dispose();
            return n;
        }

        // Binds every gauge that was heard on the port; true if any took it.
        private bool Take(List<Dev> want, bool[] heard, SerialTap tap, string port)
        {
            bool claimed = false;
            for (int i = 0; i < want.Count; i++)
                if (heard[i] && Bind(want[i], tap, port)) claimed = true;
            return claimed;
        }

        // Puts a new decoder for the gauge on the tap it was heard on, in place
        // of whatever it had before, and saves the port if it moved.
        private bool Bind(Dev d, SerialTap tap, string port)
        {
            IDisposable old;
            SerialTap oldTap;
            Func<byte> oldSupply;
            bool moved;
            lock (_gate)
            {
                // Checked again under the lock: Hear, WidebandByHand or Dispose may have settled
                // the gauge while the port was being listened to.
                if (_stop || !d.Wanted || d.Bound) return false;
                oldTap = d.Tap;
                oldSupply = d.Supplier;
                if (d.IsWideband)
                {
                    old = d.Afr;
                    IAfrSource meter = Wideband.OnTap(_kind, tap);
                    d.Afr = meter;
                    _engine.Afr = new AfrSlot(this, d, meter);
                }
                else
                {
                    old = d.Aux;
                    Func<byte> supply = tap.Subscribe();
                    var aux = new InnovateAuxSource(supply, port, _log, _raw, true);
                    d.Aux = aux;
                    d.Supplier = supply;
                    _engine.Aux = new AuxSlot(this, d, aux, tap, supply);
                }
                // A tap opened for a listen joins _taps only here, once a gauge is bound to it.
                if (!_taps.Contains(tap)) _taps.Add(tap);
                d.Tap = tap;
                d.Port = port;
                // Whether this is a port the search had to look for, for
                // RowNote to say so.
                moved = !Same(port, d.Set);
                d.FoundFrom = moved ? d.Set : null;
                d.Why = null;
                d.Note = null;
                d.Bound = true;
            }
            // The replaced decoder is disposed outside _gate. Its old tap stays in _taps until
            // CloseIdle finds no gauge on it.
            if (old != null) try { old.Dispose(); } catch (Exception) { }
            // The old decoder's reading of its old tap is let go.
            if (oldTap != null && oldSupply != null) oldTap.Unsubscribe(oldSupply);

            // Nothing to save when the gauge is on the port it is set to.
            if (!moved)
            {
                Log(d.Title + " heard on " + port + ", the port it is set to");
                return true;
            }
            string saved = Save(d, port, tap.Baud);
            Log(d.Title + " found on " + port + " (settings said " + d.Set + "); " + saved);
            return true;
        }

        // Saves a moved gauge's port, and says how that went.
        private string Save(Dev d, string port, int baud)
        {
            Settings s = _engine.Settings;
            if (s == null) return "not saved (no settings file)";
            string key = d.IsWideband ? "wideband_port" : "aux_port";
            try
            {
                s.Set(key, port);
                if (d.IsWideband && _kind != null)
                {
                    // The speed is saved as 0 when it is the kind's own rate, and as the speed
                    // itself otherwise. With a kind rate of 19200, finding the meter at 19200
                    // writes 0 and at 9600 writes 9600. The value is only written when it changes.
                    int b = baud == _kind.Baud ? 0 : baud;
                    if (s.GetInt("wideband_baud", 0) != b) s.Set("wideband_baud", b);
                }
                return "saved as " + key + "=" + port;
            }
            catch (Exception ex)
            {
                return "NOT saved: " + ex.Message;
            }
        }

        // Closes every tap of ours that no gauge is using any more.
        private void CloseIdle()
        {
            var idle = new List<SerialTap>();
            lock (_gate)
            {
                // Walks backwards so RemoveAt does not skip the next tap.
                for (int i = _taps.Count - 1; i >= 0; i--)
                {
                    SerialTap t = _taps[i];
                    if (!ReferenceEquals(_wb.Tap, t) && !ReferenceEquals(_oil.Tap, t) &&
                        !ReferenceEquals(_byHand, t))
                    {
                        _taps.RemoveAt(i);
                        idle.Add(t);
                    }
                }
            }
            // Ports are closed outside _gate, so closing never holds up Held, TapOn or the worker.
            foreach (SerialTap t in idle) try { t.Dispose(); } catch (Exception) { }
        }

        // Runs open() on a thread of its own and waits up to OpenTimeoutMs for
        // it.  A port that does not open in time is left alone for the rest of
        // the run; if the open lands later, what it made is closed.
        private T Timed<T>(string port, Func<T> open, Action<T> close, out string why) where T : class
        {
            object box = new object();
            T made = null;
            Exception error = null;
            bool done = false, left = false;
            // The open runs on a thread of its own because a port open can hang. The caller waits
            // at most OpenTimeoutMs and never joins this thread.
            var th = new Thread(delegate ()
            {
                T made_ = null;
                Exception error_ = null;
                try { made_ = open(); }
                catch (Exception ex) { error_ = ex; }
                bool lost;
                lock (box)
                {
                    // Whichever side takes the box lock first owns the result. If the waiter has
                    // already left, this thread keeps what open() made and closes it below, so a
                    // late open never leaves a port held by nothing.
                    lost = left;
                    if (!lost) { made = made_; error = error_; done = true; Monitor.PulseAll(box); }
                }
                if (lost && made_ != null) try { close(made_); } catch (Exception) { }
            });
            th.IsBackground = true;
            th.Name = "serial open " + port;
            th.Start();
            long end = MonoClock.NowMs() + OpenTimeoutMs;
            lock (box)
            {
                while (!done)
                {
                    long wait = end - MonoClock.NowMs();
                    if (wait <= 0 || _stop) break;
                    // Waits in slices of at most 100 ms, so a Dispose during a slow open is
                    // noticed within a slice rather than after the whole timeout.
                    Monitor.Wait(box, (int)Math.Min(wait, 100));
                }
                if (!done)
                {
                    left = true;
                    // Only a real timeout crosses the port off for the run. An open cut short by
                    // Dispose does not, so _hung never holds a port just because the app was
                    // closing.
                    if (!_stop) lock (_hung) _hung.Add(port);
                    why = (_stop ? "was let go: the app is closing"
                                 : "did not open within " + (OpenTimeoutMs / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) +
                                   " s and is left alone for this run");
                    return null;
                }
            }
            // An open that threw in time is reported with its message and does not cross the port
            // off.
            if (error != null) { why = "would not open (" + error.Message + ")"; return null; }
            why = null;
            return made;
        }

        // A slot's status: the search's note while the gauge is not heard,
        // else the decoder's own, with the port it was found on.
        private string StatusOf(Dev d, string own, bool silent)
        {
            string note = d.Note;
            if (note != null) return note;
            string from = d.FoundFrom, port = d.Port;
            // A gauge found by listening reports its port, with the decoder's own status added
            // only when that is not "ok".
            if (from != null && port != null)
                return "on " + port + (own == null || own == "ok" ? "" : " - " + own);
            if (own == null) return d.Why ?? "no port";
            // A wideband the search does not listen for that has sent no frame:
            // the reader is pointed at the port box.
            if (silent && d.IsWideband && !d.Searchable && _kind != null)
                return own + " - " + PickByHand();
            return own;
        }

        // A slot's description, with the search's part in how it got its port.
        private string DescribeOf(Dev d, string own)
        {
            string note = d.Note, from = d.FoundFrom;
            if (own == null)
                return (d.IsWideband ? (_kind == null ? "CAN" : _kind.Name) + " wideband"
                                     : "Innovate " + (AuxDefs.Device.Length > 0 ? AuxDefs.Device : "MTS box"))
                       + ": " + (note ?? d.Why ?? "no port");
            if (note != null) return own + " - NOT HEARD: " + note;
            if (from != null) return own + " - found by listening (settings said " + from + ")";
            return own;
        }

        // The most bytes one listen keeps.
        private const int MaxCapture = 65536;

        // What SETUP says next to the row that names a port, from what the
        // search did about it, or null if nothing.  Static, so it is reached
        // through Current.
        public static string RowNote(bool wideband, string port)
        {
            SerialSearch s = Current;
            // Null whenever the search is off or this instance was disposed.
            if (s == null || !s.Search || port == null) return null;
            Dev d = wideband ? s._wb : s._oil;
            if (!d.Wanted) return null;
            string from = d.FoundFrom, at = d.Port;
            // While a note is set, only the row naming the set port of a searchable gauge gets a
            // word.
            if (d.Note != null)
                return Same(port, d.Set) && d.Searchable
                       ? "not heard there; the other serial ports are listened to"
                       : null;
            if (!d.Bound || at == null) return null;
            if (from != null)
                return Same(port, at) ? "found there by listening (it was set to " + from + ")"
                                      : "in use on " + at + ", found by listening";
            return Same(port, at) && d.Searchable ? "heard there" : null;
        }

        // Stops the search's thread and closes every port it holds.
        public void Dispose()
        {
            Thread w;
            List<SerialTap> ports = new List<SerialTap>();
            lock (_gate)
            {
                // Set under the lock with a pulse, so a worker in Nap or Capture wakes and sees
                // it.
                _stop = true;
                w = _worker;
                System.Threading.Monitor.PulseAll(_gate);
            }
            // The worker is not joined when Dispose runs on the worker itself, which would wait on
            // itself. Otherwise the join gives up after 2 s.
            try { if (w != null && !ReferenceEquals(w, Thread.CurrentThread)) w.Join(2000); }
            catch (Exception) { }
            IAfrSource wb;
            InnovateAuxSource aux;
            SerialTap oilTap;
            Func<byte> oilSupply;
            lock (_gate)
            {
                wb = _wb.Afr;
                aux = _oil.Aux;
                oilTap = _oil.Tap;
                oilSupply = _oil.Supplier;
                ports.AddRange(_taps);
                _taps.Clear();
                if (_shared != null) { ports.Add(_shared); _shared = null; }
            }
            // With the search on, the gauges' decoders are the search's own.
            if (Search)
            {
                if (wb != null) try { wb.Dispose(); } catch (Exception) { }
                if (aux != null) try { aux.Dispose(); } catch (Exception) { }
                if (oilTap != null && oilSupply != null)
                    try { oilTap.Unsubscribe(oilSupply); } catch (Exception) { }
            }
            foreach (SerialTap t in ports) try { t.Dispose(); } catch (Exception) { }
            // Cleared only if Current still names this instance, so a newer search set there is
            // left in place.
            if (ReferenceEquals(Current, this)) Current = null;
        }

        // One gauge the search is working for.  Wanted says one was asked for;
        // Searchable that it can be looked for by listening; Bound that it has
        // been heard or opened for good; Port is the port it is on, and Set the
        // one the settings named.
        private sealed class Dev
        {
            public readonly bool IsWideband;
            public readonly string Title;
            public bool Wanted, Searchable;
            public string Set;
            /// <summary>
            /// The fields marked volatile are read without _gate by RowNote, StatusOf and
            /// DescribeOf.
            /// </summary>
            public volatile string Port;
            public SerialTap Tap;
            public IAfrSource Afr;
            public InnovateAuxSource Aux;
            public Func<byte> Supplier;
            public volatile bool Bound;
            public volatile string FoundFrom;
            public volatile string Note;
            public volatile string Why;
            public bool Retry;

            public Dev(bool wideband)
            {
                IsWideband = wideband;
                Title = wideband ? "wideband" : "oil gauge";
            }

            public bool HasDecoder
            {
                get { return IsWideband ? Afr != null : Aux != null; }
            }
        }

        // What the search puts in the engine's Afr slot: the decoder it has,
        // or none yet, with the search's part in its status.
        private sealed class AfrSlot : IAfrSource
        {
            private readonly SerialSearch _o;
            private readonly Dev _d;
            private readonly IAfrSource _in;

            public AfrSlot(SerialSearch o, Dev d, IAfrSource inner)
            {
                _o = o; _d = d; _in = inner;
            }

            /// <summary>
            /// NaN until a decoder is in the slot.
            /// </summary>
            public double Afr { get { return _in != null ? _in.Afr : double.NaN; } }
            public double Lambda { get { return _in != null ? _in.Lambda : double.NaN; } }
            public bool Valid { get { return _in != null && _in.Valid; } }

            public string Status
            {
                get
                {
                    SerialAfrSource framed = _in as SerialAfrSource;
                    return _o.StatusOf(_d, _in == null ? null : _in.Status,
                                       framed != null && framed.Frames == 0);
                }
            }

            public string Name
            {
                get { return _in != null ? _in.Name : _o._kind != null ? _o._kind.Name : "CAN"; }
            }

            public string Describe()
            {
                return _o.DescribeOf(_d, _in == null ? null : _in.Describe());
            }

            public void Dispose()
            {
                // The inner decoder only: its tap is the search's.
                if (_in != null) _in.Dispose();
            }
        }

        // What the search puts in the engine's Aux slot: the InnovateAuxSource
        // it has, or none yet, over the supplier it subscribed to on a tap of
        // the search's own, which Dispose unsubscribes.
        private sealed class AuxSlot : IAuxSource
        {
            private static readonly int[] NoWords = new int[0];
            private static readonly double[] NoValues = new double[0];
            private readonly SerialSearch _o;
            private readonly Dev _d;
            private readonly InnovateAuxSource _in;
            private readonly SerialTap _tap;
            private readonly Func<byte> _supplier;

            public AuxSlot(SerialSearch o, Dev d, InnovateAuxSource inner,
                           SerialTap tap, Func<byte> supplier)
            {
                _o = o; _d = d; _in = inner; _tap = tap; _supplier = supplier;
            }

            public bool Valid { get { return _in != null && _in.Valid; } }

            public string Status
            {
                get { return _o.StatusOf(_d, _in == null ? null : _in.Status, false); }
            }

            public string Describe()
            {
                return _o.DescribeOf(_d, _in == null ? null : _in.Describe());
            }

            public int[] Words { get { return _in != null ? _in.Words : NoWords; } }
            public double[] Values { get { return _in != null ? _in.Values : NoValues; } }

            public void Dispose()
            {
                if (_in != null) _in.Dispose();
                if (_tap != null && _supplier != null)
                    _tap.Unsubscribe(_supplier);
            }
        }
    }
}
