/*
 * Summarises and decodes frames from a bus log. BusStats.Add folds each frame into a per-id
 * IdStats, keyed by CanLogFrame.Key, that tracks the frame count, a smoothed period and which data
 * bytes have changed; Ordered, NewKeysSince and Clone read or snapshot that map. SignalTable holds
 * SignalDef entries, turns the matching bytes of a frame into scaled values, and round-trips
 * through JSON files. A default table is written on first use if none exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZendeRio.Tune
{
	// Streaming aggregates over a bus log.
	public sealed class IdStats
	{
		public uint Key;                    // CanLogFrame.Key
		public uint Id;
		public bool Extended;
		public int Count;
		/// <summary>
		/// Derived from the smoothed period, e.g. a mean of 20 ms gives 50 Hz; it stays 0 until at
		/// least two frames with a nonzero gap have been seen.
		/// </summary>
		public double Hz { get { return MeanPeriodMs > 0 ? 1000.0 / MeanPeriodMs : 0; } }
		public string IdText { get { return Extended ? Id.ToString("X8") + "x" : Id.ToString("X3"); } }
		public byte[] FirstData = new byte[0];
		public byte[] LastData = new byte[0];
		public uint LastTimeUs;
		public double MeanPeriodMs;          // EWMA of the gap between frames
		public byte ChangedBytes;            // bit n set = byte n differed from the first frame at least once
		public byte LastChanged;             // bits that changed on the most recent transition
	}

	public sealed class BusStats
	{
		public readonly Dictionary<uint, IdStats> Ids = new Dictionary<uint, IdStats>();
		public int Total;

		public void Add(CanLogFrame f)
		{
			Total++;
			IdStats s;
			if (!Ids.TryGetValue(f.Key, out s)) { s = new IdStats(); s.Key = f.Key; s.Id = f.Id; s.Extended = f.Extended; Ids[f.Key] = s; }
			if (s.Count > 0)
			{
				// The first gap becomes the mean and later gaps move it by 10%: a mean of 10 ms
				// and a gap of 20 ms give 11 ms.
				double period = (f.TimeUs - s.LastTimeUs) / 1000.0;
				s.MeanPeriodMs = s.MeanPeriodMs == 0 ? period : s.MeanPeriodMs * 0.9 + period * 0.1;
				byte last = 0, cum = 0;
				// Only the first eight bytes are compared, and a byte past the end of the previous
				// or first frame counts as changed. Example: first 00 10, previous 00 11, now 01
				// 11 gives LastChanged 0x01 and ORs 0x03 into ChangedBytes.
				for (int i = 0; i < Math.Min(8, f.Data.Length); i++)
				{
					if (i >= s.LastData.Length || s.LastData[i] != f.Data[i]) last |= (byte)(1 << i);
					if (i >= s.FirstData.Length || s.FirstData[i] != f.Data[i]) cum |= (byte)(1 << i);
				}
				s.LastChanged = last;
				s.ChangedBytes |= cum;
			}
			else s.FirstData = f.Data;
			s.Count++;
			// Arrays are stored by reference; later calls replace them and never write into them.
			s.LastData = f.Data;
			s.LastTimeUs = f.TimeUs;
		}

		public List<IdStats> Ordered
		{
			get
			{
				var l = new List<IdStats>(Ids.Values);
				// Standard ids come first, then extended ids, each group ascending by id.
				l.Sort(delegate(IdStats a, IdStats b) { return a.Extended == b.Extended ? a.Id.CompareTo(b.Id) : (a.Extended ? 1 : -1); });
				return l;
			}
		}

		// ids seen in this bus but not in `other`
		public List<uint> NewKeysSince(BusStats other)
		{
			var l = new List<uint>();
			foreach (uint k in Ids.Keys) if (!other.Ids.ContainsKey(k)) l.Add(k);
			// Sorted by key, so extended ids, which carry the top bit, come after standard ones.
			l.Sort();
			return l;
		}

		public BusStats Clone()
		{
			var c = new BusStats();
			c.Total = Total;
			// Each IdStats is copied, so later Add calls on this instance do not change the clone.
			// The byte arrays are shared, and Add replaces rather than edits them.
			foreach (var kv in Ids) c.Ids[kv.Key] = (IdStats)kv.Value.MemberwiseCloneForStats();
			return c;
		}
	}

	internal static class IdStatsExt
	{
		public static object MemberwiseCloneForStats(this IdStats s)
		{
			return new IdStats { Key = s.Key, Id = s.Id, Extended = s.Extended, Count = s.Count, FirstData = s.FirstData, LastData = s.LastData,
				LastTimeUs = s.LastTimeUs, MeanPeriodMs = s.MeanPeriodMs, ChangedBytes = s.ChangedBytes, LastChanged = s.LastChanged };
		}
	}

	// One entry of a DBC-lite signal table.
	public sealed class SignalDef
	{
		public string Id = "";              // hex; trailing 'x' = extended
		public string Name = "";
		public int Byte;
		public int Len = 1;                  // 1 or 2
		public int? Bit;                     // when set, decode the single bit at Byte.Bit
		public string Endian;                // "little" for 2-byte signals; default big
		public double Scale = 1;
		public double Offset;
		public string Unit = "";
		public string Note = "";

		public SignalDef() {}
		public SignalDef(string id, string name, int b, int len, int? bit, string endian, double scale, double offset, string unit, string note)
		{
			Id = id; Name = name; Byte = b; Len = len; Bit = bit; Endian = endian; Scale = scale; Offset = offset; Unit = unit; Note = note;
		}

		/// <summary>
		/// Uses the same encoding as CanLogFrame.Key so that Decode can match by key: "0D1" gives
		/// 0xD1 and "18DAF110x" gives 0x98DAF110. An unparseable id yields 0, or only the top bit
		/// when it is marked extended.
		/// </summary>
		public uint Key
		{
			get
			{
				bool ext = Id.EndsWith("x");
				uint v;
				if (!uint.TryParse(ext ? Id.Substring(0, Id.Length - 1) : Id, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v)) v = 0;
				return ext ? (v | 0x80000000u) : v;
			}
		}

		public Dictionary<string, object> ToJson()
		{
			var d = new Dictionary<string, object>();
			d["byte"] = Byte;
			d["id"] = Id;
			d["len"] = Len;
			d["name"] = Name;
			d["note"] = Note ?? "";
			d["offset"] = Offset;
			d["scale"] = Scale;
			d["unit"] = Unit ?? "";
			if (Bit != null) d["bit"] = Bit.Value;
			if (Endian != null) d["endian"] = Endian;
			return d;
		}

		public static SignalDef FromJson(IDictionary d)
		{
			return new SignalDef {
				Id = TuneJson.Str(d, "id") ?? "",
				Name = TuneJson.Str(d, "name") ?? "",
				Byte = TuneJson.Int(d, "byte", 0),
				Len = TuneJson.Int(d, "len", 1),
				Bit = TuneJson.IntOrNull(d, "bit"),
				Endian = TuneJson.Str(d, "endian"),
				Scale = TuneJson.Dbl(d, "scale", 1),
				Offset = TuneJson.Dbl(d, "offset", 0),
				Unit = TuneJson.Str(d, "unit") ?? "",
				Note = TuneJson.Str(d, "note") ?? "" };
		}
	}

	public sealed class DecodedSignal
	{
		public string Name;
		public double Value;
		public string Unit;
		public DecodedSignal(string name, double value, string unit) { Name = name; Value = value; Unit = unit; }
	}

	public sealed class SignalTable
	{
		public string Name = "";
		public string Notes = "";
		public List<SignalDef> Signals = new List<SignalDef>();

		public SignalTable() {}
		public SignalTable(string name, string notes, List<SignalDef> signals) { Name = name; Notes = notes; Signals = signals; }

		public List<DecodedSignal> Decode(CanLogFrame f)
		{
			var r = new List<DecodedSignal>();
			foreach (SignalDef s in Signals)
			{
				if (s.Key != f.Key) continue;
				// Skips a signal whose bytes fall outside this frame, so a short frame yields
				// fewer values instead of throwing; a Len below 1 still needs one byte.
				if (s.Byte < 0 || s.Byte + Math.Max(1, s.Len) > f.Data.Length) continue;
				double raw;
				// Single bit: byte 0x98 with Bit 3 gives (0x98 >> 3) & 1 = 1.
				if (s.Bit != null) raw = (f.Data[s.Byte] >> s.Bit.Value) & 1;
				else if (s.Len == 2)
				{
					int a = f.Data[s.Byte], b = f.Data[s.Byte + 1];
					// Any Endian other than "little", including null, is read big-endian: bytes 10
					// 27 give 10000 little-endian (×0.05625 = 562.5) or 4135 big-endian.
					raw = s.Endian == "little" ? (a + b * 256.0) : (a * 256.0 + b);
				}
				else raw = f.Data[s.Byte];
				r.Add(new DecodedSignal(s.Name, raw * s.Scale + s.Offset, s.Unit));
			}
			return r;
		}

		public Dictionary<string, object> ToJson()
		{
			var d = new Dictionary<string, object>();
			d["name"] = Name;
			d["notes"] = Notes;
			var l = new List<object>();
			foreach (SignalDef s in Signals) l.Add(s.ToJson());
			d["signals"] = l;
			return d;
		}

		public static SignalTable FromJson(IDictionary d)
		{
			var t = new SignalTable();
			t.Name = TuneJson.Str(d, "name") ?? "";
			t.Notes = TuneJson.Str(d, "notes") ?? "";
			// A signals value that is not a list leaves the table empty, and items that are not
			// objects are skipped.
			var l = d["signals"] as IEnumerable;
			if (l != null) foreach (object o in l) { IDictionary e = o as IDictionary; if (e != null) t.Signals.Add(SignalDef.FromJson(e)); }
			return t;
		}

		/// <summary>
		/// Load expects the parsed JSON root to be an object; Save writes UTF-8 without a
		/// byte-order mark.
		/// </summary>
		public static SignalTable Load(string path) { return FromJson((IDictionary)TuneJson.Parse(File.ReadAllText(path, Encoding.UTF8))); }
		public void Save(string path) { File.WriteAllText(path, TuneJson.Write(ToJson()), new UTF8Encoding(false)); }

		// Seeds the shipped table once so users have a starting point they can edit.
		public static string InstallDefault(string folder)
		{
			string f = Path.Combine(folder, "signals-va.json");
			// An existing file is left alone, so user edits survive. A failed write is ignored and
			// the path is still returned.
			if (!File.Exists(f))
			{
				try { Directory.CreateDirectory(folder); VaDefault.Save(f); }
				catch (Exception) {}
			}
			return f;
		}

		// Community reverse-engineering of the 2015-2021 WRX.
		public static SignalTable VaDefault
		{
			get
			{
				return new SignalTable(
					"Subaru VA (2015–2021 WRX/STI) — community notes, unverified on the STI",
					"Bytes are 0-based. Source: can-notes.example (2016 WRX). Edit freely; the Studio reloads this file at each capture.",
					new List<SignalDef>
					{
						new SignalDef("140", "Accel Pedal",     0, 1, null, null,     100.0/255, 0,  "%",     "byte 5 repeats it"),
						new SignalDef("0D1", "Vehicle Speed",   0, 2, null, "little", 0.05625,   0,  "km/h",  ""),
						new SignalDef("0D1", "Brake Pressure",  2, 1, null, null,     1,         0,  "raw",   "~0x53 at a hard stomp"),
						new SignalDef("0D4", "Wheel FL",        0, 2, null, "little", 0.05625,   0,  "km/h",  ""),
						new SignalDef("0D4", "Wheel FR",        2, 2, null, "little", 0.05625,   0,  "km/h",  ""),
						new SignalDef("0D4", "Wheel RL",        4, 2, null, "little", 0.05625,   0,  "km/h",  ""),
						new SignalDef("0D4", "Wheel RR",        6, 2, null, "little", 0.05625,   0,  "km/h",  ""),
						new SignalDef("152", "Parking Brake",   6, 1, 3,    null,     1,         0,  "flag",  ""),
						new SignalDef("152", "Headlights",      7, 1, 2,    null,     1,         0,  "flag",  "0x84 nighttime"),
						new SignalDef("152", "High Beam Pull",  7, 1, 3,    null,     1,         0,  "flag",  "0x98 pulled; 0x8C parking lights also sets this bit — unresolved"),
						new SignalDef("152", "Turn Left",       7, 1, 4,    null,     1,         0,  "flag",  ""),
						new SignalDef("152", "Turn Right",      7, 1, 5,    null,     1,         0,  "flag",  ""),
						new SignalDef("152", "Wipers",          7, 1, 6,    null,     1,         0,  "flag",  "")
					});
			}
		}
	}
}
