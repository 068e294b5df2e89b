using System;

namespace ZendeRio
{
    /// <summary>
    /// The engine computer as the poller sees it: SSM2 over CAN, OBD-II, or the simulator.
    /// </summary>
    public interface IEcuLink : IDisposable
    {
        EcuInfo Init();
        string Describe();
        byte[] ReadAddresses(int[] addresses);
        /// <summary>False when the last reply was short, out of step or had to be retried.</summary>
        bool LastReplyClean { get; }
        double BatteryVolts();
    }
}
