/*
 * Custom-drawn WinForms controls for the logger's dashboard, plus a plain result holder for
 * fault-code reads. The painted controls turn on UserPaint and double-buffering styles, take their
 * colours from Skin, and repaint when a setter, a mouse, focus or enabled change, or a resize
 * invalidates them. Data comes in through SetReading, AlarmStrip.Say and BigButton's public
 * fields. It goes back out through read-only properties and AccessibleName, so assistive tools
 * read the same state that is drawn. Each control that creates a Font keeps it for its lifetime
 * and disposes it in Dispose(bool).
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Windows.Forms;
using Windows.Devices.Enumeration;

namespace ZendeRio
{
    // Engine speed readout: a numeric value over a segmented bar up to 8000 RPM.
    internal class RpmGauge : Control
    {
        /// <summary>
        /// Starting at -1 puts the control in the no-data state that the constructor's
        /// AccessibleName also describes. Any negative value paints as "---" with an unlit bar.
        /// </summary>
        private int _rpm = -1;                        // -1 = no reading
        /// <summary>
        /// Both fonts are created once per control, used on every paint and disposed in Dispose.
        /// </summary>
        private readonly Font _valueFont = new Font("Consolas", 27f, FontStyle.Bold);
        private readonly Font _labelFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);

        public int Rpm { get { return _rpm; } }

        public RpmGauge()
        {
            // AllPaintingInWmPaint with OptimizedDoubleBuffer paints the whole gauge into one
            // off-screen buffer. ResizeRedraw repaints on every size change, because every
            // coordinate depends on Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.StaticText;
            AccessibleName = "Engine speed unavailable";
        }

        /// <summary>
        /// Invalid input (NaN, infinity, negative, or above int.MaxValue) becomes -1. Anything else
        /// is rounded with Math.Round's default to-even rule, so 3456.5 gives 3456 and 3457.5 gives
        /// 3458. When the rounded value matches the current one, nothing is repainted and
        /// AccessibleName is left alone, so a stream of equal readings costs no redraws.
        /// </summary>
        public void SetReading(double rpm)
        {
            int next = double.IsNaN(rpm) || double.IsInfinity(rpm) || rpm < 0 || rpm > int.MaxValue
                ? -1 : (int)Math.Round(rpm);
            if (next == _rpm) return;
            _rpm = next;
            AccessibleName = next < 0 ? "Engine speed unavailable" : next + " RPM";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Skin.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // The same pad is taken off both sides. w is floored at 1 so cell widths and tick
            // positions stay positive on a very narrow control.
            int pad = Skin.S(20);
            float w = Math.Max(1, Width - pad * 2);

            using (var dim = new SolidBrush(Skin.Dim))
            using (var accent = new SolidBrush(Skin.Cyan))
            {
                g.DrawString("ENGINE SPEED   /   RPM", _labelFont, accent, pad, Skin.S(10));
                g.DrawString(_rpm < 0 ? "NO RPM DATA" : "LIVE TACHOMETER", _labelFont, dim, pad, Skin.S(28));
                // Far alignment inside the rectangle from pad to pad + w right-aligns the number
                // against the right padding, leaving room for the two label lines on the left.
                using (var right = new StringFormat { Alignment = StringAlignment.Far })
                    g.DrawString(_rpm < 0 ? "---" : _rpm.ToString("0"), _valueFont, accent,
                        new RectangleF(pad, Skin.S(2), w, Skin.S(44)), right);
            }

            // Segmented bar: 64 rising cells ramping from cyan to pink, lit up to rpm / 8000.
            const int cells = 64;
            float cellWidth = w / cells;
            // lit is the number of cells to fill, as a float. 4000 RPM gives 4000 / 8000 * 64 = 32
            // cells, anything over 8000 is clamped to all 64, and no reading gives 0.
            float lit = _rpm < 0 ? 0 : Math.Min(1f, _rpm / 8000f) * cells;
            float baseY = Skin.S(93);
            float height = Skin.S(4);
            const int segments = 64;
            for (int index = 0; index < segments; index++)
            {
                // t runs from 0 for the first cell to 1 for the last (63 / 63) and drives both
                // height and colour. Cell 21 has t = 1/3: its height is Skin.S(8) plus a third of
                // Skin.S(34), and its colour is a third of the way from Skin.Cyan to Skin.Pink on
                // each channel.
                float t = index / (float)(segments - 1);
                float barH = Skin.S(8) + Skin.S(34) * t;
                // Every cell shares baseY as its bottom edge, so taller cells grow upward and the
                // bar reads as a rising ramp.
                float y = baseY - barH;
                Color warm = Skin.Cyan, hot = Skin.Pink;
                Color color = Color.FromArgb(
                    (int)(warm.R + (hot.R - warm.R) * t),
                    (int)(warm.G + (hot.G - warm.G) * t),
                    (int)(warm.B + (hot.B - warm.B) * t));
                float x = pad + index * cellWidth;
                // Skin.S(3) is left between cells. The floor of 1 keeps a cell visible when
                // cellWidth is smaller than that gap.
                float barW = Math.Max(1f, cellWidth - Skin.S(3));
                // lean is the horizontal slant of the parallelogram. Capping it at a third of barW
                // keeps the top-left corner left of the top-right one, so the polygon does not
                // fold over on narrow cells.
                float lean = Math.Min(height, barW / 3f);
                // A cell is lit only when its whole width fits under lit. With lit = 31.5, index +
                // 1 <= 31.5 holds for indices 0 to 30, so 31 cells are coloured and the rest take
                // Skin.Line.
                Color fill = index + 1 <= lit ? color : Skin.Line;
                using (var brush = new SolidBrush(fill))
                    g.FillPolygon(brush, new[]
                    {
                        new PointF(x + lean, y),
                        new PointF(x + barW, y),
                        new PointF(x + barW - lean, y + barH),
                        new PointF(x, y + barH)
                    });
            }

            using (var dim = new SolidBrush(Skin.Dim))
            using (var line = new Pen(Skin.Line, Math.Max(1, Skin.S(1))))
            using (var label = new StringFormat())
            {
                // Nine ticks mark 0 to 8000 in steps of 1000 at equal fractions of w. The first
                // label is left-aligned and the last right-aligned on their ticks, so neither
                // spills past the padding.
                for (int i = 0; i <= 8; i++)
                {
                    float x = pad + w * i / 8f;
                    label.Alignment = i == 0 ? StringAlignment.Near : i == 8 ? StringAlignment.Far : StringAlignment.Center;
                    g.DrawLine(line, x, Skin.S(97), x, Skin.S(101));
                    g.DrawString((i * 1000).ToString("0"), _labelFont, dim, new PointF(x, Skin.S(104)), label);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The fonts are managed objects, so they are released only on the disposing path and
            // not from a finalizer.
            if (disposing) { _valueFont.Dispose(); _labelFont.Dispose(); }
            base.Dispose(disposing);
        }
    }

    // Large record button. Double clicks are not merged, so fast taps each count.
    internal class BigButton : Control
    {
        /// <summary>
        /// On, Primary and Caption are plain fields with no setter, so changing them does not
        /// repaint. The next Invalidate, or any hover, focus or enabled change, picks them up. On
        /// wins over Primary in both fill and caption.
        /// </summary>
        public bool On;
        public bool Primary;
        public string Caption;
        /// <summary>
        /// True between MouseEnter and MouseLeave. It affects the fill only for an enabled button
        /// that is neither Primary nor On.
        /// </summary>
        private bool _hover;

        private readonly Font _font = new Font("Segoe UI", 12f, FontStyle.Bold);

        public BigButton()
        {
            // Selectable with TabStop lets the button take keyboard focus, which OnKeyDown needs
            // to see Space and Return.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }

        /// <summary>
        /// Reads the style back instead of storing a flag, so the answer stays right if
        /// StandardDoubleClick is changed again later.
        /// </summary>
        public bool TakesFastTaps { get { return !GetStyle(ControlStyles.StandardDoubleClick); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Fill precedence: On gives Skin.Bad. Otherwise an enabled Primary gives Skin.Cyan,
            // and an enabled hovered button gives Skin.Line. Anything else, including a disabled
            // Primary, gets Skin.Panel.
            Color back = On ? Skin.Bad : (Primary && Enabled) ? Skin.Cyan : (_hover && Enabled) ? Skin.Line : Skin.Panel;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Clearing to the parent's BackColor makes the area outside the card path match
            // whatever the button sits on. With no parent it falls back to Skin.Panel.
            g.Clear(Parent == null ? Skin.Panel : Parent.BackColor);
            // The rectangle starts at 1 and is 3 pixels smaller than the client area, so the
            // Skin.S(1) pen drawn along the path stays inside the control.
            using (var path = Skin.Card(new RectangleF(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3)), Skin.S(6)))
            {
                using (var b = new SolidBrush(back)) g.FillPath(b, path);
                using (var p = new Pen(Focused ? Skin.Text : (Primary && Enabled) ? Skin.Cyan : Skin.Line, Skin.S(1))) g.DrawPath(p, path);
            }
            // AccessibleName is refreshed on every paint, so it follows On and Caption once a
            // repaint happens.
            string text = Caption ?? (On ? "STOP RECORDING  /  F5" : "RECORD PULL  /  F5");
            AccessibleName = text;
            Font font = _font;
            var size = g.MeasureString(text, font);
            float limit = Width - Skin.S(12);
            // Shrinks the font by 12% per step, at most six steps, while the text is wider than
            // the control less Skin.S(12) and the font is still above 7 points. A 12-point caption
            // that will not fit goes 10.56, 9.29, 8.18, 7.20, 6.33, then stops because 6.33 is not
            // above 7.
            for (int step = 0; step < 6 && size.Width > limit && font.SizeInPoints > 7; step++)
            {
                var smaller = new Font(font.FontFamily, font.SizeInPoints * 0.88f, font.Style);
                // Each intermediate font is disposed once it is replaced, but the shared _font
                // never is. Only the final shrunken font is left to dispose after drawing.
                if (!ReferenceEquals(font, _font)) font.Dispose();
                font = smaller;
                size = g.MeasureString(text, font);
            }
            // Text uses Skin.Dim when disabled, Skin.Bg on the filled Primary or On backgrounds,
            // and Skin.Text otherwise. It is centred using the measured size of the font finally
            // chosen.
            using (var b = new SolidBrush(!Enabled ? Skin.Dim : (Primary || On) ? Skin.Bg : Skin.Text))
                g.DrawString(text, font, b, (Width - size.Width) / 2f, (Height - size.Height) / 2f);
            if (!ReferenceEquals(font, _font)) font.Dispose();
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Space and Return run the same OnClick path a mouse click does. Marking the key
            // handled keeps it from being processed further.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Clearing _hover on disable means a later enable starts from the plain look until the
            // mouse enters again.
            if (!Enabled) _hover = false;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _font.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A borderless, top-most form filled with Skin.Bad at 60% opacity and kept off the taskbar.
    /// StartPosition Manual means the caller sets its bounds before showing it.
    /// </summary>
    internal class FlashOverlay : Form
    {
        public FlashOverlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Skin.Bad;
            Opacity = 0.6;
        }

        /// <summary>
        /// Returning true lets Show display the overlay without taking activation from the window
        /// underneath.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                // Starting from base.CreateParams keeps the normal form styles and only ORs the
                // extra extended bits on top.
                CreateParams p = base.CreateParams;
                // WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE: click-through,
                // never takes focus
                p.ExStyle |= 0x00080000 | 0x00000020 | 0x08000000;
                return p;
            }
        }
    }

    /// <summary>
    /// A Label with DoubleBuffered on, so text that changes often redraws from an off-screen
    /// buffer.
    /// </summary>
    internal class SmoothLabel : Label
    {
        public SmoothLabel() { DoubleBuffered = true; }
    }

    // Strip showing the current danger, an earlier danger and a notice side by side.
    internal class AlarmStrip : Control
    {
        /// <summary>
        /// PartWidth measures and Part draws with the same flags, so the measured width matches the
        /// drawn text. NoPrefix keeps an '&amp;' in a message literal, and EndEllipsis cuts text
        /// that does not fit.
        /// </summary>
        private const TextFormatFlags Flags =
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        private static readonly Color Faint = Color.FromArgb(184, 92, 94);

        /// <summary>
        /// Say stores its arguments as given, and Empty, Wanted and OnPaint all read .Length on
        /// them. Callers therefore pass empty strings, not null, for absent parts.
        /// </summary>
        private string _now = "", _earlier = "", _notice = "";
        private readonly Font _font = new Font("Segoe UI", 9f, FontStyle.Bold);

        public AlarmStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.Alert;
        }

        public string Now { get { return _now; } }
        public string Earlier { get { return _earlier; } }
        public string Notice { get { return _notice; } }
        public bool Empty { get { return _now.Length == 0 && _earlier.Length == 0 && _notice.Length == 0; } }

        /// <summary>
        /// Returns false and changes nothing when all three strings equal the current ones, so
        /// callers can call it on every update and repaint only on change. AccessibleName joins the
        /// present parts: now "Oil" with notice "Tap" reads "Danger now: Oil. Tap". The hand cursor
        /// shows only while a notice is present.
        /// </summary>
        public bool Say(string now, string earlier, string notice)
        {
            if (now == _now && earlier == _earlier && notice == _notice) return false;
            _now = now; _earlier = earlier; _notice = notice;
            AccessibleName = (now.Length > 0 ? "Danger now: " + now + ". " : "")
                           + (earlier.Length > 0 ? "Danger earlier: " + earlier + ". " : "")
                           + notice;
            Cursor = notice.Length > 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
            return true;
        }

        private string NowText { get { return "DANGER   " + _now; } }
        private string EarlierText { get { return "EARLIER   " + _earlier; } }

        private int PartWidth(string text)
        {
            // Measures on an unbounded area, then adds Skin.S(16). Part insets the text by
            // Skin.S(7) on each side, which leaves Skin.S(2) spare beyond the text.
            return TextRenderer.MeasureText(text, _font, new Size(int.MaxValue, int.MaxValue), Flags).Width + Skin.S(16);
        }

        /// <summary>
        /// The width needed to show every non-empty part side by side, with a Skin.S(8) gap only
        /// between parts that are present. A current danger plus a notice gives PartWidth(NowText)
        /// + Skin.S(8) + PartWidth(notice); nothing present gives 0.
        /// </summary>
        public int Wanted
        {
            get
            {
                int sum = 0, gap = Skin.S(8);
                if (_now.Length > 0) sum += PartWidth(NowText);
                if (_earlier.Length > 0) sum += (sum > 0 ? gap : 0) + PartWidth(EarlierText);
                if (_notice.Length > 0) sum += (sum > 0 ? gap : 0) + PartWidth(_notice);
                return sum;
            }
        }

        /// <summary>
        /// Lays the parts out from the left, moving x right and shrinking room by each part's width
        /// plus the gap. The current danger is drawn whenever present, clipped to room. The earlier
        /// danger and then the notice are drawn only if more than Skin.S(48) is left, so on a
        /// narrow strip they drop out first.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent == null ? Skin.Panel : Parent.BackColor);
            if (Empty) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int gap = Skin.S(8);
            int x = 0, room = Width;
            if (_now.Length > 0)
            {
                bool on = Tile.FlashOn;
                // With Tile.FlashOn the current danger is a solid Skin.Bad tile with white text;
                // otherwise it has a fixed fill with Skin.Bad text. The part therefore alternates
                // each time that flag flips and a repaint follows.
                int w = Part(g, NowText, x, room,
                    on ? Skin.Bad : Color.FromArgb(49, 24, 35), Skin.Bad,
                    on ? Color.White : Skin.Bad);
                x += w + gap; room -= w + gap;
            }
            if (_earlier.Length > 0 && room > Skin.S(48))
            {
                int w = Part(g, EarlierText, x, room, Color.Empty, Faint, Faint);
                x += w + gap; room -= w + gap;
            }
            if (_notice.Length > 0 && room > Skin.S(48))
                Part(g, _notice, x, room, Color.Empty, ArcGauge.Amber, ArcGauge.Amber);
        }

        private int Part(Graphics g, string text, int x, int room, Color fill, Color edge, Color ink)
        {
            // A part never exceeds the room left, so its text is ellipsised instead of running
            // past the strip. The half-pixel offset puts the 1-pixel outline on pixel centres.
            // Returns the width used so OnPaint can advance x.
            int width = Math.Min(room, PartWidth(text));
            var rect = new RectangleF(x + 0.5f, 0.5f, Math.Max(1, width - 1), Math.Max(1, Height - 1));
            using (var path = Skin.Card(rect, Skin.S(5)))
            {
                // Color.Empty means outline only, which is how the earlier danger and the notice
                // are drawn.
                if (!fill.IsEmpty)
                    using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                using (var p = new Pen(edge, Math.Max(1, Skin.S(1))))
                    g.DrawPath(p, path);
            }
            TextRenderer.DrawText(g, text, _font,
                new Rectangle(x + Skin.S(7), 0, Math.Max(1, width - Skin.S(14)), Height), ink, Flags);
            return width;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _font.Dispose();
            base.Dispose(disposing);
        }
    }

    // Result of reading (and optionally clearing) stored fault codes.
    public class CodeRead
    {
        /// <summary>
        /// Codes starts as an empty list, not null, and Complete starts true. A result nobody
        /// filled in therefore reads as a finished read with no codes; Cleared starts false, Error
        /// null and Detail empty.
        /// </summary>
        public EcuStatus Status;
        public List<Dtc> Codes = new List<Dtc>();
        public bool Complete = true;
        public string Error;
        public bool Cleared;
        public string Detail = "";
    }
}
