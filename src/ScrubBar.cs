using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendeRio {
	// A transport bar over a replay from 0 to its length: a play cursor you can
	// grab, a strip of the file, and every trace that tripped a column drawn as
	// a flag over the time it came from, in that column's own colour.
	internal class ScrubBar : Control {
		public ReplaySource Source;

		public readonly TimelineView View = new TimelineView();
		public event EventHandler Seeked;
		public event EventHandler ZoomChanged;

		// The traces that tripped something, with the ones the display has
		// filtered out taken away.
		public List<ReplaySource.Warning> Warnings;
		private readonly List<DangerKind> _lines = new List<DangerKind>();

		private readonly ToolTip _flagTip = new ToolTip();
		private string _tipShown = "";

		public void SetWarnings(List<ReplaySource.Warning> all, System.Collections.Generic.ICollection<DangerKind> hidden) {
			// _lines takes every kind in the file, hidden ones too, so each kind keeps the same
			// mark row in DrawFlags when another kind is hidden or shown.
			_lines.Clear();
			if (all == null) {
				Warnings = null;
				_tipShown = "";
				Invalidate();
				return;
			}
			List<ReplaySource.Warning> shown = new List<ReplaySource.Warning>();
			for (int i = 0; i < all.Count; i++) {
				DangerKind k = all[i].Kind;
				if (!_lines.Contains(k)) _lines.Add(k);
				if (hidden == null || !hidden.Contains(k)) shown.Add(all[i]);
			}
			// The lowest Order gets row 0, the top row. DrawFlags walks this list backwards, so
			// that kind is also painted last and sits on top.
			_lines.Sort(delegate(DangerKind a, DangerKind b) { return a.Order.CompareTo(b.Order); });
			Warnings = shown;
			Invalidate();
		}

		public static Color ColourOf(DangerKind k) {
			// Rgb packs 0xRRGGBB with anything above bit 23 dropped and alpha always 255. For
			// example, 0x3366CC gives R 0x33, G 0x66, B 0xCC.
			return Color.FromArgb(255, (k.Rgb >> 16) & 0xFF, (k.Rgb >> 8) & 0xFF, k.Rgb & 0xFF);
		}

		private string _sparkFor = "";
		private double[] _spark;
		private int _lastHead = -1;
		private string _lastClock = "";

		private readonly Font _font = new Font("Segoe UI", 9.5f);
		private bool _dragging;
		private bool _sliding;
		private double _grabbed;
		private DateTime _lastWheelStep = DateTime.MinValue;
		private int _wheel;

		public ScrubBar() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
				| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Cursor = Cursors.Hand;
		}

		private Rectangle Track {
			get {
				int m = Skin.S(2);
				// Never below 1 on either side, even when the control is smaller than the two
				// margins.
				return new Rectangle(m, m, Math.Max(1, Width - m * 2), Math.Max(1, Height - m * 2));
			}
		}

		private int XOf(double seconds) {
			Rectangle t = Track;
			return t.Left + (int)Math.Round(View.FractionOf(seconds) * t.Width);
		}

		private double TimeAtX(int x) {
			Rectangle t = Track;
			// f is not clamped here. A drag past either edge gives values below 0 or above 1.
			double f = (double)(x - t.Left) / Math.Max(1, t.Width);
			return View.TimeAtFraction(f);
		}

		private void SeekToX(int x) {
			if (Source == null) return;
			Source.Seek(TimeAtX(x));
			Invalidate();
			if (Seeked != null) Seeked(this, EventArgs.Empty);
		}

		protected override void OnMouseEnter(EventArgs e) {
			base.OnMouseEnter(e);
			// The wheel only reaches a control that holds the keyboard. Take it
			// so the wheel works the moment the mouse is over the bar.
			if (!Focused && CanFocus) Focus();
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			if (e.Button == MouseButtons.Left) {
				// A left press ends any pan in progress, so later moves seek instead of sliding.
				_sliding = false;
				_dragging = true;
				SeekToX(e.X);
			} else if (e.Button == MouseButtons.Right && !_dragging && Source != null && View.Zoom > 1) {
				// Right-drag takes the view up and down the file with the play
				// cursor still sitting where it was.
				_sliding = true;
				// The time under the mouse when the pan starts. SlideToX keeps it pinned under the
				// pointer.
				_grabbed = TimeAtX(e.X);
				Cursor = Cursors.SizeWE;
			}
		}

		// Right-drag holds a time still at a point on the bar and moves the whole
		// view, so a place near the end of the replay can be reached without
		// stepping through all of it, or having to already know where it is.
		private void SlideToX(int x) {
			Rectangle t = Track;
			double f = (double)(x - t.Left) / Math.Max(1, t.Width);
			// For example, with _grabbed 60 s, f 0.25 and Span 40 s, the start goes to 50 s, so 60
			// s stays a quarter of the way across.
			bool changed = View.PanTo(_grabbed - f * View.Span);
			if (changed) Changed();
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			if (_dragging) SeekToX(e.X);
			else if (_sliding) SlideToX(e.X);
			else {
				// What is under the mouse on the seek bar, as one line per flag,
				// shown again only when it differs from what is already shown.
				string tip = TipAt(e.X);
				// Show restarts the tip on every call, so an unchanged text is not shown again.
				if (tip == _tipShown) return;
				_tipShown = tip;
				// A negative y puts the tip above the bar. It rises one more S(18) step per extra
				// line, so three lines sit at -S(28) - 2*S(18).
				if (tip.Length == 0) _flagTip.Hide(this);
				else _flagTip.Show(tip, this, e.X + Skin.S(12), -Skin.S(28) - Skin.S(18) * (tip.Split('\n').Length - 1), 4000);
			}
		}

		protected override void OnMouseLeave(EventArgs e) {
			base.OnMouseLeave(e);
			// Cleared so the same tip shows again when the mouse comes back to the same spot.
			_tipShown = "";
			_flagTip.Hide(this);
		}

		public string TipAt(int x) {
			List<ReplaySource.Warning> all = FlagsAt(x);
			if (all.Count == 0) return "";
			// Biggest fault first, so if only one line fits it is the one that counts.
			all.Sort(delegate(ReplaySource.Warning a, ReplaySource.Warning b) {
				int c = a.Kind.Order.CompareTo(b.Kind.Order);
				return c != 0 ? c : a.From.CompareTo(b.From);
			});
			List<string> lines = new List<string>();
			// At most five lines, then a count of the rest. Eight flags give five lines and "and 3
			// more".
			for (int i = 0; i < all.Count && i < 5; i++) {
				ReplaySource.Warning w = all[i];
				// A range is shown only for a flag at least one second long. A shorter one shows
				// its start alone.
				lines.Add(ReplaySource.Clock(w.From) + (w.To - w.From >= 1 ? " - " + ReplaySource.Clock(w.To) : "")
					+ "   " + w.Kind.Name + "   " + w.Rule + "   (" + w.Rows + (w.Rows == 1 ? " row fired)" : " rows fired)"));
			}
			if (all.Count > 5) lines.Add("and " + (all.Count - 5) + " more");
			return string.Join("\n", lines.ToArray());
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			if (e.Button == MouseButtons.Left) _dragging = false;
			if (e.Button == MouseButtons.Right && _sliding) {
				_sliding = false;
				Cursor = Cursors.Hand;
			}
		}

		protected override void OnMouseWheel(MouseEventArgs e) {
			base.OnMouseWheel(e);
			if (Source == null) return;
			// Most wheels report 120 a notch, but the ticks do not always arrive
			// as whole notches, so a step takes a full 120, and the steps are
			// also kept a short gap apart.
			_wheel += e.Delta;
			// Two ticks of 60 make one step. The total is zeroed after a step, so 240 in one event
			// is still a single step.
			if (Math.Abs(_wheel) < 120) return;
			int dir = _wheel > 0 ? 1 : -1;
			_wheel = 0;
			DateTime now = DateTime.UtcNow;
			// A step within 150 ms of the last one is dropped, and its delta is not kept.
			if ((now - _lastWheelStep).TotalMilliseconds < 150) return;
			_lastWheelStep = now;
			// Aimed at the time under the mouse, not at the play cursor.
			if (View.ZoomBy(dir, TimeAtX(e.X))) Changed();
		}

		public void ZoomAboutHead(int steps) {
			ReplaySource s = Source;
			if (s == null) return;
			if (View.ZoomAbout(steps, s.Position)) Changed();
		}

		public void SetZoom(int zoom) {
			ReplaySource s = Source;
			if (s == null) return;
			if (View.SetZoom(zoom, s.Position)) Changed();
		}

		private void Changed() {
			// Makes the next SyncHead repaint, since the head's pixel no longer means the same
			// time after the view moved.
			_lastHead = -1;
			Invalidate();
			if (ZoomChanged != null) ZoomChanged(this, EventArgs.Empty);
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			Rectangle t = Track;

			using (SolidBrush black = new SolidBrush(Skin.Bg)) g.FillRectangle(black, t);
			if (Source == null) return;
			// Must run before vkey is built, because following can move View.Start.
			View.Follow(Source.Position);

			// "R" round-trips the double, so two different starts never share a key. The strip is
			// rebuilt only when width, zoom or start changes.
			string vkey = t.Width + "|" + View.Zoom + "|" + View.Start.ToString("R");
			if (_sparkFor != vkey) {
				// One bucket per two pixels, and never fewer than 2. A 600 px track asks for 300.
				_spark = Source.Spark(View.Start, View.End, Math.Max(2, t.Width / 2));
				_sparkFor = vkey;
			}

			// Clamped so a play position outside the view still gives an x for the played test
			// below.
			int head = Math.Max(t.Left, Math.Min(t.Right, XOf(Source.Position)));
			if (_spark != null) {
				using (SolidBrush played = new SolidBrush(Color.FromArgb(150, Skin.Cyan)))
				using (SolidBrush ahead = new SolidBrush(Color.FromArgb(70, Skin.Dim))) {
					for (int i = 0; i < _spark.Length; i++) {
						// Integer edges spread the remainder across buckets. With 301 px and 150
						// buckets, widths come out as 2 or 3.
						int x0 = t.Left + i * t.Width / _spark.Length;
						int x1 = t.Left + (i + 1) * t.Width / _spark.Length;
						int w = Math.Max(1, x1 - x0);
						// A value of 1 reaches S(6) below the top, because the bar also starts
						// S(2) above the bottom.
						int bh = (int)(_spark[i] * (t.Height - Skin.S(8)));
						// A bucket counts as played only when its whole width lies left of the
						// head.
						g.FillRectangle(x0 + w <= head ? played : ahead, x0, t.Bottom - bh - Skin.S(2), w, bh);
					}
				}
			} else {
				using (SolidBrush played = new SolidBrush(Color.FromArgb(60, Skin.Cyan)))
					g.FillRectangle(played, t.Left, t.Top, Math.Max(0, head - t.Left), t.Height);
			}
			// The trips, drawn in each column's own colour as a tint behind the
			// strip and a mark along its top edge.
			DrawFlags(g, t);


			if (View.Zoom > 1 && View.Length > 0) {
				// A band along the bottom shows which part of the whole file is
				// in view, with the play cursor drawn through it.
				int band = Skin.S(3);
				// This band measures against the whole file, not the zoomed view.
				int bs = t.Left + (int)(View.Start / View.Length * t.Width);
				int be = t.Left + (int)(View.End / View.Length * t.Width);
				using (SolidBrush away = new SolidBrush(Color.FromArgb(90, Skin.Dim)))
					g.FillRectangle(away, t.Left, t.Bottom - band, t.Width, band);
				using (SolidBrush inview = new SolidBrush(Skin.Text))
					g.FillRectangle(inview, bs, t.Bottom - band, Math.Max(Skin.S(3), be - bs), band);
				// Scaled to width less S(2), so the 2-wide marker stays inside the track at the
				// very end of the file.
				int edge = t.Left + (int)(Math.Max(0, Math.Min(1, Source.Position / View.Length)) * (t.Width - Skin.S(2)));
				using (SolidBrush cur = new SolidBrush(Skin.Pink))
					g.FillRectangle(cur, edge, t.Bottom - band - Skin.S(3), Skin.S(2), band + Skin.S(3));
			}

			if (Source.Position >= View.Start && Source.Position <= View.End) {
				using (Pen pen = new Pen(Skin.Pink, Skin.S(2))) g.DrawLine(pen, head, t.Top, head, t.Bottom);
			} else {
				// Off screen to one side, say which way by a fin against the edge.
				bool left = Source.Position < View.Start;
				int bx = left ? t.Left + Skin.S(3) : t.Right - Skin.S(3);
				int m = Skin.S(7);
				Point[] fin = new Point[] { new Point(bx, t.Top + t.Height / 2),
					new Point(bx + (left ? m : -m), t.Top + t.Height / 2 - m),
					new Point(bx + (left ? m : -m), t.Top + t.Height / 2 + m) };
				using (SolidBrush b = new SolidBrush(Skin.Pink)) g.FillPolygon(b, fin);
			}

			using (Pen pen = new Pen(Skin.Line, Skin.S(1))) g.DrawRectangle(pen, t.Left, t.Top, t.Width - 1, t.Height - 1);

			string left_txt = ReplaySource.Clock(Source.Position);
			string right = View.Zoom <= 1 ? ReplaySource.Clock(Source.Length)
				: View.Zoom + "x   " + ReplaySource.Clock(View.Start) + " - " + ReplaySource.Clock(View.End) + "   of " + ReplaySource.Clock(Source.Length);
			using (SolidBrush b = new SolidBrush(Skin.Text)) g.DrawString(left_txt, _font, b, t.Left + Skin.S(6), t.Top + Skin.S(4));
			SizeF sz = g.MeasureString(right, _font);
			using (SolidBrush b = new SolidBrush(View.Zoom > 1 ? Skin.Cyan : Skin.Dim))
				g.DrawString(right, _font, b, t.Right - sz.Width - Skin.S(6), t.Top + Skin.S(4));
		}

		// Every trace that tripped a column, coloured as that column and set
		// over the time it came from. A column nothing tripped in costs nothing.
		private void DrawFlags(Graphics g, Rectangle t) {
			List<ReplaySource.Warning> warns = Warnings;
			ReplaySource src = Source;
			if (warns == null || warns.Count == 0 || src == null || src.Length <= 0) return;
			int mark = Skin.S(4);
			// All tints go in pass 0 and all marks in pass 1, so no tint is laid over a mark.
			for (int pass = 0; pass < 2; pass++) {
				for (int li = _lines.Count - 1; li >= 0; li--) {
					DangerKind line = _lines[li];
					Color col = ColourOf(line);
					using (SolidBrush brush = new SolidBrush(pass == 0 ? Color.FromArgb(70, col) : col)) {
						for (int i = 0; i < warns.Count; i++) {
							if (warns[i].Kind != line || warns[i].To < View.Start || warns[i].From > View.End) continue;
							int a = Math.Max(t.Left, XOf(warns[i].From));
							int b = Math.Min(t.Right, XOf(warns[i].To));
							// At least S(2) wide, so a flag from a single instant still shows.
							int w = Math.Max(Skin.S(2), b - a);
							if (pass == 0) g.FillRectangle(brush, a, t.Top, w, t.Height);
							else g.FillRectangle(brush, a, t.Top + li * mark, w, mark);
						}
					}
				}
			}
		}

		// What is under the pointer on the strip: every flag whose box it falls
		// in, gathered across the columns, so two that overlap both name what
		// they are rather than only the one drawn last.
		private List<ReplaySource.Warning> FlagsAt(int x) {
			List<ReplaySource.Warning> hit = new List<ReplaySource.Warning>();
			List<ReplaySource.Warning> warns = Warnings;
			ReplaySource src = Source;
			if (warns == null || src == null || src.Length <= 0) return hit;
			int slack = Skin.S(3);
			for (int i = 0; i < warns.Count; i++) {
				if (warns[i].To < View.Start || warns[i].From > View.End) continue;
				int a = XOf(warns[i].From);
				int b = XOf(warns[i].To);
				// Matches the minimum drawn width and adds S(3) of slack each side, so a 2 px flag
				// can still be hovered.
				if (x >= a - slack && x <= Math.Max(b, a + Skin.S(2)) + slack) hit.Add(warns[i]);
			}
			return hit;
		}

		public void Rebuild() {
			ReplaySource s = Source;
			View.Reset(s == null ? 0 : s.Length);
			// Cleared so a new file rebuilds the strip even when its key would match the old one.
			_sparkFor = "";
			_lastHead = -1;
			_wheel = 0;
			Invalidate();
		}

		// Repaint only when the cursor has moved a pixel, the clock has changed
		// or the view had to follow the play position.
		public void SyncHead() {
			ReplaySource s = Source;
			if (s == null) return;
			bool moved = View.Follow(s.Position);
			int head = XOf(s.Position);
			string clock = ReplaySource.Clock(s.Position);
			if (!moved && head == _lastHead && clock == _lastClock) return;
			_lastHead = head;
			_lastClock = clock;
			Invalidate();
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				_font.Dispose();
				_flagTip.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
