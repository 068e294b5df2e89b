using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZendeRio {
    /// <summary>Palette, the rounded card shape and the one layout knob.</summary>
    static class Skin {
        public static readonly Color Bg    = ColorTranslator.FromHtml("#090D1B");
        public static readonly Color Panel = ColorTranslator.FromHtml("#111A2C");
        public static readonly Color Line  = ColorTranslator.FromHtml("#263551");
        public static readonly Color Text  = ColorTranslator.FromHtml("#F0F7FF");
        public static readonly Color Dim   = ColorTranslator.FromHtml("#A0B1C9");
        public static readonly Color Bad   = ColorTranslator.FromHtml("#FF625D");
        public static readonly Color Cyan  = ColorTranslator.FromHtml("#46E6E0");
        public static readonly Color Pink  = ColorTranslator.FromHtml("#FF65BC");

        /// <summary>Layout coordinates are written at 96 dpi and multiplied by this once.</summary>
        public static float Scale = 1f;
        /// <summary>
        /// With Scale 1.5, S(48) = 72.
        /// </summary>
        public static int S(int px) { return (int)System.Math.Round(px * Scale); }

        /// <summary>A rectangle with rounded corners, the radius capped to fit the rectangle.</summary>
        public static GraphicsPath Card(RectangleF r, float radius) {
            // Caps the arc size so opposite corners never overlap. Radius 6 on a 10 px tall
            // rectangle gives d = 10, making the ends fully round.
            float d = System.Math.Min(radius * 2f, System.Math.Min(r.Width, r.Height));
            var path = new GraphicsPath();
            // Arcs run clockwise from the top-left; CloseFigure joins them into straight edges.
            path.AddArc(r.Left, r.Top, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Top, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.Left, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
