/*
 * Draws a custom-painted dashboard readout. It shows a caption, a value with its units, an
 * optional 24-segment bar, a min/max row and a PEAK tag. The setters store the new state and call
 * Invalidate only when something actually changed. Tile.OnPaint first blits a cached bitmap of the
 * static card, repainting it only when one of its inputs differs. It then draws the value, units,
 * bar and labels on top on every paint. FitValue shrinks the value font until the text fits and
 * remembers the result per string and room. DialTile reuses the same state, fonts and FitValue but
 * paints the whole tile itself each time, with a 240° ring in place of the bar.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ZendeRio
{
  /// <summary>
  /// A self-drawn readout control whose appearance follows its public flags. Its setters skip work
  /// when nothing changes, so callers may push every sample without forcing a repaint.
  /// </summary>
  internal class Tile : Control
  {
    /// <summary>
    /// Key is passed to DisplayUnits to choose the shown unit and the dial's end labels. Value
    /// starts as "-" until the first Set.
    /// </summary>
    public string Caption = "", Units = "", Value = "-", Key = "";
    public Color Accent = Skin.Cyan;
    /// <summary>
    /// Alert turns the card, accent and value red. Disabled only repaints when the flag actually
    /// flips.
    /// </summary>
    public bool Alert; private bool _disabled;
    public bool Disabled { get { return _disabled; } set { if (_disabled != value) { _disabled = value; Invalidate(); } } }
    public bool Primary, ShowBar, ColorValue;
    /// <summary>
    /// A NaN Reading leaves the bar or dial empty, as does a range where High is not above Low.
    /// </summary>
    public double Low, High, Reading = double.NaN;   // bar scales Reading between Low and High
    public bool Danger, Held;                        // over the limit now / peak held
    public bool Dragging, Hover;
    /// <summary>
    /// Shared by every tile. A tile shows the flash colours only while this is set and it is in
    /// Danger and not Disabled. Setting it does not invalidate any tile by itself.
    /// </summary>
    public static bool FlashOn;
    /// <summary>
    /// An empty string hides that side's value. The min/max row is drawn only if at least one of
    /// the two is non-empty.
    /// </summary>
    protected string _min = "", _max = "";
    protected Font _capFont, _valFont;
    protected readonly Font _unitFont = new Font("Segoe UI", 9f);
    protected readonly Font _mmFont;
    protected readonly Font _tagFont = new Font("Segoe UI", 7f, FontStyle.Bold);
    protected bool _big;
    /// <summary>
    /// Measuring and drawing both use this typographic format, so measured widths match the drawn
    /// text without the default padding.
    /// </summary>
    protected static readonly StringFormat Tight = StringFormat.GenericTypographic;
    private static readonly SolidBrush WhiteBrush = new SolidBrush(Color.White);
    private static readonly SolidBrush DimBrush = new SolidBrush(Skin.Dim);
    private static readonly SolidBrush TextBrush = new SolidBrush(Skin.Text);
    private static readonly SolidBrush BadBrush = new SolidBrush(Skin.Bad);
    private static readonly SolidBrush LineBrush = new SolidBrush(Skin.Line);
    /// <summary>
    /// One shared format for captions: a single line, cut with an ellipsis when too long.
    /// </summary>
    private static readonly StringFormat CaptionFormat = MakeCaptionFormat();
    private static StringFormat MakeCaptionFormat()
    {
      StringFormat f = new StringFormat();
      f.Trimming = StringTrimming.EllipsisCharacter;
      f.FormatFlags = StringFormatFlags.NoWrap;
      return f;
    }

    private Bitmap _card;
    /// <summary>
    /// Snapshot of the state the cached card bitmap was painted for. CardIsFor compares these
    /// against the current state. The -1 sizes match no real size before the first paint.
    /// </summary>
    private int _cardW = -1, _cardH = -1, _cardAccent = -1;
    private bool _cardFlash, _cardAlert, _cardDisabled, _cardDanger, _cardHover, _cardDragging, _cardBig;
    private string _cardCaption;

    private SolidBrush _accentBrush;
    private Color _accentBrushColor;

    /// <summary>
    /// Cache for FitValue: the last text and room, the font chosen and its measured size. A room of
    /// -1 means nothing has been fitted yet.
    /// </summary>
    private Font _fitFont;
    private SizeF _fitSize;
    private string _fitText;
    private float _fitRoom = -1f;
    /// <summary>
    /// Lazily measured widths of the fixed "min", "max" and "PEAK" words. The value -1 means not
    /// yet measured.
    /// </summary>
    private float _minW = -1f, _maxW = -1f, _tagW = -1f, _tagH;

    /// <summary>
    /// User paint with double buffering, and no paint on erase, so the cached card can be blitted
    /// without flicker. Big tiles get a 34pt value font, small ones 19pt.
    /// </summary>
    public Tile(bool big)
    {
      _big = big;
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      _capFont = new Font("Segoe UI", big ? 9f : 8f, FontStyle.Bold);
      _valFont = new Font("Segoe UI", big ? 34f : 19f, FontStyle.Bold);
      _mmFont = new Font("Segoe UI", big ? 8.5f : 8f);
      Margin = new Padding(Skin.S(4));
      Size = new Size(Skin.S(204), Skin.S(big ? 120 : 78));
      AccessibleRole = AccessibleRole.StaticText;
    }

    /// <summary>
    /// An identical string returns early, so repeated samples with the same text do not repaint.
    /// The accessible name is rebuilt from caption, value and units.
    /// </summary>
    public void Set(string value)
    {
      if (value == Value) return;
      Value = value;
      AccessibleName = Caption + ": " + value + " " + Units;
      Invalidate();
    }

    // Logged units can arrive after the tile was built (schema changes); this
    // keeps the shown unit in sync with whatever the current source reports.
    public string LoggedUnits = "";
    /// <summary>
    /// A null unit is treated as empty.
    /// </summary>
    public void SetUnits(string logged)
    {
      LoggedUnits = logged ?? "";
      ShowUnits();
    }

    // Refreshes the shown unit from LoggedUnits alone, for when the preference
    // itself changes.
    public void ShowUnits()
    {
      // DisplayUnits decides which unit to show for this key and the logged unit. A repaint
      // happens only if the shown text changes.
      string u = DisplayUnits.Caption(Key, LoggedUnits);
      if (u == Units) return;
      Units = u;
      Invalidate();
    }

    public void SetAlert(bool on)
    {
      if (on == Alert) return;
      Alert = on;
      Invalidate();
    }

    public void SetMinMax(string min, string max)
    {
      if (min == _min && max == _max) return;
      _min = min; _max = max;
      Invalidate();
    }

    /// <summary>
    /// Both flags are compared together, so a change to either one repaints once.
    /// </summary>
    public void SetDanger(bool now, bool held)
    {
      if (now == Danger && held == Held) return;
      Danger = now; Held = held;
      Invalidate();
    }

    /// <summary>
    /// The fitted font may be the very same object as _valFont when no shrinking was needed. It is
    /// disposed separately only otherwise, so no font is disposed twice.
    /// </summary>
    public void SetBig(bool big)
    {
      if (big == _big) return;
      _big = big;
      if (_fitFont != null && !ReferenceEquals(_fitFont, _valFont)) _fitFont.Dispose();
      _fitFont = null;
      // A null text matches no text, so the next FitValue measures again with the new font.
      _fitText = null;
      _capFont.Dispose(); _valFont.Dispose();
      _capFont = new Font("Segoe UI", big ? 9f : 8f, FontStyle.Bold);
      _valFont = new Font("Segoe UI", big ? 34f : 19f, FontStyle.Bold);
      Invalidate();
    }

    public void SetDrag(bool dragging, bool hover)
    {
      if (dragging == Dragging && hover == Hover) return;
      Dragging = dragging; Hover = hover;
      Invalidate();
    }

    // The value font, scaled down so the rendered text fits roomPx. The result
    // is cached per text and room, so repeated paints skip the
    // measuring. size is the measured size for the font returned.
    protected Font FitValue(Graphics g, string text, float roomPx, out SizeF size)
    {
      // The hit test compares the text itself, so only the same string reuses the
      // earlier font and size.
      if (_fitFont != null && text == _fitText && roomPx == _fitRoom)
      {
        size = _fitSize;               // no floating compare of measured widths
        return _fitFont;
      }
      // Starts from the full-size value font and shrinks only if the text overflows the room.
      Font fit = _valFont;
      SizeF sz = SizeF.Empty;
      // Measured with Tight, the same format the value is drawn with.
      for (int s = 0; s < 8; s++)
      {
        sz = g.MeasureString(text, fit, int.MaxValue, Tight);
        // Stops as soon as the text fits or after the eighth measure. This allows at most seven
        // shrinks of 85% each, for example 34pt to 28.9pt to 24.6pt, down to about 10.9pt.
        if (sz.Width <= roomPx || s == 7) break;
        // Each step shrinks by 85%; intermediate fonts are disposed right away
        // so only the final one is kept.
        Font next = new Font(fit.FontFamily, fit.SizeInPoints * 0.85f, fit.Style);
        if (!ReferenceEquals(fit, _valFont)) fit.Dispose();
        fit = next;
        // After the shrink in this pass, the text is measured again so sz matches the font being
        // returned.
        if (s == 6) sz = g.MeasureString(text, fit, int.MaxValue, Tight);   // loop's last pass
      }
      // Keep only the current one: everything in here was made for this tile.
      if (_fitFont != null && !ReferenceEquals(_fitFont, _valFont) && !ReferenceEquals(_fitFont, fit))
        _fitFont.Dispose();
      _fitFont = fit;
      _fitSize = sz;
      _fitText = text;
      _fitRoom = roomPx;
      size = sz;
      return fit;
    }

    // Cached brush, rebuilt only when the colour changes.
    private SolidBrush AccentBrush(Color c)
    {
      // The brush is rebuilt only when it is missing or the colour differs from the one it was
      // made with.
      if (_accentBrush == null || _accentBrushColor != c)
      {
        if (_accentBrush != null) _accentBrush.Dispose();
        _accentBrush = new SolidBrush(c);
        _accentBrushColor = c;
      }
      return _accentBrush;
    }

    private bool CardIsFor(bool flash, Color accent)
    {
      // True only when a bitmap exists and every input PaintCard reads matches the snapshot. The
      // accent is compared as its ARGB integer.
      return _card != null && _cardW == Width && _cardH == Height
        && _cardFlash == flash && _cardAlert == Alert && _cardDisabled == Disabled
        && _cardDanger == Danger && _cardHover == Hover && _cardDragging == Dragging
        && _cardBig == _big && _cardAccent == accent.ToArgb() && _cardCaption == Caption;
    }

    // Everything in this that doesn't change when the value does — the
    // gradient fill, the border, the accent strip, the caption — drawn once
    // into a bitmap and blitted thereafter (OnPaint below).
    private void PaintCard(Graphics g, bool flash, Color accent)
    {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
      // The rectangle is one pixel short on each side so the one-pixel border lands inside the
      // bitmap.
      Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
      using (GraphicsPath path = Skin.Card(r, Skin.S(7)))
      {
        g.Clear(Skin.Bg);
        // Flashing gives a solid Bad fill and an alert gives a solid dark red. Otherwise a
        // vertical gradient runs from Panel at the top to a dark blue at the bottom.
        Color c1 = flash ? Skin.Bad : (Alert ? Color.FromArgb(49, 24, 35) : Skin.Panel);
        Color c2 = flash || Alert ? c1 : Color.FromArgb(13, 22, 39);
        using (LinearGradientBrush bgBrush = new LinearGradientBrush(r, c1, c2, 90f))
          g.FillPath(bgBrush, path);
        // Hover and drag take priority and give a Cyan border. The border is thicker for danger,
        // hover or drag.
        using (Pen border = new Pen(Hover || Dragging ? Skin.Cyan : (Alert || Danger ? Skin.Bad : Skin.Line), (float)Skin.S((Danger || Hover || Dragging) ? 2 : 1)))
          g.DrawPath(border, path);
      }

      // The accent strip runs along the top edge and is longer on big tiles. It turns white while
      // flashing.
      using (SolidBrush ab = new SolidBrush(flash ? Color.White : accent))
        g.FillRectangle(ab, Skin.S(12), 0, Skin.S(_big ? 46 : 24), Skin.S(3));

      int pad = Skin.S(12);
      // Caption colour: white while flashing, Dim when disabled, the accent on big tiles, and Dim
      // on small ones.
      using (SolidBrush cb = new SolidBrush(flash ? Color.White : (Disabled ? Skin.Dim : (_big ? accent : Skin.Dim))))
        g.DrawString(Caption.ToUpperInvariant(), _capFont, cb, new RectangleF(pad, Skin.S(10), Width - pad * 2, _capFont.Height + Skin.S(2)), CaptionFormat);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      bool flash = Danger && !Disabled && FlashOn;
      // A disabled tile uses Line as its accent, an alerted one uses Bad, and otherwise the
      // configured Accent is used.
      Color accent = Disabled ? Skin.Line : (Alert ? Skin.Bad : Accent);

      if (!CardIsFor(flash, accent))
      {
        if (_card != null) _card.Dispose();
        // A Bitmap cannot have a zero size, so a collapsed control still gets a 1×1 card.
        _card = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
        using (Graphics cg = Graphics.FromImage(_card)) PaintCard(cg, flash, accent);
        _cardW = Width; _cardH = Height; _cardFlash = flash; _cardAlert = Alert; _cardDisabled = Disabled;
        _cardDanger = Danger; _cardHover = Hover; _cardDragging = Dragging; _cardBig = _big;
        _cardAccent = accent.ToArgb(); _cardCaption = Caption;
      }
      g.DrawImageUnscaled(_card, 0, 0);  // unscaled, 1:1 pixels

      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
      int pad = Skin.S(12);

      // Disabled tiles hide the unit, which also gives the value all the room.
      string u = Disabled ? "" : Units;
      SizeF us = string.IsNullOrEmpty(u) ? SizeF.Empty : g.MeasureString(u, _unitFont, int.MaxValue, Tight);
      SizeF vs;
      // The value gets the width left after both paddings, the unit's width and a small gap. This
      // makes FitValue shrink long values instead of letting them run into the unit.
      Font vf = FitValue(g, Value, Width - pad * 2 - us.Width - Skin.S(6), out vs);
      float baseline = Skin.S(_big ? 32 : 31);
      // Value brush priority: white while flashing, Dim when disabled, Bad for alert or danger,
      // the accent when ColorValue is set, and Text otherwise.
      SolidBrush vb = flash ? WhiteBrush : (Disabled ? DimBrush : (Alert || Danger ? BadBrush : (ColorValue ? AccentBrush(accent) : TextBrush)));
      g.DrawString(Value, vf, vb, new PointF(pad, baseline), Tight);
      if (us != SizeF.Empty)
        g.DrawString(u, _unitFont, flash ? WhiteBrush : DimBrush, new PointF(pad + vs.Width + Skin.S(5), baseline + vs.Height - us.Height - Skin.S(3)), Tight);

      if (Held && !Disabled)
      {
        string peak = "PEAK";
        // The tag word and its font never change, so its size is measured on the first paint only.
        if (_tagW < 0f) { SizeF ts = g.MeasureString(peak, _tagFont, int.MaxValue, Tight); _tagW = ts.Width; _tagH = ts.Height; }
        RectangleF tag = new RectangleF(Width - pad - _tagW - Skin.S(8), Skin.S(8), _tagW + Skin.S(8), _tagH + Skin.S(3));
        g.FillRectangle(flash ? WhiteBrush : BadBrush, tag);
        g.DrawString(peak, _tagFont, flash ? BadBrush : WhiteBrush, new PointF(tag.X + Skin.S(4), tag.Y + Skin.S(1)), Tight);
      }

      if (Primary || ShowBar)
      {
        // The reading is mapped into 0..1 and clamped. For example, Low 0, High 200 and Reading 50
        // give 0.25, and Reading 250 gives 1. The High <= Low test avoids dividing by zero or by a
        // negative span.
        double frac = Disabled || double.IsNaN(Reading) || High <= Low ? 0 : Math.Max(0.0, Math.Min(1.0, (Reading - Low) / (High - Low)));
        int segs = 24, gap = Skin.S(3);
        // The 24 segments share the width left after the paddings and 23 gaps. Each segment is at
        // least one pixel wide.
        float fullW = (float)(Width - pad * 2 - gap * (segs - 1)) / segs;
        float vw = Math.Max(1f, fullW);
        float l = Height - Skin.S(15), h = Skin.S(4);
        int lit = 0;
        // Counts the segments whose index is below frac × 24, which rounds up. For example, 0.25
        // gives 6 lit segments, and 0.255 gives 6.12, so 7 are lit.
        for (int seg = 0; seg < segs; seg++) if (seg < frac * segs) lit++;
        // Lit and dim segments go into separate arrays so each colour is drawn with a single
        // FillRectangles call.
        RectangleF[] litR = new RectangleF[lit], dimR = new RectangleF[segs - lit];
        for (int seg = 0; seg < segs; seg++)
        {
          RectangleF seg2 = new RectangleF(pad + seg * (fullW + gap), l, vw, h);
          if (seg < lit) litR[seg] = seg2; else dimR[seg - lit] = seg2;
        }
        if (litR.Length > 0) g.FillRectangles(AccentBrush(accent), litR);
        if (dimR.Length > 0) g.FillRectangles(LineBrush, dimR);
      }

      if (!Disabled && (_min.Length > 0 || _max.Length > 0))
      {
        // Sits above the bar when there is one, leaving the bar its own row.
        float mmBase = Height - Skin.S((Primary || ShowBar) ? 31 : 17);
        SolidBrush labelB = flash ? WhiteBrush : DimBrush;
        // Values are shown red while alerted or while a peak is held. Labels stay Dim unless the
        // tile is flashing.
        SolidBrush valueB = flash ? WhiteBrush : ((Alert || Held) ? BadBrush : TextBrush);
        int gapPx = Skin.S(4);
        if (_minW < 0f) { _minW = g.MeasureString("min", _mmFont, int.MaxValue, Tight).Width; _maxW = g.MeasureString("max", _mmFont, int.MaxValue, Tight).Width; }
        g.DrawString("min", _mmFont, labelB, new PointF(pad, mmBase), Tight);
        g.DrawString(_min, _mmFont, valueB, new PointF(pad + _minW + gapPx, mmBase), Tight);
        SizeF maxSize = g.MeasureString(_max, _mmFont, int.MaxValue, Tight);
        // The max value is right-aligned to the padding, and its "max" label is placed to the left
        // of it.
        g.DrawString(_max, _mmFont, valueB, new PointF(Width - pad - maxSize.Width, mmBase), Tight);
        g.DrawString("max", _mmFont, labelB, new PointF(Width - pad - maxSize.Width - gapPx - _maxW, mmBase), Tight);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        _capFont.Dispose(); _valFont.Dispose(); _unitFont.Dispose(); _mmFont.Dispose(); _tagFont.Dispose();
        // _valFont was disposed just above, so the fitted font is disposed only when it is a
        // separate object.
        if (_fitFont != null && !ReferenceEquals(_fitFont, _valFont)) _fitFont.Dispose();
        if (_card != null) _card.Dispose();
        if (_accentBrush != null) _accentBrush.Dispose();
      }
      base.Dispose(disposing);
    }
  }

  /// <summary>
  /// A tile drawn as a ring gauge. It has the same setters and state as Tile, but its own OnPaint
  /// does not use the cached card bitmap.
  /// </summary>
  internal class DialTile : Tile
  {
    public DialTile(bool big) : base(big) { }

    // The whole tile is painted here, card included, with a dial in place of
    // the segment bar.
    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

      Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
      bool flash = Danger && !Disabled && Tile.FlashOn;
      Color accent = Disabled ? Skin.Line : (Alert ? Skin.Bad : Accent);
      // A flat fill and a square border replace the base tile's rounded gradient card, and both
      // are drawn afresh on every paint.
      using (SolidBrush cardBrush = new SolidBrush(flash ? Skin.Bad : (Alert ? Color.FromArgb(49, 24, 35) : Skin.Panel)))
        g.FillRectangle(cardBrush, r);
      using (Pen border = new Pen(Hover || Dragging ? Skin.Cyan : (Alert || Danger ? Skin.Bad : Skin.Line), (float)Skin.S((Danger || Hover || Dragging) ? 2 : 1)))
        g.DrawRectangle(border, r);
      using (SolidBrush ab = new SolidBrush(flash ? Color.White : accent))
        g.FillRectangle(ab, 0, 0, Skin.S(_big ? 46 : 24), Skin.S(3));

      int pad = Skin.S(12);
      using (SolidBrush capBrush = new SolidBrush(flash ? Color.White : (Disabled ? Skin.Dim : (_big ? accent : Skin.Dim))))
      using (StringFormat sf = new StringFormat())
      {
        sf.Trimming = StringTrimming.EllipsisCharacter;
        sf.FormatFlags = StringFormatFlags.NoWrap;
        g.DrawString(Caption.ToUpperInvariant(), _capFont, capBrush, new RectangleF(pad, Skin.S(10), Width - pad * 2, _capFont.Height + Skin.S(2)), sf);
      }

      // The radius is bounded by the tile's width as well as its height, so
      // the ring never spills past the sides.
      int top = Skin.S(_big ? 30 : 26);
      // The bottom edge for the ring is raised when a min or max value needs the bottom row.
      int bottom = Height - Skin.S((_min.Length > 0 || _max.Length > 0) ? 20 : 8);
      int band = Skin.S(_big ? 14 : 9);
      // The radius is half the smaller of the usable width and 1.12 × the vertical span, less half
      // the stroke width so the stroke's outer edge stays in bounds. It is never below 10.
      float radius = Math.Max(10f, Math.Min(Width - pad * 2, (bottom - top) * 1.12f) / 2f - band / 2f);
      float cx = Width / 2f;
      // The ring hangs from the top; it is pulled up when its open ends would
      // fall below the bottom line.
      float cy = top + band / 2f + radius;
      // The arc's open ends lie 30° below horizontal, at cy + radius × 0.5 (sin 30°). Moving the
      // centre up keeps those ends on or above the bottom line.
      if (cy + radius * 0.5f > bottom) cy = bottom - radius * 0.5f;
      RectangleF box = new RectangleF(cx - radius, cy - radius, 2 * radius, 2 * radius);
      // The same clamped 0..1 fraction as the segment bar, with 0 when disabled, unset or given an
      // empty range.
      double frac = Disabled || double.IsNaN(Reading) || High <= Low ? 0 : Math.Max(0.0, Math.Min(1.0, (Reading - Low) / (High - Low)));

      using (Pen track = new Pen(flash ? Color.FromArgb(120, Color.White) : Skin.Line, band))
      {
        track.StartCap = LineCap.Round; track.EndCap = LineCap.Round;
        // The track starts at 150° and sweeps 240° clockwise to 30°, leaving a 120° gap at the
        // bottom.
        g.DrawArc(track, box, 150, 240);
      }
      if (frac > 0)
        using (Pen fill = new Pen(flash ? Color.White : accent, band))
        {
          fill.StartCap = LineCap.Round; fill.EndCap = LineCap.Round;
          // The fill sweeps 240 × frac degrees, at least 1°. For example, frac 0.5 sweeps 120° and
          // ends at 270°, straight up.
          try { g.DrawArc(fill, box, 150, (float)Math.Max(1, 240 * frac)); }
          catch (OutOfMemoryException) { }      // GDI+ can throw on degenerate arcs
        }

      using (SolidBrush lb = new SolidBrush(flash ? Color.White : Skin.Dim))
      {
        // The end labels sit just below the two ends of the arc.
        Font endFont = _mmFont;
        string lowEnd = DisplayUnits.EndLabel(Key, Low);
        string highEnd = DisplayUnits.EndLabel(Key, High);
        if (High > Low)
        {
          // 0.87 ≈ cos 30° and 0.5 = sin 30°, which puts each label just under its arc end. Labels
          // are drawn only when the range is valid.
          g.DrawString(lowEnd, endFont, lb, new PointF(cx - radius * 0.87f - Skin.S(4), cy + radius * 0.5f + Skin.S(2)), Tight);
          SizeF hs = g.MeasureString(highEnd, endFont, int.MaxValue, Tight);
          g.DrawString(highEnd, endFont, lb, new PointF(cx + radius * 0.87f - hs.Width + Skin.S(4), cy + radius * 0.5f + Skin.S(2)), Tight);
        }
      }

      // The value is centred in the ring, with the unit underneath.
      string u = Disabled ? "" : Units;
      SizeF vs;
      // The value gets 1.5 × radius of width inside the ring, so FitValue shrinks it for small
      // dials.
      Font vf = FitValue(g, Value, radius * 1.5f, out vs);
      // The value's top is lifted by 55% of its height, centring it slightly above the ring's
      // centre so the unit fits below.
      float vy = cy - vs.Height * 0.55f;
      using (SolidBrush vb = new SolidBrush(flash ? Color.White : (Disabled ? Skin.Dim : (Alert || Danger ? Skin.Bad : (ColorValue ? accent : Skin.Text)))))
        g.DrawString(Value, vf, vb, new PointF(cx - vs.Width / 2, vy), Tight);
      if (u.Length > 0)
        using (SolidBrush ub = new SolidBrush(flash ? Color.White : Skin.Dim))
        {
          SizeF us = g.MeasureString(u, _unitFont, int.MaxValue, Tight);
          g.DrawString(u, _unitFont, ub, new PointF(cx - us.Width / 2, vy + vs.Height - Skin.S(4)), Tight);
        }

      if (Held && !Disabled)
      {
        string peak = "PEAK";
        // Unlike Tile, the tag is measured again on every paint here.
        SizeF ts = g.MeasureString(peak, _tagFont, int.MaxValue, Tight);
        RectangleF tag = new RectangleF(Width - pad - ts.Width - Skin.S(8), Skin.S(8), ts.Width + Skin.S(8), ts.Height + Skin.S(3));
        using (SolidBrush tb = new SolidBrush(flash ? Color.White : Skin.Bad))
          g.FillRectangle(tb, tag);
        using (SolidBrush tx = new SolidBrush(flash ? Skin.Bad : Color.White))
          g.DrawString(peak, _tagFont, tx, new PointF(tag.X + Skin.S(4), tag.Y + Skin.S(1)), Tight);
      }

      // Min and max run along the bottom edge of the tile.
      if (!Disabled && (_min.Length > 0 || _max.Length > 0))
      {
        // The min/max row always sits at the bottom. The space for it was already reserved when
        // the ring's bottom was computed.
        float mmBase = Height - Skin.S(17);
        SizeF minWord = g.MeasureString("min", _mmFont, int.MaxValue, Tight);
        SizeF maxWord = g.MeasureString("max", _mmFont, int.MaxValue, Tight);
        using (SolidBrush labelB = new SolidBrush(flash ? Color.White : Skin.Dim))
        using (SolidBrush valueB = new SolidBrush(flash ? Color.White : ((Alert || Held) ? Skin.Bad : Skin.Text)))
        {
          int gap = Skin.S(4);
          g.DrawString("min", _mmFont, labelB, new PointF(pad, mmBase), Tight);
          float minValueX = pad + minWord.Width + gap;
          g.DrawString(_min, _mmFont, valueB, new PointF(minValueX, mmBase), Tight);
          SizeF maxSize = g.MeasureString(_max, _mmFont, int.MaxValue, Tight);
          g.DrawString(_max, _mmFont, valueB, new PointF(Width - pad - maxSize.Width, mmBase), Tight);
          g.DrawString("max", _mmFont, labelB, new PointF(Width - pad - maxSize.Width - gap - maxWord.Width, mmBase), Tight);
        }
      }
    }
  }
}
