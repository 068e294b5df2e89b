/*
 * Paints the header strip: a gradient disc crossed by stripes, an "RPM" wordmark with a spaced
 * subtitle, a tagline, the version text and a cyan-to-pink rule along the bottom. CarName feeds
 * the tagline unless the control was built in simulator mode, and changing it repaints only when
 * the normalised name differs. Every size and position is written at 96 dpi and passed through
 * Skin.S.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendeRio {
    /// <summary>
    /// The strip across the top of the window: the logo, a tagline with the car name (or the simulator
    /// notice), the app version, and a gradient rule along the bottom edge.
    /// </summary>
    class Masthead : Control {
        public const string DefaultCarName = "WRX STI";

        string _carName = DefaultCarName;
        public string CarName {
            get { return _carName; }
            set {
                // A null, empty or whitespace-only name falls back to the default; any other name
                // is trimmed, so "  Golf R " is stored as "Golf R".
                string s = string.IsNullOrEmpty(value) || value.Trim().Length == 0 ? DefaultCarName : value.Trim();
                // An unchanged name returns here and causes no repaint.
                if (s == _carName) return;
                _carName = s;
                Invalidate();
            }
        }

        readonly bool _sim;
        readonly string _version = AppVersion.Text;   // drawn under the tagline

        public string Tagline { get { return _sim ? "SIMULATOR   /   NO VEHICLE" : _carName.ToUpperInvariant() + "   /   PERFORMANCE LOGGER"; } }
        public Masthead(bool sim) {
            _sim = sim;
            // ResizeRedraw matters because the tagline box, version line and bottom rule are all
            // sized from Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Skin.Bg);
            int size = Skin.S(42), pad = Skin.S(18), top = Skin.S(9);
            using (var dot = new LinearGradientBrush(new Rectangle(pad, top, size, size),
                       Color.FromArgb(255, 191, 125), Skin.Pink, 90f))
                g.FillEllipse(dot, pad, top, size, size);
            using (var hot = new Pen(Skin.Bg, Skin.S(3))) {                 // stripes across the dot
                // With y at 22, 28, 34 and 40 (scaled), four lines cross the lower half of the 42
                // px disc; they are drawn in the background colour, so they read as gaps.
                for (int y = 22; y < 43; y += 6)
                    g.DrawLine(hot, pad, top + Skin.S(y), pad + size, top + Skin.S(y));
            }
            using (var big = new Font("Segoe UI", 23f, FontStyle.Bold | FontStyle.Italic))
            using (var small = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (var text = new SolidBrush(Skin.Text))
            using (var cyan = new SolidBrush(Skin.Cyan)) {
                g.DrawString("RPM", big, text, Skin.S(70), Skin.S(1));
                g.DrawString("T U N E R   /   L O G", small, cyan, Skin.S(74), Skin.S(39));
            }
            using (var tag = new Font("Segoe UI", 9f, FontStyle.Bold))
            using (var b = new SolidBrush(_sim ? Skin.Pink : Skin.Dim))
            using (var f = new StringFormat()) {
                f.Alignment = StringAlignment.Near; f.LineAlignment = StringAlignment.Center;
                // The tagline box starts 290 px in and stops 10 px short of the right edge;
                // Math.Max keeps its width at least 1 when the control is narrow.
                g.DrawString(Tagline, tag, b, new RectangleF(Skin.S(290), 0, Math.Max(1, Width - Skin.S(300)), Height), f);
                // NoWrap is set only after the tagline is drawn, so the tagline may wrap but the
                // version line stays on one line.
                f.FormatFlags = StringFormatFlags.NoWrap;
                using (var norm = new Font("Segoe UI", 7.5f))
                using (var dim = new SolidBrush(Skin.Dim))
                    g.DrawString(_version, norm, dim, new RectangleF(Skin.S(290), Height - Skin.S(21), Math.Max(1, Width - Skin.S(300)), Skin.S(16)), f);
            }
            // The brush spans the full width, so the gradient runs from cyan at the left edge to
            // pink at the right across the bottom 2 px.
            using (var g2 = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), 1), Skin.Cyan, Skin.Pink, 0f))
                g.FillRectangle(g2, 0, Height - Skin.S(2), Width, Skin.S(2));
        }
    }
}
