namespace ZendeRio
{
    /// <summary>One logged unit shown in metric: the unit's name, the format and the conversion.</summary>
    public sealed class UnitConv
    {
        private readonly double _scale, _offset;

        private UnitConv(string units, string format, double scale, double offset)
        {
            Units = units; Format = format; _scale = scale; _offset = offset;
        }

        public string Units { get; private set; }
        public string Format { get; private set; }

        public double Shown(double logged) { return (logged + _offset) * _scale; }

        internal static UnitConv Of(string key, string logged)
        {
            switch ((logged ?? "").Trim())
            {
                case "psi":
                    // Absolute pressures read naturally in kPa; gauge pressures in bar.
                    return key == "map" || key == "baro" ? new UnitConv("kPa", "0", 6.894757, 0) : new UnitConv("bar", "0.00", 0.06894757, 0);
                case "F": return new UnitConv("C", "0", 5.0 / 9.0, -32);
                case "mph": return new UnitConv("km/h", "0", 1.609344, 0);
                case "ft": return new UnitConv("m", "0", 0.3048, 0);
                default: return null;
            }
        }
    }
}
