using System;

namespace ZendeRio
{
    /// <summary>A CAN adapter the wideband source reads frames from.</summary>
    public interface ICanBus : IDisposable
    {
        void Open(int kbps, bool listenOnly);
        void Close();
        bool TryRead(out CanFrame frame, int timeoutMs);
        string Describe();
    }
}
