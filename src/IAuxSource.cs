using System;

namespace ZendeRio
{
    /// <summary>The aux inputs (oil pressure, oil temperature): raw words and scaled values.</summary>
    public interface IAuxSource : IDisposable
    {
        bool Valid { get; }
        string Status { get; }
        string Describe();
        int[] Words { get; }
        double[] Values { get; }
    }
}
