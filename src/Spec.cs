/*
 * Builds a JSON description of this machine's setup as text, section by section in a fixed order,
 * from the parameter catalogue, derived and aux definitions, gear data, the engine's rules and
 * polling, settings, and skin colours. Numbers go through Num so they print the same under any
 * culture. engine and settings may be null; each section then falls back to a literal default or
 * an empty list. Write saves the text and reports back through say.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZendeRio
{
    // The machine-readable spec: one JSON document describing this machine's
    // whole surface - every catalogued word with its address, length, bitmap
    // position and scale expression, derived values, aux channels, the log
    // header, gear data, danger rules, polling tiers, behaviour flags, the
    // SI-DRIVE address and the skin colours. tools\compare-spec.py reads pairs.
    public static class Spec
    {
        // the slow polling tier from poll-tiers.txt, one key per line.
        // Empty when there is no file.
        static string[] SlowTierJson()
        {
            // Entries are stored already quoted, so Build joins them straight into the array. Any
            // read error is swallowed and whatever was gathered before it is returned.
            List<string> keys = new List<string>();
            try
            {
                string path = Paths.Defs("poll-tiers.txt");
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string k = line.Trim();
                        // Blank lines and lines starting with # are skipped.
                        if (k.Length == 0 || k.StartsWith("#")) continue;
                        keys.Add(Json.Str(k));
                    }
            }
            catch { }
            return keys.ToArray();
        }

        public static string Build(Engine engine, Settings settings)
        {
            StringBuilder j = new StringBuilder();
            j.Append("{\n");
            j.Append("  \"spec_version\": 2,\n");
            j.Append("  \"machine\": ").Append(Json.Str(Environment.MachineName)).Append(",\n");
            j.Append("  \"app\": \"RPM Tuner Log\",\n");
            j.Append("  \"platform\": ").Append(Json.Str("windows/.net" + Environment.Version)).Append(",\n");
            j.Append("  \"generated\": ").Append(Json.Str(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))).Append(",\n");
            j.Append("  \"ssm2\": {\n");
            // The constants fit in a byte, so they convert to Hex's byte parameter and print as
            // quoted strings such as "0xAA".
            j.Append("    \"init_opcode\": ").Append(Hex(0xAA)).Append(",\n");
            j.Append("    \"init_reply\": ").Append(Hex(0xEA)).Append(",\n");
            j.Append("    \"read_opcode\": ").Append(Hex(0xA8)).Append(",\n");
            j.Append("    \"read_reply\": ").Append(Hex(0xE8)).Append(",\n");
            j.Append("    \"max_addresses_per_request\": ").Append(64).Append(",\n");
            j.Append("    \"can_bitmap_offset\": 1,\n");
            j.Append("    \"request_payload_bytes\": \"2 + 3*addresses\"\n");
            j.Append("  },\n");
            j.Append("  \"parameters\": [\n");
            List<string> rows = new List<string>();
            // Doubled braces print as literal braces. The address is padded to six hex digits, so
            // 0x150 prints as "0x000150".
            foreach (ParamDef p in ParamSet.All)
                rows.Add(string.Format(CultureInfo.InvariantCulture,
                    "    {{\"key\": {0}, \"label\": {1}, \"units\": {2}, \"address\": \"0x{3:X6}\", \"length\": {4}, \"float\": {5}, \"byte_index\": {6}, \"bit\": {7}, \"expr\": {8}}}",
                    Json.Str(p.Key), Json.Str(p.Label), Json.Str(p.Units), p.Address, p.Length,
                    p.Kind == 1 ? "true" : "false", p.ByteIndex, p.Bit, Json.Str(p.Expr)));
            j.Append(string.Join(",\n", rows.ToArray())).Append("\n  ],\n");
            j.Append("  \"derived\": [\n");
            rows.Clear();
            foreach (DerivedDef d in Params.Derived)
                rows.Add(string.Format("    {{\"key\": {0}, \"label\": {1}, \"units\": {2}, \"expr\": {3}}}",
                    Json.Str(d.Key), Json.Str(d.Label), Json.Str(d.Units), Json.Str(d.Expr)));
            j.Append(string.Join(",\n", rows.ToArray())).Append("\n  ],\n");
            j.Append("  \"aux\": [\n");
            rows.Clear();
            foreach (AuxChannel ch in AuxDefs.Current)
                rows.Add("    {\"key\": " + Json.Str(ch.Key) + ", \"label\": " + Json.Str(ch.Label) +
                         ", \"units\": " + Json.Str(ch.Units) + ", \"word\": " + ch.Word +
                         ", \"lo\": " + Num(ch.Lo) + ", \"hi\": " + Num(ch.Hi) + "}");
            j.Append(string.Join(",\n", rows.ToArray())).Append("\n  ],\n");
            j.Append("  \"log_header\": [\n");       // the CSV's own column names, in order
            rows.Clear();
            // With no engine, LogSet.Written gets null in place of the engine's log columns.
            foreach (string h in LogSet.Header(LogSet.Written(LogSet.Available(engine), engine == null ? null : engine.LogColumns)))
                rows.Add("    " + Json.Str(h));
            j.Append(string.Join(",\n", rows.ToArray())).Append("\n  ],\n");
            j.Append("  \"gears\": {\n");
            j.Append("    \"final\": ").Append(Num(Gear.Final)).Append(",\n");
            j.Append("    \"circumference_m\": ").Append(Num(Gear.CircumferenceM)).Append(",\n");
            j.Append("    \"ratios\": [");
            rows.Clear();
            foreach (double r in Gear.Ratios) rows.Add(Num(r));
            j.Append(string.Join(", ", rows.ToArray())).Append("],\n");
            // These two values are written as literals here, not read from Gear.
            j.Append("    \"tolerance\": ").Append(Num(1.12)).Append(",\n");
            j.Append("    \"must_beat_runner_up\": ").Append(Num(2)).Append("\n");
            j.Append("  },\n");
            j.Append("  \"danger_rules\": [\n");
            rows.Clear();
            // A null engine or null rule list gives an empty danger_rules array.
            List<DangerRule> watch = engine != null && engine.Rules != null ? engine.Rules : new List<DangerRule>();
            foreach (DangerRule r in watch)
            {
                StringBuilder rule = new StringBuilder();
                // Each rule becomes one line of text, e.g. "boost > 20 if rpm > 3000", with one "
                // if ..." clause per condition.
                rule.Append(r.Key).Append(' ').Append(r.Op).Append(' ').Append(Num(r.Threshold));
                foreach (DangerRule.Cond c in r.Ifs)
                    rule.Append(" if ").Append(c.Key).Append(' ').Append(c.Op).Append(' ').Append(Num(c.Threshold));
                rows.Add("    " + Json.Str(rule.ToString()));
            }
            // Sorting the strings makes the output independent of the order the rules were written
            // in.
            rows.Sort();                        // same watch set = byte-identical, whatever the order written
            j.Append(string.Join(",\n", rows.ToArray())).Append("\n  ],\n");
            j.Append("  \"polling\": {\n");
            // With no engine, the defaults are 25 Hz and 4.
            j.Append("    \"target_hz\": ").Append(engine != null ? engine.TargetHz : 25).Append(",\n");
            j.Append("    \"slow_every\": ").Append(engine != null ? engine.SlowEvery : 4).Append(",\n");
            j.Append("    \"slow_channels\": [")             // the committed slow tier
                .Append(string.Join(", ", SlowTierJson())).Append("]\n");
            j.Append("  },\n");
            j.Append("  \"brain\": null,\n");
            j.Append("  \"behaviour\": {\n");
            j.Append("    \"perf_min_throttle\": ").Append(Num(engine != null && engine.Perf != null ? engine.Perf.MinThrottle : 75)).Append(",\n");
            j.Append("    \"perf_launch_window_s\": ").Append(Num(1.5)).Append(",\n");
            j.Append("    \"perf_rollout_ft\": ").Append(Num(engine != null && engine.Perf != null ? engine.Perf.RolloutFt : 0)).Append(",\n");
            j.Append("    \"sim_writes_its_own_files\": true,\n");
            j.Append("    \"wideband_simulated_only_under_sim\": true,\n");
            {
                StringBuilder kinds = new StringBuilder("[");
                // The builder starts as "[", so a length above 1 means an item is already in and a
                // separator is needed.
                foreach (WidebandKind k in WidebandKind.All) { if (kinds.Length > 1) kinds.Append(", "); kinds.Append(Json.Str(k.Key)); }
                // "can" is always added after the catalogued wideband kinds.
                kinds.Append(", ").Append(Json.Str("can")).Append("]");
                StringBuilder cans = new StringBuilder("[");
                foreach (CanFormat c in CanFormat.All) { if (cans.Length > 1) cans.Append(", "); cans.Append(Json.Str(c.Key)); }
                cans.Append("]");
                j.Append("    \"wideband_kinds\": ").Append(kinds).Append(",\n");
                j.Append("    \"wideband_can_formats\": ").Append(cans).Append(",\n");
                j.Append("    \"startup_intro_overlaps_dashboard\": true,\n");
                j.Append("    \"tune_section\": ").Append("false").Append(",\n");
                j.Append("    \"rom_export_file_only\": true,\n");
                j.Append("    \"can_capture_listen_only\": true,\n");
                j.Append("    \"replay_never_records\": true,\n");
                j.Append("    \"replay_folds_every_crossed_row\": true,\n");
                j.Append("    \"odd_replies_marked_not_discarded\": true,\n");
                j.Append("    \"web_dashboard_loopback_unless_lan\": true,\n");
                j.Append("    \"main_board_shows_logged_channels\": true,\n");
                j.Append("    \"log_header_order\": \"time-then-ordinal-by-heading\",\n");
                j.Append("    \"density_altitude\": \"nws-station-only\",\n");
                j.Append("    \"aux_rule_conditions_held_over_gauge_lag_s\": ").Append(Num(AuxDefs.LagSeconds)).Append(",\n");
                j.Append("    \"gps_frame_heads_speed_from_position\": true,\n");
                // The setting is trimmed and written unquoted, so its text becomes the JSON number
                // directly; without settings, or when the setting is missing, it is 10.
                j.Append("    \"gps_rate_hz\": ").Append(settings == null ? "10" : settings.Get("dragy_hz", "10").Trim()).Append("\n");
            }
            j.Append("  },\n");
            // A missing or empty address gives "sidrive": null. Otherwise the address is
            // uppercased behind 0x, and each mode value defaults to 0.
            string sd = settings == null ? null : settings.Get("sidrive_address", null);
            j.Append("  \"sidrive\": ");
            if (string.IsNullOrEmpty(sd)) j.Append("null,\n");
            else
            {
                j.Append("{\"address\": ").Append(Json.Str("0x" + sd.ToUpperInvariant()));
                j.Append(", \"I\": ").Append(settings.GetInt("sidrive_i", 0));
                j.Append(", \"S\": ").Append(settings.GetInt("sidrive_s", 0));
                j.Append(", \"S#\": ").Append(settings.GetInt("sidrive_sharp", 0)).Append("},\n");
            }
            j.Append("  \"skin\": {\n");                 // the panel colours, as 6-digit hex
            // Rgb writes only R, G and B, so alpha is dropped.
            j.Append("    \"bg\": ").Append(Json.Str(Rgb(Skin.Bg))).Append(",\n");
            j.Append("    \"panel\": ").Append(Json.Str(Rgb(Skin.Panel))).Append(",\n");
            j.Append("    \"line\": ").Append(Json.Str(Rgb(Skin.Line))).Append(",\n");
            j.Append("    \"text\": ").Append(Json.Str(Rgb(Skin.Text))).Append(",\n");
            j.Append("    \"dim\": ").Append(Json.Str(Rgb(Skin.Dim))).Append(",\n");
            j.Append("    \"bad\": ").Append(Json.Str(Rgb(Skin.Bad))).Append(",\n");
            j.Append("    \"cyan\": ").Append(Json.Str(Rgb(Skin.Cyan))).Append(",\n");
            j.Append("    \"pink\": ").Append(Json.Str(Rgb(Skin.Pink))).Append("\n");
            j.Append("  },\n");
            j.Append("  \"pink_channels\": [");
            rows.Clear();
            // The dashboard's watch keys, written as a JSON string array.
            foreach (string k in DashForm.WatchKeys) rows.Add(Json.Str(k));
            j.Append(string.Join(", ", rows.ToArray())).Append("]\n");
            j.Append("}\n");
            return j.ToString();
        }

        static string Hex(byte v) { return "\"0x" + v.ToString("X2") + "\""; }
        /// <summary>
        /// Up to five decimals with trailing zeros dropped: 2 gives "2", 1.12 gives "1.12",
        /// 3.1234567 gives "3.12346".
        /// </summary>
        static string Num(double v) { return v.ToString("0.#####", CultureInfo.InvariantCulture); }
        static string Rgb(Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B); }

        /// <summary>
        /// Returns 0 on success and 1 when the file cannot be written. Build runs outside the try,
        /// so an error while building propagates instead of being reported.
        /// </summary>
        public static int Write(Engine engine, Settings settings, string path, Action<string> say)
        {
            string text = Build(engine, settings);
            try
            {
                // GetFullPath resolves a bare file name against the current directory, so there is
                // always a folder to create.
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(path, text, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                say("could not write " + path + ": " + e.Message);
                return 1;
            }
            say("spec written: " + path);
            say("Drop it beside the other machine's and run tools\\compare-spec.py over the pair.");
            return 0;
        }
    }
}
