namespace ZendeRio
{
    /// <summary>
    /// GPS over the recorded pull.
    /// </summary>
    public class ReplayGpsSource : IGpsSource
    {
        private readonly Engine _engine;
        /// <summary>
        /// Every member reads _engine.Latest at call time, so GPS moves with playback; before any
        /// sample there is an empty NavPvt and no connection.
        /// </summary>
        public ReplayGpsSource(Engine engine) { _engine = engine; }

        /// <summary>The sample the playback is holding, so GPS is in step with every other channel.</summary>
        public NavPvt Latest => _engine.Latest == null ? new NavPvt() : _engine.Latest.Gps;

        /// <summary>There is a fix once the playback has logged one.</summary>
        public bool Connected => _engine.Latest != null && _engine.Latest.GpsValid;

        /// <summary>Always fresh, since what is handed over is the sample at the playback position itself.</summary>
        public double FreshSeconds => double.PositiveInfinity;

        public string Status => "replay";

        public double Hz => _engine.Hz;

        public int Battery => -1;

        public string Describe() { return "GPS from the recorded pull"; }

        public void Dispose() { }
    }
}
