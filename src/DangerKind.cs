/*
 * Sorts a rule's channel key into one of nine fixed kinds, each with a display name, a colour and
 * a position. Of lower-cases the key and tests it against prefix groups in a fixed order, so the
 * first group that matches wins and anything unmatched becomes Other.
 */
using System;

namespace ZendeRio
{
    // What a danger rule is about, read off its channel key, with the colour and order it is shown in
    public sealed class DangerKind
    {
        public readonly string Name;
        /// <summary>
        /// Colour written as six hex digits, 0xRRGGBB, with no alpha byte.
        /// </summary>
        public readonly int Rgb;
        /// <summary>
        /// Runs 0 to 8 and equals the kind's index in All.
        /// </summary>
        public readonly int Order;

        private DangerKind(string name, int rgb, int order)
        {
            Name = name;
            Rgb = rgb;
            Order = order;
        }

        public static readonly DangerKind Knock = new DangerKind("KNOCK", 0xFF625D, 0);
        public static readonly DangerKind Fuel = new DangerKind("FUEL", 0xFF9F2E, 1);
        public static readonly DangerKind AirTemp = new DangerKind("AIR TEMP", 0x4ADE80, 2);
        public static readonly DangerKind Boost = new DangerKind("BOOST", 0xB48CFF, 3);
        public static readonly DangerKind Coolant = new DangerKind("COOLANT", 0x5AA9FF, 4);
        public static readonly DangerKind OilPsi = new DangerKind("OIL PSI", 0xFFE066, 5);
        public static readonly DangerKind OilTemp = new DangerKind("OIL TEMP", 0xC9935A, 6);
        public static readonly DangerKind Revs = new DangerKind("REVS", 0xF0F7FF, 7);
        public static readonly DangerKind Other = new DangerKind("OTHER", 0xA0B1C9, 8);

        /// <summary>
        /// Listed in Order sequence, so All[kind.Order] is that kind.
        /// </summary>
        public static readonly DangerKind[] All = new DangerKind[] { Knock, Fuel, AirTemp, Boost, Coolant, OilPsi, OilTemp, Revs, Other };

        /// <summary>
        /// Ordinal prefix test: true as soon as the key starts with any given prefix, false if none
        /// does.
        /// </summary>
        private static bool Starts(string key, params string[] with)
        {
            foreach (string prefix in with)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        public static DangerKind Of(string key)
        {
            // Null becomes empty, and trimming and lower-casing let "  FBK " match the lower-case
            // prefix "fbk".
            string k = (key ?? "").Trim().ToLowerInvariant();
            if (k.Length == 0) return Other;
            // Prefixes match anything that begins with them, so "dam_ext" is Knock and "map_kpa"
            // is Boost, and an earlier group takes precedence over a later one.
            if (Starts(k, "fbk", "fb_knock", "fkl", "fine_knock", "knock", "dam")) return Knock;
            if (Starts(k, "afr", "af_", "lambda", "fuel", "inj", "ethanol", "o2_", "stft", "ltft")) return Fuel;
            if (Starts(k, "intake_temp", "ambient_temp", "air_temp", "iat")) return AirTemp;
            if (Starts(k, "boost", "map", "wgdc")) return Boost;
            if (Starts(k, "coolant", "ect")) return Coolant;
            // oil temperature before oil pressure, which takes every other oil channel
            if (Starts(k, "oil_temp", "oil_t")) return OilTemp;
            if (Starts(k, "oil")) return OilPsi;
            // Only the exact key "rpm" counts here; "rpm2" falls through to Other.
            if (k == "rpm") return Revs;
            return Other;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
