/*
 * Turns a frame's payload into a short label for display. Label looks first at the opening byte:
 * fixed SSM2 codes and the 0x7F negative-response marker, then the UDS/OBD service table, then
 * that table offset by 0x40 for positive replies, and otherwise the byte in hex. Tail supplies the
 * few following bytes, formatted by CanLogFrame.HexBytes.
 */
using System;
using System.Collections.Generic;

namespace ZendeRio.Tune {
    // What a frame on the bus is, said in a word. SSM2 frames are told apart by their
    // first byte; UDS and OBD services are named, and a positive reply is recognised as
    // its request's service with 0x40 added.
    public static class DiagnosticLabel {
        private static readonly Dictionary<byte, string> Uds = new Dictionary<byte, string>() {
            {0x10,"session control"},{0x11,"ECU reset"},{0x14,"clear DTCs"},{0x19,"read DTC info"},
            {0x22,"read data by id"},{0x23,"read memory by address"},{0x27,"security access (seed/key)"},
            {0x28,"communication control"},{0x2E,"write data by id"},{0x31,"routine control"},
            {0x34,"request download"},{0x35,"request upload"},{0x36,"transfer data"},{0x37,"transfer exit"},
            {0x3D,"write memory by address"},{0x3E,"tester present"},{0x85,"control DTC setting"},
            {0x01,"OBD current data"},{0x09,"OBD vehicle info"},
        };

        public static string Label(byte[] p, bool isRequest) {
            if (p == null || p.Length == 0) return "empty";
            byte b = p[0];
            switch (b) {
                case 0xAA: return "SSM2 init";
                // Each address takes three bytes once two bytes are set aside, so an 11-byte frame
                // gives (11 - 2) / 3 = 3 addresses.
                case 0xA8: { int n = (p.Length - 2) / 3; return "SSM2 read " + n + " address" + (n == 1 ? "" : "es"); }
                case 0xE8: return "SSM2 read reply (" + (p.Length - 1) + " bytes)";
                case 0xB8: return "SSM2 write address";
                case 0xF8: return "SSM2 write reply";
                case 0xEA: return "SSM2 init reply (ECU " + Tail(p, 3) + ")";
                case 0x7F: {
                    // The second byte names the rejected service and the third is the NRC; either
                    // one missing shows as "?".
                    string sid = p.Length > 1 ? (Uds.ContainsKey(p[1]) ? Uds[p[1]] : "service " + p[1].ToString("X2")) : "?";
                    return "negative response to " + sid + ": NRC " + (p.Length > 2 ? p[2].ToString("X2") : "?");
                }
            }
            if (Uds.ContainsKey(b)) return "UDS " + Uds[b] + (p.Length > 1 ? " " + Tail(p, 2) : "");
            // The table is checked directly first, so this only catches replies: 0x67 gives 0x67 -
            // 0x40 = 0x27, shown as "positive: security access (seed/key)".
            if (b >= 0x40 && Uds.ContainsKey((byte)(b - 0x40))) return "positive: " + Uds[(byte)(b - 0x40)];
            return "service " + b.ToString("X2");
        }

        private static string Tail(byte[] p, int n) {
            var l = new List<byte>();
            // Starts after the first byte and stops at n bytes, or sooner if the payload is
            // shorter.
            for (int i = 1; i < p.Length && l.Count < n; i++) l.Add(p[i]);
            return CanLogFrame.HexBytes(l.ToArray());
        }
    }
}
