/*
 * Draws a tachometer control. Callers push engine speed through SetReading, gear and mode text
 * through SetExtra, and lamp states through SetLamps, and each setter stores the value and
 * invalidates only when something changed. OnPaint lays out the whole arc from the control's
 * current size on every paint, and records the value card's bounds and both lamp rectangles as it
 * goes. SetReading uses the stored card bounds to repaint just the card when the lit segment count
 * is unchanged, and OnPaint spots such a clipped paint and skips everything outside the card.
 * OnMouseClick hit-tests the lamp rectangles from the last full paint and raises LampClicked.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendeRio
{
    // Live tachometer: a shallow arc of segments that fill with engine speed,
    // the rev count in a card at the centre, gear and drive mode on either
    // side, and the check engine / oil pressure lamps under the arc's ends.
    internal class ArcGauge : Control
    {
        /// <summary>
        /// Number of slots the arc's sweep is split into; SetReading and OnPaint both scale the
        /// reading against this count.
        /// </summary>
        const int SEGMENTS = 64;
        /// <summary>
        /// Full scale: any reading at or above it lights every segment, and the nine tick labels 0
        /// to 8000 drawn in OnPaint match this value.
        /// </summary>
        const float MAX_RPM = 8000f;

        public static readonly Color Amber = Color.FromArgb(0xFF, 0xB8, 0x1C);

        Rectangle _faceRect;                   // the centre value card, repainted alone when only the number changes
        LampState _oil = LampState.Unknown;    // only shown once we have seen an answer
        int _milCodes;                         // codes behind the check engine light
        /// <summary>
        /// Both stay empty until the first full paint, so clicks before then match nothing; a
        /// card-only paint returns early and leaves them as they were.
        /// </summary>
        RectangleF _milRect, _oilRect;         // lamp hit zones, for OnMouseClick

        /// <summary>
        /// Receives "cel" for the engine lamp or "oil" for the oil lamp.
        /// </summary>
        public event Action<string> LampClicked;

        /// <summary>
        /// -1 marks a missing or unusable reading; _seg is the lit segment count derived from _rpm.
        /// </summary>
        int _rpm = -1, _seg = -1;
        string _gear = "-", _mode = "-";
        LampState _mil = LampState.Unknown;

        /// <summary>
        /// The control owns these fonts and releases them in Dispose.
        /// </summary>
        readonly Font _valueFont = new Font("Consolas", 35f, FontStyle.Bold);
        readonly Font _labelFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        readonly Font _sideFont  = new Font("Consolas", 19f, FontStyle.Bold);
        readonly Font _tickFont  = new Font("Segoe UI", 7.5f, FontStyle.Bold);

        public ArcGauge()
        {
            // ResizeRedraw is needed because every coordinate in OnPaint is derived from Width and
            // Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void SetReading(double rpm)
        {
            // integer rev count - the wire data is integral, so never redraw on
            // a changed float that rounds to the same number
            int nr = (double.IsNaN(rpm) || double.IsInfinity(rpm) || rpm < 0 || rpm > int.MaxValue)
                     ? -1 : (int)Math.Round(rpm);
            if (nr == _rpm) return;
            // Lit segment count, truncated: 3000 rpm gives 3000/8000*64 = 24, 9000 rpm is capped
            // at 64, and a missing reading (-1) gives 0.
            int ns = nr < 0 ? 0 : (int)(Math.Min(1f, nr / MAX_RPM) * SEGMENTS);
            // A card-only repaint is allowed only if the lit count is unchanged, the reading did
            // not move between missing and present (that flips the header text between "NO RPM
            // DATA" and "LIVE TACHOMETER"), and the card has been painted once so its bounds are
            // known.
            bool footOnly = ns == _seg && _rpm < 0 == nr < 0 && !_faceRect.IsEmpty;
            _rpm = nr;
            _seg = ns;
            if (footOnly) Invalidate(_faceRect);    // same segment count: only the value card changes
            else Invalidate();
        }

        public void SetExtra(string gear, string mode)
        {
            // String == compares content, so an equal new string causes no repaint.
            if (gear == _gear && mode == _mode) return;
            _gear = gear; _mode = mode;
            Invalidate();
        }

        public void SetLamps(LampState mil, int milCodes, LampState oil)
        {
            if (mil == _mil && milCodes == _milCodes && oil == _oil) return;
            _mil = mil; _milCodes = milCodes; _oil = oil;
            // Lamps sit outside the value card, so any lamp change needs a full repaint.
            Invalidate();
        }

        public LampState MilShown { get { return _mil; } }
        public LampState OilShown { get { return _oil; } }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            var handler = LampClicked;
            if (handler == null) return;
            // The engine zone is tested first; the oil zone counts only while the oil lamp is
            // drawn, which is whenever its state is not Unknown.
            if (_milRect.Contains(e.Location)) { handler("cel"); return; }
            if (_oil != LampState.Unknown && _oilRect.Contains(e.Location)) handler("oil");
        }

        static Color Mix(Color a, Color b, float t)
        {
            // Linear blend per channel with alpha dropped, so the result is opaque; t = 0.5
            // between (0,0,0) and (200,100,50) gives (100,50,25).
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                                  (int)(a.G + (b.G - a.G) * t),
                                  (int)(a.B + (b.B - a.B) * t));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The clip lies inside the stored card bounds after SetReading's
            // Invalidate(_faceRect), so only that rectangle is cleared instead of the whole
            // control.
            bool footOnly = !_faceRect.IsEmpty && _faceRect.Contains(e.ClipRectangle);
            if (footOnly)
            {
                using (var b = new SolidBrush(Skin.Bg)) g.FillRectangle(b, _faceRect);
            }
            else g.Clear(Skin.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int pad = Skin.S(28);

            // geometry: a shallow circular arc spanning the control's width
            float chord = Math.Max(10, Width - pad * 2);
            float depth = Skin.S(62);
            // Radius of the circle whose chord of this length sits depth below its top; chord 800
            // and depth 62 give 640000/496 + 31 ≈ 1321.
            float R = chord * chord / (8f * depth) + depth / 2f;
            float cx = Width / 2f;
            float topY = Skin.S(34);
            // Places the centre one radius below topY so the circle's top point lies on topY.
            float cy = topY + R;
            // Half the arc's angle; 400/1321 gives about 0.31 rad, and the 0.999 cap keeps Asin's
            // argument below 1.
            double half = Math.Asin(Math.Min(0.999, chord / 2f / R));
            // With y growing downwards, -π/2 points straight up, so the sweep is centred on the
            // circle's top.
            double start = -Math.PI / 2 - half;
            double sweep = 2 * half;
            float rMajor = Skin.S(276);   // horizontal offset of each lamp from the centre
            float ringR = Skin.S(38);     // lamp half-width
            float segH = Skin.S(85);      // lamp top, pushed down below any arc segment over a lamp
            // Height of each lamp below its top edge segH.
            float footH = Skin.S(54);

            if (!footOnly)
            {
                using (var dim = new SolidBrush(Skin.Dim))
                using (var brandB = new SolidBrush(Skin.Cyan))
                {
                    g.DrawString("ENGINE SPEED   /   RPM", _labelFont, brandB, Skin.S(20), Skin.S(6));
                    g.DrawString(_rpm < 0 ? "NO RPM DATA" : "LIVE TACHOMETER", _labelFont, dim,
                                 Skin.S(20), Skin.S(24));
                }

                // Fractional fill; segment i is lit when i + 1 <= fill, so 3050 rpm gives 24.4 and
                // lights 24 segments, the same count SetReading stored.
                float fill = _rpm < 0 ? 0f : Math.Min(1f, _rpm / MAX_RPM) * SEGMENTS;
                // Pulling each segment's end angle back by 22% of its slot leaves the gaps between
                // segments.
                double segSweep = sweep / SEGMENTS * 0.22;   // gap between arcs
                float lowest = 0f;
                for (int i = 0; i < SEGMENTS; i++)
                {
                    // Runs from 0 at the first segment to 1 at the last, driving both colour and
                    // thickness.
                    float frac = i / 63f;
                    double a1 = start + sweep * i / SEGMENTS;
                    double a2 = start + sweep * (i + 1) / SEGMENTS - segSweep;
                    // Segments thicken along the arc, from Skin.S(9) at the first to Skin.S(9) +
                    // Skin.S(20) at the last.
                    float thick = Skin.S(9) + Skin.S(20) * frac;
                    float inner = R - thick;
                    var pts = new[]
                    {
                        new PointF(cx + R * (float)Math.Cos(a1), cy + R * (float)Math.Sin(a1)),
                        new PointF(cx + R * (float)Math.Cos(a2), cy + R * (float)Math.Sin(a2)),
                        new PointF(cx + inner * (float)Math.Cos(a2), cy + inner * (float)Math.Sin(a2)),
                        new PointF(cx + inner * (float)Math.Cos(a1), cy + inner * (float)Math.Sin(a1)),
                    };
                    // Lit segments fade from Cyan to Pink along the arc; unlit ones use Skin.Line.
                    using (var b = new SolidBrush(i + 1 <= fill ? Mix(Skin.Cyan, Skin.Pink, frac) : Skin.Line))
                        g.FillPolygon(b, pts);
                    // lowest point of any segment lying over a lamp's x-band
                    float minX = Math.Min(Math.Min(pts[0].X, pts[1].X), Math.Min(pts[2].X, pts[3].X));
                    float maxX = Math.Max(Math.Max(pts[0].X, pts[1].X), Math.Max(pts[2].X, pts[3].X));
                    float maxY = Math.Max(Math.Max(pts[0].Y, pts[1].Y), Math.Max(pts[2].Y, pts[3].Y));
                    // Interval overlap between the segment's x-range and the engine lamp's band,
                    // centred rMajor left of cx and ringR to each side.
                    bool overMil = maxX >= cx - rMajor - ringR && minX <= cx - rMajor + ringR;
                    bool overOil = maxX >= cx + rMajor - ringR && minX <= cx + rMajor + ringR;
                    if (overMil || overOil) if (maxY > lowest) lowest = maxY;
                }
                // Moves the lamp top 3 units below the lowest segment over either lamp.
                segH = Math.Max(segH, lowest + Skin.S(3));
                // Then caps it so the lamp still ends above the control's bottom; the cap wins if
                // the two conflict.
                segH = Math.Min(segH, Height - footH - Skin.S(1));

                using (var tick = new SolidBrush(Skin.Dim))
                using (var sfc = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // Labels sit just outside the outer radius, one at each eighth of the sweep.
                    float oth = R + Skin.S(11);
                    for (int k = 0; k <= 8; k++)
                    {
                        double a = start + sweep * k / 8.0;
                        g.DrawString((k * 1000).ToString("0"), _tickFont, tick,
                            new PointF(cx + oth * (float)Math.Cos(a), cy + oth * (float)Math.Sin(a)), sfc);
                    }
                }
            }

            // the centre value card
            var face = new RectangleF(cx - Skin.S(98), Skin.S(76), Skin.S(196), Skin.S(68));
            var faceR = Rectangle.Round(face);
            // Growing the card's bounds by 3 pixels keeps its antialiased edge inside the area a
            // card-only repaint clears.
            faceR.Inflate(3, 3);
            // Stored on every paint so SetReading can invalidate just this rectangle.
            _faceRect = faceR;
            using (var path = Skin.Card(face, Skin.S(9)))
            using (var grad = new LinearGradientBrush(face, Skin.Panel, Skin.Bg, 90f))
            using (var lip = new Pen(Color.FromArgb(65, Skin.Cyan), Math.Max(1, Skin.S(1))))
            { g.FillPath(grad, path); g.DrawPath(lip, path); }

            // GEAR + SI-DRIVE chips beside the value card
            if (!footOnly)
            {
                // Offsets ±170 match gx below, so each chip sits behind its GEAR or SI-DRIVE text.
                foreach (float dx in new[] { -170f, 170f })
                {
                    var chip = new RectangleF(cx + Skin.S((int)dx) - Skin.S(44), Skin.S(85), Skin.S(88), Skin.S(54));
                    using (var path = Skin.Card(chip, Skin.S(7)))
                    using (var b = new SolidBrush(Skin.Panel))
                        g.FillPath(b, path);
                }
            }

            using (var sB = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var brandB = new SolidBrush(Skin.Cyan))
            using (var brandL = new SolidBrush(Skin.Text))
            using (var dim = new SolidBrush(Skin.Dim))
            {
                float vy = Skin.S(108);
                // A missing reading shows "---" in place of the number.
                g.DrawString(_rpm < 0 ? "---" : _rpm.ToString("0"), _valueFont, brandB, new PointF(cx, vy), sB);

                if (!footOnly)
                {
                    float gy = vy + Skin.S(4);
                    float gx = Skin.S(170);              // GEAR + SI-DRIVE beside the tach
                    g.DrawString("GEAR", _labelFont, dim, new PointF(cx - gx, gy - Skin.S(16)), sB);
                    g.DrawString(_gear, _sideFont, brandL, new PointF(cx - gx, gy + Skin.S(8)), sB);
                    g.DrawString("SI-DRIVE", _labelFont, dim, new PointF(cx + gx, gy - Skin.S(16)), sB);
                    g.DrawString(_mode, _sideFont, brandL, new PointF(cx + gx, gy + Skin.S(8)), sB);
                }
            }
            // A card-only paint ends here, leaving the arc, chips, lamps and lamp rectangles from
            // the last full paint.
            if (footOnly) return;

            // Both lamps share the top edge segH and are centred rMajor either side of cx.
            _milRect = new RectangleF(cx - rMajor - ringR, segH, ringR * 2f, footH);
            _oilRect = new RectangleF(cx + rMajor - ringR, segH, ringR * 2f, footH);
            DrawLamp(g, _milRect, "ENGINE", _mil, Amber, true, _milCodes);
            // An Unknown oil state draws no lamp at all, unlike the engine lamp, which shows '?'
            // instead.
            if (_oil != LampState.Unknown)
                DrawLamp(g, _oilRect, "OIL", _oil, Skin.Bad, false, 0);
        }

        void DrawLamp(Graphics g, RectangleF r, string label, LampState state, Color lit, bool engine, int count)
        {
            // Only On counts as lit; Off and Unknown both get the plain panel fill and no rim.
            bool on = state == LampState.On;
            using (var path = Skin.Card(r, Skin.S(7)))
            {
                using (var b = new SolidBrush(on ? Color.FromArgb(55, lit) : Skin.Panel))
                    g.FillPath(b, path);
                if (on)
                {
                    using (var rim = new Pen(lit, Math.Max(1, Skin.S(2))))
                        g.DrawPath(rim, path);
                }
            }

            // Glyph colour: lit colour when On, Skin.Dim when Off, and Skin.Line for any other
            // state.
            Color glyph = on ? lit : state == LampState.Off ? Skin.Dim : Skin.Line;
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var tb = new SolidBrush(on ? lit : Skin.Dim))
                g.DrawString(label, _labelFont, tb, new PointF(r.X + r.Width / 2f, r.Y + Skin.S(11)), sf);

            // A glyph box gw wide, centred in the lamp; gw / 34 maps the glyphs' 34-unit grid onto
            // it.
            float gw = Skin.S(34);
            float gx = r.X + (r.Width - gw) / 2f;
            float gy = r.Y + Skin.S(23);
            using (var gb = new SolidBrush(glyph))
            {
                if (engine) EngineGlyph(g, gb, gx, gy, gw / 34f);
                else OilCanGlyph(g, gb, gx, gy, gw / 34f);
            }

            // corner badge: '?' while unknown, the code count while lit
            using (var sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            using (var cb = new SolidBrush(on ? lit : Skin.Dim))
            {
                var at = new PointF(r.Right - Skin.S(5), r.Bottom - Skin.S(9));
                // The count badge appears only while lit with a positive count, so the oil lamp,
                // passed 0, never shows one.
                if (state == LampState.Unknown) g.DrawString("?", _labelFont, cb, at, sf);
                else if (on && count > 0) g.DrawString(count.ToString(), _labelFont, cb, at, sf);
            }
        }

        // engine outline on a 34-unit grid, scaled by k
        static readonly RectangleF[] EngineParts =
        {
            new RectangleF(7f, 8f, 20f, 11f),
            new RectangleF(11f, 4f, 12f, 4f),
            new RectangleF(14f, 1f, 6f, 3f),
            new RectangleF(3f, 10f, 4f, 6f),
            new RectangleF(1f, 8f, 2f, 10f),
            new RectangleF(27f, 10f, 3f, 3f),
            new RectangleF(30f, 7f, 2f, 9f),
        };

        /// <summary>
        /// Fills each EngineParts rectangle, scaling position and size by k from the origin (x, y).
        /// </summary>
        static void EngineGlyph(Graphics g, Brush b, float x, float y, float k)
        {
            foreach (var p in EngineParts)
                g.FillRectangle(b, x + p.X * k, y + p.Y * k, p.Width * k, p.Height * k);
        }

        /// <summary>
        /// Builds the oil can from polygons, rectangles and an ellipse on the same 34-unit grid as
        /// EngineGlyph, with the at helper scaling each point by k from (x, y).
        /// </summary>
        static void OilCanGlyph(Graphics g, Brush b, float x, float y, float k)
        {
            Func<float, float, PointF> at = (px, py) => new PointF(x + px * k, y + py * k);
            g.FillPolygon(b, new[] { at(8f, 10f), at(23f, 10f), at(27f, 14f), at(27f, 20f), at(8f, 20f) });
            g.FillRectangle(b, x + 13f * k, y + 6f * k, 5f * k, 4f * k);
            g.FillRectangle(b, x + 3f * k, y + 11f * k, 5f * k, 2f * k);
            g.FillRectangle(b, x + 3f * k, y + 11f * k, 2f * k, 7f * k);
            g.FillPolygon(b, new[] { at(26f, 13f), at(33f, 8f), at(34f, 10f), at(27f, 16f) });
            g.FillEllipse(b, x + 31f * k, y + 14f * k, 3f * k, 4f * k);
        }

        /// <summary>
        /// Fonts are released only on an explicit dispose, not on the finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _valueFont.Dispose();
                _labelFont.Dispose();
                _sideFont.Dispose();
                _tickFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
