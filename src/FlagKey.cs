using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendeRio {
	// One entry per column that is supposed to be in the file, in the colour its
	// flags are drawn in. A tick hides a column's flags and leaves the column
	// running.
	internal class FlagKey : Control {
		public event Action<DangerKind> Toggled;

		public readonly List<Entry> Entries = new List<Entry>();
		private readonly Font _font = new Font("Segoe UI", 9.5f);

		public int RowHeight { get { return Skin.S(24); } }
		public int Rows { get; private set; }
		public int Wanted { get; private set; }

		public FlagKey() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
				| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			BackColor = Skin.Panel;
			Cursor = Cursors.Hand;
		}

		public void Set(IList<ReplaySource.Warning> all, IList<ReplaySource.KindCover> cover, ICollection<DangerKind> hidden) {
			Entries.Clear();
			if (all != null) {
				// A column the file carries but nothing tripped still gets an
				// entry, and so does one that could not be judged, drawn as a
				// crossed-out box.
				foreach (DangerKind k in DangerKind.All) {
					int count = 0;
					foreach (ReplaySource.Warning w in all) if (w.Kind == k) count++;
					ReplaySource.KindCover kc = null;
					// If a kind appears more than once in cover, the last match wins.
					if (cover != null) foreach (ReplaySource.KindCover c in cover) if (c.Kind == k) kc = c;
					// A kind with no warnings and no cover record gets no entry.
					if (count == 0 && kc == null) continue;
					Entries.Add(new Entry {
						Kind = k, Count = count,
						State = count > 0 || kc == null ? ReplaySource.Cover.Judged : kc.State,
						Shown = hidden == null || !hidden.Contains(k)
					});
				}
			}
			// With a width of 0, Place never wraps, and every entry lands on one row.
			Place(Width);
			Invalidate();
		}

		private int Box { get { return Skin.S(13); } }

		// What one entry says, in words as well as in its colour, for a reader
		// who does not keep the colours straight: the column, how much it
		// tripped, or that it could not be judged at all.
		private static string Words(Entry e) {
			return e.Kind.Name + " " + (e.State == ReplaySource.Cover.NoColumn ? "no column"
				: e.State == ReplaySource.Cover.NoData ? "no data" : e.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public string Describe() {
			List<string> parts = new List<string>();
			foreach (Entry e in Entries)
				parts.Add(Words(e) + (e.Shown ? "" : " (hidden)"));
			return string.Join(", ", parts.ToArray());
		}

		// Lay the entries out left to right, taking a new row whenever one would
		// run past width.
		public void Place(int width) {
			int x = 0;
			int row = 0;
			int gap = Skin.S(6);
			int run = Skin.S(18);
			// The width all entries would take on one row, worked out in the
			// same pass that decides the wrapping.
			int wanted = 0;
			foreach (Entry e in Entries) {
				e.Width = Box + gap + TextRenderer.MeasureText(Words(e), _font, Size.Empty, TextFormatFlags.NoPadding).Width;
				// x > 0 lets an entry wider than the control sit alone on its row instead of
				// wrapping without end.
				if (x > 0 && width > 0 && x + e.Width > width) { row++; x = 0; }
				e.X = x;
				e.Y = row * RowHeight;
				x += e.Width + run;
				// Counts every entry as if on one row. For widths 80 and 100 with run 18, wanted
				// is 80 + 18 + 100 = 198 once the last run is taken off.
				wanted += e.Width + run;
			}
			Rows = Entries.Count == 0 ? 0 : row + 1;
			Wanted = Entries.Count == 0 ? 0 : wanted - run;
		}

		public Entry EntryAt(int x, int y) {
			// The pad of S(6) each side is less than half the S(18) run, so neighbouring hit areas
			// never overlap.
			int pad = Skin.S(6);
			foreach (Entry e in Entries)
				if (y >= e.Y && y < e.Y + RowHeight && x >= e.X - pad && x < e.X + e.Width + pad) return e;
			return null;
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			if (e.Button != MouseButtons.Left) return;
			Entry hit = EntryAt(e.X, e.Y);
			// Only raises the event. Shown stays as it was until the owner calls Set again.
			if (hit != null && Toggled != null) Toggled(hit.Kind);
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			g.Clear(Skin.Panel);
			int box = Box;
			int gap = Skin.S(6);
			foreach (Entry cell in Entries) {
				Color ink = ScrubBar.ColourOf(cell.Kind);
				Rectangle r = new Rectangle(cell.X, cell.Y + (RowHeight - box) / 2, box, box);
				bool judged = cell.State == ReplaySource.Cover.Judged;
				if (!judged) {
					// Nothing to read: drawn as a box with the ink through it,
					// a way of saying no that the colour does not have to carry
					// on its own.
					using (Pen pen = new Pen(Color.FromArgb(120, ink), Skin.S(1))) {
						g.DrawRectangle(pen, r.Left, r.Top, box - 1, box - 1);
						g.DrawLine(pen, r.Left, r.Bottom - 1, r.Right - 1, r.Top);
					}
				} else if (cell.Shown) {
					// A filled box with a tick: this column's flags are shown.
					using (SolidBrush b = new SolidBrush(ink)) g.FillRectangle(b, r);
					// Smoothing is on only for the tick and switched off after it, so boxes and
					// lines stay on whole pixels.
					g.SmoothingMode = SmoothingMode.AntiAlias;
					using (Pen k = new Pen(Skin.Bg, Math.Max(1.5f, Skin.S(2))))
						g.DrawLines(k, new PointF[] {
							new PointF(r.Left + box * 0.22f, r.Top + box * 0.52f),
							new PointF(r.Left + box * 0.43f, r.Top + box * 0.74f),
							new PointF(r.Left + box * 0.8f, r.Top + box * 0.26f) });
					g.SmoothingMode = SmoothingMode.None;
				} else {
					using (Pen pen = new Pen(Color.FromArgb(150, ink), Skin.S(1)))
						g.DrawRectangle(pen, r.Left, r.Top, box - 1, box - 1);
				}
				// A hidden or unjudged entry keeps its words, count included,
				// drawn dimmed.
				TextRenderer.DrawText(g, Words(cell), _font,
					new Rectangle(cell.X + box + gap, cell.Y, cell.Width - box - gap + Skin.S(4), RowHeight),
					judged && cell.Shown ? Skin.Text : Skin.Dim, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			}
		}

		protected override void Dispose(bool disposing) {
			if (disposing) _font.Dispose();
			base.Dispose(disposing);
		}

		public sealed class Entry {
			public DangerKind Kind;
			public int Count;
			public ReplaySource.Cover State;
			public bool Shown;
			public int X;
			public int Y;
			public int Width;
		}
	}
}
