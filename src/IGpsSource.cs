using System;

namespace ZendeRio
{
    /// <summary>A GPS: the Dragy, an NMEA receiver, the simulator or the replay.</summary>
    public interface IGpsSource : IDisposable
    {
        NavPvt Latest { get; }
        bool Connected { get; }
        double FreshSeconds { get; }
        string Status { get; }
        double Hz { get; }
        string Describe();
    }

    /// <summary>A GPS that says whether its fixes are good enough to time runs with.</summary>
    public interface IGpsRate
    {
        bool TimesRuns { get; }
    }
}
