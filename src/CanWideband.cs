using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Globalization;

namespace ZendeRio {

  // =========================================================== the CAN WIDEBAND METERS
  //
  // Wide band oxygen meters that speak CAN each send their lambda in a frame
  // layout of their own. The lambda is scaled differently from one meter to
  // the next, in thousandths, ten-thousandths or 1/1024, big or little endian.
  //
  // CanFormat is one frame layout: the identifier (plain or extended), bit
  // rate, and a name for the settings file. CanDecoder is the reader of one
  // frame in that layout.
  //
  //   aem         AEM X-Series
  //   haltech     Haltech WB1 / WB2 frames
  //   ecumaster   ECUMaster Lambda to CAN
  //   spartan     14Point7 Spartan 3 (3/3 Lite/3 ADV)
  //   link        Link CAN-Lambda (also Spartan 3 / ECUMaster in Link mode)
  //   motec       MoTeC LTC / LTCD / LTC-NTK
  //   ecotrons    Ecotrons ALM-CAN / ALM-CAN-II
  //   zeitronix   Zt-3 CAN
  //   bosch       Bosch Motorsport Lambdatronic LT4 / LT4 ADV
  //   rusefi      rusEFI wideband
  //
  // A value outside 0.50 to 2.00 lambda is not taken as a reading, on every
  // format.
  public sealed class CanFormat {
    public readonly string Key;         // what the settings file names
    public readonly string Name;        // what the log calls it
    public readonly string Meters;      // the meter, for the help text
    public readonly int Kbps;           // the bit rate nearly all of them use
    public readonly uint Id;            // the identifier, without the flag for an extended one
    public readonly bool Extended;      // true when the frame's id is 29 bits

    private CanFormat(string key, string name, string meters, int kbps, uint id, bool extended) {
      Key = key; Name = name; Meters = meters; Kbps = kbps; Id = id; Extended = extended;
    }

    // Every layout this app knows.
    public static readonly CanFormat[] All = {
      new CanFormat("aem", "AEMnet",
        "AEM X-Series (30-0300, 30-0310, 30-0334...); Ballenger AFR500v3CAN in its AEMnet preset",
        500, 0x180, true),
      new CanFormat("haltech", "Haltech",
        "Haltech WB1 (0x2B1) / WB2 (0x2B0); 14Point7 Spartan 3 in Haltech mode",
        1000, 0x2B1, false),
      new CanFormat("ecumaster", "ECUMaster",
        "ECUMaster Lambda to CAN",
        1000, 0x664, false),
      new CanFormat("spartan", "Spartan 3",
        "14Point7 Spartan 3 / 3 Lite / 3 ADV (default format)",
        500, 0x400, false),
      new CanFormat("link", "Link",
        "Link CAN-Lambda; Spartan 3 and ECUMaster in Link mode (data at base id 950 + 50)",
        1000, 0x3E8, false),
      new CanFormat("motec", "MoTeC",
        "MoTeC LTC / LTCD / LTC-NTK; Ballenger AFR500v3CAN in its MoTeC preset",
        1000, 0x460, false),
      new CanFormat("ecotrons", "Ecotrons",
        "Ecotrons ALM-CAN / ALM-CAN-II",
        250, 0x0CFF0001, true),
      new CanFormat("zeitronix", "Zt-3 CAN",
        "Zeitronix Zt-3 CAN",
        500, 0x5A, false),
      new CanFormat("bosch", "Bosch LT4",
        "Bosch Motorsport Lambdatronic LT4 / LT4 ADV (sensor 1)",
        1000, 0x770, false),
      new CanFormat("rusefi", "rusEFI",
        "rusEFI wideband (first unit)",
        500, 0x190, false),
    };

    // a format by name, or null
    public static CanFormat Find(string key) {
      if (key == null) return null;
      // The comparison ignores case and surrounding spaces; a null key gives null.
      foreach (CanFormat f in All) if (StringComparer.OrdinalIgnoreCase.Equals(f.Key, key.Trim())) return f;
      return null;
    }

    // the names the settings file can hold
    public static string KeyList {
      get {
        StringBuilder b = new StringBuilder();
        foreach (CanFormat f in All) { if (b.Length > 0) b.Append(", "); b.Append(f.Key); }
        return b.ToString();
      }
    }

