/*
 * Encodes 32-bit RGB frames to an H.264 file through the Media Foundation sink writer. Begin
 * starts Media Foundation and opens a writer on the path, adding the fragmented-MP4 container
 * attribute when Fragmented is set. It then declares an H.264 output stream, tells the writer that
 * frames will arrive as RGB32, and starts writing. Each Frame call copies one picture into a new
 * memory buffer, wraps it in a timed sample and hands it to the writer. End finalizes the file,
 * and Dispose releases the writer and shuts Media Foundation down, so the calls go Begin, Frame
 * any number of times, End, then Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace ZendeRio
{
    /// <summary>
    /// Writes H.264 video through Media Foundation's sink writer, as a fragmented MP4 by
    /// default. Frames arrive as 32-bit RGB and are encoded as they are written. On a
    /// Windows without Media Foundation (no Media Feature Pack) Begin says so plainly.
    /// </summary>
    public sealed class MfVideoSink : IVideoSink, IDisposable
    {
        /// <summary>
        /// Each import returns an HRESULT as int, and every call site passes it to Ok, so a failure
        /// becomes an IOException.
        /// </summary>
        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFShutdown();
        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateMediaType(out IMFMediaType type);
        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateSample(out IMFSample sample);
        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);
        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);

        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int MFCreateSinkWriterFromURL(
            [MarshalAs(UnmanagedType.LPWStr)] string url,
            IntPtr byteStream,
            IMFAttributes attributes,
            out IMFSinkWriter writer);

        /// <summary>
        /// Copies a byte count between two unmanaged addresses; Frame uses it both for a whole
        /// frame and for one row at a time.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", ExactSpelling = true)]
        private static extern void CopyMemory(IntPtr to, IntPtr from, UIntPtr bytes);

        /// <summary>
        /// Asks the sink writer for a fragmented MP4 container.
        /// </summary>
        public bool Fragmented = true;

        private static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        private static readonly Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        private static readonly Guid MF_MT_AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        private static readonly Guid MF_MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        private static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        private static readonly Guid MF_MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        private static readonly Guid MF_MT_DEFAULT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

        private static readonly Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        private static readonly Guid MFVideoFormat_H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
        private static readonly Guid MFVideoFormat_RGB32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
        private static readonly Guid MF_TRANSCODE_CONTAINERTYPE = new Guid("150ff23f-4abc-478b-ac4f-e1916fba1cca");
        private static readonly Guid MFTranscodeContainerType_FMPEG4 = new Guid("9ba876f1-419f-4b77-a1e0-35959d9d4004");

        private const int MF_VERSION = 0x00020070;
        private const int MFSTARTUP_LITE = 1;
        private const int Progressive = 2;

        /// <summary>
        /// _stream is the index AddStream hands back, and SetInputMediaType and WriteSample need
        /// it; _width and _height are fixed by Begin and size every frame's buffer.
        /// </summary>
        private IMFSinkWriter _writer;
        private int _stream;
        private int _width;
        private int _height;
        /// <summary>
        /// _started means MFStartup succeeded, so Dispose owes an MFShutdown; _writing means
        /// BeginWriting succeeded and End has not run yet.
        /// </summary>
        private bool _started;
        private bool _writing;

        /// <summary>
        /// A non-negative HRESULT counts as success; otherwise the message names the step and the
        /// code in hex, e.g. hr -2147024891 prints as 0x80070005 followed by its note.
        /// </summary>
        private static void Ok(int hr, string what)
        {
            if (hr >= 0) return;
            string note = "";
            // The unchecked casts are needed because these constants are larger than int.MaxValue.
            if (hr == unchecked((int)0xC00D5212)) note = " - Windows found no H.264 encoder for it";
            else if (hr == unchecked((int)0xC00D36B4)) note = " - the encoder would not take this picture size or format";
            else if (hr == unchecked((int)0x80070070)) note = " - the disk is full";
            else if (hr == unchecked((int)0x80070005)) note = " - the file could not be written there";
            throw new IOException(what + " failed (0x" + hr.ToString("X8", CultureInfo.InvariantCulture) + ")" + note);
        }

        /// <summary>
        /// Overloads pick SetGUID or SetUINT32 from the value's type, and both route the result
        /// through Ok.
        /// </summary>
        private static void Set(IMFMediaType t, Guid key, Guid value, string what) { Ok(t.SetGUID(ref key, ref value), what); }
        private static void Set(IMFMediaType t, Guid key, int value, string what) { Ok(t.SetUINT32(ref key, value), what); }

        /// Two values packed into one number, high part first. A ratio is how Media Foundation
        /// wants a frame size, a frame rate and an aspect stated.
        private static void SetPair(IMFMediaType t, Guid key, int high, int low, string what)
        {
            // For a 1920 x 1080 frame size this stores (1920 << 32) | 1080. Casting low to uint
            // keeps it from sign-extending over the high half; a frame rate of 30 is stored as 30
            // over 1.
            Ok(t.SetUINT64(ref key, ((long)high << 32) | (uint)low), what);
        }

        public void Begin(string path, int width, int height, int fps, int bitsPerSecond)
        {
            // Sizes are checked before MFStartup, so a bad size starts nothing: 1280 x 720 passes,
            // while 1281 (odd) or 8 (under 16) throws.
            if (width < 16 || height < 16 || (width & 1) != 0 || (height & 1) != 0)
                throw new ArgumentException("a video's sides are even and at least 16 pixels: " + width + " x " + height);
            _width = width;
            _height = height;

            // A missing mfplat.dll shows up at the first call as DllNotFoundException, and a
            // missing export as EntryPointNotFoundException; both are turned into an IOException.
            try { Ok(MFStartup(MF_VERSION, MFSTARTUP_LITE), "starting Media Foundation"); }
            catch (DllNotFoundException)
            {
                throw new IOException("this Windows has no Media Foundation (the Media Feature Pack is not installed), so no video can be made");
            }
            catch (EntryPointNotFoundException)
            {
                throw new IOException("this Windows' Media Foundation is too old to make a video");
            }
            // This is set as soon as startup succeeds, so if a later step throws, Dispose still
            // calls MFShutdown.
            _started = true;

            // These three objects are released in the finally whether Begin succeeds or throws;
            // only _writer is kept.
            IMFAttributes attrs = null;
            IMFMediaType mt = null;
            IMFMediaType inMt = null;
            try
            {
                // When Fragmented is false, attrs stays null and null is passed to the writer.
                if (Fragmented)
                {
                    Ok(MFCreateAttributes(out attrs, 1), "making the writer's settings");
                    Guid k = MF_TRANSCODE_CONTAINERTYPE;
                    Guid v = MFTranscodeContainerType_FMPEG4;
                    Ok(attrs.SetGUID(ref k, ref v), "asking for a fragmented MP4");
                }
                // With IntPtr.Zero as the byte stream, the writer opens the path itself; error
                // messages show only the file name.
                Ok(MFCreateSinkWriterFromURL(path, IntPtr.Zero, attrs, out _writer),
                    "opening " + Path.GetFileName(path));

                Ok(MFCreateMediaType(out mt), "describing the video");
                Set(mt, MF_MT_MAJOR_TYPE, MFMediaType_Video, "describing the video");
                Set(mt, MF_MT_SUBTYPE, MFVideoFormat_H264, "describing the video");
                Set(mt, MF_MT_AVG_BITRATE, bitsPerSecond, "describing the video");
                Set(mt, MF_MT_INTERLACE_MODE, Progressive, "describing the video");
                SetPair(mt, MF_MT_FRAME_SIZE, width, height, "describing the video");
                SetPair(mt, MF_MT_FRAME_RATE, fps, 1, "describing the video");
                SetPair(mt, MF_MT_PIXEL_ASPECT_RATIO, 1, 1, "describing the video");
                // The output type must be added first, because the input type below is attached to
                // the stream index it returns.
                Ok(_writer.AddStream(mt, out _stream), "adding the H.264 stream");

                Ok(MFCreateMediaType(out inMt), "describing the frames");
                Set(inMt, MF_MT_MAJOR_TYPE, MFMediaType_Video, "describing the frames");
                Set(inMt, MF_MT_SUBTYPE, MFVideoFormat_RGB32, "describing the frames");
                Set(inMt, MF_MT_INTERLACE_MODE, Progressive, "describing the frames");
                // Rows are packed with no padding, e.g. 1920 pixels give a stride of 7680 bytes;
                // Frame repacks its input to match.
                Set(inMt, MF_MT_DEFAULT_STRIDE, width * 4, "describing the frames");
                SetPair(inMt, MF_MT_FRAME_SIZE, width, height, "describing the frames");
                SetPair(inMt, MF_MT_FRAME_RATE, fps, 1, "describing the frames");
                SetPair(inMt, MF_MT_PIXEL_ASPECT_RATIO, 1, 1, "describing the frames");
                Ok(_writer.SetInputMediaType(_stream, inMt, null), "giving the encoder its frame format");

                // BeginWriting has to come after both media types are set; _writing is raised only
                // once it succeeds.
                Ok(_writer.BeginWriting(), "starting the encoder");
                _writing = true;
            }
            finally
            {
                if (attrs != null) Marshal.ReleaseComObject(attrs);
                if (mt != null) Marshal.ReleaseComObject(mt);
                if (inMt != null) Marshal.ReleaseComObject(inMt);
            }
        }

        /// <summary>
        /// pixels must hold _height rows, each at least _width * 4 bytes and stride bytes apart.
        /// Times are in 100 ns units, so at 30 fps frame n starts at n * 333333 and lasts 333333.
        /// </summary>
        public void Frame(IntPtr pixels, int stride, long time100ns, long duration100ns)
        {
            if (!_writing) throw new InvalidOperationException("the video is not open");

            // At 1920 x 1080 this gives rowBytes 7680 and size 8294400.
            int rowBytes = _width * 4;
            int size = rowBytes * _height;

            IMFMediaBuffer buf = null;
            IMFSample sample = null;
            try
            {
                Ok(MFCreateMemoryBuffer(size, out buf), "making a frame's buffer");
                IntPtr dst; int maxLen, curLen;
                Ok(buf.Lock(out dst, out maxLen, out curLen), "locking a frame's buffer");
                try
                {
                    // When the stride equals the packed row width the image is one contiguous
                    // block and takes one copy; otherwise each row is copied on its own, skipping
                    // the source padding.
                    if (stride == rowBytes) CopyMemory(dst, pixels, (UIntPtr)(uint)size);
                    else for (int y = 0; y < _height; y++)
                        CopyMemory(IntPtr.Add(dst, y * rowBytes), IntPtr.Add(pixels, y * stride), (UIntPtr)(uint)rowBytes);
                }
                finally { buf.Unlock(); }
                // Called after Unlock; it marks all size bytes as valid data for the sample.
                Ok(buf.SetCurrentLength(size), "sizing a frame");

                Ok(MFCreateSample(out sample), "making a frame");
                Ok(sample.AddBuffer(buf), "filling a frame");
                Ok(sample.SetSampleTime(time100ns), "timing a frame");
                Ok(sample.SetSampleDuration(duration100ns), "timing a frame");
                Ok(_writer.WriteSample(_stream, sample), "writing a frame");
            }
            finally
            {
                // The sample and buffer are released on every frame, even when WriteSample fails.
                if (sample != null) Marshal.ReleaseComObject(sample);
                if (buf != null) Marshal.ReleaseComObject(buf);
            }
        }

        public void End()
        {
            // _writing is cleared before DoFinalize, so a repeat End returns at once and a later
            // Frame throws even if finalizing fails.
            if (!_writing) return;
            _writing = false;
            Ok(_writer.DoFinalize(), "closing the video");
        }

        /// <summary>
        /// Dispose does not finalize, so a video that was never Ended is left unfinished. Release
        /// and shutdown errors are swallowed so Dispose can run after a failure, and because the
        /// fields are cleared a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            _writing = false;
            if (_writer != null) { try { Marshal.ReleaseComObject(_writer); } catch { } _writer = null; }
            if (_started) { _started = false; try { MFShutdown(); } catch { } }
        }
    }
}
