// One weather observation from a station, with the density altitude derived from it.
//
// Density altitude is computed here rather than read: temperature, dew point, altimeter setting and
// station elevation are enough to derive it.

namespace ZendeRio {

    // All quantities are SI here; °F/inHg are display conversions.
    public class WeatherObs {
        public string StationId   = "";        // ICAO, e.g. "KATW"
        public string StationName = "";
        public double StationLat  = double.NaN;
        public double StationLon  = double.NaN;
        public double DistanceMiles = double.NaN;   // display only
        public System.DateTime ObservedUtc;
        /// <summary>
        /// NaN means not known. The derived properties below carry NaN through rather than
        /// throwing.
        /// </summary>
        public double TempC      = double.NaN;
        public double DewPointC  = double.NaN;
        public double AltimeterHpa = double.NaN;    // altimeter setting (QNH), hPa
        public double ElevationM  = double.NaN;
        public bool   DewPointBorrowed;             // the report itself carried none
        public System.DateTime DewPointUtc;

        public double StationHpa       { get { return DensityAltitude.StationHpa(AltimeterHpa, ElevationM); } }
        public double DensityAltitudeFt { get { return DensityAltitude.Feet(TempC, StationHpa, DewPointC); } }

        public double AgeMinutes(System.DateTime nowUtc) { return (nowUtc - ObservedUtc).TotalMinutes; }

        public WeatherObs WithDistance(double miles) {
            // A shallow copy is enough because every field is a value or a string. The copy shares
            // nothing changeable, and the original keeps its own distance.
            WeatherObs w = (WeatherObs)MemberwiseClone();
            w.DistanceMiles = miles;
            return w;
        }

        public string Describe(System.DateTime nowUtc) {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(StationId);
            if (!double.IsNaN(DistanceMiles)) sb.Append(' ').Append(DistanceMiles.ToString("0", inv)).Append(" mi");
            if (!double.IsNaN(ElevationM)) sb.Append(", station at ").Append((ElevationM * 3.28084).ToString("0", inv)).Append(" ft");
            sb.Append(", ").Append(DensityAltitude.CToF(TempC).ToString("0", inv));
            // Matches DensityAltitude, which treats a missing dew point as dry air.
            sb.Append(double.IsNaN(DewPointC) ? "/? F (no dew point: dry air)" :
                "/" + DensityAltitude.CToF(DewPointC).ToString("0", inv) + " F" +
                (DewPointBorrowed ? " (dew point from an earlier report)" : ""));
            // Shows the altimeter setting in inHg: 1013.25 hPa prints as 29.92.
            sb.Append(", ").Append((AltimeterHpa / DensityAltitude.HpaPerInHg).ToString("0.00", inv)).Append(" inHg");
            // Clamped so a report stamped after nowUtc reads 0 min rather than a negative age.
            sb.Append(", ").Append(System.Math.Max(0, AgeMinutes(nowUtc)).ToString("0", inv)).Append(" min old");
            return sb.ToString();
        }
    }
}