    // a format by the frame's identifier alone, for the auto-detect, or null
    public static CanFormat ByFrame(CanFrame f) {
      uint id = f.Id;
      if (f.Extended) {
        // Extended ids are only AEM (0x180 to 0x18F) or Ecotrons (0x0CFF0001/02). The same numbers
        // as plain ids are not taken for either.
        if (id >= 0x180 && id <= 0x18F) return Find("aem");
        if (id == 0x0CFF0001 || id == 0x0CFF0002) return Find("ecotrons");
        return null;
      }
      // Both WB2 (0x2B0) and WB1 (0x2B1) map to the one Haltech format.
      if (id == 0x2B0 || id == 0x2B1) return Find("haltech");
      if (id == 0x664) return Find("ecumaster");
      if (id == 0x400) return Find("spartan");
      if (id == 0x3E8) return Find("link");
      if (id == 0x460) return Find("motec");
      if (id == 0x5A) return Find("zeitronix");
      if (id == 0x770 || id == 0x774) return Find("bosch");
      if (id >= 0x190 && id <= 0x19E && (id & 1) == 0) return Find("rusefi");
      return null;
    }
  }

  // =================================================================== CAN DECODER
  // One format's reader of one identifier. The MoTeC sends its sensor state
  // on a page of its own and the Bosch its status four ids on, so a decoder
  // is stateful: it is given every frame, and says which ones it took.
  public sealed class CanDecoder {
    public readonly CanFormat Format;
    private readonly uint _id;      // the id this one listens on
    private int _state = -1;        // MoTeC sensor state
    private int _ok = -1;           // Bosch sensor1ok

    public CanDecoder(CanFormat format, uint idOverride = 0) {
      Format = format;
      _id = idOverride != 0 ? idOverride : format.Id;
    }

    public string Name { get { return Format.Name; } }
    public uint Id { get { return _id; } }

    // whether a frame belongs to this decoder
    public bool Matches(CanFrame f) {
      switch (Format.Key) {
        // Matches must accept exactly the frames Feed decodes or returns state from. Detect trusts
        // it and Feed repeats the test. With the default 0x180, any of 0x180 to 0x18F counts; with
        // an override, only that id.
        case "aem":    return f.Extended && (f.Id == _id || (_id == 0x180 && f.Id >= 0x180 && f.Id <= 0x18F));
        case "haltech": return !f.Extended && (f.Id == _id || (_id == 0x2B1 && f.Id == 0x2B0));
        case "ecotrons": return f.Extended && f.Id == _id;
        // The status frame four ids on counts too, so a Bosch can be detected by its status alone.
        case "bosch":  return !f.Extended && (f.Id == _id || f.Id == _id + 4);
        // With the default 0x190, the even ids 0x190 to 0x19E (eight units) all count.
        case "rusefi": return !f.Extended && (f.Id == _id || (_id == 0x190 && f.Id >= 0x190 && f.Id <= 0x19E && (f.Id & 1) == 0));
        default:       return !f.Extended && f.Id == _id;
      }
    }

    // big endian
    private static int Be16(byte[] d, int i) { return (d[i] << 8) | d[i + 1]; }
    private static int Le16(byte[] d, int i) { return d[i] | (d[i + 1] << 8); }

    private static string L(double v, string f) { return v.ToString(f, CultureInfo.InvariantCulture); }

    /// <summary>
    /// The same 0.50 to 2.00 window is applied on every format, before a reading is called valid.
    /// </summary>
    private static bool Plausible(double lambda) { return lambda >= 0.5 && lambda <= 2.0; }

