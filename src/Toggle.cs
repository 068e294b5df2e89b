/*
 * Draws a one-line check row: a square that is filled with a tick when On, and the caption clipped
 * with an ellipsis beside it. The control never changes On by itself; its owner flips the field
 * and calls Invalidate, as LogColumnsForm does on click. Mouse enter and leave set a hover flag
 * that changes the background, and each paint refreshes the accessible name from Caption and
 * OnWord or OffWord.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendeRio
{
    // A hand-drawn check row: a box that is filled and ticked when On, and the caption beside it.
    internal class Toggle : Control
    {
        /// <summary>
        /// A plain field, so setting it does not repaint; the caller has to Invalidate.
        /// </summary>
        public bool On;
        bool _hover;
        public string Caption = "";
        public string Key = "";
        public string OnWord = "logged";
        public string OffWord = "not logged";
        readonly Font _font = new Font("Segoe UI", 10.5f);

        public Toggle()
        {
            // ResizeRedraw makes a change of width, such as one from LayoutToggles, repaint the
            // whole row.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Height = Skin.S(44);
            Margin = new Padding(Skin.S(4), Skin.S(3), Skin.S(4), Skin.S(3));
            AccessibleRole = AccessibleRole.CheckButton;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush back = new SolidBrush(_hover ? Skin.Line : Skin.Panel))
                g.FillRectangle(back, 0, 0, Width, Height);

            int box = Skin.S(18);
            int left = Skin.S(10);
            // The box is centred vertically; with a height of 44 and a box of 18, top is 13.
            int top = (Height - box) / 2;
            Rectangle r = new Rectangle(left, top, box, box);
            if (On)
            {
                using (SolidBrush fill = new SolidBrush(Skin.Cyan))
                    g.FillRectangle(fill, r);
                using (Pen tick = new Pen(Skin.Bg, Skin.S(2)))
                {
                    // The tick is drawn as two strokes in the background colour over the filled
                    // box.
                    g.DrawLine(tick, r.Left + Skin.S(4), r.Top + Skin.S(9), r.Left + Skin.S(8), r.Bottom - Skin.S(5));
                    g.DrawLine(tick, r.Left + Skin.S(8), r.Bottom - Skin.S(5), r.Right - Skin.S(4), r.Top + Skin.S(5));
                }
            }
            else
            {
                using (Pen outline = new Pen(Skin.Line, Skin.S(2)))
                    g.DrawRectangle(outline, r);
            }

            using (SolidBrush text = new SolidBrush(On ? Skin.Text : Skin.Dim))
            using (StringFormat sf = new StringFormat())
            {
                sf.Trimming = StringTrimming.EllipsisCharacter;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                sf.LineAlignment = StringAlignment.Center;
                // The text starts 9 past the box, at 10 + 18 + 9 = 37 when S is taken as unscaled,
                // and NoWrap keeps it on a single line.
                g.DrawString(Caption, _font, text,
                    new RectangleF(left + box + Skin.S(9), 0, Width - left - box - Skin.S(14), Height), sf);
            }
            // The accessible name is set during paint, so it matches On only after a repaint.
            AccessibleName = Caption + ", " + (On ? OnWord : OffWord);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // The font is created by this control, so it is disposed here.
            if (disposing) _font.Dispose();
            base.Dispose(disposing);
        }
    }
}
