using System;
using System.Globalization;
using System.Text;

namespace ZendeRio
{
    // What the GPS columns are being worked out from -- the Dragy unit or a receiver on one of
    // the PC's own COM ports speaking NMEA -- and the saved port and speed for the latter.
    public static class GpsChoice
    {
        // Stored names.
        public const string Dragy = "dragy";
        public const string Nmea = "nmea";

        // The speeds offered for a PC port.
        public static readonly int[] Bauds = { 4800, 9600, 38400, 115200 };

        // Which of the two is asked for. Case and surrounding spaces are ignored; anything
        // unrecognised is NOT "nmea".
        public static bool IsNmea(Settings s)
        {
            if (s == null) return false;
            // When nothing is stored, the Dragy unit is used.
            string v = s.Get("gps_source", Dragy);
            return v != null && v.Trim().ToLowerInvariant().Equals(Nmea);
        }

        // The PC port's name. Null when nothing is saved.
        public static string Port(Settings s)
        {
            if (s == null) return null;
            string v = s.Get("gps_port", null);
            // Blank or spaces-only counts as nothing saved, and a stored value comes back trimmed.
            return v == null || v.Trim().Length == 0 ? null : v.Trim();
        }

        // The saved speed, or 0 when it is absent or outside 300..3000000.
        public static int Baud(Settings s)
        {
            if (s == null) return 0;
            int b = s.GetInt("gps_baud", 0);
            // Any speed in range is returned, even one not in Bauds, such as 57600.
            if (b >= 300 && b <= 3000000) return b;
            return 0;
        }

        public static string BaudList
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (int b in Bauds)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    // Invariant formatting keeps the list as 4800, 9600, 38400, 115200, with no
                    // group separators.
                    sb.Append(b.ToString(CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }
    }
}
