/*
 * Shows a read-only text note, with a title and a close button, in a resizable window. The
 * constructor builds the controls and calls Arrange once; Arrange runs again on every resize to
 * keep the text filling the space between the title and the button bar. OnLoad fits the window to
 * its owner and then focuses the close button, and Escape or Enter close the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZendeRio
{
    internal class NoteForm : Form
    {
        private readonly TextBox _text;
        private readonly Label _title;
        private readonly BigButton _close;

        /// <summary>
        /// Both arguments must be non-null: name is upper-cased and text has Replace called on it.
        /// </summary>
        public NoteForm(string name, string text)
        {
            Text = "RPM Tuner Log - " + name;
            BackColor = Skin.Bg; ForeColor = Skin.Text;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false; MinimizeBox = false; KeyPreview = true;
            ClientSize = new Size(Skin.S(1100), Skin.S(620));
            MinimumSize = new Size(Skin.S(600), Skin.S(360));

            _title = new Label();
            _title.Text = name.ToUpperInvariant() + "   /   WHAT THE PULL'S FILE CANNOT SAY ABOUT ITSELF";
            _title.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            _title.ForeColor = Skin.Cyan;
            _title.AutoEllipsis = true;
            Controls.Add(_title);

            _text = new TextBox();
            _text.Multiline = true; _text.ReadOnly = true; _text.WordWrap = true;
            // Vertical only, and wrapped to the window: a width to scroll would cut the words off at the right edge.
            _text.ScrollBars = ScrollBars.Vertical;
            _text.BackColor = Skin.Panel; _text.ForeColor = Skin.Text;
            _text.BorderStyle = BorderStyle.None;
            _text.Font = new Font("Consolas", 10.5F);
            // A multiline TextBox wants CRLF; the notes are written with LF so they read the same in any other tool.
            _text.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Leaves nothing selected and the caret at the start, so the note opens at its first
            // line.
            _text.Select(0, 0);
            _text.TabStop = false;
            Controls.Add(_text);

            _close = new BigButton(); _close.Caption = "CLOSE"; _close.Primary = true;
            _close.Click += delegate { Close(); };
            Controls.Add(_close);

            Resize += delegate { Arrange(); };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                // KeyPreview lets the form see these keys before the text box does, and since the
                // text is read-only, Enter has nothing to insert and can close the window instead.
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return) { Close(); e.Handled = true; }
            };
            Arrange();
        }

        private void Arrange()
        {
            int m = Skin.S(20), bh = Skin.S(170), barH = Skin.S(56), gap = Skin.S(10);
            int top = Skin.S(48);
            int bottom = ClientSize.Height - m - barH;
            _title.SetBounds(m, Skin.S(14), ClientSize.Width - 2 * m, Skin.S(24));
            // The text never shrinks below 60 scaled pixels, even when the window is at its
            // minimum height.
            _text.SetBounds(m, top, ClientSize.Width - 2 * m, Math.Max(Skin.S(60), bottom - gap - top));
            _close.SetBounds(ClientSize.Width - m - bh, bottom, bh, barH);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LogFile.FitToOwner(this);
            _close.Focus();
        }
    }
}
