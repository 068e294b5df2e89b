/*
 * Records CAN frames to a text log with a JSON sidecar and reads them back. CanLogFrame converts
 * one frame to and from a line made of time, id, length and hex bytes. CanLogWriter queues these
 * lines under a lock in Append and writes them to disk only when Flush runs, together with a
 * snapshot of the sidecar counters. Finish flushes and closes the log, and Discard deletes both
 * files when no frame was appended. CanLogFile.Load parses the same format, skips unreadable
 * lines, rebuilds per-frame seconds from the 32-bit microsecond stamps, and attaches the sidecar
 * when it parses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Microsoft.VisualBasic;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;  

namespace ZendeRio.Tune
{
	public sealed class CanLogFrame : IEquatable<CanLogFrame>
	{
		/// <summary>
		/// Microsecond timestamp held as a uint; it wraps, so elapsed time is built from successive
		/// differences rather than read directly.
		/// </summary>
		public uint TimeUs;
		public uint Id;
		public bool Extended;
		public byte[] Data;

		public CanLogFrame(uint timeUs, uint id, bool extended, byte[] data)
		{
			TimeUs = timeUs;
			Id = id;
			Extended = extended;
			Data = data ?? new byte[0];
		}
		public CanLogFrame(uint timeUs, uint id, byte[] data) : this(timeUs, id, false, data) {}

		/// <summary>
		/// Standard ids print as three hex digits and extended ids as eight with a trailing 'x',
		/// e.g. 0x7E8 gives "7E8" and extended 0x18DAF110 gives "18DAF110x"; Parse reads this form
		/// back.
		/// </summary>
		public string IdText { get { return Extended ? Id.ToString("X8") + "x" : Id.ToString("X3"); } }
		/// <summary>
		/// Setting the top bit, which no 29-bit id uses, keeps standard 0x123 and extended 0x123
		/// apart when they are used as dictionary keys.
		/// </summary>
		public uint Key { get { return Extended ? (Id | 0x80000000u) : Id; } }

		/// <summary>
		/// Example: time 1234, id 0x7E8 and bytes 02 41 0C give "1234 7E8 3 02 41 0C"; the length
		/// is decimal and each byte is two hex digits.
		/// </summary>
		public string Line {
			get {
				var sb = new StringBuilder();
				sb.Append(TimeUs.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(IdText).Append(' ').Append(Data.Length);
				foreach (byte b in Data) sb.Append(' ').Append(b.ToString("X2"));
				return sb.ToString();
			}
		}

		// Returns null for a line that isn't a frame (torn write, garbage) – callers skip it.
		public static CanLogFrame Parse(string line)
		{
			// Needs time, id and length, a length from 0 to 8, and exactly that many byte fields
			// after it; the example line above splits into 6 fields, which is 3 + 3.
			string[] a = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			uint t;
			int len;
			if (a.Length < 3 || !uint.TryParse(a[0], NumberStyles.None, CultureInfo.InvariantCulture, out t)
				|| !int.TryParse(a[2], NumberStyles.None, CultureInfo.InvariantCulture, out len) || len < 0 || len > 8 || a.Length != 3 + len)
				return null;
			string id = a[1];
			// A trailing 'x' marks an extended id and is stripped before the hex is parsed.
			bool ext = id.EndsWith("x");
			if (ext) id = id.Substring(0, id.Length - 1);
			uint v;
			if (!uint.TryParse(id, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v)) return null;
			// The id must fit 29 bits when extended or 11 bits when standard; otherwise the whole
			// line is rejected.
			if (ext ? v > 0x1FFFFFFFu : v > 0x7FFu) return null;
			byte[] d = new byte[len];
			for (int i = 0; i < len; i++)
			{
				// Each byte must be exactly two hex digits, so "A" or "0A0" fails the whole line.
				if (a[3 + i].Length != 2 || !byte.TryParse(a[3 + i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out d[i])) return null;
			}
			return new CanLogFrame(t, v, ext, d);
		}

		public bool Equals(CanLogFrame o)
		{
			if (o == null || TimeUs != o.TimeUs || Id != o.Id || Extended != o.Extended || Data.Length != o.Data.Length) return false;
			for (int i = 0; i < Data.Length; i++) if (Data[i] != o.Data[i]) return false;
			return true;
		}
		public override bool Equals(object o) { return Equals(o as CanLogFrame); }
		/// <summary>
		/// The hash uses only time and id, which frames that are equal under Equals share, so it
		/// stays consistent with Equals.
		/// </summary>
		public override int GetHashCode() { return unchecked((int)(TimeUs ^ Id)); }
		/// <summary>
		/// Joins bytes as space-separated two-digit hex with no trailing space; an empty array
		/// gives an empty string.
		/// </summary>
		public static string HexBytes(byte[] b) { var sb = new StringBuilder(); foreach (byte x in b) { if (sb.Length > 0) sb.Append(' '); sb.Append(x.ToString("X2")); } return sb.ToString(); }
	}

	// .json next to the .canlog. Frames is rewritten on every flush so a killed
	// process still leaves a usable count.
	public sealed class CanLogSidecar
	{
		public string Label = "", Car = "", Notes = "";
		public DateTime Started = DateTime.UtcNow;
		public string Adapter = "";
		public int Bitrate = 500000;
		public int Frames, Resyncs;
		public long Overflows = -1;          // -1 = adapter didn't report it
		public double DurationS;
		//Name of the signal table active for this capture, if any.
        public string SignalTable = "";

		public CanLogSidecar(string label, string adapter, int bitrate) { Label = label; Adapter = adapter; Bitrate = bitrate; }
		private CanLogSidecar() {}

		public Dictionary<string, object> ToJson()
		{
			var d = new Dictionary<string, object>();
			d["label"] = Label;
			d["car"] = Car;
			d["notes"] = Notes;
			d["started"] = Started.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
			d["adapter"] = Adapter;
			d["bitrate"] = Bitrate;
			d["frames"] = Frames;
			d["durationS"] = DurationS;
			d["resyncs"] = Resyncs;
			d["signalTable"] = SignalTable;
			// A negative count is left out of the JSON, and FromJson then reads the missing key
			// back as -1.
			if (Overflows >= 0) d["overflows"] = Overflows;
			return d;
		}

		public static CanLogSidecar FromJson(IDictionary d)
		{
			var s = new CanLogSidecar();
			s.Label = TuneJson.Str(d, "label") ?? "";
			s.Car = TuneJson.Str(d, "car") ?? "";
			s.Notes = TuneJson.Str(d, "notes") ?? "";
			s.Adapter = TuneJson.Str(d, "adapter") ?? "";
			s.Bitrate = TuneJson.Int(d, "bitrate", 500000);
			s.Frames = TuneJson.Int(d, "frames", 0);
			s.DurationS = TuneJson.Dbl(d, "durationS", 0);
			s.Resyncs = TuneJson.Int(d, "resyncs", 0);
            s.SignalTable = TuneJson.Str(d, "signalTable") ?? "";

			// Read as a double and cast, so a missing key restores the -1 sentinel.
			s.Overflows = (long)TuneJson.Dbl(d, "overflows", -1);
			DateTime t;
			string start = TuneJson.Str(d, "started");
			// A missing or unparseable start time becomes DateTime.MinValue instead of failing the
			// load.
			s.Started = start != null && DateTime.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) ? t : DateTime.MinValue;
			return s;
		}

		/// <summary>
		/// Every field is a value type or a string, so this shallow copy is a snapshot that Flush
		/// can serialise after releasing _lock.
		/// </summary>
		public CanLogSidecar Clone() { return (CanLogSidecar)MemberwiseClone(); }
	}

	// Live recorder. Path must not exist yet.
	public sealed class CanLogWriter : IDisposable
	{
		public readonly string Path;
		private readonly FileStream _file;               // FileMode.CreateNew: never clobbers the evidence
		private readonly CanLogSidecar _sidecar;
		/// <summary>
		/// Timestamp of the previously appended frame; it stays null until the first frame, so the
		/// first frame adds no elapsed time.
		/// </summary>
		private uint? _last;
		/// <summary>
		/// Elapsed microseconds summed in 64 bits, so the total keeps growing past the 32-bit
		/// timestamp wrap.
		/// </summary>
		private ulong _elapsedUs;
		private bool _closed;
		private readonly object _lock = new object();    // guards _pending/_sidecar
		private readonly object _io = new object();      // serialises the actual disk writes
		/// <summary>
		/// Lines appended since the last Flush; none of them reach the disk until Flush runs.
		/// </summary>
		private readonly StringBuilder _pending = new StringBuilder();

		public CanLogWriter(string path, CanLogSidecar sidecar)
		{
			Path = path;
			_sidecar = sidecar;
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
			string header = "# rpmstudio canlog 1\n# started " + sidecar.Started.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
				+ "\n# adapter " + sidecar.Adapter + " channel 5 bitrate " + sidecar.Bitrate + "\n";
			// FileShare.Read lets CanLogFile.Load, which asks for ReadWrite sharing, open the log
			// while it is still being recorded.
			_file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
			// If the header write fails, Discard closes the stream and, because no frame has been
			// counted, deletes the new file before the exception is rethrown.
			try { byte[] h = new UTF8Encoding(false).GetBytes(header); _file.Write(h, 0, h.Length); _file.Flush(); }
			catch { Discard(); throw; }
		}

		public void Append(CanLogFrame f)
		{
			lock (_lock)
			{
				if (_closed) return;
				_pending.Append(f.Line).Append('\n');
				// A smaller timestamp is taken as one wrap of the 32-bit counter: a last value of
				// 0xFFFFFFF0 and a new one of 0x10 give 0xFFFFFFFF - 0xFFFFFFF0 + 1 + 0x10 = 32
				// us.
				if (_last != null) _elapsedUs += f.TimeUs < _last.Value ? (0xFFFFFFFFUL - _last.Value + 1 + f.TimeUs) : (f.TimeUs - _last.Value);
				_last = f.TimeUs;
				_sidecar.Frames++;
				_sidecar.DurationS = _elapsedUs / 1e6;
			}
		}
		public void SetResyncs(int n) { lock (_lock) _sidecar.Resyncs = n; }
		public void SetOverflows(long n) { lock (_lock) _sidecar.Overflows = n; }

		public void Flush()
		{
			string data;
			CanLogSidecar s;
			// The lock order is _io then _lock, as in Close. _lock is held only while the buffer
			// is swapped out and the sidecar cloned, so Append is not blocked by the disk write.
			lock (_io)
			{
				lock (_lock)
				{
					if (_closed) return;
					data = _pending.ToString();
					_pending.Length = 0;
					s = _sidecar.Clone();
				}
				if (data.Length > 0)
				{
					byte[] b = new UTF8Encoding(false).GetBytes(data);
					_file.Write(b, 0, b.Length);
					_file.Flush();
				}
				// Writes the snapshot taken together with the data just written, so after this
				// flush the sidecar's counts match what the log holds.
				try { File.WriteAllText(SidecarPath(Path), TuneJson.Write(s.ToJson()), new UTF8Encoding(false)); }
				catch (Exception) {}   // a locked sidecar isn't worth losing the log over
			}
		}

		/// <summary>
		/// Monitor locks are reentrant, so Flush and Close taking _io again inside this lock do not
		/// deadlock. Holding _io throughout keeps another Flush from running between the final
		/// flush and the close.
		/// </summary>
		public void Finish() { lock (_io) { try { Flush(); } finally { Close(); } } }

		public bool Closed { get { lock (_lock) return _closed; } }

		private void Close()
		{
			lock (_io)
			{
				// Checking and setting _closed under _lock makes Close run once, and later Append
				// and Flush calls become no-ops.
				lock (_lock) { if (_closed) return; _closed = true; }
				try { _file.Close(); } catch (Exception) {}
			}
		}

		// For captures that never saw a frame: no point keeping an empty pair.
		public void Discard()
		{
			bool empty;
			lock (_lock) empty = _sidecar.Frames == 0;
			// A log that has frames is kept: it is flushed and closed as by Finish, not deleted.
			if (!empty) { try { Finish(); } catch (Exception) {} return; }
			Close();
			try { File.Delete(Path); } catch (Exception) {}
			try { File.Delete(SidecarPath(Path)); } catch (Exception) {}
		}

		/// <summary>
		/// Failures are swallowed, so leaving a using block never throws from disposal.
		/// </summary>
		public void Dispose() { try { Finish(); } catch (Exception) {} }

		/// <summary>
		/// Example: "run.canlog" gives "run.json".
		/// </summary>
		public static string SidecarPath(string canlog) { return System.IO.Path.ChangeExtension(canlog, ".json"); }
	}

	// ---------------------------------------------------------------- loading
	public sealed class CanLogFile
	{
		public string Path;
		public Dictionary<string, string> Header = new Dictionary<string, string>();
		public List<CanLogFrame> Frames = new List<CanLogFrame>();
		public List<double> Times = new List<double>();      // seconds from start, per frame
		public int SkippedLines;
		public CanLogSidecar Sidecar;

		public static List<string> List(string folder)
		{
			var result = new List<string>();
			if (!Directory.Exists(folder)) return result;
			result.AddRange(Directory.GetFiles(folder, "*.canlog"));
			// Sorts newest first by last write time.
			result.Sort(delegate(string a, string b) { return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)); });
			return result;
		}

		public static CanLogFile Load(string path)
		{
			var f = new CanLogFile();
			f.Path = path;
			string text;
			// ReadWrite sharing lets a log be opened while a CanLogWriter still holds it open for
			// writing.
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var r = new StreamReader(fs, Encoding.UTF8)) text = r.ReadToEnd();

			foreach (string raw in text.Split('\n'))
			{
				// Accepts both \n and \r\n line ends.
				string line = raw.EndsWith("\r") ? raw.Substring(0, raw.Length - 1) : raw;
				if (line.Length == 0) continue;
				if (line.StartsWith("#"))
				{
					// A header line "# key value" stores the value under the key, e.g. "# adapter
					// A channel 5 bitrate 500000" gives Header["adapter"] = "A channel 5 bitrate
					// 500000"; a header with no space after its key is dropped.
					string h = line.Substring(1).Trim();
					int sp = h.IndexOf(' ');
					if (sp > 0) f.Header[h.Substring(0, sp)] = h.Substring(sp + 1);
					continue;
				}
				CanLogFrame fr = CanLogFrame.Parse(line);
				// Unparseable lines are only counted and never stop the load.
				if (fr != null) f.Frames.Add(fr); else f.SkippedLines++;
			}

			// Times start at 0.0 s for the first frame and use the same wrap rule as
			// CanLogWriter.Append, so the last value matches the DurationS the writer computes
			// over the same frames.
			ulong us = 0;
			for (int i = 0; i < f.Frames.Count; i++)
			{
				if (i > 0)
				{
					uint a = f.Frames[i - 1].TimeUs, b = f.Frames[i].TimeUs;
					us += b < a ? (0xFFFFFFFFUL - a + 1 + b) : (b - a);
				}
				f.Times.Add(us / 1e6);
			}

			string sc = CanLogWriter.SidecarPath(path);
			if (File.Exists(sc))
			{
				// Sidecar stays null when the .json file is missing or fails to parse.
				try { f.Sidecar = CanLogSidecar.FromJson((IDictionary)TuneJson.Parse(File.ReadAllText(sc, Encoding.UTF8))); }
				catch (Exception) { /* a damaged sidecar shouldn't block loading the log itself */ }
			}
			return f;
		}
	}
}
