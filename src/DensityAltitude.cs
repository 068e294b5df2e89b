using System;

namespace ZendeRio {
    // Density altitude from temperature, station pressure and dew point.  A missing dew point is
    // treated as dry air rather than losing the result.

    public static class DensityAltitude {
        // named once, so the calculator and the weather code use the same values
        public const double HpaPerPsi  = 68.94757;   // hPa per psi
        public const double HpaPerInHg = 33.8639;    // hPa per inHg

        // Virtual temperature from station pressure and vapour pressure, then the standard-atmosphere
        // density altitude formula in inHg and degrees Rankine.  Out-of-range inputs give NaN.
        public static double Feet(double tempC, double stationHpa, double dewPointC) {
            // no temperature or pressure, no altitude
            if (double.IsNaN(tempC) || double.IsNaN(stationHpa) || double.IsInfinity(tempC) || double.IsInfinity(stationHpa)) return double.NaN;
            if (tempC < -60.0 || tempC > 60.0)       return double.NaN; // inside any OAT an engine sees; rejects F-as-C
            if (stationHpa < 500.0 || stationHpa > 1100.0) return double.NaN;  // plausible station pressures only

            // A rejected or missing dew point leaves vapour at 0, so the result falls back to dry
            // air instead of NaN.
            double vaporHpa = 0;
            if (!double.IsNaN(dewPointC) && !double.IsInfinity(dewPointC) &&
                dewPointC > -80.0 && dewPointC <= tempC + 1.0) {   // a dew point above air temp is bad data
                // saturation vapour pressure at the dew point (Magnus-Tetens form), hPa
                vaporHpa = 6.11 * Math.Pow(10.0, 7.5 * dewPointC / (237.7 + dewPointC));
            }
            // Vapour at or above a fifth of station pressure gives NaN, which is 200 hPa at 1000
            // hPa. For scale, a 10 C dew point gives about 12.3 hPa.
            if (vaporHpa >= stationHpa * 0.2) return double.NaN; // implausibly humid: no result

            double tK   = tempC + 273.15;
            double tVirt = tK / (1.0 - (vaporHpa / stationHpa) * 0.378);
            double inHg = stationHpa / DensityAltitude.HpaPerInHg;
            // The 1.8 turns kelvin into degrees Rankine. Worked: 15 C, 1013.25 hPa and dry air
            // give 29.92 inHg, 518.67 R and about 17 ft, near zero as standard sea level should
            // be.
            return 145366.0 * (1.0 - Math.Pow(17.326 * inHg / (tVirt * 1.8), 0.235));
        }

        // A station sits at its elevation; QNH is already reduced to sea level - undo that first.
        public static double StationHpa(double altimeterHpa, double elevationM) {
            if (double.IsNaN(altimeterHpa) || double.IsNaN(elevationM)) return double.NaN;
            // Worked: QNH 1013.25 hPa at 1000 m gives about 898.7 hPa. At 0 m it is unchanged.
            return altimeterHpa * Math.Pow((288.0 - 0.0065 * elevationM) / 288.0, 5.2561);
        }

        public static double CToF(double c) { return c * 9.0 / 5.0 + 32.0; }
        public static double FToC(double f) { return (f - 32.0) * 5.0 / 9.0; }
    }
}
