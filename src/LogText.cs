namespace ZendeRio {

public static class LogText {
    static System.Text.Encoding Ansi => System.Text.Encoding.GetEncoding(1252);

    // true = UTF-8 or plain ASCII.  The whole buffer when whole == true, else all
    // but a multi-byte sequence still cut off at the end of a chunk.
    public static bool IsUtf8(byte[] b, int n, bool whole) {
        if (!whole) {
            int i = n - 1, skip = 0;
            // Steps back over at most three 10xxxxxx continuation bytes to reach the byte that
            // opened the last sequence.
            while (i >= 0 && skip < 3 && (b[i] & 0xC0) == 0x80) { i--; skip++; }
            if (i >= 0 && (b[i] & 0x80) != 0) {
                // The number of continuation bytes the lead byte calls for: 110xxxxx needs 1,
                // 1110xxxx needs 2, 11110xxx needs 3. Any other high byte gives -1 and is left for
                // the decoder to reject.
                int seq = (b[i] & 0xE0) == 0xC0 ? 1 : (b[i] & 0xF0) == 0xE0 ? 2
                        : (b[i] & 0xF8) == 0xF0 ? 3 : -1;
                // Trims back to the lead byte when fewer continuation bytes are present than it
                // expects, so a sequence split by the chunk edge is not judged invalid. For
                // example, a chunk ending E2 82 has skip 1 and seq 2, so both bytes are left out;
                // E2 82 AC is complete and stays.
                if (seq > skip) n = i;               // multi-byte, still incomplete
            }
        }
        // With throwOnInvalid set, bad bytes raise DecoderFallbackException, which derives from
        // ArgumentException. Plain ASCII decodes without error and counts as UTF-8.
        try { new System.Text.UTF8Encoding(false, true).GetString(b, 0, n); return true; }
        catch (System.ArgumentException) { return false; }
    }

    // Fills b and says how much came: FileStream.Read may hand back less mid-stream
    // (network, pipes), and one Read is not the whole chunk.
    static int ReadUpTo(System.IO.FileStream fs, byte[] b) {
        int n = 0, r;
        while (n < b.Length && (r = fs.Read(b, n, b.Length - n)) > 0) n += r;
        return n;
    }

    static int Bom(byte[] b, int n) =>
        n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;

    public static string Read(string path) {
        byte[] b; int n;
        using (var fs = new System.IO.FileStream(
                   path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
            b = new byte[fs.Length];
            n = ReadUpTo(fs, b);
        }
        // The BOM bytes are valid UTF-8, so the check passes over them; they are skipped whichever
        // encoding is chosen.
        int skip = Bom(b, n);
        var enc = IsUtf8(b, n, true) ? (System.Text.Encoding)new System.Text.UTF8Encoding(false) : Ansi;
        return enc.GetString(b, skip, n - skip);
    }

    // Opens without reading it: the encoding is judged from the first chunk and
    // the reader starts again at the beginning of the file.
    public static System.IO.StreamReader Open(string path) {
        var fs = new System.IO.FileStream(
            path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        try {
            byte[] b = new byte[64 * 1024];
            int n = ReadUpTo(fs, b);
            // The buffer is judged as whole only when the file ended inside it. A full buffer may
            // stop mid-sequence, so a cut-off tail is allowed there.
            bool u = IsUtf8(b, n, n < b.Length);
            // The reader starts from byte 0, so the BOM check and the first chunk are read again.
            fs.Seek(0, System.IO.SeekOrigin.Begin);
            return u ? new System.IO.StreamReader(fs, new System.Text.UTF8Encoding(false), true)
                     : new System.IO.StreamReader(fs, Ansi, false);
        } catch { fs.Dispose(); throw; }
    }

    // Just the first line, read from the first chunk of the file only; null when
    // the file cannot be read.
    public static string FirstLine(string path) {
        try {
            using (var fs = new System.IO.FileStream(
                       path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) {
                byte[] b = new byte[16 * 1024];
                int n = ReadUpTo(fs, b);
                int skip = Bom(b, n);
                var enc = IsUtf8(b, n, n < b.Length)
                          ? (System.Text.Encoding)new System.Text.UTF8Encoding(false) : Ansi;
                // Leading blank lines are dropped. A first line longer than the 16 KB chunk comes
                // back cut short.
                string s = enc.GetString(b, skip, n - skip).TrimStart('\r', '\n');
                int nl = s.IndexOfAny(new[] { '\r', '\n' });
                return nl < 0 ? s : s.Substring(0, nl);
            }
        } catch { return null; }
    }

    // One CSV line into its cells.  A value holding a comma comes out quoted, so the
    // commas inside quotes are not separators; without one it is a plain split.
    public static string[] Cells(string line) {
        if (line == null) return new string[0];
        if (line.IndexOf('"') < 0) return line.Split(',');
        var out_ = new System.Collections.Generic.List<string>();
        int start = 0;
        bool quoted = false;
        for (int i = 0; i < line.Length; i++) {
            char ch = line[i];
            // The quote characters themselves stay in the cell text. A doubled "" toggles twice
            // and leaves the state as it was.
            if (ch == '"') quoted = !quoted;
            else if (ch == ',' && !quoted) { out_.Add(line.Substring(start, i - start)); start = i + 1; }
        }
        // The last cell is whatever follows the final comma; it is empty when the line ends in a
        // comma.
        out_.Add(line.Substring(start));
        return out_.ToArray();
    }
}

// CSV rows pulled one at a time: the column names up front and then a row per
// sample, so nothing is held for the whole file.
public sealed class LogRows : System.IDisposable {
    readonly System.IO.StreamReader _r;
    readonly char[] _buf = new char[16 * 1024];
    readonly System.Text.StringBuilder _line = new System.Text.StringBuilder(512);
    int _len, _at;
    bool _ended;
    public int Dropped { get; private set; }

    public LogRows(string path) {
        _r = LogText.Open(path);
        try {
            HeaderLine = Line();
            // With no header line, Header is empty and every non-blank terminated row passes the
            // length check.
            Header = HeaderLine == null ? new string[0] : LogText.Cells(HeaderLine);
        } catch { _r.Dispose(); throw; }
    }

    public readonly string HeaderLine;
    public readonly string[] Header;

    // Blank lines are skipped; a line the file ends in without a line break, and
    // a line with fewer cells than the header, are counted as dropped.
    public string[] Next() {
        string line;
        while ((line = Line()) != null) {
            if (line.Length == 0) continue;
            if (!_ended) { Dropped++; continue; }    // unterminated final line: a record cut off
            string[] v = line.IndexOf('"') < 0 ? line.Split(',') : LogText.Cells(line);
            // Rows longer than the header are kept.
            if (v.Length < Header.Length) { Dropped++; continue; }   // too short cannot line up against the columns
            return v;
        }
        return null;
    }

    string Line() {
        _line.Length = 0;
        bool any = false, cr;
        int i;
        for (;;) {
            if (_at >= _len) {
                _len = _r.Read(_buf, 0, _buf.Length);
                _at = 0;
                // End of file without a line break: _ended goes false, so Next drops this partial
                // line. null comes back only when nothing at all was read.
                if (_len <= 0) { _len = 0; _ended = false; return any ? _line.ToString() : null; }
            }
            any = true;
            i = _at;
            while (i < _len && _buf[i] != '\n' && _buf[i] != '\r') i++;
            _line.Append(_buf, _at, i - _at);
            cr = i < _len && _buf[i] == '\r';
            _at = i + 1;
            // No line break in this chunk: keep appending from the next chunk, since a line can be
            // longer than one buffer.
            if (i >= _len) continue;                 // line runs past the chunk, a \r\n can straddle the edge
            if (!cr) break;                          // a bare \n ends the line as fully as \r\n does

            // A \r is the end too, and a \r\n is not two ends.
            if (_at >= _len) {
                // A \r at the very end of the chunk needs the next chunk read to see whether a \n
                // follows. At end of file this gives 0, and the \r still ends the line.
                _len = _r.Read(_buf, 0, _buf.Length);
                _at = 0;
                if (_len < 0) _len = 0;
            }
            if (_at < _len && _buf[_at] == '\n') _at++;
            break;
        }
        // Set only for a line that met \r, \n or \r\n.
        _ended = true;
        return _line.ToString();
    }

    public void Dispose() => _r.Dispose();
}

// Standard-Accessport logs under the English column names.
public static class Accessport {
    public static readonly Column[] Columns = {
        new Column("RPM", "rpm", null),
        new Column("Accel Position", "accel_pos", "%"),
        new Column("Boost", "boost_ext", "psi"),
        new Column("Man Abs Press", "map_ext", "psi"),
        new Column("Throttle Pos", "tps", "%"),
        new Column("Req Torque", "req_torque", null),
        new Column("Ignition Timing", "ign_timing", "deg"),
        new Column("AVCS In Left", "avcs_in_l", "deg"),
        new Column("AVCS In Right", "avcs_in_r", "deg"),
        new Column("AVCS Exh Left", "avcs_ex_l", "deg"),
        new Column("AVCS Exh Right", "avcs_ex_r", "deg"),
        new Column("Inj Duty Cycle", "inj_duty", "%"),
        new Column("Calculated Load", "load_ext", "g/rev"),
        new Column("MAF Volts", "maf_v", "V"),
        new Column("Mass Airflow", "maf", "g/s"),
        new Column("MAF", "maf", "g/s"),
        new Column("TGV Map Ratio", "tgv_ratio", null),
        new Column("Idle Airflow", "idle_air", "g/s"),
        new Column("Wastegate Duty", "wgdc", "%"),
        new Column("AF Sens 1 Ratio", "af_ratio1", "AFR"),
        new Column("AF Correction 1", "af_corr1", "%"),
        new Column("AF 1 Trims Total", "af_trims_total", "%"),
        new Column("AF Learning 1", "af_learn1", "%"),
        new Column("Coolant Temp", "coolant", "F"),
        new Column("Intake Temp", "intake_temp", "F"),
        new Column("Baro Pressure", "baro", "psi"),
        new Column("Dyn Adv Mult", "dam_ext", null),
        new Column("Fine Knock Learn", "fkl_ext", "deg"),
        new Column("Feedback Knock", "fbk", "deg"),
        new Column("Fuel Press Raw", "fuel_psi", "psi"),
        new Column("Fuel Press Final", "fuel_psi_f", "psi"),
        new Column("Gear Position", "gear_ecu", null),
        new Column("Vehicle Speed", "speed", "mph"),

        new Column("Ethanol Conc FINAL", "ethanol", "%"),
        new Column("Ethanol Conc RAW", "ethanol_raw", "%"),
        new Column("Ethanol Final", "ethanol", "%"),
        new Column("Ethanol Raw", "ethanol_raw", "%"),
        new Column("Ethanol Concentration FINAL", "ethanol", "%"),
        new Column("Ethanol Concentration RAW", "ethanol_raw", "%"),
        new Column("Ethanol Concentration", "ethanol", "%"),
        new Column("Ethanol Content", "ethanol", "%"),
    };

    // Each pair names one reading under two keys; where the log carries the
    // first and not the second, the second takes the first's value.
    public static readonly string[,] Twins = {
        { "boost_ext", "boost" },
        { "map_ext", "map" },
        { "load_ext", "calc_load" },
        { "gear_ecu", "gear" },
        { "calc_load", "load_ext" },
        { "fkl_ext", "fine_knock" },
    };

    // A channel, then the channels it is computed from.
    public static readonly string[][] Derived = {
        new[] { "boost_corr", "map", "baro" },
        new[] { "maf", "calc_load", "rpm" },
        new[] { "inj_pw", "inj_duty", "rpm" },
    };

    // Conventional channel algebra, added where the log did not carry the
    // channel of its own.  A value already present wins, so nothing here
    // overrides the log.
    public static void Fill(System.Collections.Generic.Dictionary<string, double> v) {
        double a, b;
        // The load_ext and calc_load pairs run both ways, so whichever one the log carries fills
        // the other. Once one is filled, the reverse pair finds its target already present and
        // does nothing.
        for (int i = 0; i < Twins.GetLength(0); i++)
            if (!v.ContainsKey(Twins[i, 1]) && v.TryGetValue(Twins[i, 0], out a))
                v[Twins[i, 1]] = a;

        // For example, map 20 minus baro 14.7 gives 5.3. The map value may have come from map_ext
        // through the twin pass above.
        if (!v.ContainsKey("boost_corr") && v.TryGetValue("map", out a) &&
                                            v.TryGetValue("baro", out b)) v["boost_corr"] = a - b;
        // For example, 1.2 g/rev × 3000 rpm / 60 = 60 g/s. This runs after the twins, so calc_load
        // may come from load_ext.
        if (!v.ContainsKey("maf") && v.TryGetValue("calc_load", out a) &&
                                     v.TryGetValue("rpm", out b) && b > 0) v["maf"] = a * b / 60.0;
        // Pulse width in ms over one engine cycle of two revolutions: duty/100 × 120000/rpm. For
        // example, 50 × 1200 / 3000 = 20 ms. An rpm of 0 is skipped so nothing is divided by zero.
        if (!v.ContainsKey("inj_pw") && v.TryGetValue("inj_duty", out a) &&
                                        v.TryGetValue("rpm", out b) && b > 0) v["inj_pw"] = a * 1200.0 / b;
    }

    public static void AddChannels(System.Collections.Generic.HashSet<string> s) {
        for (int i = 0; i < Twins.GetLength(0); i++)
            if (s.Contains(Twins[i, 0])) s.Add(Twins[i, 1]);

        // A single pass after the twins, so twin keys count as sources. Any derived channel used
        // as a source must appear earlier in Derived.
        foreach (var d in Derived) {
            bool all = true;
            for (int i = 1; i < d.Length; i++)
                if (!s.Contains(d[i])) { all = false; break; }
            if (all) s.Add(d[0]);
        }
    }

    public static bool IsInfo(string heading) =>
        heading != null && heading.Trim(' ', '"').StartsWith("AP Info:", System.StringComparison.Ordinal);

    // A short label from the info heading's bracketed sections: the first two
    // words of the first section, and the tune map named in a Reflash section.
    public static string Info(string heading) {
        if (!IsInfo(heading)) return null;
        var parts = heading.Split(new[] { '[' }, System.StringSplitOptions.RemoveEmptyEntries);
        var sections = new System.Collections.Generic.List<string>();
        // parts[0] is the text before the first '[', which is not a section.
        for (int i = 1; i < parts.Length; i++) {
            var chunk = parts[i].Split(new[] { ']' }, System.StringSplitOptions.RemoveEmptyEntries);
            sections.Add(chunk.Length > 0 ? chunk[0] : "");
        }

        // A word starting with "v" is cut at its first '-'.
        string label = "Accessport";
        if (sections.Count > 0) {
            var version = sections[0].Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < version.Length && i < 2; ++i) {
                var part = version[i];
                // For example, "v3.1-7" becomes "v3.1".
                if (part.StartsWith("v", System.StringComparison.Ordinal)) {
                    var fields = part.Split(new[] { '-' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 0) part = fields[0];
                }
                label += " " + part;
            }
        }
        foreach (var section in sections) {
            if (!section.StartsWith("Reflash:", System.StringComparison.Ordinal)) continue;
            string map = section.Substring("Reflash:".Length).Trim();
            if (map.EndsWith(".ptm", System.StringComparison.OrdinalIgnoreCase))
                map = map.Substring(0, map.Length - 4);
            label += " · " + map;
            // Only the first Reflash section is used.
            break;
        }
        return label;
    }

    // The tune map named in the info heading's Reflash section, without its
    // .ptm extension; null when there is none.
    public static string Map(string heading) {
        if (!IsInfo(heading)) return null;
        const string at = "[Reflash:";
        int a = heading.IndexOf(at, System.StringComparison.Ordinal);
        if (a < 0) return null;
        // With no closing ']', the rest of the heading is taken.
        int b = heading.IndexOf(']', a);
        string m = (b < 0 ? heading.Substring(a + at.Length) : heading.Substring(a + at.Length, b - a - at.Length))
                     .Trim(' ', '"');
        if (m.EndsWith(".ptm", System.StringComparison.OrdinalIgnoreCase))
            m = m.Substring(0, m.Length - 4);
        return m.Length == 0 ? null : m;
    }

    public static string Key(string heading, out bool nameKnown) {
        nameKnown = false;
        var h = (heading ?? "").Trim(' ');
        // Only a heading that ends in "(units)" is mapped; a bare "RPM" gives null even though
        // that column accepts any units.
        if (!h.EndsWith(")", System.StringComparison.Ordinal)) return null;
        // The last '(' is used, so a name holding parentheses of its own keeps them.
        int open = h.LastIndexOf('(');
        if (open < 0) return null;

        var name  = h.Substring(0, open).Trim();
        // Drops both brackets: "Boost (psi)" gives "psi".
        var units = h.Substring(open + 1, h.Length - open - 2).Trim();
        foreach (var c in Columns)
            if (System.String.Equals(c.Name, name, System.StringComparison.OrdinalIgnoreCase)) {
                nameKnown = true;
                // A known name with the wrong units gives null with nameKnown true, which lets the
                // caller tell it apart from an unknown name.
                return c.Units == null || Normalize(units) == Normalize(c.Units) ? c.Key : null;
            }
        return null;
    }

    static string Normalize(string u) {
        var n = u.ToLowerInvariant();
        // Lower-cased, so "PSI" matches "psi"; the three spellings of degrees compare equal.
        return n == "°" || n == "degrees" || n == "deg" ? "deg" : n;
    }

    // Index of the info column, or -1.  Without takes one entry out and shifts
    // the rest left by one.
    public static int InfoColumn(string[] hdr) {
        for (int i = 0; i < hdr.Length; i++)
            if (IsInfo(hdr[i])) return i;
        return -1;
    }

    public static string[] Without(string[] a, int i) {
        // An index out of range gives back the same array, not a copy.
        if (i < 0 || i >= a.Length) return a;
        var b = new string[a.Length - 1];
        System.Array.Copy(a, 0, b, 0, i);
        System.Array.Copy(a, i + 1, b, i, a.Length - i - 1);
        return b;
    }

    public class Column {
        public readonly string Name, Key, Units;
        public Column(string name, string key, string units) { Name = name; Key = key; Units = units; }
    }
}
}