    // One frame. Returns whether it was this sensor's, and the reading:
    // "lambda" its lambda when there is one, "valid" whether a number should
    // be believed yet, "status" the sentence the log and the tile say about
    // it.
    public bool Feed(CanFrame f, out double lambda, out bool valid, out string status) {
      // Lambda is set before the status checks, so a rejected value can still be quoted in the
      // status.
      lambda = double.NaN; valid = false; status = null;
      byte[] d = f.Data;
      switch (Format.Key) {
        case "aem": {                              // extended 0x180, big endian
          if (!f.Extended || (f.Id != _id && !(_id == 0x180 && f.Id >= 0x180 && f.Id <= 0x18F)) || f.Dlc < 8) return false;
          // 10000 raw gives 1.0000 lambda.
          lambda = Be16(d, 0) * 0.0001;
          if ((d[7] & 0x40) != 0) status = "sensor fault";
          else if ((d[6] & 0x80) == 0) status = "not valid yet (warming up)";
          else if (!Plausible(lambda)) status = "lambda " + L(lambda, "0.000") + ": free air";
          else { valid = true; status = "ok" + ((d[6] & 0x02) != 0 ? ", LSU 4.9" : ""); }
          return true;
        }
        case "haltech": {                          // 0x2B1, Lambda1 in 1/1024 at bytes 1-2
          if (f.Extended || (f.Id != _id && !(_id == 0x2B1 && f.Id == 0x2B0)) || f.Dlc < 3) return false;
          // 1024 raw gives 1.000 lambda. Raw 0x7FFF or more (about 32) is reported as free air
          // rather than a bad reading.
          lambda = Be16(d, 1) / 1024.0;
          if (!Plausible(lambda)) status = Be16(d, 1) >= 0x7FFF ? "free air" : "lambda " + L(lambda, "0.000") + ": no reading";
          else { valid = true; status = "ok"; }
          return true;
        }
        case "ecumaster": {                        // 0x664, lambda in 0.001 at bytes 4-5
          if (f.Extended || f.Id != _id || f.Dlc < 8) return false;
          lambda = Be16(d, 4) * 0.001;
          // The low 10 bits are fault flags and bits 10 to 12 the phase. Only phase 2 gives a
          // reading; 0 and 1 mean calibrating, and anything else is an error.
          int faults = Be16(d, 6), flags = faults & 0x3FF, phase = (faults >> 10) & 0x07;
          // The temperature is in 4 C steps: 200 gives 800 C.
          string temp = (d[3] * 4) + " C";
          if (flags != 0) status = "fault bits 0x" + flags.ToString("X3") + ", " + temp;
          else if (phase != 2) status = (phase == 0 || phase == 1 ? "calibrating" : "calibration error") + ", " + temp;
          else if (!Plausible(lambda)) status = "lambda " + L(lambda, "0.000") + ", " + temp + ": no reading";
          else { valid = true; status = "ok, sensor " + temp + ", " + L(Be16(d, 0) * 0.01, "0.0") + " V"; }
          return true;
        }
        case "spartan": {                          // 0x400, lambda in 0.001 at bytes 0-1
          if (f.Extended || f.Id != _id || f.Dlc < 4) return false;
          lambda = Be16(d, 0) / 1000.0;
          string temp = "sensor " + (d[2] * 10) + " C";
          // Only state 3 is a reading. 1, 2 and 4 and up have their own wording; 0 falls to the
          // bare "status" text.
          if (d[3] == 1) status = "waiting for the trigger to heat, " + temp;
          else if (d[3] == 2) status = "sensor heating up, " + temp;
          else if (d[3] >= 4) status = "error " + d[3] + ", " + temp;
          else if (d[3] != 3) status = "status " + d[3];
          else if (!Plausible(lambda)) status = "lambda " + L(lambda, "0.000") + ": free air";
          else { valid = true; status = "ok, " + temp; }
          return true;
        }
        case "link": {                             // 0x3E8, lambda in 0.001 at bytes 2-3
          if (f.Extended || f.Id != _id || f.Dlc < 7) return false;
          lambda = Be16(d, 2) * 0.001;
          string temp = "sensor " + Be16(d, 4) + " C";
          if (d[1] != 0) status = "error code " + d[1] + ", " + temp;
          else if (!Plausible(lambda)) status = "lambda " + L(lambda, "0.000") + ", " + temp + ": no reading";
          else { valid = true; status = "ok, " + temp + ", status " + d[6]; }
          return true;
        }
        case "motec": {                            // 0x460, byte 0 picks the page
          if (f.Extended || f.Id != _id || f.Dlc < 8) return false;
          // Byte 0 selects the page. Only page 0 is a reading; any page other than 0 or 1 is
          // ignored.
          if (d[0] == 0x01) { _state = d[1]; return false; }   // the status page, not a reading
          if (d[0] != 0x00) return false;
          lambda = Be16(d, 1) * 0.001;
          if (d[6] != 0) status = "fault bits 0x" + d[6].ToString("X2");
          else if (_state >= 0 && _state != 7) status = "sensor state " + MotecState(_state);
          else if (!Plausible(lambda)) status = "lambda " + L(lambda, "0.000") + ": no reading";
          else { valid = true; status = "ok, heater " + d[7] + " %"; }
          return true;
        }
        case "ecotrons": {                         // extended 0x0CFF0001, little endian
          if (!f.Extended || f.Id != _id || f.Dlc < 8) return false;
          // 0.000244 is about 1/4096, so 4096 raw gives 0.999 lambda.
          lambda = Le16(d, 2) * 0.000244;
          // 45000 raw gives 45000 * 0.023438 - 273 = 782 C.
          string temp = "sensor " + L(Le16(d, 4) * 0.023438 - 273.0, "0") + " C";
          if ((d[6] & 0x0F) != 0) status = "sensor fault " + (d[6] & 0x0F) + ", " + temp;
          else if (!Plausible(lambda)) status = "lambda " + L(lambda, "0.000") + ", " + temp + ": no reading";
          else { valid = true; status = "ok, " + temp; }
          return true;
        }
        case "zeitronix": {                        // 0x5A, lambda in 0.001 at bytes 0-1
          if (f.Extended || f.Id != _id || f.Dlc < 8) return false;
          lambda = Be16(d, 0) * 0.001;
          if (d[7] != 0) status = ZtStatus(d[7]);
          else if (!Plausible(lambda)) status = "lambda " + L(lambda, "0.000") + ": no reading";
          else { valid = true; status = "ok"; }
          return true;
        }
        case "bosch": {                            // 0x770 reading, 0x774 status
          if (f.Extended) return false;
          if (f.Id == _id + 4 && f.Dlc >= 3) { _ok = d[2] & 1; return false; }   // sensor 1
          if (f.Id != _id || f.Dlc < 2) return false;
          lambda = Le16(d, 0) * 0.000244;
          // _ok is -1 until a status frame arrives, which still allows a reading, flagged as such.
          if (_ok == 0) status = "sensor 1 not OK";
          else if (!Plausible(lambda)) status = "lambda " + L(lambda, "0.000") + ": no reading";
          else { valid = true; status = _ok < 0 ? "ok (no status frame yet)" : "ok"; }
          return true;
        }
        case "rusefi": {                           // 0x190, little endian
          if (!f.Extended && (f.Id == _id || (_id == 0x190 && f.Id >= 0x190 && f.Id <= 0x19E && (f.Id & 1) == 0)) && f.Dlc >= 6) {
            lambda = Le16(d, 2) * 0.0001;
            string temp = "sensor " + Le16(d, 4) + " C";
            if (d[1] != 1) status = "not valid yet, " + temp;
            else if (!Plausible(lambda)) status = "lambda " + L(lambda, "0.000") + ", " + temp + ": no reading";
            else { valid = true; status = "ok, " + temp; }
            return true;
          }
          return false;
        }
        default:
          return false;
      }
    }

