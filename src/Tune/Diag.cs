/*
 * Turns diagnostic CAN frames into whole UDS payloads. IsoTpAssembler.Feed takes frames in log
 * order and keeps at most one partial payload per CAN id. It returns a DiagnosticMessage when a
 * single frame, or the last consecutive frame, completes a payload.
 */
using System;
using System.Collections.Generic;

namespace ZendeRio.Tune
{
	public sealed class DiagnosticMessage
	{
		public uint TimeUs;
		public uint Id;        // request (2016..2023) or response (2024..2031)
		public byte[] Payload; // unwrapped UDS service+data

		/// <summary>
		/// Ids 0x7E0–0x7E7 count as requests; any other id counts as a response.
		/// </summary>
		public bool IsRequest { get { return Id >= 0x7E0 && Id <= 0x7E7; } }
		public string Label { get { return DiagnosticLabel.Label(Payload, IsRequest); } }
		public string Hex { get { return CanLogFrame.HexBytes(Payload); } }

		public DiagnosticMessage(uint timeUs, uint id, byte[] payload) { TimeUs = timeUs; Id = id; Payload = payload; }
	}

	// Reassembles ISO-TP segmented UDS payloads on the 0x7E0-0x7E7 request /
	// 0x7E8-0x7EF response CAN pairs.
	public sealed class IsoTpAssembler
	{
		private sealed class Partial
		{
			public uint TimeUs;
			public uint LastUs;
			public int Expected;
			public byte NextSeq;
			public List<byte> Data = new List<byte>();
		}

		private readonly Dictionary<uint, Partial> _partial = new Dictionary<uint, Partial>();
		public uint TimeoutUs = 1000000;

		public static bool IsDiagnostic(CanLogFrame f)
		{
			return !f.Extended && f.Id >= 0x7E0 && f.Id <= 0x7EF;
		}

		public DiagnosticMessage Feed(CanLogFrame f)
		{
			if (!IsDiagnostic(f) || f.Data.Length == 0) return null;

			byte pci = f.Data[0];
			Partial waiting;
			// Drops a partial payload that has been idle longer than TimeoutUs (1 s by default);
			// the unchecked subtraction keeps the gap correct across a timestamp wrap.
			if (_partial.TryGetValue(f.Id, out waiting) && unchecked(f.TimeUs - waiting.LastUs) > TimeoutUs)
				_partial.Remove(f.Id);

			switch (pci >> 4)
			{
			case 0x0: // single frame
				{
					// The low nibble is the length: 03 AA BB CC yields AA BB CC.
					int len = pci & 0x0F;
					if (len <= 0 || f.Data.Length < 1 + len) return null;
					_partial.Remove(f.Id);
					var payload = new byte[len];
					Array.Copy(f.Data, 1, payload, 0, len);
					return new DiagnosticMessage(f.TimeUs, f.Id, payload);
				}
			case 0x1: // first frame (12-bit total length)
				{
					if (f.Data.Length < 2) return null;
					var p = new Partial();
					p.TimeUs = f.TimeUs;
					p.LastUs = f.TimeUs;
					// The total length spans 12 bits: 10 14 means 20 bytes, of which six arrive
					// here and up to seven in each consecutive frame after it.
					p.Expected = ((pci & 0x0F) << 8) | f.Data[1];
					for (int i = 2; i < f.Data.Length; i++) p.Data.Add(f.Data[i]);
					p.NextSeq = 1;
					_partial[f.Id] = p;
					return null;
				}
			case 0x2: // consecutive frame
				{
					if (!_partial.TryGetValue(f.Id, out waiting)) return null;
					// An out-of-sequence frame is dropped alone, and the partial payload waits
					// until the timeout.
					if ((pci & 0x0F) != waiting.NextSeq) return null;
					for (int i = 1; i < f.Data.Length; i++) waiting.Data.Add(f.Data[i]);
					waiting.LastUs = f.TimeUs;
					// Sequence numbers run 1 to 15 and then wrap to 0.
					waiting.NextSeq = (byte)((waiting.NextSeq + 1) & 0x0F);
					if (waiting.Data.Count >= waiting.Expected)
					{
						_partial.Remove(f.Id);
						// Padding beyond the announced length is cut off, and the message carries
						// the time of the first frame.
						var payload = waiting.Data.GetRange(0, waiting.Expected).ToArray();
						return new DiagnosticMessage(waiting.TimeUs, f.Id, payload);
					}
					return null;
				}
			default: // flow control and anything else; ignore here
				return null;
			}
		}
	}
}
