using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace ZendeRio {
	// Listen-only NMEA 0183 receiver on a serial port. When no speed is set, the port speeds in
	// GpsChoice.Bauds are tried in turn until sentences with good checksums arrive. A reader thread
	// cuts the bytes into lines and turns the sentences with good checksums into fixes, stamped as
	// they are heard. RMC carries the speed and GGA the fix quality and the number of satellites;
	// GNS and GSA are heard and listed as well.
	public sealed class NmeaGpsSource : IGpsSource, IDisposable, IGpsRate {

		public const int ReadTimeoutMs = 250;
		/// <summary>
		/// Two sentences with good checksums at a tried speed are needed before that speed is kept;
		/// a single one could be line noise that happens to check.
		/// </summary>
		public const int GoodToKeep = 2;

		// Null: the port is .NET's SerialPort.
		public static Func<string, int, ComPort.IRaw> PortOpener;

		private readonly string _portName;
		private readonly int _wantBaud;	// 0: find the receiver's speed among the GpsChoice.Bauds
		private readonly Func<int, ComPort.IRaw> _open;

		private readonly object _gate = new object();
		private NavPvt _latest = NavPvt.Empty();
		/// <summary>
		/// This is used until the first fix brings the fixer's own value. Connected and Quiet never
		/// wait less than 2 s whatever it holds.
		/// </summary>
		private double _fresh = 0.35;
		private string _sentences = "";
		private readonly NmeaFramer _framer = new NmeaFramer();
		private readonly NmeaFixer _fixer = new NmeaFixer();
		private readonly List<string> _heard = new List<string>();

		private readonly Action<string> _log;
		private readonly bool _simulated;
		private readonly Thread _thread;
		private volatile bool _stop;
		private volatile int _baud;
		private volatile string _status;
		private volatile ComPort _port;

		private long _lastFixTicks;
		private double _hz;
		private bool _timesRuns;
		private bool _settled;
		private long _fixes;
		private long _good;
		private long _bad;
		private long _notSentences;
		private long _bytes;
		private long _lastGoodTicks;
		private long _lastByteTicks;
		private int _rateTold;
		/// <summary>
		/// This is no fix type the code logs, so the first fix is always logged as a change.
		/// </summary>
		private int _lastFixType = -2;
		private bool _clockTold;
		private bool _heardTold;

		public static int ListenMs = 2500;	// how long one port speed is listened to

		public NmeaGpsSource(string portName, int baud, Action<string> log) : this(portName, baud, null, log, false) {
		}

		// `open` builds the port; left null it is .NET's SerialPort.
		public NmeaGpsSource(string portName, int baud, Func<int, ComPort.IRaw> open, Action<string> log) : this(portName, baud, open, log, false) {
		}

		NmeaGpsSource(string portName, int baud, Func<int, ComPort.IRaw> open, Action<string> log, bool simulated) {
			_portName = portName;
			// A negative speed is taken as 0, which means the speed is searched for.
			_wantBaud = baud < 0 ? 0 : baud;
			_baud = _wantBaud;	// 0: the speed has not been found yet
			_open = open;
			// A null log becomes a no-op, so no call below checks it.
			_log = log ?? delegate { };
			_simulated = simulated;
			_status = Where() + " - opening";
			// Run starts at once and reads the fields set above, so they must be assigned before
			// Start.
			_thread = new Thread(Run);
			_thread.IsBackground = true;
			_thread.Name = "nmea " + portName;
			_thread.Start();
		}

		public static NmeaGpsSource Create(Settings settings, Action<string> log) {
			string port = GpsChoice.Port(settings);
			if (port == null)
				throw new InvalidOperationException("gps_source=nmea but no serial port is chosen for the receiver: " +
					"SETUP > SENSORS > GPS meter > PORT (gps_port in settings.txt)");
			int baud = GpsChoice.Baud(settings);
			// The opener is read once, so a later change to PortOpener does not reach this source.
			Func<string, int, ComPort.IRaw> opener = PortOpener;
			if (opener == null) {
				return new NmeaGpsSource(port, baud, null, log, false);
			}
			return new NmeaGpsSource(port, baud, b => opener(port, b), log, false);
		}

		// A simulated receiver fed from the model's speed; no port is opened.
		public static NmeaGpsSource Simulated(PullModel model, Action<string> log) {
			return new NmeaGpsSource("simulated", 0, _ => new SimPort(model), log, true);
		}

		static double Seconds(long ticks) {
			return (double)ticks / System.Diagnostics.Stopwatch.Frequency;
		}

		public NavPvt Latest {
			get { lock (_gate) return _latest; }
		}

		public bool Connected {
			get {
				if (_stop) return false;
				ComPort p = _port;
				if (p == null || p.Down != null) return false;
				lock (_gate) {
					// A fix counts as live for the longer of 2 s and the fixer's freshness.
					return _lastFixTicks != 0 && Seconds(System.Diagnostics.Stopwatch.GetTimestamp() - _lastFixTicks) < Math.Max(2, _fresh);
				}
			}
		}

		public double FreshSeconds {
			get { lock (_gate) return _fresh; }
		}

		public bool TimesRuns {
			get { lock (_gate) return _timesRuns; }
		}

		public string Status { get { return _status; } }

		public double Hz {
			get {
				// No rate is reported while the fixes are stale.
				if (!Connected) return 0;
				lock (_gate) return _hz;
			}
		}

		public int Battery { get { return -1; } }

		// The speed the bytes are being heard at.
		public int Baud { get { return _baud; } }

		string Where() {
			if (_simulated)
				return "simulated NMEA GPS (no receiver attached)";
			int baud = _baud;
			return "NMEA GPS on " + _portName + (baud == 0 ? "" : " at " + baud.ToString(Inv));
		}

		string Label() {
			double hz; string sentences; long fixes;
			lock (_gate) { hz = _hz; sentences = _sentences; fixes = _fixes; }
			string where = Where();
			if (!_simulated && _baud == 0)
				where += ", speed not found yet (" + GpsChoice.BaudList + " are tried in turn)";
			if (fixes == 0)
				return where + ", no fix sentence heard yet";
			return where + ", " + (hz > 0 ? hz.ToString("0.#", Inv) + " Hz" : "rate not measured yet") + ", " + sentences;
		}

		public string Describe() {
			bool slow;
			// This is "slow" only once the rate has settled, so an early guess does not send PERF
			// to the ECU's speed.
			lock (_gate) slow = _settled && !_timesRuns;
			return Label() + " - listen-only; the speed is the receiver's own and NMEA gives no accuracy for it; " +
				"GPS iTOW is counted from the sentences' UTC date and time" +
				(slow ? "; too slow to time runs (under 5 Hz), so PERF is on the ECU's speed" : "");
		}

		ComPort Open(int baud) {
			Func<int, ComPort.IRaw> open = _open;
			string name = _portName;
			if (open == null)
				return new ComPort(name, () => new SerialIn(name, baud), _log);
			return new ComPort(name, () => open(baud), _log);
		}

		void Wait(int ms) {
			lock (_gate) {
				// _stop is checked under the same lock Dispose takes to set it and pulse, so a
				// stop can never slip in between the check and the wait.
				if (!_stop)
					Monitor.Wait(_gate, ms);
			}
		}

		void Run() {
			int speed = 0;
			int round = 0;
			bool complained = false;
			if (_wantBaud == 0 && !_simulated)
				_log("nmea: looking for the receiver's speed on " + _portName + " - " + GpsChoice.BaudList + " in turn, " +
					(ListenMs / 1000.0).ToString("0.#", Inv) + " s each, until sentences with good checksums arrive (gps_baud=0)");
			while (!_stop) {
				bool searching = Searching;
				// While searching, the index walks GpsChoice.Bauds; once found, _baud is reopened.
				int baud = searching ? GpsChoice.Bauds[speed] : _baud;
				ComPort port;
				try {
					port = Open(baud);
				} catch (Exception x) {
					if (_stop) return;
					_status = Where() + " - the port could not be opened (" + Short(x.Message) + ") - trying it again";
					if (!complained) {
						// Reported once, not on every retry.
						complained = true;
						_log("nmea: " + _portName + " could not be opened: " + x.Message + " - trying it again every " +
							(ComPort.RetryMs / 1000.0).ToString("0.#", Inv) + " s");
					}
					Wait(ComPort.RetryMs);
					continue;
				}
				if (complained) {
					complained = false;
					_log("nmea: " + _portName + " is open");
				}
				bool aborted;
				// The port is published under the lock against _stop. Either Dispose sees it and
				// closes it, or this thread sees the stop and closes it.
				lock (_gate) {
					aborted = _stop;
					if (!aborted) _port = port;
				}
				if (aborted) {	// Dispose() ran while the port was being opened: owned now, so let it go
					try { port.Dispose(); } catch { }
					return;
				}
				bool trouble = false;
				try {
					Listen(port, baud, searching);
				} catch (Exception x) {
					trouble = true;
					if (!_stop)
						_log("nmea: " + x.Message);
				}
				// This is cleared before the dispose so Dispose never picks up a port being torn
				// down here.
				lock (_gate) _port = null;
				try { port.Dispose(); } catch { }
				if (_stop) return;
				// After a failure or once the speed is known, the same speed is reopened after a
				// short pause; otherwise the next speed is tried at once.
				if (trouble || !Searching) {
					Wait(ReadTimeoutMs);
				} else {
					speed = (speed + 1) % GpsChoice.Bauds.Length;
					// round starts at 0, so the first full sweep is reported, then every tenth.
					if (speed == 0 && round++ % 10 == 0) {
						// Every tenth sweep.
						_log("nmea: no NMEA sentence on " + _portName + " at any of " + GpsChoice.BaudList + " yet (" +
							_bytes.ToString(Inv) + " bytes heard) - still trying each in turn");
					}
				}
			}
		}


		// A real port needs the rate found.
		bool Searching {
			get { return _wantBaud == 0 && _baud == 0 && !_simulated; }
		}

		static string Short(string s) {
			return s.Length <= 60 ? s : s.Substring(0, 60);
		}

		void Listen(ComPort port, int baud, bool searching) {
			byte[] buf = new byte[512];
			List<string> lines = new List<string>();
			List<NavPvt> fixes = new List<NavPvt>();
			// A half line heard at another speed or on an earlier port must not join the new
			// bytes.
			_framer.Reset();
			long since = System.Diagnostics.Stopwatch.GetTimestamp();	// how long this speed has been listened to
			// This snapshot makes GoodToKeep count only sentences heard at this speed.
			long good = _good;
			while (!_stop) {
				int n = 0; bool stale = false;
				try {
					n = port.Read(buf, 0, buf.Length);
				} catch (TimeoutException) {
					// Nothing was there to read for a moment: the looking carries on below.
				} catch (Exception) {
					if (_stop) break;
					// A port that fails (the USB cable goes) is waited out here.
					stale = true;
				}
				long now = System.Diagnostics.Stopwatch.GetTimestamp();
				if (stale) {
					_framer.Reset();	// the words it had half of are gone with the port
					since = now;
					Quiet(now, port, baud, searching);
					// This keeps a failing port from spinning the thread.
					Thread.Sleep(50);
					continue;
				}
				if (n > 0) {
					_bytes += n;
					_lastByteTicks = now;
					lines.Clear();
					_framer.Push(buf, 0, n, lines);
					foreach (string line in lines)
						Take(line, now, fixes);
				}
				_fixer.Flush(now, fixes);	// a receiver that stops sending a sentence must not keep every fix behind waiting for it
				if (fixes.Count > 0) {
					Accept(fixes);
					fixes.Clear();
				}
				if (searching) {
					if (_good - good >= GoodToKeep) {
						searching = false;
						_baud = baud;
						_log("nmea: NMEA sentences on " + _portName + " at " + baud.ToString(Inv) + " - that speed is kept for this session");
					} else if (Seconds(now - since) * 1000.0 >= ListenMs) {
						// Run moves on to the next speed.
						return;
					}
				}
				Quiet(now, port, baud, searching);
			}
		}

		void Take(string line, long now, List<NavPvt> fixes) {
			NmeaSentence sentence;
			NmeaLine kind = Nmea.Parse(line, out sentence);
			if (kind == NmeaLine.BadChecksum) { _bad++; return; }
			if (kind != NmeaLine.Good) { _notSentences++; return; }
			_good++;
			_lastGoodTicks = now;
			string which = sentence.Talker + sentence.Type;
			// The list is capped at 40 names, so a stream of odd talker and type pairs cannot grow
			// it.
			if (_heard.Count < 40 && !_heard.Contains(which)) {
				_heard.Add(which);
				// New kinds are logged one by one only after the first RMC has logged the whole
				// list.
				if (_heardTold)
					_log("nmea: also hearing " + which + (Used(sentence.Type) ? "" : " (not used)"));
			}
			_fixer.Push(sentence, now, fixes);
		}

		static bool Used(string type) {
			return type == "RMC" || type == "GGA" || type == "GNS" || type == "GSA";
		}

		void Accept(List<NavPvt> fixes) {
			// Only the newest fix is published, but every fix is counted.
			NavPvt f = fixes[fixes.Count - 1];
			double period = _fixer.PeriodMs;
			double dilution = _fixer.Hdop;
			bool times = _fixer.TimesRuns;
			bool settled = _fixer.RateSettled;
			lock (_gate) {
				_latest = f;
				_lastFixTicks = System.Diagnostics.Stopwatch.GetTimestamp();
				_fresh = _fixer.FreshSeconds;
				// A NaN period gives 0 Hz; a 200 ms period gives 5 Hz.
				_hz = double.IsNaN(period) ? 0 : 1000.0 / period;
				_timesRuns = times;
				_settled = settled;
				_sentences = _fixer.Sentences;
				_fixes += fixes.Count;
			}
			string sats = f.Satellites < 0 ? "-" : f.Satellites.ToString(Inv);
			string label = Label();	// once per fix, not once per line
			if (f.IsUsable) {
				_status = label + " - " + sats + " sats" + (double.IsNaN(dilution) ? "" : ", HDOP " + dilution.ToString("0.0", Inv))
					+ (settled && !times ? " - too slow to time runs: PERF uses the ECU's speed" : "");
			} else if (f.FixType >= 3) {
				_status = label + " - a fix, but the receiver's RMC gives no speed";
			} else if (f.FixType == 2) {
				_status = label + " - 2D fix (" + sats + " sats) - no speed until it is 3D";
			} else if (f.FixType == 1) {
				_status = label + " - dead reckoning - no speed until the satellites are back";
			} else {
				_status = label + " - no fix (" + sats + " sats)";
			}
			if (!_heardTold) {
				_heardTold = true;
				_log("nmea: the first RMC is in; hearing " + String.Join(" ", _heard.ToArray()) + " - RMC, GGA, GNS and GSA are used");
			}
			if (f.FixType != _lastFixType) {
				_lastFixType = f.FixType;	// log transitions, not every sentence
				_log("nmea: fix " + (f.FixType == 3 ? "3D" : f.FixType == 2 ? "2D" : f.FixType == 1 ? "DEAD RECKONING" : "NONE") +
					" with " + (f.Satellites < 0 ? "an unknown number of" : f.Satellites.ToString(Inv)) + " sats (" + _fixer.Sentences + ")");
			}
			if (!_clockTold && f.Utc != DateTime.MinValue) {
				_clockTold = true;	// said once
				_log("nmea: GPS clock " + f.Utc.ToString("yyyy-MM-dd HH:mm:ss", Inv) + " UTC");
			}
			// This is 0 until the rate settles, 1 when it is fast enough and 2 when it is too
			// slow; it is logged only when it changes.
			int rule = !settled ? 0 : times ? 1 : 2;
			if (rule != 0 && rule != _rateTold) {
				_rateTold = rule;
				double hz = 1000.0 / period;
				string rate = hz.ToString("0.#", Inv) + " Hz";
				_log(times ? "nmea: " + rate + " - fast enough to time runs; a fix is live for " + _fixer.FreshSeconds.ToString("0.##", Inv) + " s"
					: "nmea: " + rate + " - too slow to place a launch between two fixes (5 Hz or more is needed): " +
						"PERF is left to the ECU's speed; the GPS columns are logged all the same, a fix live for " +
						_fixer.FreshSeconds.ToString("0.##", Inv) + " s");
			}
		}

		// The status while no fix is coming in.
		void Quiet(long now, ComPort port, int baud, bool searching) {
			string down = port.Down;
			if (down != null) { _status = Where() + " - " + down; return; }
			long lastFix; double fresh;
			lock (_gate) { lastFix = _lastFixTicks; fresh = _fresh; }
			if (lastFix != 0 && Seconds(now - lastFix) < Math.Max(2, fresh))
				return;	// Accept() owns the message while fixes come
			if (searching) {
				_status = "NMEA GPS on " + _portName + " - looking for its speed: listening at " + baud.ToString(Inv) + " (" + GpsChoice.BaudList + " in turn)";
				return;
			}
			// Bytes and sentences count as arriving if heard in the last 2 s.
			bool bytes = _lastByteTicks != 0 && Seconds(now - _lastByteTicks) < 2;
			bool sentences = _lastGoodTicks != 0 && Seconds(now - _lastGoodTicks) < 2;
			_status = Where() + (!sentences
				? (bytes ? " - bytes arrive but no NMEA sentence" + (_wantBaud == 0 ? "" : " (is gps_baud right? 0 finds it)") : " - nothing from the receiver")
				: " - sentences arrive but no RMC, which carries the speed");
		}

		/// <summary>
		/// The stop flag and pulse wake Wait, closing the port ends a blocked Read, and the join is
		/// capped at 1.5 s. It is skipped on the reader thread itself, which would otherwise wait
		/// for itself.
		/// </summary>
		public void Dispose() {
			ComPort port;
			lock (_gate) {
				_stop = true;
				port = _port;
				Monitor.PulseAll(_gate);
			}
			// There may be no port yet, or none while it is being reopened.
			if (port != null) {
				try { port.Dispose(); } catch { }
			}
			try {
				if (Thread.CurrentThread != _thread)
					_thread.Join(1500);
			} catch { }
		}

		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		sealed class SerialIn : ComPort.IRaw {
			readonly System.IO.Ports.SerialPort _p;
			readonly string _name;
			readonly bool _listed;
			long _lookedMs;

			public SerialIn(string name, int baud) {
				_name = name;
				// No handshaking; DTR and RTS are held high.
				_p = new System.IO.Ports.SerialPort(name, baud, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
				_p.Handshake = System.IO.Ports.Handshake.None;
				_p.ReadTimeout = ReadTimeoutMs;
				_p.DtrEnable = true;
				_p.RtsEnable = true;
				// A port that fails to open is released before the error goes up.
				try { _p.Open(); } catch { _p.Dispose(); throw; }
				// A receiver unplugged mid-read may only time out: while reads time out, the port list is
				// checked once a second and a port that has gone from it is reported as an error.
				_listed = Listed() == 1;
			}

			// 1 there, 0 gone, -1 not said.
			int Listed() {
				try {
					foreach (string n in System.IO.Ports.SerialPort.GetPortNames())
						if (String.Equals(n, _name, StringComparison.OrdinalIgnoreCase))
							return 1;
					return 0;
				} catch { return -1; }
			}

			public int Read(byte[] buf, int offset, int count) {
				try {
					return _p.Read(buf, offset, count);
				} catch (TimeoutException) {
					long now = MonoClock.NowMs();
					// The port list is read at most once a second, however often reads time out.
					if (_listed && now - _lookedMs >= 1000) {
						_lookedMs = now;
						if (Listed() == 0)
							throw new IOException("Windows no longer lists it");
					}
					throw;
				}
			}

			public void Write(byte[] buf, int offset, int count) {
				// Listen-only.
				throw new NotSupportedException("the GPS receiver is never written to");
			}

			public void Discard() {
			}

			public void Dispose() {
				_p.Close();
			}
		}

		// RMC and GGA every 100 ms off the model's speed, with no fix for the first three seconds.
		sealed class SimPort : ComPort.IRaw {
			const int PeriodMs = 100;
			const int NoFixMs = 3000;
			const double MphPerKnot = 1.1507794480235425;

			readonly PullModel _model;
			readonly DateTime _t0;
			long _n;			// refreshes already sent
			readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
			readonly Queue<byte> _out = new Queue<byte>();

			public SimPort(PullModel model) {
				_model = model;
				DateTime now = DateTime.UtcNow;
				// The start is rounded down to a whole period, e.g. 12:00:00.437 becomes
				// 12:00:00.400, so every sentence time falls on a 100 ms step.
				_t0 = new DateTime(now.Ticks - now.Ticks % (TimeSpan.TicksPerMillisecond * PeriodMs), DateTimeKind.Utc);
			}

			public int Read(byte[] buf, int offset, int count) {
				if (_out.Count == 0) {
					// Not ahead of the refresh's own moment.
					long wait = _n * PeriodMs - _clock.ElapsedMilliseconds;
					if (wait > 0) Thread.Sleep((int)Math.Min(wait, ReadTimeoutMs));
					// A TimeoutException is thrown like a real port's ReadTimeout, after sleeping
					// no longer than ReadTimeoutMs.
					if (_clock.ElapsedMilliseconds < _n * PeriodMs) throw new TimeoutException();
					DateTime when = _t0.AddMilliseconds(_n * PeriodMs);
					bool fix = _n * PeriodMs >= NoFixMs;
					double speed = _model.Value("speed");
					// An unusable model speed is sent as 0 rather than as a bad sentence.
					if (double.IsNaN(speed) || speed < 0 || speed > 250)
						speed = 0;
					// mph to knots: 60 mph / 1.1508 gives about 52.14 knots.
					double knots = speed / MphPerKnot;
					string sentences =
						Nmea.Rmc(when, fix, 28.0, -81.0, knots, 140.77) + "\r\n" +
						Nmea.Gga(when, fix ? 1 : 0, fix ? 14 : 5, 0.8, 28.0, -81.0, 20.8, -29.1) + "\r\n";
					foreach (char c in sentences) _out.Enqueue((byte)c);
					_n++;
					// More than five periods behind, it skips ahead instead of sending a burst. At
					// 1234 ms with _n 6, 1234 > 1100, so _n becomes 12.
					if (_clock.ElapsedMilliseconds > (_n + 5) * PeriodMs) _n = _clock.ElapsedMilliseconds / PeriodMs;
				}
				int read = 0;
				// At most count bytes are returned; the rest stay queued for the next Read.
				while (read < count && _out.Count > 0)
					buf[offset + read++] = _out.Dequeue();
				return read;
			}

			public void Write(byte[] buf, int offset, int count) {
				throw new NotSupportedException("the GPS receiver is never written to");
			}

			public void Discard() {
				_out.Clear();
			}

			public void Dispose() { }
		}
	}
}
