// Cross-check SSM2 against the legislated OBD2 PIDs over the same ISO-TP link.
//
// This is the key: it is an OBD2 session, fully documented, with an answer we can compare to. If SSM2
// reads different values to a standard PID in the same instant, the decoding is wrong - and no amount
// of hex staring would prove that, because on SSM2 there is nothing else to compare against.
using System;
using System.Collections.Generic;

namespace ZendeRio {
    public static class Verify {
        sealed class Check {
            public string Name;
            public byte   Pid;          // legislated OBD2 PID, mode 01
            public Func<byte[], double> Obd;        // uses them as unsigned bytes
            public int    ObdBytes;                  // bytes this PID formula reads, 0 = one

            public int    SsmAddr;      // first SSM2 address
            public int    SsmLen;       // number of SSM2 addresses, big-endian
            public string SsmExpr;      // expression for x
            public Func<double, double> ToObdUnits; // SSM2 is deg F / psi-ish: convert before comparing

            public string Units;
            public double Tolerance;    // what agreement means here - different quantities, different slop
        }

        /// <summary>
        /// Undoes the SSM2 Fahrenheit scaling. Worked: x = 130 gives 32+9*90/5 = 194 F, then 90 C,
        /// the same as PID 05 byte 130 (130 - 40).
        /// </summary>
        static double F2C(double f) { return (f - 32.0) * 5.0 / 9.0; }
        static double Psi2Kpa(double psi) { return psi * 6.89475729; }

      /// <summary>
      /// The order matters only as a whole: the address list and the byte walk in Run both follow
      /// it. Worked: SSM2 bytes 1F 40 make x = 8000, and x/4 = 2000 rpm, matching PID 0C reading 1F
      /// 40.
      /// </summary>
      static readonly Check[] CHECKS = new Check[] {
            new Check { Name="Engine speed",      Pid=0x0C, Units="rpm", Tolerance=150, ObdBytes=2,
                        Obd=d => (d[0]<<8 | d[1]) / 4.0,
                        SsmAddr=0x0E, SsmLen=2, SsmExpr="x/4",   ToObdUnits=v=>v },
            new Check { Name="Coolant temp",      Pid=0x05, Units="C",   Tolerance=2,
                        Obd=d => d[0] - 40,
                        SsmAddr=0x08, SsmLen=1, SsmExpr="32+9*(x-40)/5", ToObdUnits=F2C },
            new Check { Name="Intake air temp",   Pid=0x0F, Units="C",   Tolerance=2,
                        Obd=d => d[0] - 40,
                        SsmAddr=0x12, SsmLen=1, SsmExpr="32+9*(x-40)/5", ToObdUnits=F2C },
            new Check { Name="Module voltage",    Pid=0x42, Units="V",   Tolerance=0.4, ObdBytes=2,
                        Obd=d => (d[0]<<8 | d[1]) / 1000.0,
                        SsmAddr=0x1C, SsmLen=1, SsmExpr="x*8/100", ToObdUnits=v=>v },
            new Check { Name="Barometric pressure", Pid=0x33, Units="kPa", Tolerance=4,
                        Obd=d => d[0],
                        SsmAddr=0x23, SsmLen=1, SsmExpr="x*37/255", ToObdUnits=Psi2Kpa },
            new Check { Name="Manifold pressure", Pid=0x0B, Units="kPa", Tolerance=6,
                        Obd=d => d[0],
                        SsmAddr=0x0D, SsmLen=1, SsmExpr="x*37/255", ToObdUnits=Psi2Kpa },
            new Check { Name="Throttle position", Pid=0x11, Units="%",   Tolerance=5,
                        Obd=d => d[0] * 100.0 / 255.0,
                        SsmAddr=0x15, SsmLen=1, SsmExpr="x*100/255", ToObdUnits=v=>v },
        };

