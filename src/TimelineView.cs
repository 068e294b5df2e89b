using System;
using System.Collections.Generic;

namespace ZendeRio
{
    /// <summary>
    /// The replay's window on a recorded pull, with no display attached.
    /// </summary>
    /// <remarks>
    /// The span is the whole time divided by the zoom, the left edge has to stay inside the log,
    /// and whether the view follows the run or holds still is a decision of its own.
    /// </remarks>
    public class TimelineView
    {
        public double Length { get; private set; }
        public int Zoom { get; private set; }
        /// <summary>The time the window starts at.</summary>
        public double Start { get; private set; }
        /// <summary>True while someone has scrolled away from it.</summary>
        public bool Held { get; private set; }

        public TimelineView() { Zoom = 1; }

        /// <summary>
        /// Length 120 s at Zoom 8 gives a 15 s window; an empty log gives 0.
        /// </summary>
        public double Span { get { return Length <= 0 ? 0 : Length / Zoom; } }
        public double End { get { return Start + Span; } }

        /// <summary>A new log: show all of it.</summary>
        public void Reset(double length)
        {
            Length = Math.Max(0, length);
            Zoom = 1;
            Start = 0;
            Held = false;
        }

        /// <summary>
        /// A scroll on the horizontal window. The start is kept so that the end stays inside the log,
        /// and the view is held where it was put.
        /// </summary>
        public bool PanTo(double start)
        {
            // At Zoom 1 the window is the whole log, so there is nothing to pan. Held is set even
            // when clamping leaves Start where it was.
            if (Zoom <= 1 || Length <= 0 || double.IsNaN(start)) return false;
            var before = Start;
            Start = start;
            Clamp();
            Held = true;
            return Start != before;
        }

        /// <summary>The playback has come back into the window, so it follows it again.</summary>
        public void Release()
        {
            Held = false;
        }

        /// <summary>The shortest span the view may be zoomed to.</summary>
        public const double MinSpanSeconds = 2.0;
        public static readonly int[] Zooms = { 1, 2, 4, 8, 16, 32, 64 };

        /// <summary>Whether another step in would be allowed, so the menu can grey out rather than do nothing when clicked.</summary>
        public bool CanZoomIn { get { return Length > 0 && Zoom < Zooms[Zooms.Length - 1] && Length / (Zoom * 2) >= MinSpanSeconds; } }
        public bool CanZoomOut { get { return Zoom > 1; } }

        /// <summary>
        /// Steps the zoom in powers of two, holding the time <paramref name="anchor"/> where it was on
        /// screen.
        /// </summary>
        public bool ZoomBy(int steps, double anchor)
        {
            var zoom = Zoom;
            for (var i = 0; i < Math.Abs(steps); i++)
            {
                // Each step doubles only while half the span stays at least 2 s and the zoom is
                // below 64. A 10 s log stops at 4 (2.5 s), since 8 would give 1.25 s.
                if (steps > 0 && CanZoomInFrom(zoom)) zoom *= 2;
                else if (steps < 0 && zoom > 1) zoom /= 2;
            }
            if (zoom == Zoom) return false;
            // Keeps the anchor at the same place on screen: Start 10, Span 20, anchor 15 gives
            // 0.25; at double zoom Span is 10 and Start becomes 12.5. An anchor outside the window
            // falls back to the middle.
            var fraction = Span <= 0 ? 0.5 : (anchor - Start) / Span;
            if (double.IsNaN(fraction) || fraction < 0 || fraction > 1) fraction = 0.5;
            Zoom = zoom;
            Start = anchor - fraction * Span;
            Clamp();
            return true;
        }

        /// <summary>
        /// Zooms, then drops any hold and centres the view on the playback position.
        /// </summary>
        public bool ZoomAbout(int steps, double position)
        {
            // ZoomBy's anchored placement is then overridden by centring on the position.
            if (!ZoomBy(steps, position)) return false;
            Held = false;
            Centre(position);
            return true;
        }

        /// <summary>Setting an exact zoom from the menu lands on the nearest step the floor allows, so the menu always agrees with what is drawn.</summary>
        public bool SetZoom(int zoom, double position)
        {
            var z = 1;
            while (z < zoom && CanZoomInFrom(z)) z *= 2;
            if (z == Zoom) return false;
            Zoom = z;
            Held = false;
            Centre(position);
            return true;
        }

        private bool CanZoomInFrom(int z)
        {
            return Length > 0 && z < Zooms[Zooms.Length - 1] && Length / (z * 2) >= MinSpanSeconds;
        }

        private void Centre(double position)
        {
            Start = position - Span / 2;
            Clamp();
        }

        private void Clamp()
        {
            if (Zoom <= 1) { Start = 0; return; }
            // A 60 s log at a 15 s span keeps Start within 0 to 45.
            Start = Math.Max(0, Math.Min(Start, Length - Span));
        }

        /// <summary>Whether the view moved to follow the playback.</summary>
        public bool Follow(double position)
        {
            // At Zoom 1 there is nothing to follow; true only when Start had to go back to 0.
            if (Zoom <= 1) { Held = false; if (Start != 0) { Start = 0; return true; } return false; }
            // The playback being inside the window is what ends a scroll hold.
            if (position >= Start && position <= End) { Held = false; return false; }
            if (Held) return false;
            Centre(position);
            return true;
        }

        public double TimeAtFraction(double f)
        {
            if (double.IsNaN(f)) f = 0;
            return Start + Math.Max(0, Math.Min(1, f)) * Span;
        }

        public double FractionOf(double t)
        {
            // Not clamped, so times outside the window give values below 0 or above 1.
            return Span <= 0 ? 0 : (t - Start) / Span;
        }

        /// <summary>How far a step of the keyboard moves: a tenth of the view, at least a tenth of a second and at most five seconds.</summary>
        public double NudgeSeconds
        {
            get { return Math.Max(0.1, Math.Min(5.0, Span / 10.0)); }
        }

        /// <summary>
        /// Where a marker is worth standing: a little before it starts, so the pull is what is on
        /// screen and not somewhere after it.
        /// </summary>
        public const double FlagLeadSeconds = 2.0;

        /// <summary>
        /// The index of the first marker whose standing place lies after <paramref name="position"/>.
        /// </summary>
        public static int NextFlag(IList<ReplaySource.Warning> ws, double position)
        {
            if (ws == null) return -1;
            // The 0.05 s margin stops a jump from picking the marker it is already standing on.
            // The first match is the nearest only if ws is in order of From.
            for (var i = 0; i < ws.Count; i++) if (FlagTarget(ws[i]) > position + 0.05) return i;
            return -1;
        }

        public static int PrevFlag(IList<ReplaySource.Warning> ws, double position)
        {
            if (ws == null) return -1;
            for (var i = ws.Count - 1; i >= 0; i--) if (FlagTarget(ws[i]) < position - 0.05) return i;
            return -1;
        }

        public static double FlagTarget(ReplaySource.Warning w)
        {
            // Markers in the first 2 s all stand at 0.
            return Math.Max(0, w.From - FlagLeadSeconds);
        }
    }
}
