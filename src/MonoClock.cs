using System.Diagnostics;

namespace ZendeRio
{
    /// <summary>
    /// Monotonic milliseconds from an arbitrary start, so that intervals survive a change of the
    /// wall clock (time sync, daylight saving) in the middle of a pull.
    /// </summary>
    public static class MonoClock
    {
        private static readonly Stopwatch Watch = Stopwatch.StartNew();

        public static long NowMs()
        {
            return Watch.ElapsedMilliseconds;
        }
    }
}