    private static string MotecState(int s) {
      string[] names = { "start", "diagnostics", "pre-cal", "calibration", "post-cal",
                         "paused", "heating", "running", "cooling", "pump start", "pump off" };
      // An unknown state is shown as its number.
      return s >= 0 && s < names.Length ? names[s] : s.ToString();
    }

    private static string ZtStatus(int s) {
      StringBuilder b = new StringBuilder();
      if ((s & 0x01) != 0) b.Append("sensor cold (warming up)");
      if ((s & 0x02) != 0) b.Append(b.Length > 0 ? ", " : "").Append("sensor too hot");
      if ((s & 0x04) != 0) b.Append(b.Length > 0 ? ", " : "").Append("heater circuit open");
      if ((s & 0x08) != 0) b.Append(b.Length > 0 ? ", " : "").Append("heater circuit shorted");
      if ((s & 0x10) != 0) b.Append(b.Length > 0 ? ", " : "").Append("maxed at rich");
      // When none of the named bits is set, the raw byte is shown in hex.
      if (b.Length == 0) b.Append("status 0x").Append(s.ToString("X2"));
      return b.ToString();
    }
  }

  // ============================================================== CAN WIDEBAND SOURCE
  // A wide band meter that reports on a CAN bus. When no bit rate is given it
  // is found by listening at 500, 1000 and 250 kbit/s in turn.
  public sealed class CanWidebandSource : IAfrSource, IDisposable {
    public const double FreshSeconds = 0.5;
    /// <summary>
    /// The order matters, because Detect keeps the first rate that yields a known frame. With
    /// DetectMs at 1200, a full pass takes up to 3.6 s.
    /// </summary>
    public static readonly int[] AutoRates = { 500, 1000, 250 };
    public static int DetectMs = 1200;        // how long, per rate, the auto-detect listens

