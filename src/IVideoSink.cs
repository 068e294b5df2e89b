using System;

namespace ZendeRio
{
    /// <summary>
    /// Receives video frames and writes them to a file.
    /// </summary>
    public interface IVideoSink : IDisposable
    {
        void Begin(string path, int width, int height, int fps, int bitsPerSecond);
        /// <summary>
        /// Times are in 100 ns units, so one frame at 30 fps lasts 333,333.
        /// </summary>
        void Frame(IntPtr pixels, int stride, long time100ns, long duration100ns);
        void End();
    }
}
