using System;
using System.Globalization;

namespace ZendeRio
{
    /// <summary>
    /// The units the tiles and gauges show (the setting units): imperial shows the logged
    /// values as they are; metric shows pressures in bar (absolute ones in kPa), temperatures in
    /// deg C, speeds in km/h and heights in m. Logs, rules, PERF and the phone page stay in the
    /// logged units.
    /// </summary>
    public static class DisplayUnits
    {
        private static volatile bool _metric;

        public static bool Metric { get { return _metric; } }

        public static void Use(string setting) { _metric = IsMetric(setting); }

        public static bool IsMetric(string setting)
        {
            return setting != null && string.Equals(setting.Trim(), "metric", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The conversion for a key in metric; null in imperial or for a unit that does not convert.</summary>
        public static UnitConv For(string key)
        {
            return _metric ? UnitConv.Of(key, LoggedUnits(key)) : null;
        }

        /// <summary>The unit to print beside a value logged in loggedUnits.</summary>
        public static string Caption(string key, string loggedUnits)
        {
            UnitConv u = _metric ? UnitConv.Of(key, loggedUnits ?? LoggedUnits(key)) : null;
            return u != null ? u.Units : loggedUnits ?? "";
        }

        /// <summary>A dial's or bar's end value, in the units on show.</summary>
        public static string EndLabel(string key, double loggedValue)
        {
            UnitConv u = For(key);
            if (u != null) return u.Shown(loggedValue).ToString(u.Format, CultureInfo.InvariantCulture);
            return loggedValue.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>A key's logged unit, from the parameter tables.</summary>
        public static string LoggedUnits(string key)
        {
            if (key == null) return "";
            if (key == "da") return "ft";
            foreach (ParamDef p in ParamSet.All) if (p.Key == key) return p.Units;
            foreach (ParamDef p in Params.Raw) if (p.Key == key) return p.Units;
            foreach (DerivedDef d in Params.Derived) if (d.Key == key) return d.Units;
            foreach (AuxChannel a in AuxDefs.Current) if (a.Key == key) return a.Units;
            for (int i = 0; i < GpsKeys.Keys.GetLength(0); i++) if (GpsKeys.Keys[i, 0] == key) return GpsKeys.Keys[i, 2];
            return "";
        }
    }
}
