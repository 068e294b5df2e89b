/*
 * Modal dialogs for touch use, all built on one shared form shell where Escape cancels and each
 * button closes the dialog by setting DialogResult. Text returns the trimmed typed string; Pick
 * narrows parallel label and value arrays through a filter box and returns the value of the
 * selected row; Choose lays the choices out as large cells and returns the value of the cell
 * tapped. Each of them returns null for cancel, and Text and Pick also return null when nothing
 * was entered or selected. ChoiceButton is the custom-painted, focusable cell that Choose uses.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendeRio {
    /// <summary>
    /// Dialogs sized for a finger: a typed value, a catalogue narrowed by a filter box, and a short
    /// list of large choice cells. The filter matches a substring of either the label or the value.
    /// </summary>
    static class Ask {
        /// <summary>
        /// A list row that carries its value; ToString returns the label, so both the ListBox and
        /// the owner-draw handler display the label.
        /// </summary>
        sealed class Entry {
            public readonly string Label, Value;
            public Entry(string l, string v) { Label = l; Value = v; }
            public override string ToString() { return Label; }
        }

        static Form Shell(string title, int w, int h) {
            var f = new Form();
            f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterParent; f.ClientSize = new Size(Skin.S(w), Skin.S(h));
            f.BackColor = Skin.Bg; f.ForeColor = Skin.Text; f.KeyPreview = true;
            // KeyPreview lets the form see Escape even while a child control has focus, and
            // setting DialogResult on a form shown with ShowDialog closes it.
            f.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) f.DialogResult = DialogResult.Cancel; };
            return f;
        }

        static BigButton Button(Form f, string caption, DialogResult result, int x, int y, int w) {
            var b = new BigButton(); b.Caption = caption; b.SetBounds(Skin.S(x), Skin.S(y), Skin.S(w), Skin.S(48));
            // The click only sets the form's DialogResult; the code after ShowDialog reads the
            // outcome.
            b.Click += delegate { f.DialogResult = result; };
            f.Controls.Add(b); return b;
        }

        public static string Text(IWin32Window owner, string title, string label, string initial) {
            using (var f = Shell(title, 420, 150)) {
                var l = new Label(); l.Text = label; l.ForeColor = Skin.Dim;
                l.Font = new Font("Segoe UI", 10f); l.SetBounds(Skin.S(16), Skin.S(12), Skin.S(390), Skin.S(22));
                var t = new TextBox(); t.Text = initial ?? ""; t.Font = new Font("Segoe UI", 14f);
                t.BackColor = Skin.Panel; t.ForeColor = Skin.Text; t.BorderStyle = BorderStyle.FixedSingle;
                t.SetBounds(Skin.S(16), Skin.S(38), Skin.S(388), Skin.S(34));
                var ok = Button(f, "OK", DialogResult.OK, 210, 88, 194); ok.Primary = true;
                Button(f, "CANCEL", DialogResult.Cancel, 16, 88, 184);
                f.Controls.Add(l); f.Controls.Add(t);
                f.Shown += delegate { t.Focus(); t.SelectAll(); };
                // Return accepts from inside the text box as well, because KeyPreview routes the
                // key to the form first.
                f.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) f.DialogResult = DialogResult.OK; };
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                // Text that is only whitespace is treated like a cancel and gives null.
                string v = t.Text.Trim(); return v.Length == 0 ? null : v;
            }
        }

        /// <summary>labels and values are parallel; the filter matches against both</summary>
        public static string Pick(IWin32Window owner, string title, string[] labels, string[] values, string filterHint) {
            // Each labels[i] is paired with values[i], so values must be at least as long as
            // labels.
            using (var f = Shell(title, 560, 640)) {
                var filter = new TextBox(); filter.Font = new Font("Segoe UI", 12f); filter.BackColor = Skin.Panel;
                filter.ForeColor = Skin.Text; filter.BorderStyle = BorderStyle.FixedSingle;
                filter.SetBounds(Skin.S(16), Skin.S(12), Skin.S(528), Skin.S(30));
                var list = new ListBox(); list.Font = new Font("Segoe UI", 12f); list.BackColor = Skin.Panel;
                list.ForeColor = Skin.Text; list.BorderStyle = BorderStyle.None; list.ItemHeight = Skin.S(34);
                list.DrawMode = DrawMode.OwnerDrawFixed;
                list.SetBounds(Skin.S(16), Skin.S(50), Skin.S(528), Skin.S(510));
                list.DrawItem += delegate(object s, DrawItemEventArgs e) {
                    // The handler can be called with index -1, for instance when the list is
                    // empty; there is nothing to draw then.
                    if (e.Index < 0) return;
                    bool sel = (e.State & DrawItemState.Selected) != 0;
                    using (var b = new SolidBrush(sel ? Skin.Line : Skin.Panel)) e.Graphics.FillRectangle(b, e.Bounds);
                    TextRenderer.DrawText(e.Graphics, list.Items[e.Index].ToString(), list.Font,
                        new Rectangle(e.Bounds.X + Skin.S(8), e.Bounds.Y, e.Bounds.Width - Skin.S(8), e.Bounds.Height),
                        Skin.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                };

                Action refill = delegate {
                    // The match ignores case and accepts a substring of either the label or the
                    // value, so "wrx" matches a label "WRX STI". An empty filter lists every
                    // entry.
                    string q = filter.Text.Trim().ToLowerInvariant();
                    list.BeginUpdate(); list.Items.Clear();
                    for (int i = 0; i < labels.Length; i++) {
                        if (q.Length == 0 || labels[i].ToLowerInvariant().Contains(q) || values[i].ToLowerInvariant().Contains(q))
                            list.Items.Add(new Entry(labels[i], values[i]));
                    }
                    list.EndUpdate();
                    // The first match is preselected so that Return or ADD takes the top hit. When
                    // nothing matches, SelectedItem stays null and the dialog returns null.
                    if (list.Items.Count > 0) list.SelectedIndex = 0;
                };
                filter.TextChanged += delegate { refill(); };

                var add = Button(f, "ADD", DialogResult.OK, 350, 576, 194); add.Primary = true;
                Button(f, "CANCEL", DialogResult.Cancel, 16, 576, 184);
                // A double-click accepts only when a row is actually selected.
                list.DoubleClick += delegate { if (list.SelectedItem != null) f.DialogResult = DialogResult.OK; };
                f.KeyDown += delegate(object s, KeyEventArgs e) {
                    if (e.KeyCode == Keys.Return && list.SelectedItem != null) f.DialogResult = DialogResult.OK;
                };
                f.Controls.Add(filter); f.Controls.Add(list);
                // The list is filled once before the dialog is shown, so the full catalogue is
                // visible until the user types.
                refill();
                f.Shown += delegate { filter.Focus(); };
                // ADD still closes the dialog with OK when the list is empty, so the null
                // selection has to be checked here as well.
                if (f.ShowDialog(owner) != DialogResult.OK || list.SelectedItem == null) return null;
                return ((Entry)list.SelectedItem).Value;
            }
        }

        /// <summary>
        /// A list with no filter box, one large cell per choice. Single column up to six, two up to
        /// twelve, three beyond. Labels reach the cells split at the first "\n": the text after it
        /// becomes the small second line.
        /// </summary>
        public static string Choose(IWin32Window owner, string title, string hint, string[] labels, string[] values, string current) {
            int n = labels.Length;
            // The column count follows the number of choices; for example 7 choices give 2
            // columns.
            int cols = n <= 6 ? 1 : n <= 12 ? 2 : 3;
            // Ceiling division: 7 choices over 2 columns gives 4 rows. Math.Max keeps one row of
            // height even when there are no choices.
            int rows = Math.Max(1, (n + cols - 1) / cols);

            // Cells get narrower as more columns are added, which keeps the dialog width bounded.
            int w = cols == 2 ? 470 : cols == 1 ? 620 : 380;
            int cellH = 62, gap = 8, pad = 16;                 // 62 px cell ≥ the 48 px finger rule
            int hintH = string.IsNullOrEmpty(hint) ? 0 : 50;
            int clientW = pad * 2 + cols * w + (cols - 1) * gap;
            // The height is made of the top pad, the hint, one row height plus gap per row, an
            // extra gap, the 56 px cancel button and the bottom pad. For 7 choices and no hint
            // this is 16+4*70+8+56+16 = 376, and the width is 32+2*470+8 = 980.
            int clientH = pad + hintH + rows * (cellH + gap) + gap + 56 + pad;

            using (var f = Shell(title, clientW, clientH)) {
                if (hintH > 0) {
                    var h = new Label(); h.Text = hint; h.ForeColor = Skin.Dim;
                    h.Font = new Font("Segoe UI", 10f);
                    h.SetBounds(Skin.S(pad), Skin.S(pad - 4), Skin.S(clientW - pad * 2), Skin.S(hintH - 4));
                    f.Controls.Add(h);
                }
                string picked = null;
                for (int i = 0; i < n; i++) {
                    // The value is declared inside the loop body, so each click delegate captures
                    // its own value rather than the shared loop index.
                    var value = values[i];
                    var b = new ChoiceButton();
                    int cut = labels[i].IndexOf('\n');
                    b.Caption = cut < 0 ? labels[i] : labels[i].Substring(0, cut);
                    b.Detail = cut < 0 ? "" : labels[i].Substring(cut + 1);
                    b.Current = value == current;
                    // Cells fill column by column: with 4 rows, items 0 to 3 go in the first
                    // column and items 4 to 6 in the second.
                    int col = i / rows, row = i % rows;
                    b.SetBounds(Skin.S(pad + col * (w + gap)), Skin.S(pad + hintH + row * (cellH + gap)),
                                Skin.S(w), Skin.S(cellH));
                    // picked is set before DialogResult, so it already holds the value when
                    // ShowDialog returns OK.
                    b.Click += delegate { picked = value; f.DialogResult = DialogResult.OK; };
                    f.Controls.Add(b);
                }
                var cancel = Button(f, "CANCEL", DialogResult.Cancel, pad, clientH - pad - 56, 184);
                cancel.Height = Skin.S(56);
                // Cancel starts with focus, so Return does not immediately pick a choice and no
                // cell begins with a focus outline.
                f.ActiveControl = cancel;
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                return picked;
            }
        }
    }

    /// <summary>
    /// A choice cell with a caption and an optional smaller detail line.
    /// The current selection is outlined rather than filled, so the hover colour shift stays
    /// unambiguous; keyboard focus paints the same outline in text colour.
    /// </summary>
    class ChoiceButton : Control {
        /// <summary>
        /// Both fonts belong to this control and are disposed in Dispose.
        /// </summary>
        readonly Font _font = new Font("Segoe UI", 12f, FontStyle.Bold);
        readonly Font _small = new Font("Segoe UI", 9f);
        public string Caption = "";
        public string Detail = "";
        public bool Current;
        bool _hover;

        public ChoiceButton() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // With the standard double-click turned off, two quick taps are raised as two clicks,
            // not as one double-click.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            Cursor = Cursors.Hand; TabStop = true; AccessibleRole = AccessibleRole.PushButton;
        }

        const TextFormatFlags Line = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the parent's background makes the corners outside the rounded card blend
            // in.
            g.Clear(Parent == null ? Skin.Bg : Parent.BackColor);
            // The card is inset by 1 px and shrunk by 3 px so that a 2 px outline is not clipped
            // at the control's edges.
            using (var path = Skin.Card(new RectangleF(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3)), Skin.S(6)))
            using (var fill = new SolidBrush(_hover ? Skin.Line : Skin.Panel))
            using (var pen = new Pen(Current ? Skin.Cyan : Focused ? Skin.Text : Skin.Line, Skin.S(Current ? 2 : 1))) {
                g.FillPath(fill, path); g.DrawPath(pen, path);
            }
            int pad = Skin.S(14), innerW = Math.Max(1, Width - pad * 2);
            string small = Caption + (Current ? "   -   in use now" : "");
            // The accessible name is rebuilt on every paint from the caption, the in-use marker
            // and the detail.
            AccessibleName = small + (Detail.Length > 0 ? ". " + Detail : "");
            if (Detail.Length == 0) {
                TextRenderer.DrawText(g, small, _font, new Rectangle(pad, 0, innerW, Height),
                    Current ? Skin.Cyan : Skin.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                return;
            }
            // With a detail line, the caption takes the upper half, moved down 4 px, and the
            // detail takes the lower half, shortened by 4 px.
            int half = Height / 2;
            TextRenderer.DrawText(g, small, _font, new Rectangle(pad, Skin.S(4), innerW, half),
                Current ? Skin.Cyan : Skin.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, Detail, _small, new Rectangle(pad, half, innerW, half - Skin.S(4)),
                Skin.Dim, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Hover and focus only change how the cell looks, so each of these handlers just records
        /// state and repaints.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Space and Return raise Click the way a push button does, and the key is marked
            // handled.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; }
        }
        protected override void Dispose(bool disposing) { if (disposing) { _font.Dispose(); _small.Dispose(); } base.Dispose(disposing); }
    }
}
