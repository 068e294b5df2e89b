// WindowVideo.cs.  Video of the monitored window.
//
// Every 1/15 of a second the client area of the window being monitored is
// copied into a picture at most 1920 pixels wide, and 15 of those pictures go
// into the video every second - between test start and test stop it is one
// continuous, timed recording.
//
// The picture is copied, never drawn on, and whether one frame more or fewer
// goes in is decided only by the monotonic clock.

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZendeRio
{
    /// <summary>
    /// Records what one window looks like while a test is in progress, into an
    /// .mp4.
    /// </summary>
    public sealed class WindowVideo : IDisposable
    {
        /// <summary>The picture is never wider than this</summary>
        public static int MaxWidth = 1920;
        /// <summary>Pictures in every second of the recording</summary>
        public const int Fps = 15;
        /// <summary>Target bit rate of the video</summary>
        public const int BitsPerSecond = 2500000;
        /// <summary>No video is begun with less free space than this on the drive (MB)</summary>
        public const int MinFreeMb = 300;
        /// <summary>A video in progress is ended, to leave the logs the space, below this</summary>
        public const int StopFreeMb = 100;
        /// <summary>How often the free space of the drive is looked at, in frames</summary>
        public static int SpaceCheckFrames = 150;

        // ----- test seams -------------------------------------------------

        /// <summary>Makes the video sink; null means the Media Foundation one</summary>
        public static Func<IVideoSink> SinkFactory;
        /// <summary>
        /// Paints one screenful into the given `width x height` BGRA surface,
        /// and returns whether it did.  Null means copy the window on the
        /// screen, which is what a real test does.
        /// </summary>
        public static Func<IntPtr, int, int, bool> FramePainter;
        /// <summary>Free bytes on the drive of the given directory; null reads the drive</summary>
        public static Func<string, long> FreeBytes;

        /// <summary>Where a progress line goes; null does nothing</summary>
        public Action<string> Log;
        /// <summary>A recording that failed, or null</summary>
        public volatile string Fault;
        /// <summary>Pictures actually written</summary>
        public int Frames { get { return Thread.VolatileRead(ref _frames); } }
        /// <summary>Stream-clock seconds of the recording</summary>
        public double Seconds { get { return Interlocked.Read(ref _ticks) / 1e7; } }
        /// <summary>Bytes in the file</summary>
        public long Bytes { get { return Interlocked.Read(ref _bytes); } }
        /// <summary>The file it is writing to, or null</summary>
        public string Path { get; private set; }
        /// <summary>Picture width</summary>
        public int Width { get; private set; }
        /// <summary>Picture height</summary>
        public int Height { get; private set; }
        /// <summary>
        /// Monotonic time, ms, at which the first picture was copied, or 0 before
        /// that.
        /// </summary>
        public long FirstFrameMs { get { return Interlocked.Read(ref _firstMs); } }
        /// <summary>Whether the recording thread has not stopped</summary>
        public bool Running { get { var t = _thread; return t != null && t.IsAlive; } }

        volatile bool _stop;
        Thread _thread;
        IntPtr _hwnd;
        int _div = 1;
        int _frames;
        long _ticks, _bytes;
        long _firstMs;

        // The picture.  Allocated on the thread that writes and freed by it.
        IntPtr _bitmap, _mem, _old, _bits;

        // ----- the picture ------------------------------------------------

        [StructLayout(LayoutKind.Sequential)]
        struct BITMAPINFOHEADER
        {
            public int biSize, biWidth, biHeight;
            public short biPlanes, biBitCount;
            public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }
        struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER bmi,
            int usage, out IntPtr bits, IntPtr section, int offset);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr to, int x, int y, int w, int h,
            IntPtr from, int sx, int sy, int rop);
        [DllImport("gdi32.dll")] static extern bool StretchBlt(IntPtr to, int x, int y, int w, int h,
            IntPtr from, int sx, int sy, int sw, int sh, int rop);
        [DllImport("gdi32.dll")] static extern int SetStretchBltMode(IntPtr dc, int mode);
        [DllImport("gdi32.dll")] static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previous);
        [DllImport("gdi32.dll")] static extern bool PatBlt(IntPtr dc, int x, int y, int w, int h, int rop);
        [DllImport("gdi32.dll")] static extern bool GdiFlush();

        const int SRCCOPY = 0x00CC0020, BLACKNESS = 0x00000042;
        const int COLORONCOLOR = 3, HALFTONE = 4;

        // ----- layout -----------------------------------------------------

        /// <summary>
        /// The width and height of the picture for a client area of the given size
        /// (1x, 2x, ... no enlargement, so the common cases are exact): at most
        /// MaxWidth wide, both sides even, both at least 32.  False if the client
        /// area is under 64x64, and the frame is then simply not taken.
        /// </summary>
        public static bool SizeFor(int clientWidth, int clientHeight, out int width, out int height)
        {
            int d; return SizeFor(clientWidth, clientHeight, out width, out height, out d);
        }

        static bool SizeFor(int clientWidth, int clientHeight, out int width, out int height, out int div)
        {
            width = height = 0; div = 1;
            if (clientWidth < 64 || clientHeight < 64) return false;
            // Example: a client area of 1999 x 1125 gives div 2, so the picture is 998 x 562 after
            // each side is halved and rounded down to even.
            div = (clientWidth + MaxWidth - 1) / MaxWidth;       // 1 up to MaxWidth, 2 up to 2*MaxWidth, ...
            width = (clientWidth / div) & ~1;
            height = (clientHeight / div) & ~1;
            // The 64 minimum alone does not guarantee 32 after dividing. A 4000 x 64 client area
            // gives div 3 and a height of 20, so it is refused here.
            return width >= 32 && height >= 32;
        }

        // ----- the recording ----------------------------------------------

        /// <summary>
        /// Begins recording the client area of the given window into the .mp4 at
        /// the given path.  False (and Fault) if that cannot be done - the window
        /// is gone, is minimised, or the drive is too nearly full.
        /// </summary>
        public bool Start(IntPtr window, string path)
        {
            RECT c;
            int w, h, div;
            if (window == IntPtr.Zero || !IsWindow(window) || IsIconic(window)
                || !GetClientRect(window, out c)
                || !SizeFor(c.Right - c.Left, c.Bottom - c.Top, out w, out h, out div))
            { Fault = "the window is minimised or too small to record"; return false; }
            // These are set before the thread starts, and Grab reads them on that thread. _div
            // stays the factor worked out from the size the window had at Start.
            _hwnd = window; _div = div;
            return Start(w, h, path);
        }

        /// <summary>
        /// Begins recording a picture of the given size (rounded down to even, for
        /// H.264) into the .mp4 at the given path.  False (and Fault) if that
        /// cannot be done - it was already started, or less than MinFreeMb is free
        /// on its drive.
        /// </summary>
        public bool Start(int width, int height, string path)
        {
            // An instance records only once. _thread is never cleared, so Start after Stop is
            // refused too.
            if (_thread != null) { Fault = "this video was already started"; return false; }
            // H.264 needs even sides. Clearing the low bit turns 1081 into 1080.
            Width = width & ~1;
            Height = height & ~1;
            Path = path;

            // A video is not begun out of the space the log needs.
            try
            {
                string dir = System.IO.Path.GetDirectoryName(path);
                long free = Free(dir);
                // A negative value means the free space could not be known, for example on a
                // share. The check is then skipped and recording goes ahead, and so it does if the
                // lookup throws.
                if (free >= 0 && free < MinFreeMb * 1048576L)
                {
                    Fault = "only " + (free / 1048576L).ToString(CultureInfo.InvariantCulture)
                        + " MB free on that drive, and no video is begun below " + MinFreeMb + " MB";
                    return false;
                }
            }
            catch { }

            _stop = false;
            _thread = new Thread(Run);
            // A background thread does not keep the process alive if Stop is never called.
            _thread.IsBackground = true;
            _thread.Name = "screen video";
            _thread.SetApartmentState(ApartmentState.MTA);
            _thread.Start();
            return true;
        }

        static long Free(string dir)
        {
            Func<string, long> f = FreeBytes;
            if (f != null) return f(dir);
            string root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(dir));
            // DriveInfo takes only a drive-letter root, so a network path returns -1, which every
            // caller treats as unknown.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return -1;
            return new DriveInfo(root).AvailableFreeSpace;       // bytes free to this user
        }

        void Say(string s)
        {
            Action<string> a = Log;
            // A log callback that throws must not end the recording.
            if (a != null) { try { a(s); } catch { } }
        }

        void MakeSurface()
        {
            BITMAPINFOHEADER h = new BITMAPINFOHEADER();
            h.biSize = 40;
            h.biWidth = Width;
            h.biHeight = -Height;                                // top down, to match the window
            h.biPlanes = 1;
            h.biBitCount = 32;
            // _bits is Width*Height*4 bytes with rows top down, so the row stride is Width*4,
            // which is what goes to the sink. At 1920 x 1080 that is 8,294,400 bytes.
            _bitmap = CreateDIBSection(IntPtr.Zero, ref h, 0, out _bits, IntPtr.Zero, 0);
            if (_bitmap == IntPtr.Zero || _bits == IntPtr.Zero)
                throw new IOException("no memory for a " + Width + " x " + Height + " picture");
            _mem = CreateCompatibleDC(IntPtr.Zero);
            if (_mem == IntPtr.Zero) throw new IOException("no drawing surface for the video");
            // The object first selected into the DC is kept so FreeSurface can put it back before
            // deleting the DC.
            _old = SelectObject(_mem, _bitmap);
        }

        void FreeSurface()
        {
            if (_mem != IntPtr.Zero)
            {
                // The bitmap is selected out before deletion, because GDI will not delete a bitmap
                // still selected into a DC.
                if (_old != IntPtr.Zero) SelectObject(_mem, _old);
                DeleteDC(_mem); _mem = IntPtr.Zero;
            }
            if (_bitmap != IntPtr.Zero) { DeleteObject(_bitmap); _bitmap = IntPtr.Zero; }
            _bits = IntPtr.Zero;
        }

        /// <summary>
        /// Copies the window into the surface, scaling the client area to the picture
        /// size (1x, 2x, ...no enlargement; in between, the whole of it, letterboxed).
        /// </summary>
        void Grab()
        {
            Func<IntPtr, int, int, bool> p = FramePainter;
            // With a painter set, the window is never looked at, so tests need no real window.
            if (p != null) { p(_bits, Width, Height); return; }
            if (_hwnd == IntPtr.Zero || !IsWindow(_hwnd) || IsIconic(_hwnd)) return;   // nothing to copy; keep the last frame
            RECT c;
            if (!GetClientRect(_hwnd, out c)) return;
            int cw = c.Right - c.Left, ch = c.Bottom - c.Top;
            if (cw <= 0 || ch <= 0) return;
            IntPtr src = GetDC(_hwnd);
            if (src == IntPtr.Zero) return;
            try
            {
                // pw x ph is the client size the picture stands for at the whole factor.
                int pw = Width * _div, ph = Height * _div;
                // The exact path is taken when the client area exceeds pw x ph by less than one
                // picture pixel, so only the rounded-off edge is dropped. Example: div 2 and a
                // 3841 x 2161 client area give 1920 x 1080 and copy 3840 x 2160. A window resized
                // since Start falls to the letterbox path.
                if (cw >= pw && ch >= ph && cw - pw < 2 * _div && ch - ph < 2 * _div)
                {
                    // whole pixels - the window's own size at some factor (1x, 2x, ...):
                    // no interpolation, so nothing is invented between two real pixels
                    if (_div == 1) BitBlt(_mem, 0, 0, Width, Height, src, 0, 0, SRCCOPY);
                    else { SetStretchBltMode(_mem, COLORONCOLOR);    // drops whole pixels, no blending
                        StretchBlt(_mem, 0, 0, Width, Height, src, 0, 0, pw, ph, SRCCOPY); }
                }
                else
                {
                    // the whole of it, smaller, centred on black
                    int tw = Width, th = (int)((long)ch * Width / cw);
                    if (th > Height) { th = Height; tw = (int)((long)cw * Height / ch); }
                    if (tw < 1) tw = 1;
                    if (th < 1) th = 1;
                    // The bars are cleared every frame, so a change in the letterbox leaves
                    // nothing of the frame before.
                    PatBlt(_mem, 0, 0, Width, Height, BLACKNESS);
                    SetStretchBltMode(_mem, HALFTONE);
                    SetBrushOrgEx(_mem, 0, 0, IntPtr.Zero);          // HALFTONE needs the brush origin reset
                    StretchBlt(_mem, (Width - tw) / 2, (Height - th) / 2, tw, th, src, 0, 0, cw, ch, SRCCOPY);
                }
            }
            finally { ReleaseDC(_hwnd, src); }
            // GDI may batch drawing. The sink reads _bits directly, so pending drawing must be
            // finished first.
            GdiFlush();
        }

        void Run()
        {
            IVideoSink sink = null;
            bool began = false;
            try
            {
                Func<IVideoSink> make = SinkFactory;
                sink = make != null ? make() : new MfVideoSink();
                sink.Begin(Path, Width, Height, Fps, BitsPerSecond);
                // This is set only once Begin has succeeded, so End is never called on a sink that
                // did not begin.
                began = true;
                MakeSurface();

                Say("video: recording -> " + Path + "   (" + Width + " x " + Height + ", "
                    + Fps + " frames a second)");

                // Frames are clocked by the monotonic clock: a frame is written when
                // its time comes, and stamped with that same clock, so what is in the
                // video sits against what is in the logs.
                Stopwatch pace = Stopwatch.StartNew();           // frame clock - 100 ns ticks
                // This is truncated, so 15 steps make 9,999,990 ticks. Stamps come from the clock
                // itself, not from a frame count, so this does not make the video drift from the
                // logs.
                long per = 10000000L / Fps;                      // 666666 ticks between frames
                long next = 0;                                    // when the next frame is written
                long prevStamp = -1;                              // a stamp must not repeat
                int since = 0;

                while (!_stop)
                {
                    long now = pace.Elapsed.Ticks;
                    if (now < next)
                    {
                        // (next - now) / 10000 turns 100 ns ticks into ms, so 400,000 ticks sleeps
                        // 40 ms. The 50 ms cap means _stop is seen within about 50 ms.
                        Thread.Sleep((int)Math.Max(1, Math.Min(50, (next - now) / 10000)));
                        continue;
                    }
                    // The instant the first picture begins to be copied off the window
                    // is how the video is dated.
                    if (Interlocked.Read(ref _firstMs) == 0)
                    {
                        long m = MonoClock.NowMs();
                        // 0 means no frame yet, so a clock reading of exactly 0 is stored as 1.
                        Interlocked.Exchange(ref _firstMs, m == 0 ? 1 : m);
                    }
                    Grab();
                    // Stamps strictly increase. If the clock has not moved since the last frame,
                    // the stamp is one tick past the last.
                    long stamp = now <= prevStamp ? prevStamp + 1 : now;
                    sink.Frame(_bits, Width * 4, stamp, per);
                    prevStamp = stamp;
                    Interlocked.Exchange(ref _ticks, stamp);
                    Interlocked.Increment(ref _frames);

                    // the next frame's time; if more than three frames behind, start again from now
                    next += per;
                    // Up to three frames behind, frames are written without sleeping until caught
                    // up. After a longer stall, such as a one-second grab, the missed frames are
                    // dropped rather than written in a burst.
                    if (next < now - 3 * per) next = now;

                    // 150 frames at 15 a second checks the space about every 10 s.
                    if (++since >= SpaceCheckFrames)
                    {
                        since = 0;
                        long free = -1;
                        try { free = Free(System.IO.Path.GetDirectoryName(Path)); } catch { }
                        // Throwing leaves the loop through the catch below, and the finally still
                        // closes the file properly.
                        if (free >= 0 && free < StopFreeMb * 1048576L)
                            throw new IOException("the video was ended: under " + StopFreeMb
                                + " MB left on the drive, and the log comes first");
                    }
                }
            }
            catch (Exception ex)
            {
                // Fault is kept to one line.
                Fault = (ex.Message ?? ex.GetType().Name).Replace("\r", "").Replace("\n", " ");
                Say("video: " + Fault);
            }
            finally
            {
                // Leave a file that is valid, and no empty one.
                if (sink != null)
                {
                    if (began)
                    {
                        try { sink.End(); }
                        catch (Exception ex)
                        {
                            // An earlier fault, such as the space stop, is kept in preference to
                            // the closing error.
                            if (Fault == null) Fault = ex.Message;
                            Say("video: closing - " + ex.Message);
                        }
                    }
                    // Dispose runs whether or not Begin or End succeeded.
                    try { sink.Dispose(); } catch { }
                }
                FreeSurface();

                try
                {
                    FileInfo fi = new FileInfo(Path);
                    if (fi.Exists)
                    {
                        // When nothing was recorded the file is removed and Bytes stays 0.
                        if (Frames == 0) { try { fi.Delete(); } catch { } }  // nothing recorded - no file left of it
                        else Interlocked.Exchange(ref _bytes, fi.Length);
                    }
                }
                catch { }

                if (Frames > 0)
                    Say("video: stopped  -> " + Path + "  (" + Frames + " frames, "
                        + Seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s, "
                        + (Bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB)");
            }
        }

        /// <summary>
        /// Ends the recording and waits for the file to be finished, for at most
        /// waitMs.  Returns true if it stopped in time.
        /// </summary>
        public bool Stop(int waitMs)
        {
            _stop = true;
            Thread t = _thread;
            // Joining the recording thread from itself, for instance from the Log callback, would
            // never return, so it is not waited on.
            if (t == null || !t.IsAlive || t == Thread.CurrentThread) return true;
            // False means the thread is still finishing and goes on closing the file on its own.
            // Join throws for a negative wait other than -1, which also gives false.
            try { return t.Join(waitMs); }
            catch { return false; }
        }

        /// <summary>Stops the recording, for up to eight seconds</summary>
        public void Dispose() { Stop(8000); }
    }
}
