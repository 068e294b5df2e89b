/*
 * Shows a borderless, topmost window over the working area of the monitor under the cursor and
 * animates it until DurationSeconds elapse, fading its opacity during the last FadeSeconds. Each
 * paint copies a cached bitmap of the static scene and then draws a time-driven overlay on top,
 * using the same letterboxed 1280x800 canvas transform. The constructor reads settings to decide
 * whether to skip. When skipped, SetVisibleCore keeps the window hidden. HandOver ties the intro
 * to a dashboard form. A normal finish activates the dashboard and raises Finished, a cancel
 * closes it, and a dashboard that closes first also closes the intro.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ZendeRio
{
    /// <summary>
    /// Branded intro painted frame-by-frame on a ~30 Hz timer, with a short fade at the end.
    /// The static artwork is cached; only the motion layer is redrawn each frame.
    /// </summary>
    public sealed class StartupIntro : Form
    {
        /// <summary>
        /// The last 0.4 s of DurationSeconds, during which Opacity ramps from 1 down to 0.
        /// </summary>
        const double FadeSeconds = 0.4;
        /// <summary>
        /// Logical drawing space; every coordinate in the drawing methods is in these units and
        /// Canvas maps it to client pixels.
        /// </summary>
        const float CanvasWidth = 1280f, CanvasHeight = 800f;

        /// <summary>Intro length, seconds.</summary>
        public static double DurationSeconds = 10d;

        /// <summary>
        /// Started on the first timer tick, not at construction, so time spent before the form is
        /// shown is not counted.
        /// </summary>
        readonly Stopwatch _clock = new Stopwatch();
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        readonly Button _close = new Button();
        /// <summary>
        /// Static scene rendered at client pixel size; null means the next OnPaint rebuilds it,
        /// which is why Resize clears it.
        /// </summary>
        Bitmap _art;
        /// <summary>
        /// Set only by the non-skipped path of HandOver; OnFormClosed takes it and clears it.
        /// </summary>
        Form _dash;
        /// <summary>
        /// Set when the dashboard closes first, so OnFormClosed leaves that form alone.
        /// </summary>
        bool _dashClosed;

        void ClearArtwork()
        {
            if (_art != null) { _art.Dispose(); _art = null; }
        }

        /// <summary>True when the user explicitly bailed early with Escape / close (so the
        /// dashboard should NOT be brought forward as if the intro ran its course).</summary>
        public bool Cancelled { get; private set; }

        /// <summary>Fires once, after the dashboard has actually been activated.</summary>
        public event Action Finished;

        public bool Skipped { get { return _skip; } }
        readonly bool _skip;

        /// <summary>
        /// Only an "intro" value of 0 suppresses the intro; a missing key defaults to 1, and any
        /// exception while reading settings also counts as wanted.
        /// </summary>
        static bool Wanted()
        {
            // intro=0 in settings.txt suppresses it entirely.
            try
            {
                Settings s = new Settings(Paths.Data("settings.txt"));
                return s.GetInt("intro", 1) != 0;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Forces the form to stay hidden when skipped, whatever caller asks for visibility.
        /// </summary>
        protected override void SetVisibleCore(bool value) { base.SetVisibleCore(value && !_skip); }

        public StartupIntro()
        {
            // Computed first because SetVisibleCore and HandOver both depend on it.
            _skip = !Wanted();
            Text = "RPM Tuner Log — BRILATO Designs";
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            BackColor = Skin.Bg;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Working area excludes the taskbar, on whichever monitor holds the cursor at
            // construction time.
            Bounds = Screen.FromPoint(Cursor.Position).WorkingArea;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            // With user painting in WM_PAINT only, background erase is skipped, so OnPaint must
            // cover the whole client area; double buffering avoids flicker at 30 Hz.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            _close.Text = "×";
            _close.AccessibleName = "Close RPM Tuner Log";
            _close.FlatStyle = FlatStyle.Flat;
            _close.FlatAppearance.BorderSize = 0;
            _close.FlatAppearance.MouseOverBackColor = Skin.Line;
            _close.BackColor = Skin.Bg;
            _close.ForeColor = Skin.Dim;
            _close.Font = new Font("Segoe UI", 16f);
            _close.Cursor = Cursors.Hand;
            _close.Click += delegate { CancelStartup(); };
            Controls.Add(_close);
            // The cached bitmap is client-sized, so any resize discards it; the close button also
            // tracks the right edge.
            Resize += delegate { ClearArtwork(); ArrangeClose(); };
            ArrangeClose();

            // About 30 ticks per second.
            _timer.Interval = 33;
            _timer.Tick += delegate
            {
                if (!_clock.IsRunning) _clock.Start();
                double n = _clock.Elapsed.TotalSeconds;
                // Normal completion closes with OK and leaves Cancelled false, so OnFormClosed
                // activates the dashboard.
                if (n >= DurationSeconds) { _timer.Stop(); DialogResult = DialogResult.OK; Close(); return; }
                // Example with 10 s duration: at n = 9.8, opacity = 0.2 / 0.4 = 0.5; at 9.6 or
                // earlier nothing changes.
                if (n > DurationSeconds - FadeSeconds) Opacity = Math.Max(0, (DurationSeconds - n) / FadeSeconds);
                Invalidate();   // with OnPaint doing the drawing and no WM_ERASEBKGND, this is the whole repaint
            };
        }

        void ArrangeClose()
        {
            // Scales a 48-pixel square button with a 12-pixel margin by DPI: at 144 DPI the factor
            // is 1.5, giving a 72-pixel button 18 pixels from the top-right corner.
            float dpi;
            using (Graphics g = CreateGraphics()) dpi = g.DpiX / 96f;
            int s = (int)Math.Round(48f * dpi), m = (int)Math.Round(12f * dpi);
            _close.SetBounds(ClientSize.Width - s - m, m, s, s);
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); _timer.Start(); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape and Alt+F4 share the cancel path; returning true consumes the key.
            if (keyData == Keys.Escape || keyData == (Keys.F4 | Keys.Alt))
            {
                CancelStartup(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Used by Escape/Close AND by the dashboard itself when it fails mid-intro --
        /// one path instead of three.</summary>
        public void CancelStartup()
        {
            // Must be set before Close so OnFormClosed sees the cancel and closes the dashboard
            // instead of activating it.
            Cancelled = true;
            _timer.Stop();
            DialogResult = DialogResult.Cancel;
            Close();
        }

        public void HandOver(Form dash)
        {
            // Skipped intros keep no reference to the dashboard: the first time it is shown,
            // Finished is raised and this hidden form disposes itself.
            if (_skip)
            {
                dash.Shown += delegate
                {
                    Action f = Finished; if (f != null) f();
                    if (!IsDisposed) Dispose();
                };
                return;
            }
            _dash = dash;
            // Re-activating the intro when the dashboard appears keeps the intro in front of it
            // while the intro runs.
            dash.Shown += delegate { if (!IsDisposed && Visible) Activate(); };
            // The flag is set before Close so OnFormClosed returns early rather than activating or
            // closing a form that is already going away.
            dash.FormClosed += delegate { _dashClosed = true; if (!IsDisposed) { _timer.Stop(); Close(); } };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stops ticks during closing so no further Close or Invalidate is issued from the
            // timer.
            _timer.Stop();
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Taking and clearing the field means the dashboard is handled at most once.
            Form d = _dash; _dash = null;
            if (d == null || _dashClosed || d.IsDisposed) return;
            // Cancel path: the dashboard is closed rather than brought forward, and Finished is
            // not raised.
            if (Cancelled) { d.Close(); return; }
            d.Activate();
            if (Finished != null) Finished();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A zero-sized client area, for example when minimised, would make the Bitmap
            // constructor throw.
            if (ClientSize.Width < 1 || ClientSize.Height < 1) return;
            // drawn to a 16:10 canvas and letterboxed -- the art is tuned to this exact
            // aspect, and scaled DOWN as one unit rather than position-for-position
            if (_art == null)
            {
                // Built once per client size with the canvas transform applied, so the costly
                // static scene is not redrawn each frame.
                _art = new Bitmap(ClientSize.Width, ClientSize.Height);
                using (Graphics bg = Graphics.FromImage(_art))
                {
                    bg.Clear(Skin.Bg);
                    Canvas(bg, _art.Width, _art.Height);
                    DrawArtwork(bg);
                }
            }
            // The bitmap is already in client pixels and the transform is not yet set, so it is
            // copied one to one.
            e.Graphics.DrawImageUnscaled(_art, 0, 0);

            // Save and Restore keep the canvas transform from persisting on the paint Graphics.
            GraphicsState st = e.Graphics.Save();
            Canvas(e.Graphics, ClientSize.Width, ClientSize.Height);
            // Before the first tick the clock reads 0, so the flash in DrawMotion covers
            // everything in the background colour.
            DrawMotion(e.Graphics, _clock.Elapsed.TotalSeconds);
            e.Graphics.Restore(st);
        }

        static void Canvas(Graphics g, int width, int height)
        {
            // Uniform scale with centred bars. For a 1920x1080 client, scale = min(1.5, 1.35) =
            // 1.35, the canvas is 1728x1080, and it is offset 96 pixels from the left and 0 from
            // the top.
            float scale = Math.Min(width / CanvasWidth, height / CanvasHeight);
            g.TranslateTransform((width - CanvasWidth * scale) / 2f, (height - CanvasHeight * scale) / 2f);
            g.ScaleTransform(scale, scale);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }

        static void TextLine(Graphics g, string text, float size, Color color, float y, FontStyle style)
        {
            // Pixel-unit fonts scale with the canvas transform. Text is centred in a 48-unit-high
            // band around y, inset 80 units on each side.
            using (Font f = new Font("Segoe UI", size, style, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(color))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                g.DrawString(text, f, b, new RectangleF(80f, y - 24f, CanvasWidth - 160f, 48f), sf);
            }
        }

        static void DrawArtwork(Graphics g)
        {
            using (LinearGradientBrush bg = new LinearGradientBrush(
                new RectangleF(0f, 0f, CanvasWidth, CanvasHeight), Color.FromArgb(9, 13, 27), Color.FromArgb(18, 15, 39), 90f))
                g.FillRectangle(bg, 0, 0, 1280, 800);

            // Fixed seed makes a rebuild after resize produce the identical star field. Every
            // seventh star (i % 7 == 0) is 2 units across instead of 1.
            Random rnd = new Random(724);
            for (int i = 0; i < 85; i++)
            {
                float x = rnd.Next(45, 1235), y = rnd.Next(75, 455);
                using (SolidBrush star = new SolidBrush(Color.FromArgb(rnd.Next(25, 100), Skin.Cyan)))
                    g.FillEllipse(star, x, y, i % 7 == 0 ? 2f : 1f, i % 7 == 0 ? 2f : 1f);
            }

            using (GraphicsPath glow = new GraphicsPath())
            {
                // Glow circle centred at (640, 311); the brush fades from alpha 80 at the centre
                // to 0 at the rim.
                glow.AddEllipse(345, 16, 590, 590);
                using (PathGradientBrush pink = new PathGradientBrush(glow))
                {
                    pink.CenterColor = Color.FromArgb(80, Skin.Pink);
                    pink.SurroundColors = new Color[] { Color.FromArgb(0, Skin.Pink) };
                    g.FillPath(pink, glow);
                }
            }

            RectangleF disc = new RectangleF(460f, 121f, 360f, 360f);
            using (LinearGradientBrush discBrush = new LinearGradientBrush(
                disc, Color.FromArgb(255, 187, 119), Skin.Pink, 90f))
                g.FillEllipse(discBrush, disc);
            // Clipping to the disc keeps the dark stripes inside it. Stripes start at y 321, each
            // 23 units lower and 1.5 thicker: i = 0 is 5 tall, i = 7 is 15.5 tall at y 482.
            GraphicsState discState = g.Save();
            using (GraphicsPath clip = new GraphicsPath())
            {
                clip.AddEllipse(disc);
                g.SetClip(clip);
            }
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(14, 16, 34)))
                for (int i = 0; i < 8; i++)
                    g.FillRectangle(shadow, 455f, 321f + i * 23f, 370f, 5f + i * 1.5f);
            g.Restore(discState);

            // Skyline of outlined blocks on either side of the disc.
            using (SolidBrush block = new SolidBrush(Color.FromArgb(6, 12, 25)))
            using (Pen blockEdge = new Pen(Color.FromArgb(35, Skin.Cyan), 1f))
            {
                // Seeded for repeatable heights. Columns start every 34 units from x 40, skip x
                // 439 to 819 so the disc stays clear, and stand on y 489 with heights 24 to 93.
                Random heights = new Random(811);
                for (int bx = 40; bx < 1240; bx += 34)
                {
                    if (bx > 438 && bx < 820) continue;
                    int h = heights.Next(24, 94);
                    RectangleF r = new RectangleF(bx, 489 - h, 27f, h);
                    g.FillRectangle(block, r);
                    g.DrawRectangle(blockEdge, r.X, r.Y, r.Width, r.Height);
                }
            }

            DrawPalm(g, 175f, 486f, 0.94f, false);
            // Mirroring the right palm makes both lean outward or inward symmetrically around the
            // centre.
            DrawPalm(g, 1092f, 486f, 1.12f, true);

            using (LinearGradientBrush ground = new LinearGradientBrush(
                new RectangleF(0f, 489f, CanvasWidth, 311f), Color.FromArgb(18, 11, 35), Skin.Bg, 90f))
                g.FillRectangle(ground, 0, 489, 1280, 311);

            // Perspective grid: 21 lines leave the horizon 23 units apart around x 640 and reach y
            // 820 155 units apart, so they fan out toward the bottom.
            using (Pen grid = new Pen(Color.FromArgb(43, Skin.Pink), 1f))
                for (int i = -10; i <= 10; i++)
                    g.DrawLine(grid, 640 + i * 23, 489, 640 + i * 155, 820);

            using (LinearGradientBrush horizon = new LinearGradientBrush(
                new RectangleF(90f, 488f, 1100f, 2f), Skin.Cyan, Skin.Pink, 0f))
                g.FillRectangle(horizon, 90, 488, 1100, 2);

            TextLine(g, "R H D   /   P E R F O R M A N C E   S O F T W A R E", 12f, Skin.Dim, 54f, FontStyle.Regular);
            TextLine(g, "P R E C I S I O N   I N   E V E R Y   P U L L", 13f, Color.FromArgb(228, 225, 239), 213f, FontStyle.Bold);

            using (FontFamily family = new FontFamily("Segoe UI"))
            using (GraphicsPath title = new GraphicsPath())
            {
                // The text path is laid out at the origin and then moved so its measured bounds
                // are centred on x 640 with the top at y 257.
                title.AddString("RPM", family, (int)(FontStyle.Bold | FontStyle.Italic), 180f, PointF.Empty, StringFormat.GenericTypographic);
                RectangleF bounds = title.GetBounds();
                using (Matrix centre = new Matrix())
                {
                    centre.Translate(640f - bounds.Width / 2f - bounds.X, 257f - bounds.Y);
                    title.Transform(centre);
                }
                // Drawing order sets the layers: a pink copy offset by 5 units acts as a shadow,
                // then a 12-unit translucent halo, then the face on top.
                using (GraphicsPath offset = (GraphicsPath)title.Clone())
                using (Matrix shift = new Matrix())
                using (SolidBrush pink = new SolidBrush(Skin.Pink))
                {
                    shift.Translate(5f, 5f);
                    offset.Transform(shift);
                    g.FillPath(pink, offset);
                }
                using (Pen halo = new Pen(Color.FromArgb(30, Skin.Cyan), 12f))
                    g.DrawPath(halo, title);
                using (SolidBrush face = new SolidBrush(Skin.Text))
                    g.FillPath(face, title);
            }

            // Badge spans y 404 to 450, centred on 427, the same y as the text drawn into it next.
            using (GraphicsPath badge = Skin.Card(new RectangleF(474f, 404f, 332f, 46f), 8f))
            using (SolidBrush badgeFill = new SolidBrush(Color.FromArgb(245, Skin.Bg)))
            using (Pen badgeEdge = new Pen(Color.FromArgb(80, Skin.Cyan), 1f))
            {
                g.FillPath(badgeFill, badge);
                g.DrawPath(badgeEdge, badge);
            }
            TextLine(g, "T U N E R   L O G", 28f, Skin.Cyan, 427f, FontStyle.Bold);
            TextLine(g, "R H D   D E S I G N S     /     R P M   T U N E R   L O G", 10f, Color.FromArgb(114, 131, 160), 762f, FontStyle.Regular);
        }

        static void DrawPalm(Graphics g, float x, float ground, float scale, bool mirror)
        {
            // Moves the origin to the trunk base and scales, with a negative x scale mirroring the
            // palm about that base. The trunk top (29, -225) is the crown every frond starts from.
            GraphicsState st = g.Save();
            g.TranslateTransform(x, ground);
            g.ScaleTransform(mirror ? -scale : scale, scale);
            using (SolidBrush silhouette = new SolidBrush(Color.FromArgb(6, 12, 25)))
            {
                // Organic palm: twisted trunk and large petiole fronds.
                using (GraphicsPath trunk = new GraphicsPath())
                {
                    trunk.AddBezier(-12f, 0f, 1f, -75f, 0f, -158f, 29f, -225f);
                    trunk.AddBezier(29f, -225f, 13f, -135f, 21f, -66f, 12f, 0f);
                    trunk.CloseFigure();
                    g.FillPath(silhouette, trunk);
                }
                PointF[] frondTips = { new PointF(-113f, -239f), new PointF(-89f, -287f),
                    new PointF(-15f, -305f), new PointF(80f, -299f), new PointF(133f, -258f),
                    new PointF(117f, -195f), new PointF(-81f, -184f) };
                foreach (PointF tip in frondTips)
                    using (GraphicsPath leaf = new GraphicsPath())
                    {
                        // Each frond goes out from the crown to its tip and back along two curves.
                        // The first control point's y is capped at -250 so the leaf arcs above the
                        // crown before drooping.
                        leaf.AddBezier(29f, -225f, (29f + tip.X) / 2f,
                            Math.Min(-250f, tip.Y - 25f), tip.X, tip.Y - 25f, tip.X, tip.Y);
                        leaf.AddBezier(tip.X, tip.Y, tip.X * 0.7f + 9f, tip.Y - 1f, 45f, -213f, 29f, -225f);
                        leaf.CloseFigure();
                        g.FillPath(silhouette, leaf);
                    }
            }
            g.Restore(st);
        }

        /// <summary>
        /// Linear blend per channel for t in 0 to 1; alpha is not blended, so the result is opaque.
        /// </summary>
        static Color Mix(Color a, Color b, double t)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        static void DrawMotion(Graphics g, double seconds)
        {
            // Progress fraction, clamped to 0 to 1 for the ticker.
            double p = Math.Max(0, Math.Min(1, seconds / DurationSeconds));
            GraphicsState st = g.Save();
            // Scan lines are limited to the ground band. They also skip the rectangle behind the
            // countdown and ticker, and the one behind the footer text.
            g.SetClip(new RectangleF(0f, 490f, CanvasWidth, 310f));
            g.ExcludeClip(new Rectangle(160, 648, 965, 74));
            g.ExcludeClip(new Rectangle(350, 740, 580, 48));
            using (Pen sun = new Pen(Color.FromArgb(50, Skin.Pink), 1f))
                for (int i = 0; i < 12; i++)
                {
                    // Each line has a phase of i/12 plus 0.06 per second, wrapped to 0 to 1, and
                    // is squared so lines crowd near the horizon and speed up downward. For i = 0
                    // at 5 s: phase 0.3, eased 0.09, so y ≈ 519.6.
                    double x = (i / 12.0 + seconds * 0.06) % 1.0, eased = x * x;
                    float barY = 489f + (float)(eased * 340.0);
                    g.DrawLine(sun, 0f, barY, CanvasWidth, barY);
                }
            g.Restore(st);

            TextLine(g, "C R E A T E D   B Y", 12f, Skin.Dim, 550f, FontStyle.Regular);
            TextLine(g, "BRILATO Designs", 36f, Skin.Text, 591f, FontStyle.Bold | FontStyle.Italic);
            using (Pen xAccent = new Pen(Skin.Pink, 2f)) g.DrawLine(xAccent, 558, 623, 722, 623);

            using (Font f = new Font("Consolas", 13f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(Skin.Dim))
            using (SolidBrush c = new SolidBrush(Skin.Cyan))
            using (StringFormat right = new StringFormat())
            {
                g.DrawString("ENTERING DASHBOARD", f, b, 170f, 655f);
                right.Alignment = StringAlignment.Far;
                // Rounds remaining time up and clamps it at 0. With a 10 s duration, 8.2 s elapsed
                // shows "IN 02s".
                g.DrawString("IN " + Math.Max(0, (int)Math.Ceiling(DurationSeconds - seconds)).ToString("00") + "s",
                    f, c, new PointF(1110f, 655f), right);
            }

            const int segments = 64;
            for (int i = 0; i < segments; i++)
            {
                // 64 bars rising from 10 to 30 units tall, bottom-aligned at y 714. The last bar
                // starts at 170 + 63 × 14.75 = 1099.25 and ends at 1110, the countdown's right
                // edge.
                float ramp = 10f + 20f * i / (segments - 1), segmentX = 170f + i * 14.75f;
                // A bar is lit when i < p × 64, so at p = 0.5 bars 0 to 31 are lit. Lit bars shade
                // from cyan to pink across the full width.
                Color segmentColor = i < p * segments ? Mix(Skin.Cyan, Skin.Pink, i / (double)(segments - 1)) : Skin.Line;
                using (SolidBrush ticker = new SolidBrush(segmentColor))
                    g.FillRectangle(ticker, segmentX, 714f - ramp, 10.75f, ramp);
            }

            // Fade-in over the first half second: a full-canvas overlay in the background colour
            // goes from opaque to clear. At 0.25 s its alpha is (int)(0.5 × 255) = 127.
            double flashSeconds = seconds < HalfSecond ? 1d - seconds / HalfSecond : 0d;
            if (flashSeconds > 0) using (SolidBrush flash = new SolidBrush(Color.FromArgb((int)(Math.Min(1d, flashSeconds) * 255d), Skin.Bg))) g.FillRectangle(flash, 0, 0, 1280, 800);
        }
        const double HalfSecond = 0.5;
        protected override void Dispose(bool disposing)
        {
            // Stops the timer before disposing it so no tick fires against a disposed form. Frees
            // the cached bitmap and the button font created in the constructor.
            if (disposing)
            {
                _timer.Stop();   // make disposal idempotent even if the original Stop path was skipped
                _timer.Dispose();
                _clock.Stop();
                ClearArtwork();
                _close.Font.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
