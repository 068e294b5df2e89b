namespace ZendeRio
{
    /// <summary>
    /// The oil can on the tach: red under Threshold psi once the engine has run 8 s (pressure
    /// builds in the first seconds after a start), unknown without a pressure reading, none
    /// without an oil gauge.
    /// </summary>
    public class OilLamp
    {
        public const double SettleSeconds = 8;

        public double Threshold = 10;

        public LampState State { get; private set; }

        public void Step(double tSec, bool hasOil, double oilPsi, double runSeconds)
        {
            if (!hasOil) { State = LampState.None; return; }
            if (double.IsNaN(oilPsi) || double.IsNaN(runSeconds)) { State = LampState.Unknown; return; }
            State = runSeconds >= SettleSeconds && oilPsi < Threshold ? LampState.On : LampState.Off;
        }

        public void Reset() { State = LampState.None; }
    }
}
