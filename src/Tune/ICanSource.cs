using System;

namespace ZendeRio.Tune
{
    /// <summary>
    /// A source of recorded CAN frames.
    /// </summary>
    public interface ICanSource
    {
        /// <summary>One decoded CAN frame, in arrival order.</summary>
        Action<CanLogFrame> OnFrame { get; set; }
        /// <summary>Source events, in arrival order.</summary>
        Action<CanSourceEvent> OnEvent { get; set; }
        /// <summary>Session summary line.</summary>
        string Description { get; }
        /// <summary>
        /// The handlers are settable Action properties, so assigning one replaces the earlier
        /// handler instead of adding to it.
        /// </summary>
        void Start();
        void Stop();
    }
}