    private readonly ICanBus _bus;
    private readonly string _formatKey;       // "auto" or one of CanFormat.All's keys
    private readonly int _kbps;               // 0 to find the bit rate on the bus
    private readonly uint _idOverride;        // an id the format does not carry, for one unit of a family
    private readonly Action<string> _log;
    private Thread _thread;
    private volatile bool _stop;
    private CanDecoder _dec;                  // the meter's decoder, once one is chosen
    private volatile bool _good;
    private double _afr = double.NaN;
    private double _lambda = double.NaN;
    private volatile string _status = "CAN: starting";
    private long _lastMs = -1;
    private int _rate;
    private readonly string _unusable;        // why the format cannot be read at all, or null

    // Whether _lambda was read within FreshSeconds. _good is whether what was
    // read decodes as a reading at all.
    public double Afr { get { return _afr; } }
    public double Lambda { get { return _lambda; } }
    /// <summary>
    /// Valid needs both a decoded reading and one no older than FreshSeconds. With _lastMs at 10000
    /// ms, it holds at 10400 (400 &lt; 500) and lapses at 10500. _lastMs is -1 until the first
    /// frame a decoder takes.
    /// </summary>
    public bool Valid { get { if (!_good) return false; long m = Interlocked.Read(ref _lastMs); return m >= 0 && MonoClock.NowMs() - m < FreshSeconds * 1000.0; } }
    public string Status { get { return _status; } }
    public string Name { get { CanDecoder d = _dec; return d != null ? d.Name : "CAN"; } }   // the meter, once one is chosen
    public int Rate { get { return _rate; } }                  // the bit rate the bus was opened at, 0 while it is not
    public string PortName { get { SlcanBus b = _bus as SlcanBus; return b != null ? b.PortName : null; } }   // the adapter's COM port, so the channel and the log say which one it opened

    public string Describe() {
      if (_unusable != null) return "CAN wideband, NOT READ (" + _unusable + ") via " + _bus.Describe();
      CanDecoder d = _dec;
      CanFormat f = CanFormat.Find(_formatKey);
      return "CAN wideband (" + (d != null ? d.Format.Name : (f != null ? f.Name : "format by id")) + ") via " + _bus.Describe();
    }

    public CanWidebandSource(ICanBus bus, string formatKey, int kbps, uint idOverride,
                             Action<string> log, bool runThread) {
      _bus = bus;
      // The key is trimmed and lowercased so it compares equal to "auto" and to the lowercase
      // keys.
      _formatKey = string.IsNullOrEmpty(formatKey) ? "auto" : formatKey.Trim().ToLowerInvariant();
      _kbps = kbps;
      _idOverride = idOverride;
      _log = log ?? delegate(string s) { };
      // A format named that this app has never heard of is not a meter to wait
      // at a port for - it is a line in the settings file that must say so.
      CanFormat named = CanFormat.Find(_formatKey);
      // A format and an id override are checked here. Only when both pass is _unusable left null.
      if (_formatKey != "auto" && named == null)
        _unusable = "wideband_can_format=" + _formatKey + " is not a format this app knows (one of: " + CanFormat.KeyList + ")";
      // An id override has to name the meter it is an id of, because the id is
      // all the settings file holds: reading the wrong layout off the right
      // identifier gives a number the log would believe.
      else if (_idOverride != 0 && named == null)
        _unusable = "wideband_can_id=0x" + _idOverride.ToString("X") + " needs the meter named as well: set wideband_can_format to one of " + CanFormat.KeyList;
      if (_unusable != null) {
        _status = "CAN: " + _unusable;
        _log("wideband: CAN is not being read - " + _unusable);
      }
      if (runThread) {
        _thread = new Thread(Run);
        _thread.IsBackground = true;
        _thread.Name = "wideband can";
        _thread.Start();
      }
    }

    private void Run() {
      // When the settings make the format unreadable, the thread ends at once and nothing is
      // opened.
      while (!_stop && _unusable == null) {
        try {
          SlcanBus slcan = _bus as SlcanBus;
          string off = slcan != null ? slcan.Down : null;
          if (off != null) {                            // the adapter's COM port is gone
            _good = false; _status = "CAN: " + off;     // wait for it to come back
            Thread.Sleep(500);
            continue;
          }
          // A bit rate given in the settings skips listening. Otherwise Detect runs again after
          // every fault or port loss.
          int kbps = _kbps > 0 ? _kbps : Detect();      // given, or found
          if (_stop) return;
          // nothing recognised at any bit rate: wait and listen again
          if (kbps == 0) { _good = false; _status = "CAN: nothing recognised at 500k, 1M or 250k - trying again"; Thread.Sleep(5000); continue; }
          _bus.Open(kbps, false);
          _rate = kbps;
          _status = "CAN: listening at " + kbps + " kbit/s";
          while (!_stop) {
            CanFrame f;
            // One second without any frame clears the reading, so the tile does not hold a stale
            // AFR.
            if (!_bus.TryRead(out f, 1000)) {
              _good = false; _afr = double.NaN; _lambda = double.NaN;
              _status = "CAN: no frames at " + kbps + " kbit/s";
              continue;
            }
            Handle(f);
          }
        } catch (Exception e) {
          if (_stop) return;
          _good = false; _status = "CAN: " + e.Message;
          Thread.Sleep(2000);
          _afr = double.NaN; _lambda = double.NaN;
        }
      }
    }

