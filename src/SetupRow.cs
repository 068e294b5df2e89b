/*
 * A custom-painted WinForms row that draws an uppercase title, a bold value and an optional
 * wrapped note on a rounded card, with action buttons lined up against its right edge. Say updates
 * the text and accessible name and repaints only on change. HeightFor measures the note with the
 * same width rule that painting uses, so a parent can size the row in advance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendeRio
{
    internal class SetupRow : Control
    {
        private const TextFormatFlags OneLine = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        private const TextFormatFlags Wrapped = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

        public string Id = "", Section = "", Title = "", Value = "", Note = "";
        public readonly List<BigButton> Buttons = new List<BigButton>();

        private readonly Font _titleFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        private readonly Font _valueFont = new Font("Segoe UI", 12f, FontStyle.Bold);
        private readonly Font _noteFont = new Font("Segoe UI", 9.5f);

        public SetupRow()
        {
            // Double buffering stops flicker, and ResizeRedraw matters because the note rewraps
            // when the width changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Skin.Panel;
            AccessibleRole = AccessibleRole.Grouping;
        }

        private int Pad { get { return Skin.S(14); } }
        private int TitleWidth { get { return Skin.S(150); } }
        private int LineHeight { get { return _valueFont.Height + Skin.S(2); } }
        private int ButtonsWidth { get { int w = 0; foreach (BigButton b in Buttons) { w += b.Width + Skin.S(8); } return w; } }
        /// <summary>
        /// Text area left of the buttons, e.g. at scale 1 a 600-wide row with two 100-wide buttons
        /// gives 600 - 28 - 216 - 6 = 350, never below S(120).
        /// </summary>
        private int TextWidth(int width) { return Math.Max(Skin.S(120), width - Pad * 2 - ButtonsWidth - Skin.S(6)); }
        public BigButton AddButton(string caption, int width, EventHandler click)
        {
            BigButton button = new BigButton(); button.Caption = caption; button.Size = new Size(Skin.S(width), Skin.S(56)); button.Click += click;
            Buttons.Add(button); Controls.Add(button); return button;
        }

        /// <summary>
        /// Returns false without repainting when both strings already match, so callers can tell
        /// whether anything changed.
        /// </summary>
        public bool Say(string value, string note)
        {
            if (value == Value && note == Note) return false;
            Value = value; Note = note; AccessibleName = Title + ": " + value + ". " + note; Invalidate(); return true;
        }

        public int HeightFor(int width)
        {
            int noteHeight = Note.Length == 0 ? 0 : TextRenderer.MeasureText(Note, _noteFont, new Size(TextWidth(width), int.MaxValue), Wrapped).Height;
            // A 10 top margin, value line, 2 gap, wrapped note and 10 bottom margin, with S(76) as
            // a floor.
            return Math.Max(Skin.S(76), Skin.S(10) + LineHeight + Skin.S(2) + noteHeight + Skin.S(10));
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int right = Width - Pad;
            // Walks from the last button, so the last added sits at the far right, each centred
            // for the fixed S(56) height.
            for (int i = Buttons.Count - 1; i >= 0; i--)
            {
                right -= Buttons[i].Width; Buttons[i].Location = new Point(right, (Height - Skin.S(56)) / 2); right -= Skin.S(8);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing to the parent colour fills the corners left outside the rounded card.
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Parent == null ? Skin.Bg : Parent.BackColor);
            using (GraphicsPath path = Skin.Card(new RectangleF(0.5f, 0.5f, Math.Max(1, Width - 2), Math.Max(1, Height - 2)), Skin.S(7)))
            {
                using (SolidBrush fill = new SolidBrush(Skin.Panel)) g.FillPath(fill, path);
                using (Pen line = new Pen(Skin.Line, Math.Max(1, Skin.S(1)))) g.DrawPath(line, path);
            }
            int noteWidth = TextWidth(Width);
            int top = Skin.S(10);
            TextRenderer.DrawText(g, Title.ToUpperInvariant(), _titleFont, new Rectangle(Pad, top, TitleWidth, LineHeight), Skin.Cyan, OneLine);
            // The value starts after the fixed title column and ends where the note does.
            TextRenderer.DrawText(g, Value, _valueFont, new Rectangle(Pad + TitleWidth, top, Math.Max(1, noteWidth - TitleWidth), LineHeight), Skin.Text, OneLine);
            if (Note.Length > 0) TextRenderer.DrawText(g, Note, _noteFont, new Rectangle(Pad, top + LineHeight + Skin.S(2), noteWidth, Math.Max(1, Height - top - LineHeight - Skin.S(4))), Skin.Dim, Wrapped);
        }

        /// <summary>
        /// The row owns its three fonts and frees them only on explicit disposal.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { _titleFont.Dispose(); _valueFont.Dispose(); _noteFont.Dispose(); } base.Dispose(disposing); }
    }
}
