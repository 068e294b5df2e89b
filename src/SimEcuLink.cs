/*
 * Runs a simulated ECU from a time-driven engine model. PullModel derives every reading from the
 * elapsed time within a 16-second cycle, and Value hands one of them out by key. SimEcuLink maps
 * each byte address of each catalogue word to that word. On a read it asks the model for the
 * word's value, runs the word's scale expression backwards to get the raw integer or float bits,
 * and returns the requested byte, high byte first. Init builds a fixed 64-byte reply whose bitmap
 * marks the words the simulator serves. Two addresses are answered outside the catalogue: the
 * SI-DRIVE byte and a planted four-byte float.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZendeRio
{
    // The simulator pulls like a car, so the whole app - dash, graphs, log,
    // alarms - can be exercised with no car attached. It repeats a 16-second
    // cycle: idle, a wide-open run up to redline, then a lift back down.
    public class PullModel
    {
        /// <summary>
        /// The phase comes from elapsed time, not from how often Update is called, so the pattern
        /// stays the same and a slower caller only samples it more coarsely.
        /// </summary>
        readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        public double Rpm, BoostPsi, Tps, Pedal, MafGs, Timing, FineKnock, FbKnock;
        public double Baro = 14.4, Afr = 14.7, Iat = 95, Coolant = 190, Dam = 1;
        public double AvcsIn, AvcsEx, InjPw = 2.5, Wgdc = 20, TgvV = 4.2, MafV = 1.2;
        public double FuelPsi, AfCorr = 0.8, AfLearn = -1.6, OilPsi, OilTemp = 120;
        public static int SiDrive;   // the SI-DRIVE mode the simulated ECU reports

        public void Update()
        {
            // t stays in [0, 16); at 19.5 s elapsed, t is 3.5, which falls in the pull phase.
            double t = (_clock.Elapsed.TotalSeconds % 16.0);
            if (t < 3) { Rpm = 850 + 30 * Math.Sin(t * 6); Tps = 0; Pedal = 0; BoostPsi = -8.5;
                MafGs = 3.5; Timing = 12; Afr = 14.6; InjPw = 1.6; Wgdc = 5; AvcsIn = 0; AvcsEx = 0; }
            else if (t < 11)
            {
                // f runs from 0 to 1 across t = 3..11 s; at t = 7, f = 0.5 and Rpm = 3000 + 0.5 *
                // 3800 = 4900.
                double f = (t - 3) / 8.0;
                Rpm = 3000 + f * 3800;
                Tps = 100; Pedal = 100;
                // Boost tapers once f passes 0.45; at f = 1 it is 18.5 - 3.3 + 1.5 * sin(9) ≈
                // 15.8.
                BoostPsi = 18.5 - 3 * Math.Max(0, f - 0.45) * 2 + 1.5 * Math.Sin(f * 9);
                MafGs = 60 + f * 180;
                Timing = 14 - f * 3.5;
                Afr = 11.6 - f * 0.55;
                InjPw = 6 + f * 4;
                Wgdc = 70 + 10 * Math.Sin(f * 5);
                AvcsIn = 30 - f * 22; AvcsEx = 5 + f * 12;
                // Feedback knock shows only for f between 0.62 and 0.7, that is t ≈ 7.96..8.6 s,
                // with Rpm ≈ 5356..5660.
                if (f > 0.62 && f < 0.7) FbKnock = -1.41; else FbKnock = 0;
            }
            else
            {
                // The lift runs Rpm from 6800 down to 1600 over t = 11..16 s, and the next cycle
                // starts again at idle near 850.
                double f = (t - 11) / 5.0;
                Rpm = 6800 - f * 5200; Tps = 0; Pedal = 0;
                BoostPsi = -9 + 2 * (1 - f);
                MafGs = 40 * (1 - f) + 4; Timing = 20; Afr = 14.9; InjPw = 1.4; Wgdc = 10;
                AvcsIn = 8 * (1 - f); AvcsEx = 4 * (1 - f); FbKnock = 0;
            }
            // These values follow from the phase values set above. OilTemp is the exception: it
            // climbs 0.02 per call up to 230, so it depends on the call count, not on the clock.
            MafV = 0.9 + MafGs / 120.0;
            TgvV = Tps > 50 ? 4.3 : 0.7;
            Iat = 95 + BoostPsi * 1.4;
            FuelPsi = 46.5 + BoostPsi;
            OilPsi = 12 + (Rpm / 6800) * 58; OilTemp = Math.Min(230, OilTemp + 0.02);
        }

        // --- what each reading reads, by key ------------------------------------
        public double Value(string key)
        {
            // Any key not listed reads 0. The "_ext" and left/right pairs reuse the same model
            // fields, so paired readings always agree.
            switch (key)
            {
                case "rpm":        return Rpm;
                // Speed at 4900 rpm is 4900 / 89.8 ≈ 54.6.
                case "speed":      return (Tps > 50 || Rpm > 1500) ? Rpm / 89.8 : 0;
                case "boost":      return BoostPsi;
                case "map":        return BoostPsi + Baro;
                case "baro":       return Baro;
                case "tps":        return Tps;
                case "accel_pos":  return Pedal;
                case "maf":        return MafGs;
                case "maf_v":      return MafV;
                case "ign_timing": return Timing;
                case "intake_temp":return Iat;
                case "coolant":    return Coolant;
                case "af_ratio1":  return Afr;
                case "af_corr1":   return AfCorr;
                case "af_learn1":  return AfLearn;
                case "fine_knock": return FineKnock;
                case "fb_knock":   return FbKnock;
                case "avcs_in_l":  return AvcsIn;
                case "avcs_in_r":  return AvcsIn;
                case "avcs_ex_l":  return AvcsEx;
                case "avcs_ex_r":  return AvcsEx;
                case "inj_pw":     return InjPw;
                case "wgdc":       return Wgdc;
                case "tgv_l":      return TgvV;
                case "tgv_r":      return TgvV;
                case "fuel_psi":   return FuelPsi;
                case "fuel_psi_f": return FuelPsi;
                case "boost_ext":  return BoostPsi;
                case "map_ext":    return BoostPsi + Baro;
                // At f = 0.5 in the pull, MafGs = 150 and Rpm = 4900, so the load is 150 * 60 /
                // 4900 ≈ 1.84; the check keeps Rpm = 0 from dividing by zero.
                case "load_ext":   return Rpm > 0 ? MafGs * 60.0 / Rpm : 0;
                case "dam_ext":    return Dam;
                case "req_torque": return Pedal * 3.2;
                case "tgv_ratio":  return Tps > 50 ? 1 : 0;
                case "idle_air":   return Rpm < 1500 ? MafGs : 5.5;
                case "fkl_ext":    return 0;
                case "fbk":        return FbKnock;
                case "gear_ecu":   return Tps > 50 || Rpm > 1500 ? 3 : 0;
            }
            return 0;
        }
    }

    // After a read the live dash shows what each reading reads. No car needed:
    // the numbers are the model's own. The word layout - half, offset, scale -
    // is the thing worth proving, and that is exactly what differs per part.
    public class SimEcuLink : IEcuLink, IDisposable
    {
        /// <summary>
        /// ReadAddresses answers this address with 1 + PullModel.SiDrive, ahead of any catalogue
        /// word at the same address.
        /// </summary>
        public const int SIDRIVE_ADDR = 0x000150;      // wherever find-sidrive settled
        /// <summary>
        /// The four bytes from here to PLANTED_ADDR + 3 return PLANTED_VALUE as a big-endian float.
        /// </summary>
        public const int PLANTED_ADDR = 0xFF1F10;
        public const double PLANTED_VALUE = 10.7;
        /// <summary>
        /// Init leaves these keys out of the bitmap, so EcuInfo.Supports turns them down.
        /// </summary>
        static readonly string[] UNSUPPORTED = { "fuel_press", "fb_knock" };
        static readonly byte[] Planted = PlantedBytes();
        static byte[] PlantedBytes()
        {
            byte[] le = BitConverter.GetBytes((float)PLANTED_VALUE);   // little-endian
            // Reversing the bytes makes the float high byte first, the same order ReadAddresses
            // uses for catalogue words.
            return new byte[] { le[3], le[2], le[1], le[0] };          // and then the wire flips it
        }
        readonly PullModel _model;
        public bool LastReplyClean { get { return true; } }

        public SimEcuLink(PullModel model, ParamDef[] defs)
        {
            _model = model;
            // Each byte of a word gets its own entry; a 2-byte word at A maps A to offset 0 and
            // A+1 to offset 1. Where words overlap, the later def overwrites the earlier one.
            foreach (ParamDef def in defs)
                for (int i = 0; i < def.Length; i++) _byAddress[def.Address + i] = new KeyValuePair<ParamDef, int>(def, i);
        }
        /// <summary>
        /// Field initializers run before the constructor body, so this map already exists when the
        /// constructor fills it.
        /// </summary>
        readonly Dictionary<int, KeyValuePair<ParamDef, int>> _byAddress = new Dictionary<int, KeyValuePair<ParamDef, int>>();

        public string Describe() { return "SIMULATED ECU - no vehicle attached"; }
        public double BatteryVolts() { return 13.9; }

        public EcuInfo Init()
        {
            EcuInfo info = new EcuInfo();
            // A fixed ID block and coverage bitmap: every catalogue word reads
            // except the ones listed as unsupported, and extended words stay
            // out of the bitmap.
            byte[] bmp = new byte[64];
            // Byte 0 is the echoed reply opcode, which is why EcuInfo.BitmapOffset is 1 and every
            // bitmap index below is shifted by one.
            bmp[0] = 0xEA; bmp[1] = 0xA2; bmp[2] = 0x10; bmp[3] = 0x11;
            byte[] coverage = { 0xA6, 0x2A, 0x90, 0x40, 0x97 };
            // The coverage bytes land at indices 4..8, and EcuId below is the same five bytes
            // written out in hex.
            Array.Copy(coverage, 0, bmp, 3 + info.BitmapOffset, coverage.Length);
            foreach (KeyValuePair<ParamDef, int> kv in _byAddress.Values)
            {
                ParamDef def = kv.Key;
                if (Array.IndexOf(UNSUPPORTED, def.Key) >= 0 || def.Extended) continue;
                int b = def.ByteIndex + info.BitmapOffset;
                // The bit goes at ByteIndex + BitmapOffset, the same index Supports reads, so
                // every word set here passes that check. Indices at or past 64 are dropped.
                if (b < bmp.Length) bmp[b] |= (byte)(1 << def.Bit);
            }
            info.InitBytes = bmp;
            info.RawHex = Ssm2CanLink.Hex(bmp);
            info.EcuId = "A62A904097";
            return info;
        }

        public byte[] ReadAddresses(int[] addresses)
        {
            // One model step per request, so every byte returned in one reply comes from the same
            // snapshot.
            _model.Update();
            byte[] outb = new byte[addresses.Length];
            // The cache is per call, so a multi-byte word is inverted once even when its bytes are
            // asked for one at a time, and its bytes stay consistent.
            Dictionary<ParamDef, long> cache = new Dictionary<ParamDef, long>();
            for (int i = 0; i < addresses.Length; i++)
            {
                if (addresses[i] == SIDRIVE_ADDR) { outb[i] = (byte)(1 + PullModel.SiDrive); continue; }
                if (addresses[i] >= PLANTED_ADDR && addresses[i] < PLANTED_ADDR + 4) { outb[i] = Planted[addresses[i] - PLANTED_ADDR]; continue; }
                KeyValuePair<ParamDef, int> hit;
                // Addresses that belong to no word read as 0.
                if (!_byAddress.TryGetValue(addresses[i], out hit)) { outb[i] = 0; continue; }
                ParamDef def = hit.Key;
                long raw;
                if (!cache.TryGetValue(def, out raw))
                {
                    // Float words (Kind 1) are solved over doubles and sent as IEEE single bits;
                    // all other words are solved over the unsigned range of their length.
                    raw = def.Kind == 1 ? FloatBits(InvertDouble(def, _model.Value(def.Key))) : Invert(def, _model.Value(def.Key));
                    cache[def] = raw;
                }
                // For a 2-byte word with raw 0x1234, offset 0 shifts by 8 and yields 0x12, and
                // offset 1 shifts by 0 and yields 0x34.
                int shift = 8 * (def.Length - 1 - hit.Value);       // the word's bytes, high first
                outb[i] = (byte)((raw >> shift) & 0xFF);
            }
            return outb;
        }

        // Take the expression backwards: which raw word lands nearest the value
        // the model says should be there. The expression is monotonic, so a
        // binary search finds it.
        static long Invert(ParamDef p, double target)
        {
            // The search runs over 0..2^(8*Length)-1; for a 2-byte word, max is 65535.
            long raw = 0, max = (1L << (8 * p.Length)) - 1;
            // The direction is read from the two ends, so falling expressions work too; the loop
            // then finds the first raw value at or beyond the target. For x/4 and target 10.3 on
            // one byte, raw 41 gives 10.25 and raw 42 gives 10.5, so it returns 42. A target past
            // every value gives max.
            bool rising = Convert(p, raw) <= Convert(p, max);
            for (int pass = 0; pass < 40 && raw < max; pass++)
            {
                long mid = raw + (max - raw) / 2;
                double at = Convert(p, mid);
                if (rising ? at < target : at > target) raw = mid + 1; else max = mid;
            }
            return raw;
        }
        static double Convert(ParamDef p, long raw) { return Convert(p, (double)raw); }
        static double Convert(ParamDef p, double x)
        {
            return Expr.Eval(p.Expr, new Dictionary<string, double> { { "x", x } });
        }
        static double InvertDouble(ParamDef p, double target)
        {
            // Plain bisection over ±1e7. Two hundred halvings narrow the interval far below double
            // precision, and a target outside the expression's values settles at one end.
            double lo = -1e7, hi = 1e7;
            bool rising = Convert(p, lo) <= Convert(p, hi);
            for (int i = 0; i < 200; i++)
            {
                double mid = (lo + hi) / 2, at = Convert(p, mid);
                if (rising ? at < target : at > target) lo = mid; else hi = mid;
            }
            return (lo + hi) / 2;
        }
        /// <summary>
        /// The float's bits as an integer, high byte from le[3]; 1.0f becomes 0x3F800000, so
        /// ReadAddresses sends 3F 80 00 00.
        /// </summary>
        static long FloatBits(double v) { byte[] le = BitConverter.GetBytes((float)v); return (long)le[3] << 24 | (long)le[2] << 16 | (long)le[1] << 8 | le[0]; }

        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        public void Dispose() { }
    }
}
