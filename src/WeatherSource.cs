using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ZendeRio.Tune;

namespace ZendeRio
{
    /// <summary>
    /// The nearest weather station's latest report, for density altitude, from the US National
    /// Weather Service API: the points endpoint for the car's position (rounded to 0.01 degree),
    /// its observation stations, then the latest observation of the nearest station with a
    /// usable recent report. The service's address is the setting weather_url. Everything runs
    /// on one background thread; a failure is a Status, never a crash.
    /// </summary>
    public sealed class WeatherSource : IDisposable
    {
        public const string DefaultUrl = "https://api.weather.gov";
        /// <summary>A report older than this is not used (Engine drops one over two hours old too).</summary>
        public const double MaxAgeMinutes = 120;
        /// <summary>A dew point borrowed from an earlier report may be this old at most.</summary>
        public const double BorrowMinutes = 180;
        private const int RefreshMs = 10 * 60 * 1000;
        private const int StationsTried = 5;

        private readonly string _base;
        private readonly Func<double[]> _position;
        private readonly Action<string> _log;
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private Thread _thread;
        private volatile bool _stop;
        private volatile WeatherObs _latest;
        private volatile string _status = "weather: waiting for a GPS position";

        public WeatherSource(Settings s, Func<double[]> position, Action<string> log)
        {
            _base = (s == null ? DefaultUrl : s.Get("weather_url", DefaultUrl)).Trim().TrimEnd('/');
            _position = position;
            _log = log ?? delegate (string x) { };
        }

        public WeatherObs Latest { get { return _latest; } }
        public string Status { get { return _status; } }

        public void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(Run) { IsBackground = true, Name = "weather" };
            _thread.Start();
        }

        /// <summary>The first usable fix is in: ask now. Never blocks.</summary>
        public void Poke() { _wake.Set(); }

        public void Dispose()
        {
            _stop = true;
            _wake.Set();
        }

        private void Run()
        {
            while (!_stop)
            {
                double[] pos = null;
                try { pos = _position == null ? null : _position(); } catch { }
                if (pos == null || pos.Length < 2 || double.IsNaN(pos[0]) || double.IsNaN(pos[1]))
                {
                    _status = "weather: waiting for a GPS position";
                    _wake.WaitOne(1000);
                    continue;
                }
                try
                {
                    WeatherObs o = Fetch(pos[0], pos[1]);
                    if (o != null)
                    {
                        _latest = o;
                        _status = "weather: " + o.Describe(DateTime.UtcNow) + ", DA "
                                  + o.DensityAltitudeFt.ToString("0", CultureInfo.InvariantCulture) + " ft";
                        _log(_status);
                    }
                }
                catch (Exception ex)
                {
                    _status = "weather: " + ex.Message;
                    _log(_status);
                }
                _wake.WaitOne(RefreshMs);
            }
        }

        /// <summary>The nearest station's usable report, or null with Status saying why.</summary>
        public WeatherObs Fetch(double lat, double lon)
        {
            string at = Math.Round(lat, 2).ToString("0.##", CultureInfo.InvariantCulture) + ","
                      + Math.Round(lon, 2).ToString("0.##", CultureInfo.InvariantCulture);
            IDictionary point;
            try { point = Get(_base + "/points/" + at); }
            catch (WebException ex) when (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
            {
                _status = "weather: no station for " + at + " (the weather service covers the United States only)";
                return null;
            }
            string stationsUrl = TuneJson.Str(Props(point), "observationStations");
            if (stationsUrl == null) throw new InvalidDataException("the weather service named no stations for " + at);
            var stations = new List<WeatherObs>();
            foreach (object f in List(Get(stationsUrl), "features"))
            {
                var st = f as IDictionary;
                IDictionary p = Props(st);
                List<object> c = List(st == null ? null : st["geometry"] as IDictionary, "coordinates");
                if (p == null || c.Count < 2 || !(c[0] is double) || !(c[1] is double)) continue;
                var o = new WeatherObs
                {
                    StationId = TuneJson.Str(p, "stationIdentifier") ?? "",
                    StationName = TuneJson.Str(p, "name") ?? "",
                    StationLon = (double)c[0],
                    StationLat = (double)c[1],
                    ElevationM = Value(p, "elevation"),
                };
                stations.Add(o.WithDistance(Miles(lat, lon, o.StationLat, o.StationLon)));
            }
            stations.Sort((a, b) => a.DistanceMiles.CompareTo(b.DistanceMiles));
            for (int i = 0; i < stations.Count && i < StationsTried && !_stop; i++)
            {
                WeatherObs o = stations[i];
                IDictionary obs = Props(Get(_base + "/stations/" + Uri.EscapeDataString(o.StationId) + "/observations/latest"));
                if (!Fill(o, obs) || o.AgeMinutes(DateTime.UtcNow) > MaxAgeMinutes) continue;
                if (double.IsNaN(o.DewPointC)) Borrow(o);
                return o;
            }
            _status = "weather: no station near " + at + " has a recent report";
            return null;
        }

        /// <summary>Temperature, dew point, altimeter and time from one observation; false when unusable.</summary>
        private static bool Fill(WeatherObs o, IDictionary p)
        {
            DateTime t;
            if (!When(p, out t)) return false;
            o.ObservedUtc = t;
            o.TempC = Value(p, "temperature");
            o.DewPointC = Value(p, "dewpoint");
            o.AltimeterHpa = Value(p, "barometricPressure") / 100.0;
            return !double.IsNaN(o.TempC) && !double.IsNaN(o.AltimeterHpa);
        }

        /// <summary>A report without a dew point borrows the newest earlier one's, if recent enough.</summary>
        private void Borrow(WeatherObs o)
        {
            foreach (object f in List(Get(_base + "/stations/" + Uri.EscapeDataString(o.StationId) + "/observations?limit=12"), "features"))
            {
                IDictionary p = Props(f as IDictionary);
                DateTime t;
                double dew = Value(p, "dewpoint");
                if (double.IsNaN(dew) || !When(p, out t)) continue;
                if (t > o.ObservedUtc || (o.ObservedUtc - t).TotalMinutes > BorrowMinutes) continue;
                o.DewPointC = dew;
                o.DewPointBorrowed = true;
                o.DewPointUtc = t;
                return;
            }
        }

        /// <summary>An observation's time, in UTC; false when it has none that reads.</summary>
        private static bool When(IDictionary p, out DateTime utc)
        {
            utc = default(DateTime);
            string ts = TuneJson.Str(p, "timestamp");
            return ts != null && DateTime.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
        }

        private static IDictionary Props(IDictionary d) { return d == null ? null : d["properties"] as IDictionary; }

        private static List<object> List(IDictionary d, string key)
        {
            return (d != null && d.Contains(key) ? d[key] as List<object> : null) ?? new List<object>();
        }

        /// <summary>A {"value": x} quantity, NaN when missing or null.</summary>
        private static double Value(IDictionary p, string key)
        {
            var q = p != null && p.Contains(key) ? p[key] as IDictionary : null;
            return TuneJson.Dbl(q, "value", double.NaN);
        }

        private static IDictionary Get(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "ZendeRio datalogger (density altitude)";
            req.Accept = "application/geo+json";
            req.Timeout = req.ReadWriteTimeout = 10000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var d = TuneJson.Parse(r.ReadToEnd()) as IDictionary;
                if (d == null) throw new InvalidDataException("the weather service answered " + url + " with something that is not an object");
                return d;
            }
        }

        /// <summary>Great-circle distance in statute miles.</summary>
        public static double Miles(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180;
            double dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 3958.8 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}
