using System;
using System.Diagnostics;
using System.Threading;
using ZendeRio.Tune;

namespace ZendeRio
{
    /// <summary>
    /// LISTEN's source under --sim: a background thread that sends 0x140 engine-speed frames
    /// from the simulator's shared PullModel, 100 a second, encoded as ListenDecode reads them.
    /// </summary>
    public sealed class SimListenSource : ICanSource
    {
        private readonly PullModel _model;
        private Thread _thread;
        private volatile bool _stop;

        public SimListenSource(PullModel model) { _model = model; }

        public Action<CanLogFrame> OnFrame { get; set; }
        public Action<CanSourceEvent> OnEvent { get; set; }

        public string Description { get { return "the simulator (engine speed from the simulated pull, no adapter)"; } }

        public void Start()
        {
            _stop = false;
            _thread = new Thread(Run) { IsBackground = true, Name = "sim listen" };
            _thread.Start();
            var e = OnEvent; if (e != null) e(CanSourceEvent.Info("simulated bus: engine speed on 0x140"));
        }

        private void Run()
        {
            var clock = Stopwatch.StartNew();
            while (!_stop)
            {
                int rpm = (int)Math.Max(0, Math.Min(0x3FFF, Math.Round(_model.Rpm)));
                byte[] data = { 0, 0, (byte)(rpm & 0xFF), (byte)((rpm >> 8) & 0x3F), 0, 0, 0, 0 };
                var f = OnFrame; if (f != null) f(new CanLogFrame((uint)(clock.ElapsedTicks * 1000000L / Stopwatch.Frequency), 0x140, data));
                Thread.Sleep(10);
            }
        }

        public void Stop()
        {
            _stop = true;
            Thread t = _thread;
            if (t != null && t != Thread.CurrentThread) t.Join(1000);
        }
    }
}
