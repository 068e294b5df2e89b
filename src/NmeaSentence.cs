using System;

namespace ZendeRio
{
    // Decoded NMEA 0183 sentences, for a GPS receiver that does not speak u-blox.
    public struct NmeaSentence
    {
        // The talker, such as "GP" or "GN". Upper-case.
        public string Talker;
        // The last three characters of the address, upper-case.
        public string Type;
        // The comma-separated fields in between, exactly as sent.
        public string[] Fields;

        /// <summary>
        /// Out-of-range indexes and a null array read as empty, the same as an empty field, so a
        /// short sentence never throws here.
        /// </summary>
        public string Field(int i) { return Fields == null || i < 0 || i >= Fields.Length ? "" : Fields[i]; }
    }

    // The fields of an RMC sentence this app actually uses. Double.NaN where the receiver
    // reported empty fields.
    public struct NmeaRmc
    {
        // UTC time of day, milliseconds since UTC midnight. Only valid when HasTime.
        public bool HasTime;
        public bool HasDate;
        /// <summary>
        /// For example, 12:34:56.5 UTC is 45,296,500.
        /// </summary>
        public int TimeMs;

        // Only valid when HasDate.
        public int Year, Month, Day;

        // RMC's own status character: A is a solution, V is not.
        public bool StatusA;

        public bool Valid;
        public bool DeadReckoning;

        public double Latitude;
        // Negative going west.
        public double Longitude;

        // Both over the ground. NaN where unreported.
        public double Knots;
        public double Course;

        public static NmeaRmc Empty()
        {
            // NaN rather than the default 0, which would read as a real position or speed.
            return new NmeaRmc { Latitude = double.NaN, Longitude = double.NaN,
                                 Knots = double.NaN, Course = double.NaN };
        }
    }

    // The fields of a GGA sentence this app uses, including the altitude RMC does not carry.
    public struct NmeaGga
    {
        public bool HasTime;
        public bool FromGga;
        public int TimeMs;

        // 0 none, 1 autonomous, 2 DGPS, 4 RTK fixed, 5 RTK float, 6 estimated (dead reckoning).
        public int Quality;

        public bool Valid;
        public bool DeadReckoning;
        public int Satellites;

        public double Hdop;

        // Both in metres; NaN where reported empty.
        public double AltitudeM;
        public double GeoidM;

        public double Latitude;
        public double Longitude;

        public static NmeaGga Empty()
        {
            // -1 marks Quality and Satellites as not reported, since 0 is a real value for both.
            return new NmeaGga { Quality = -1, Satellites = -1, Latitude = double.NaN,
                                 Longitude = double.NaN, AltitudeM = double.NaN,
                                 GeoidM = double.NaN, Hdop = double.NaN };
        }
    }
}
