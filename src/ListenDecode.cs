namespace ZendeRio
{
    /// <summary>What LISTEN reads off the bus: engine speed from id 0x140.</summary>
    public static class ListenDecode
    {
        /// <summary>
        /// Bytes 2-3 of a 0x140 frame, low byte first, the low 14 bits, 1 rpm a step. False for a
        /// frame too short to hold them.
        /// </summary>
        public static bool TryRpm(byte[] data, out int rpm)
        {
            rpm = 0;
            if (data == null || data.Length < 4) return false;
            rpm = (data[2] | (data[3] << 8)) & 0x3FFF;
            return true;
        }
    }
}
