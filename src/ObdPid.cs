using System;

namespace ZendeRio {
	/// <summary>
	/// It carries only a message.
	/// </summary>
	public class ObdException : Exception { public ObdException(string msg) : base(msg) { } }

	// A parameter carried by an OBD-II PID.
	public class ObdPid {
		public readonly int Pid;
		public readonly int Bytes;		// total data bytes the ECU returns for the PID
		/// <summary>
		/// Offset and Count pick this parameter's bytes out of the Bytes the PID returns.
		/// </summary>
		public readonly int Offset;		// first byte of this parameter
		public readonly int Count;		// how many
		public readonly bool Slow;
		public readonly double Lo, Hi;	// range of the converted value
		public readonly int Line;		// its line in the PID file
		public readonly ParamDef Def;	// its name and formula

		public string Key { get { return Def.Key; } }

		public ObdPid(int pid, string key, string name, string units, int bytes, int offset, int count,
				string expr, string rr, bool slow, double lo, double hi, int line) {
			Pid = pid; Bytes = bytes; Offset = offset; Count = count; Slow = slow; Lo = lo; Hi = hi; Line = line;
			// The definition is built here from the PID and the offset, so parameters sharing one
			// PID differ by Offset and Count.
			Def = new ParamDef(key, name, rr, ObdPids.Address(pid, offset), count, ObdPids.ByteIndex(pid), ObdPids.Bit(pid), units, expr);
		}
	}
}
