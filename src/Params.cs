/*
 * Holds the fixed SSM2 channel tables, filled once by the static constructor. Raw channels turn a
 * read value x into units through their decode expression. Derived channels are expressions over
 * raw channels' P ids. Unavailable channels are listed with a reason. Obd.StartFrom reads Raw's
 * keys so that an OBD-II PID with the same key keeps this wording and range. Obd.DerivedFrom keeps
 * a derived channel only when every P id its expression names is being read.
 */
namespace ZendeRio
{
    /// <summary>
    /// The built-in SSM2 channels: each one's key, label, parameter id, addressing and decode
    /// expression; the derived channels computed from them; and the channels known not to be
    /// readable as parameters, with the reason.
    /// </summary>
    public static class Params
    {
        /// <summary>
        /// Derived expressions and Obd's GEAR check refer to these channels by their P id, not
        /// their key, so renaming an id here silently drops any derived channel that uses it.
        /// </summary>
        public static readonly ParamDef[] Raw;
        /// <summary>
        /// Expressions are arithmetic over P ids. For example, inj_duty at 6000 rpm and a 10 ms
        /// pulse width gives 6000*10/1200 = 50 %.
        /// </summary>
        public static readonly DerivedDef[] Derived; // channels computed, not read

        // Channels that cannot be read as built-in parameters: name, and why.
        public static readonly string[,] Unavailable;

        /// <summary>
        /// Runs once before any member is first used, so all three arrays are set before Obd reads
        /// Raw or Derived.
        /// </summary>
        static Params()
        {
            // Decode example: coolant with x = 130 gives 32+9*(130-40)/5 = 194 F, and rpm with x =
            // 3000 gives 3000/4 = 750.
            Raw = new[] {
                new ParamDef("accel_pos",  "Accel Pedal", "P30",  41,1,11, 2,  "%",       "x*100/255"),
                new ParamDef("af_corr1",   "AF Correction #1",    "P3",   9,1, 8, 5,  "%",       "(x-128)*100/128"),
                new ParamDef("af_learn1",  "AF Learning #1",    "P4",  10,1, 8, 4,  "%",       "(x-128)*100/128"),
                new ParamDef("af_ratio1",  "AF Sensor #1 Ratio","P58",  70,1,15, 5,  "AFR",     "x/128*14.7"),
                new ParamDef("avcs_in_l",  "AVCS Intake Left",          "P49",  61,1,14, 6,  "degrees", "x-50"),
                new ParamDef("avcs_in_r",  "AVCS Intake Right",         "P48",  60,1,14, 7,  "degrees", "x-50"),
                new ParamDef("avcs_ex_l",  "AVCS Exhaust Left",         "P84", 281,1,43, 6,  "degrees", "x-50"),
                new ParamDef("avcs_ex_r",  "AVCS Exhaust Right",        "P83", 280,1,43, 7,  "degrees", "x-50"),
                new ParamDef("baro",       "Barometric Pressure",       "P24",  35,1,10, 0,  "psi",     "x*37/255"),
                new ParamDef("boost",      "Manifold Rel Pressure",     "P25",  36,1,11, 7,  "psi",     "(x-128)*37/255"),
                new ParamDef("coolant",    "Coolant Temp",    "P2",   8,1, 8, 6,  "F",       "32+9*(x-40)/5"),
                new ParamDef("fb_knock",   "Feedback Knock",  "P23",  34,1,10, 1,  "degrees", "(x-128)/2"),
                new ParamDef("fine_knock", "Fine Knock Learn",    "P91", 409,1,55, 0,  "degrees", "(x*0.25)-32"),
                new ParamDef("fuel_press", "Fuel Pressure", "P78", 261,1,40, 2,  "psi",     "x/25*145.0377"),
                new ParamDef("ign_timing", "Ignition Timing Total",     "P10",  17,1, 9, 6,  "degrees", "(x-128)/2"),
                new ParamDef("intake_temp","Intake Temp",     "P11",  18,1, 9, 5,  "F",       "32+9*(x-40)/5"),
                new ParamDef("map",        "Manifold Absolute Pressure",        "P7",  13,1, 8, 1,  "psi",     "x*37/255"),
                new ParamDef("maf_v",      "Mass Airflow Voltage",      "P18",  29,1,10, 6,  "V",       "x/50"),
                new ParamDef("maf",        "Mass Airflow", "P12",  19,2, 9, 4,  "g/s",     "x/100"),
                new ParamDef("rpm",        "RPM",       "P8",  14,2, 8, 0,  "rpm",     "x/4"),
                new ParamDef("speed",      "Vehicle Speed",        "P9",  16,1, 9, 7,  "mph",     "x*0.621371192"),
                new ParamDef("tps",        "Throttle Plate", "P13",  21,1, 9, 3,  "%",       "x*100/255"),
                new ParamDef("inj_pw",     "Injector Pulse Width",    "P21",  32,1,10, 3,  "ms",      "x*256/1000"),
                new ParamDef("wgdc",       "Wastegate Duty Cycle",             "P36",  48,1,12, 3,  "%",       "x*100/255"),
                new ParamDef("tgv_l",      "TGV Position Left",            "P40",  52,1,13, 7,  "V",       "x/50"),
                new ParamDef("tgv_r",      "TGV Position Right",            "P39",  51,1,12, 0,  "V",       "x/50")
            };
            // calc_load turns g/s into grams per revolution: 30 g/s at 3000 rpm gives 30*60/3000 =
            // 0.6.
            Derived = new[] {
                new DerivedDef("af_trims_total", "AF 1 Trims Total",  "%", "P3+P4"),
                new DerivedDef("calc_load",      "Calculated Load",   "g/rev", "(P12*60)/P8"),
                new DerivedDef("inj_duty",       "Injector Duty Cycle","%", "(P8*P21)/1200"),
                new DerivedDef("boost_corr",     "Boost (MAP - Baro)","psi", "P7-P24"),
                // Expr GEAR is the decoder's special case, worked out from rpm and speed.
                new DerivedDef("gear",           "Gear (calculated)", "",  "GEAR")
            };
            // Each row has two columns: [i,0] is the channel name and [i,1] is the reason it
            // cannot be read as a built-in parameter.
            Unavailable = new[,] {
                { "Ethanol Concentration FINAL", "COBB CCF custom monitor, not a factory parameter; needs flex fuel hardware and a flex-enabled map. It is read through custom_params in settings.txt: the Accessport's FINAL is RAM FF1EE4, a 16-bit word, x*100/65536 (overheard 2026-11-11). The RAW monitor's address is not known." },
                { "Ethanol Concentration RAW",   "COBB CCF custom monitor, the same reading before smoothing; the hunt lists it beside FINAL when both are found." }
            };
        }
    }
}
