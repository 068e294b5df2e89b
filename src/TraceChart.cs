/*
 * Draws a line chart over one time axis. Set stores a time array, fitted Trace objects and an
 * optional knock array, and Say stores a message instead; both only keep the data and ask for a
 * repaint. OnPaint computes the plot rectangle and the time span, then draws the grid and axis
 * numbers, the traces, the knock ticks and a one-row key, in that order. X, Y and Draw read the
 * rectangle and span that OnPaint has just stored, so they only give sensible positions during a
 * paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace ZendeRio
{
    /// <summary>One shared time axis, up to six traces, and a knock mark on the bottom edge for every
    /// sample with a negative knock value. Each trace is drawn on a scale of its own, and the key above
    /// the chart gives its name, its range, its units, and how many samples went off the scale.</summary>
    public class TraceChart : Control
    {
        public const int MaxTraces = 6;

        /// <summary>One trace, fitted.</summary>
        public class Trace
        {
            public readonly string Name, Units;
            public readonly double[] V;
            public readonly double Lo, Hi;
            public readonly int Outside;

            public Trace(string name, string units, double[] v, double lo, double hi)
            {
                Name = name; Units = units; V = v; Lo = lo; Hi = hi;
                // Outside is counted once here from the same values and range, so each repaint
                // reuses it in the key.
                Outside = TraceScale.Outside(v, lo, hi);
            }
        }

        /// <summary>
        /// Indexed by trace position modulo its length, so the first trace is cyan and the second
        /// pink, matching the left and right axis numbers; a seventh trace would reuse the first
        /// colour.
        /// </summary>
        static readonly Color[] Palette = {
            ColorTranslator.FromHtml("#46E6E0"),   // cyan
            ColorTranslator.FromHtml("#FF65BC"),   // pink
            ColorTranslator.FromHtml("#F0F7FF"),   // white
            ColorTranslator.FromHtml("#FFC857"),   // amber
            ColorTranslator.FromHtml("#7BE07B"),   // green
            ColorTranslator.FromHtml("#B69CFF")    // lilac
        };

        double[] _t;
        double[] _knock;
        List<Trace> _traces = new List<Trace>();
        /// <summary>
        /// Set at the start of each paint and read by X, Y and Draw; _t1 is kept above _t0 so X
        /// does not divide by zero.
        /// </summary>
        Rectangle _plot;
        double _t0, _t1;
        string _say = "";
        readonly Font _font = new Font("Segoe UI", 8f, FontStyle.Bold);

        public TraceChart()
        {
            // Repaints on every resize because the plot rectangle is worked out from the control's
            // size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// The trace list is copied, but the time and knock arrays are kept as given; times, trace
        /// values and knock values are matched index by index.
        /// </summary>
        public void Set(double[] t, IList<Trace> traces, double[] knock)
        { _t = t; _knock = knock; _traces = new List<Trace>(traces); _say = ""; Invalidate(); }

        /// <summary>Say why there is nothing to plot, instead of the axes with nothing on them.</summary>
        public void Say(string why) { _say = why ?? ""; _t = null; _knock = null; _traces = new List<Trace>(); Invalidate(); }

        public string Saying { get { return _say; } }
        public IList<Trace> Traces { get { return _traces; } }

        /// <summary>
        /// Linear map of the span onto the plot width: with a span of 0 to 40 s and a plot 500 wide
        /// starting at 58, t = 10 lands at 58 + 10/40 * 500 = 183.
        /// </summary>
        float X(double t) { return (float)(_plot.Left + (t - _t0) / (_t1 - _t0) * _plot.Width); }

        /// <summary>Where a value fits in a trace's own range; NaN for a value outside that range.</summary>
        float Y(double v, double lo, double hi)
        {
            // f is the value's fraction of the range: with lo 0 and hi 8000, v 2000 gives 0.25, a
            // quarter of the way up; v 9000 gives 1.125 and so NaN. When hi equals lo, every value
            // comes out NaN.
            double f = (v - lo) / (hi - lo);
            return f < 0 || f > 1 ? float.NaN : (float)(_plot.Bottom - f * _plot.Height);
        }

        /// <summary>
        /// Returns the first listed step in seconds at or above raw, else 1200. OnPaint passes an
        /// eighth of the span, so a 100 s pull gives raw 12.5 and a step of 15.
        /// </summary>
        static double NiceStep(double raw)
        {
            foreach (double step in new double[] { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600 })
                if (step >= raw) return step;
            return 1200;
        }

        /// <summary>Whole numbers with grouping from 100 up, otherwise up to two places.</summary>
        static string Num(double v) { return v.ToString(Math.Abs(v) >= 100 ? "#,0" : "0.##", CultureInfo.InvariantCulture); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Skin.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The margins leave room for the left and right axis numbers, the key along the top
            // and the time labels below; each dimension is kept at 10 or more.
            _plot = new Rectangle(Skin.S(58), Skin.S(30), Math.Max(10, Width - Skin.S(58) - Skin.S(70)),
                                  Math.Max(10, Height - Skin.S(30) - Skin.S(26)));

            using (SolidBrush tb = new SolidBrush(Skin.Dim))
            {
                // A message from Say comes first, then too few times, then no traces; each case
                // draws only its text and returns before the grid.
                if (_say.Length > 0) { g.DrawString(_say, _font, tb, new RectangleF(_plot.Left, _plot.Top, _plot.Width, _plot.Height)); return; }
                if (_t == null || _t.Length < 2) { g.DrawString("NOTHING TO DRAW", _font, tb, _plot.Left, _plot.Top); return; }
                if (_traces.Count == 0)   { g.DrawString("NO TRACES TO DRAW - TRACES, BELOW, PICKS THEM", _font, tb, _plot.Left, _plot.Top); return; }

                _t0 = _t[0]; _t1 = _t[_t.Length - 1];
                // A single time or falling times leave no span, so the span becomes one second.
                if (!(_t1 > _t0)) _t1 = _t0 + 1;

                using (Pen grid = new Pen(Skin.Line))
                {
                    // Five quiet gridlines; the left carries the first trace's numbers, the right
                    // the second's - one in the cyan it is drawn in, one in the pink.
                    for (int i = 0; i <= 4; i++)
                    {
                        float y = _plot.Bottom - i * _plot.Height / 4f;
                        g.DrawLine(grid, _plot.Left, y, _plot.Right, y);
                        for (int side = 0; side < 2 && side < _traces.Count; side++)
                        {
                            Trace tr = _traces[side];
                            // Labels go up in quarters of the range: a 0 to 8000 trace reads 0,
                            // 2,000, 4,000, 6,000 and 8,000 from the bottom.
                            string num = Num(tr.Lo + i * (tr.Hi - tr.Lo) / 4);
                            using (SolidBrush sb = new SolidBrush(Palette[side % Palette.Length]))
                                g.DrawString(num, _font, sb, side == 0 ? Skin.S(4) : _plot.Right + Skin.S(6), y - Skin.S(8));
                        }
                    }

                    double step = NiceStep((_t1 - _t0) / 8.0);
                    // Starts at the first multiple of step at or after _t0, so a pull from 3.2 s
                    // with a step of 5 gets lines at 5, 10 and so on.
                    for (double x = Math.Ceiling(_t0 / step) * step; x <= _t1; x += step)
                    {
                        float xx = X(x);
                        g.DrawLine(grid, xx, _plot.Top, xx, _plot.Bottom);
                        g.DrawString(x.ToString("0", CultureInfo.InvariantCulture) + " s", _font, tb, xx - Skin.S(10), _plot.Bottom + Skin.S(6));
                    }
                }

                // Last to first, so the first traces lie over the others.
                for (int i = _traces.Count - 1; i >= 0; i--)
                    Draw(g, _traces[i], Palette[i % Palette.Length], Skin.S(i < 2 ? 2 : 1));

                // Knock ticks come after the traces so they lie on top of them, and they only go
                // as far as both the knock and time arrays reach.
                if (_knock != null)
                    using (Pen pen = new Pen(Skin.Bad, Skin.S(2)))
                        for (int i = 0; i < _knock.Length && i < _t.Length; i++)
                            if (_knock[i] < 0)
                            {
                                float x = X(_t[i]);
                                g.DrawLine(pen, x, _plot.Bottom - Skin.S(14), x, _plot.Bottom);
                            }

                // Each key entry starts after the measured width of the one before it, plus a gap.
                float lx = _plot.Left, ly = Skin.S(6);
                for (int i = 0; i < _traces.Count; i++)
                {
                    Trace tr = _traces[i];
                    string item = tr.Name.ToUpperInvariant() + "  " + Num(tr.Lo) + " to " + Num(tr.Hi) +
                                  (tr.Units.Length > 0 ? " " + tr.Units : "") +
                                  (tr.Outside > 0 ? "  (" + tr.Outside.ToString("#,0", CultureInfo.InvariantCulture) + " OFF THE SCALE, MARKED AT ITS EDGE)" : "");
                    using (SolidBrush sb = new SolidBrush(Palette[i % Palette.Length]))
                        g.DrawString(item, _font, sb, lx, ly);
                    lx += g.MeasureString(item, _font).Width + Skin.S(16);
                }
                // The KNOCK entry appears whenever a knock array was given, even if none of its
                // values is negative.
                if (_knock != null)
                    using (SolidBrush sb = new SolidBrush(Skin.Bad))
                        g.DrawString("KNOCK", _font, sb, lx, ly);
            }
        }

        /// <summary>
        /// Collects in-range points into a run and draws each run as one polyline when a sample
        /// breaks it, so no line crosses a gap. A NaN value or time only ends the run; a real value
        /// outside Lo..Hi also gets a filled triangle on the edge it passed.
        /// </summary>
        void Draw(Graphics g, Trace tr, Color c, int width)
        {
            double[] v = tr.V;
            if (v == null) return;
            List<PointF> pts = new List<PointF>();

            using (Pen pen = new Pen(c, width))
            using (SolidBrush sb = new SolidBrush(c))
            {
                pen.LineJoin = LineJoin.Round;
                int tri = Skin.S(5);

                for (int i = 0; i < v.Length && i < _t.Length; i++)
                {
                    float y = double.IsNaN(v[i]) || double.IsNaN(_t[i]) ? float.NaN : Y(v[i], tr.Lo, tr.Hi);
                    if (float.IsNaN(y))
                    {
                        // DrawLines needs two or more points, so a run of one point is dropped.
                        if (pts.Count > 1) g.DrawLines(pen, pts.ToArray());
                        pts.Clear();
                        if (!double.IsNaN(v[i]) && !double.IsNaN(_t[i]))
                        {
                            float x = X(_t[i]);
                            // Above Hi, the triangle sits on the top edge with its base below;
                            // otherwise it sits on the bottom edge with its base above.
                            bool lo = v[i] > tr.Hi;
                            float e = lo ? _plot.Top : _plot.Bottom;
                            g.FillPolygon(sb, new PointF[] { new PointF(x - tri, e + (lo ? tri : -tri)), new PointF(x + tri, e + (lo ? tri : -tri)), new PointF(x, e) });
                        }
                    }
                    else pts.Add(new PointF(X(_t[i]), y));
                }
                // Draws the run still open after the last sample.
                if (pts.Count > 1) g.DrawLines(pen, pts.ToArray());
            }
        }
        /// <summary>
        /// The control owns _font and disposes it along with itself.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _font.Dispose(); base.Dispose(disposing); }
    }
}
