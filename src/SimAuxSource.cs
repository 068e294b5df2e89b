/*
 * Stands in for a gauge with values from the PullModel, which Values reads for the oil_psi and
 * oil_temp channels, while Words turns those values back into counts, so callers get the same
 * shape of data as from a serial source and Valid always stays true.
 */
using System;

namespace ZendeRio
{
    /// <summary>
    /// No gauge is attached: the aux values track the simulated engine, so the
    /// oil_psi and oil_temp lines on the graph are not empty when off the vehicle.
    /// </summary>
    public class SimAuxSource : IAuxSource, IDisposable
    {
        private readonly PullModel _model;

        public SimAuxSource(PullModel model) { _model = model; }

        public bool Valid { get { return true; } }
        public string Status { get { return "simulated"; } }
        public string Describe() { return "simulated oil pressure / temperature (no gauge attached)"; }

        public int[] Words
        {
            get
            {
                var chans = AuxDefs.Current;
                var w = new int[chans.Count];
                var v = Values;
                for (int i = 0; i < chans.Count; i++)
                    w[i] = double.IsNaN(v[i]) ? 0 : chans[i].Count(v[i]);
                return w;
            }
        }

        public double[] Values
        {
            get
            {
                var chans = AuxDefs.Current;
                var v = new double[chans.Count];
                for (int i = 0; i < chans.Count; i++)
                {
                    string k = chans[i].Key;
                    double x = k == "oil_psi" ? _model.OilPsi : k == "oil_temp" ? _model.OilTemp : double.NaN;
                    // Channels other than oil_psi and oil_temp stay NaN, and a value whose count
                    // falls below range becomes negative infinity, marked as the Innovate source
                    // marks it.
                    v[i] = !double.IsNaN(x) && chans[i].BelowRange(chans[i].Count(x)) ? double.NegativeInfinity : x;
                }
                return v;
            }
        }

        public void Dispose() { }
    }
}
