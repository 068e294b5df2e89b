/*
 * A WinForms control that draws a performance readout: a road-speed panel with its source and
 * state, a header line with density-altitude notes, and a grid of result cards. Refresh copies a
 * snapshot from the engine's PerfMeter into private fields and calls Invalidate, and OnPaint draws
 * only from those fields, so painting never reads the meter directly. The two public buttons are
 * child controls kept at the top right by Place whenever the control is resized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendeRio
{
    internal class PerfView : Control
    {
        private readonly Engine _engine;
        /// <summary>
        /// The fonts belong to this control and are released in Dispose.
        /// </summary>
        private readonly Font _speedFont = new Font("Consolas", 54, FontStyle.Bold);
        private readonly Font _unitFont = new Font("Segoe UI", 13f);
        private readonly Font _statusFont = new Font("Segoe UI", 12f);
        private readonly Font _capFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        private readonly Font _valFont = new Font("Consolas", 27f, FontStyle.Bold);
        private readonly Font _bestFont = new Font("Segoe UI", 9f);
        private readonly Font _headFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        private PerfRun _last;
        /// <summary>
        /// Best values for the standing-start metrics, keyed by metric key; rolling bests are held
        /// separately in _rollBest.
        /// </summary>
        private Dictionary<string, double> _best = new Dictionary<string, double>();
        private double _mph;
        private bool _running;
        private string _status = "";
        private string _source = "-";
        private string _air = "";
        public readonly BigButton Discard = new BigButton();
        public readonly BigButton ResetBests = new BigButton();
        /// <summary>
        /// Parallel arrays filled together by SnapshotRolls; OnPaint loops over _rollLabels.Length
        /// and indexes the other two with the same index, so they must be at least as long.
        /// </summary>
        private string[] _rollLabels = new string[0];
        private double[] _rollLast = new double[0];
        private double[] _rollBest = new double[0];

        public PerfView(Engine engine)
        {
            _engine = engine;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Skin.Bg;
            Discard.Caption = "DISCARD RUN";
            ResetBests.Caption = "RESET BESTS";
            Controls.Add(Discard);
            Controls.Add(ResetBests);
            Resize += delegate { Place(); };
            Place();
        }

        private void Place()
        {
            int pad = Skin.S(12);
            int w = Skin.S(190);
            int h = Skin.S(48);
            // Buttons are right-aligned but clamped to pad so they never start left of the edge;
            // at a scale where Skin.S returns its argument and Width is 800, ResetBests starts at
            // x 584 and Discard at 384.
            ResetBests.SetBounds(Math.Max(pad, Width - pad - w - Skin.S(14)), pad + Skin.S(16), w, h);
            Discard.SetBounds(Math.Max(pad, ResetBests.Left - w - Skin.S(10)), pad + Skin.S(16), w, h);
        }

        /// <summary>
        /// Called with the latest sample, or null when there is none; a null sample blanks the
        /// speed, source and air text, but the meter's runs and bests still come through.
        /// </summary>
        public void Refresh(Sample s)
        {
            PerfMeter m = _engine.Perf;
            // With no meter the method returns without invalidating, so the view keeps showing
            // whatever the last successful call stored.
            if (m == null)
                return;
            m.Snapshot(out _last, out _best, out _mph, out _running, out _status);
            if (s == null)
                _mph = double.NaN;
            m.SnapshotRolls(out _rollLabels, out _rollLast, out _rollBest);

            // where the speed comes from, spelled out so it is never a mystery
            IGpsSource gps = _engine.Gps;
            string rate = gps != null && gps.Hz > 0 ? string.Format(", {0:0} Hz", gps.Hz) : "";
            string src = m.FeedSource;
            // Any FeedSource other than "ECU" or "GPS from position" is labelled as receiver
            // speed; the Hz suffix is added only when a GPS source reports a positive rate.
            _source = s == null || src == null ? "-"
                : src == "ECU" ? "ECU road speed, whole km/h"
                : src == "GPS from position" ? "GPS from position" + rate
                : "GPS receiver speed" + rate;
            double da;
            // Air text appears only when the sample carries a "da" value.
            _air = s != null && s.Values.TryGetValue("da", out da)
                ? "AIR NOW  DA " + DaText(da, s.DaSource) : "";
            Invalidate();
        }

        // a whole number and a source tag
        public static string DaText(double da, string source)
        {
            if (double.IsNaN(da))
                return "-";
            // For example DaText(1234.6, "gps") gives "1,235 FT (GPS)"; an empty or null source
            // drops the bracket.
            return Math.Round(da).ToString("#,0") + " FT"
                + (string.IsNullOrEmpty(source) ? "" : " (" + source.ToUpperInvariant() + ")");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(Skin.Bg);
            int pad = Skin.S(12);

            // the speed first, biggest - a number you glance down at mid-pull
            int topH = Skin.S(132);
            Rectangle spd = new Rectangle(pad, pad, Math.Max(10, Width - 2 * pad), topH);
            using (SolidBrush b = new SolidBrush(Skin.Panel))
                g.FillRectangle(b, spd);
            // While a run is active the border and accent bar turn cyan and the border is drawn
            // thicker.
            using (Pen p = new Pen(_running ? Skin.Cyan : Skin.Line, Skin.S(_running ? 2 : 1)))
                g.DrawRectangle(p, spd);
            using (SolidBrush b = new SolidBrush(_running ? Skin.Cyan : Skin.Dim))
                g.FillRectangle(b, spd.X, spd.Y, Skin.S(46), Skin.S(3));
            using (SolidBrush txt = new SolidBrush(Skin.Text), dim = new SolidBrush(Skin.Dim),
                      cyan = new SolidBrush(Skin.Cyan))
            {
                g.DrawString("ROAD SPEED", _capFont, cyan, spd.X + Skin.S(14), spd.Y + Skin.S(12));
                string num = double.IsNaN(_mph) ? "-" : Math.Round(_mph).ToString("0");
                SizeF ns = g.MeasureString(num, _speedFont);
                g.DrawString(num, _speedFont, txt, spd.X + Skin.S(14), spd.Y + Skin.S(32));
                // The unit is placed just past the measured width of the number, so it follows the
                // digits as the speed grows or shrinks.
                g.DrawString("mph", _unitFont, dim, spd.X + Skin.S(18) + ns.Width, spd.Y + Skin.S(78));
                float sx = spd.X + Skin.S(210);
                g.DrawString("SOURCE", _capFont, cyan, sx, spd.Y + Skin.S(12));
                // GPS-derived sources are drawn in full text colour, while the ECU label and "-"
                // are dimmed.
                g.DrawString(_source, _statusFont, _source.StartsWith("GPS") ? txt : dim, sx, spd.Y + Skin.S(32));
                g.DrawString("STATE", _capFont, cyan, sx, spd.Y + Skin.S(70));
                g.DrawString(_status ?? "", _statusFont, _running ? cyan : dim, sx, spd.Y + Skin.S(90));
            }
            int metricsTop = spd.Bottom + Skin.S(32);

            List<KeyValuePair<string, string[]>> rows = new List<KeyValuePair<string, string[]>>();
            // Fixed metrics come first, then one card per rolling interval; that order is the
            // order the grid fills, left to right then down.
            foreach (PerfMetric mtr in PerfMeter.Metrics)
                rows.Add(Card(mtr.Key, mtr.Label, mtr.Units, mtr.Of(_last), Get(mtr.Key)));
            for (int i = 0; i < _rollLabels.Length; i++)
                rows.Add(Card("roll" + i, _rollLabels[i], "s", _rollLast[i], _rollBest[i]));

            // Column count is how many S(240)-wide tiles fit, clamped to 2 through 5; at unit
            // scale with Width 1000 that is 976 / 240 = 4 columns, each (976 - 30) / 4 = 236
            // pixels wide.
            int cols = Math.Max(2, Math.Min(5, (Width - 2 * pad) / Skin.S(240)));
            int gap = Skin.S(10);
            int tileW = (Width - 2 * pad - gap * (cols - 1)) / Math.Max(1, cols);
            int tileH = Skin.S(118);
            using (SolidBrush dim = new SolidBrush(Skin.Dim))
            {
                g.DrawString("STANDING START   /   ROLLING        LAST RUN, WITH THE BEST EVER BENEATH IT",
                    _headFont, dim, pad + Skin.S(2), metricsTop - Skin.S(22));
                string airTxt = _air;
                if (_last != null)
                    airTxt += (airTxt.Length > 0 ? "      " : "") + "LAST RUN BY " + (_last.Source ?? "?").ToUpperInvariant()
                        + (double.IsNaN(_last.DaFt) ? "" : " AT DA " + DaText(_last.DaFt, _last.DaSource));
                if (airTxt.Length > 0)
                {
                    SizeF lw = g.MeasureString("STANDING START   /   ROLLING        LAST RUN, WITH THE BEST EVER BENEATH IT", _headFont);
                    SizeF aw = g.MeasureString(airTxt, _headFont);
                    float ax = Width - pad - aw.Width;
                    // The air text is right-aligned and drawn only when it clears the left heading
                    // by S(20); on a narrow control it is silently skipped rather than
                    // overlapping.
                    if (ax > pad + lw.Width + Skin.S(20))
                        using (SolidBrush cyan = new SolidBrush(Skin.Cyan))
                            g.DrawString(airTxt, _headFont, cyan, ax, metricsTop - Skin.S(22));
                }
            }

            for (int i = 0; i < rows.Count; i++)
            {
                int col = i % cols;
                int row = i / cols;
                // Rows continue downward without limit; cards that fall below the control's height
                // are simply clipped.
                Rectangle r = new Rectangle(pad + col * (tileW + gap), metricsTop + row * (tileH + gap), tileW, tileH);
                DrawCard(g, r, rows[i].Value);
            }
        }

        private double Get(string key)
        {
            double v;
            // A metric with no recorded best reads as NaN, which Card and Fmt pass through as an
            // empty best.
            return _best.TryGetValue(key, out v) ? v : double.NaN;
        }

        private static KeyValuePair<string, string[]> Card(string key, string caption, string units, double last, double best)
        {
            // The card is packed as caption, formatted last, formatted best, units, and a flag
            // that is "1" when last and best are both present and within 0.0005, meaning the last
            // run equals the best.
            return new KeyValuePair<string, string[]>(key, new string[]
            {
                caption,
                PerfMeter.Fmt(last, units),
                PerfMeter.Fmt(best, units),
                units,
                (!double.IsNaN(last) && !double.IsNaN(best) && Math.Abs(last - best) < 0.0005) ? "1" : "0"
            });
        }

        // caption / LAST value / best
        private void DrawCard(Graphics g, Rectangle r, string[] c)
        {
            // A card whose last run matches the best gets a cyan, thicker border and cyan accent
            // and caption.
            bool beaten = c[4] == "1";
            using (SolidBrush b = new SolidBrush(Skin.Panel))
                g.FillRectangle(b, r);
            using (Pen p = new Pen(beaten ? Skin.Cyan : Skin.Line, Skin.S(beaten ? 2 : 1)))
                g.DrawRectangle(p, r);
            using (SolidBrush b = new SolidBrush(beaten ? Skin.Cyan : Skin.Dim))
                g.FillRectangle(b, r.X, r.Y, Skin.S(28), Skin.S(3));
            int pad = Skin.S(12);
            using (SolidBrush cy = new SolidBrush(beaten ? Skin.Cyan : Skin.Dim),
                      bright = new SolidBrush(c[1] == "-" ? Skin.Dim : Skin.Text),
                      dim = new SolidBrush(Skin.Dim))
            {
                using (StringFormat sf = new StringFormat())
                {
                    sf.Trimming = StringTrimming.EllipsisCharacter;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    // The caption is clipped to one line with an ellipsis so long labels cannot
                    // push into the value below.
                    g.DrawString(c[0].ToUpperInvariant(), _capFont, cy,
                        new RectangleF(r.X + pad, r.Y + Skin.S(10), r.Width - pad * 2, _capFont.Height + Skin.S(2)), sf);
                }
                SizeF lv = g.MeasureString(c[1], _valFont);
                g.DrawString(c[1], _valFont, bright, r.X + pad, r.Y + Skin.S(32));
                g.DrawString(c[3], _bestFont, dim,
                    r.X + pad + lv.Width + Skin.S(3), r.Y + Skin.S(52));
                // The best line sits a fixed distance from the card's bottom, so its position
                // depends on tileH rather than on the value's height.
                g.DrawString("best  " + c[2] + " " + c[3], _bestFont, dim, r.X + pad, r.Bottom - Skin.S(26));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The fonts are disposed only on an explicit dispose, not from the finalizer path.
            if (disposing)
            {
                _speedFont.Dispose();
                _unitFont.Dispose();
                _statusFont.Dispose();
                _capFont.Dispose();
                _valFont.Dispose();
                _bestFont.Dispose();
                _headFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
