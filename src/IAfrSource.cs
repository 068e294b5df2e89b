using System;

namespace ZendeRio
{
    /// <summary>A wideband meter, whatever carries it (serial, CAN, the simulator).</summary>
    public interface IAfrSource : IDisposable
    {
        double Afr { get; }
        double Lambda { get; }
        bool Valid { get; }
        string Status { get; }
        string Name { get; }
        string Describe();
    }
}
