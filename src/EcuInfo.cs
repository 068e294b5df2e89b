namespace ZendeRio
{
    // What the ECU answered with when the CAN session started: its ID and
    // its supported-parameter bitmap.
    public class EcuInfo
    {
        public string EcuId = "";
        /// <summary>
        /// Until Init fills this, every non-extended word reads as unsupported.
        /// </summary>
        public byte[] InitBytes = new byte[0];
        public string RawHex = "";
        public int BitmapOffset = 1;     // contentBytes[0] is the echoed opcode:0xEA

        // Extended words are not in the bitmap; whether they read is decided
        // from the ECU's ID, with AlsoExtended passed along to that check.
        public string AlsoExtended;
        public bool ExtendedOk { get { return ParamsExt.ValidFor(EcuId, AlsoExtended); } }

        // Reads are gated on this: extended words by ID, the rest by their
        // bit in the bitmap.
        public bool Supports(ParamDef p)
        {
            if (p.Extended) return ExtendedOk;
            int index = p.ByteIndex + BitmapOffset;
            // A bit past the end of the init reply means unsupported, not an exception.
            if (index < 0 || index >= InitBytes.Length) return false;
            return (InitBytes[index] & (1 << p.Bit)) != 0;
        }
    }
}