    // Listens at each of 500, 1000 and 250 kbit/s for a frame a format
    // recognises, and keeps the rate of the first that has one. With a format
    // named, only that format's frames count. Returns 0 when none is heard.
    private int Detect() {
      CanFormat named = CanFormat.Find(_formatKey);
      CanDecoder wanted = named != null ? new CanDecoder(named, _idOverride) : null;
      Dictionary<string, int> seen = new Dictionary<string, int>();
      foreach (int kbps in AutoRates) {
        if (_stop) return 0;
        _status = "CAN: listening for a meter at " + kbps + " kbit/s";
        // Each rate is opened listen-only and closed again. Run then opens the chosen rate in
        // normal mode.
        try { _bus.Open(kbps, true); }            // listen only: no ack on a bus it did not open
        catch (Exception e) { _log("wideband: CAN " + kbps + " kbit/s: " + e.Message); continue; }
        bool hit = false;
        DateTime until = DateTime.UtcNow.AddMilliseconds(DetectMs);
        while (DateTime.UtcNow < until && !_stop) {
          CanFrame f;
          if (!_bus.TryRead(out f, 200)) continue;
          // The key reads like "X180@500": X marks an extended id, then the id in hex and the
          // rate.
          string key = (f.Extended ? "X" : "") + f.Id.ToString("X") + "@" + kbps;
          int n; seen.TryGetValue(key, out n); seen[key] = n + 1;
          // With a format named, only its decoder's ids count, override included. Otherwise any id
          // ByFrame knows counts.
          bool known = wanted != null ? wanted.Matches(f) : CanFormat.ByFrame(f) != null;
          if (known) { hit = true; break; }
        }
        try { _bus.Close(); } catch { }
        if (hit) return kbps;
      }
      if (seen.Count > 0) {             // frames, none of them a meter the app knows
        StringBuilder b = new StringBuilder();
        foreach (KeyValuePair<string, int> kv in seen) { if (b.Length > 0) b.Append(", "); b.Append(kv.Key).Append(" x").Append(kv.Value); }
        _log("wideband: CAN frames heard but none from a meter this app knows: " + b);
      }
      return 0;
    }

    private void Handle(CanFrame f) {
      if (_unusable != null) return;            // the format cannot be read - say nothing about a bus it matches on
      // The decoder is chosen once, from the first frame Handle is given, and never replaced
      // afterwards. With a format named, that is the very first frame of any kind.
      if (_dec == null) {                       // auto: take the first frame a format knows
        CanFormat named = _formatKey == "auto" ? CanFormat.ByFrame(f) : CanFormat.Find(_formatKey);
        if (named == null) return;              // not a meter frame - bus chatter
        _dec = new CanDecoder(named, _idOverride);
        _log("wideband: CAN " + named.Name + " (" + named.Meters + ") at " + _rate + " kbit/s, id 0x" + _dec.Id.ToString("X"));
      }
      double lambda;
      bool valid;
      string status;
      // Frames a decoder keeps for state only (the MoTeC status page, the Bosch status id) return
      // false here, so they neither refresh _lastMs nor replace the reading.
      if (!_dec.Feed(f, out lambda, out valid, out status)) return;
      // The time is stamped before the reading is stored, so a reader seeing the new _good also
      // sees a fresh time.
      Interlocked.Exchange(ref _lastMs, MonoClock.NowMs());
      _lambda = lambda;
      // 1.000 lambda gives 14.7 and 0.850 gives 12.495. Lambda is stored even when not valid, so
      // this may be NaN-free but not believable.
      _afr = lambda * 14.7;                     // gasoline
      _good = valid;
      _status = status;
    }

    // one frame, as if it had come off the bus - for the tests
    public void FeedForTest(CanFrame f) { Handle(f); }

    public void Dispose() { _stop = true; try { _bus.Dispose(); } catch { } }
  }
}