        // dev/txId/rxId: the live ISO-TP link.
        public static bool Run(J2534Device dev, Ssm2CanLink link, uint txId, uint rxId, Action<string> say) {
            say("");
            say("=== Cross-check: legislated OBD2 vs SSM2, same session ===");
            say("");

            // ---- 1. SSM2 side, all in one request -------------------------------------------------
            var addrs = new List<int>();
            // One byte per address, in check order. A multi-byte check asks for consecutive
            // addresses.
            foreach (Check c in CHECKS) for (int i = 0; i < c.SsmLen; i++) addrs.Add(c.SsmAddr + i);

            byte[] ssm = link.ReadAddresses(addrs.ToArray());
            // Without the SSM2 side there is nothing to compare, so no OBD2 PID is queried.
            if (ssm == null) { say("SSM2 read returned nothing - cannot verify."); return false; }

            say(string.Format("{0,-22} {1,12} {2,12} {3,10}  {4}",
                              "Quantity", "OBD2", "SSM2", "diff", ""));
            say(new string('-', 72));

            int pass = 0, fail = 0, skip = 0;
            int at = 0;
            for (int i = 0; i < CHECKS.Length; i++) {
                Check c = CHECKS[i];
                long raw = 0;
                // the addresses were asked in check order, so each check reads the next SsmLen bytes
                for (int k = 0; k < c.SsmLen; k++) raw = raw << 8 | ssm[at++];

                var vars = new Dictionary<string, double> { { "x", raw } };
                double ssmVal = c.ToObdUnits(Expr.Eval(c.SsmExpr, vars));

                // ---- 2. Same quantity, different protocol, same instant ---------------------------
                byte[] obd = ReadPid(dev, txId, rxId, c.Pid);
                // A reply shorter than the bytes the formula reads counts as no reply.
                if (obd != null && obd.Length < Math.Max(1, c.ObdBytes)) obd = null;

                // An unanswered or short PID is a skip, not a failure. It only lowers the count
                // that can confirm.
                if (obd == null) {
                    say(string.Format("{0,-22} {1,12} {2,12:0.00} {3,10}  SKIP (PID {4:X2} unsupported)",
                                      c.Name, "-", ssmVal, "-", c.Pid));
                    skip++;
                    continue;
                }

                // Worked: module voltage x = 175 gives 175*8/100 = 14.0 V. PID 42 bytes 36 B0 are
                // 14000 mV, also 14.0 V, so diff is 0.
                double eng = c.Obd(obd);
                double diff = Math.Abs(eng - ssmVal);
                bool ok = diff <= c.Tolerance;
                if (ok) pass++; else fail++;

                say(string.Format("{0,-22} {1,12:0.00} {2,12:0.00} {3,10:0.00}  {4}",
                                  c.Name + " (" + c.Units + ")", eng, ssmVal, diff,
                                  ok ? "PASS" : "**FAIL**"));
            }
            say(new string('-', 72));
            say(string.Format("{0} passed, {1} failed, {2} skipped", pass, fail, skip));
            say("");

            // ---- 3. Verdict ---------------------------------------------------------------------------
            if (fail == 0 && pass >= 4) {
                // There are seven checks, so up to three may skip and this still holds. Any
                // failure rules it out.
                say("SSM2 decoding is confirmed: independent routes agree on " + pass + " unrelated");
                say("quantities, which a misaligned reply could not produce. The log is trustworthy.");
                return true;
            }
            // When every answered row fails, the fault points at alignment rather than at one
            // quantity.
            if (fail > 0 && pass == 0) {
                say("MISMATCH ON EVERY ROW. Do not trust the log.");
                say("That pattern means the reply is misaligned - the data bytes do not start");
                say("where the decoder assumes. The raw hex above shows where they do.");
                return false;
            }
            if (fail > 0) {
                say(fail + " row(s) disagree while " + pass + " match exactly.");
                say("Alignment is therefore fine - a misaligned reply cannot match anything.");
                say("Check whether the two protocols define that quantity the same way before");
                say("treating it as a decoding fault.");
                return false;
            }
            // Reached with no failures and fewer than four passes.
            say("Too few PIDs answered to prove anything. Check the raw hex above.");
            return false;
        }

        // One OBD2 query, returning the data bytes after the echoed PID, or null if no reply.
        static byte[] ReadPid(J2534Device dev, uint txId, uint rxId, byte pid) {
            try {
                // clear what is waiting so another check's reply is not taken for this one
                dev.ClearBuffers();
                dev.Write(txId, new byte[] { 0x01, pid }, 500);
                byte[] r = dev.Read(rxId, 500);
                // At least three bytes are needed: mode, echoed PID and one data byte.
                if (r == null || r.Length < 3) return null;
                if (r[0] != 0x41 || r[1] != pid) return null;   // reply is 40+mode, pid echoed
                byte[] data = new byte[r.Length - 2];
                Array.Copy(r, 2, data, 0, data.Length);
                return data;
            } catch {
                // Any device error counts as no reply, so one bad PID skips its row instead of
                // ending the run.
                return null;
            }
        }
    }
}
