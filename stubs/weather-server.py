#!/usr/bin/env python3
"""STAND-IN, not the real thing: the few calls of the US National Weather Service API that the
program's WeatherSource makes, served on 127.0.0.1 from a table of stations and their reports
(weather-stations.json beside this file; each report's age is given in minutes before now).

  python3 stubs/weather-server.py [PORT]          (default 8734)
  then weather_url=http://127.0.0.1:8734 in settings.txt

/points/LAT,LON                 the stations URL for a point; 404 more than 150 miles from any station
/gridpoints/.../LAT,LON/stations  the stations, nearest first
/stations/ID/observations/latest  the station's newest report
/stations/ID/observations?limit=N its reports, newest first
"""
import datetime
import json
import math
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

TABLE = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "weather-stations.json")))["stations"]
COVERED_MILES = 150


def miles(lat1, lon1, lat2, lon2):
    r = math.pi / 180
    a = math.sin((lat2 - lat1) * r / 2) ** 2 + math.cos(lat1 * r) * math.cos(lat2 * r) * math.sin((lon2 - lon1) * r / 2) ** 2
    return 3958.8 * 2 * math.atan2(math.sqrt(a), math.sqrt(1 - a))


def quantity(v, unit):
    return {"unitCode": "wmoUnit:" + unit, "value": v, "qualityControl": "V" if v is not None else "Z"}


def observation(st, o):
    when = datetime.datetime.now(datetime.timezone.utc) - datetime.timedelta(minutes=o["minutes_ago"])
    hpa = o.get("altimeter_hpa")
    return {"properties": {
        "station": st["id"],
        "timestamp": when.strftime("%Y-%m-%dT%H:%M:%S+00:00"),
        "temperature": quantity(o.get("temp_c"), "degC"),
        "dewpoint": quantity(o.get("dewpoint_c"), "degC"),
        "barometricPressure": quantity(None if hpa is None else hpa * 100, "Pa")}}


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/geo+json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        parts = [p for p in url.path.split("/") if p]
        base = "http://%s" % self.headers.get("Host", "127.0.0.1")
        try:
            if len(parts) == 2 and parts[0] == "points":
                lat, lon = (float(x) for x in parts[1].split(","))
                if min(miles(lat, lon, s["lat"], s["lon"]) for s in TABLE) > COVERED_MILES:
                    return self.send(404, {"title": "Data Unavailable For Requested Point", "status": 404})
                return self.send(200, {"properties": {"observationStations": "%s/gridpoints/TBW/%s/stations" % (base, parts[1])}})
            if len(parts) == 4 and parts[0] == "gridpoints" and parts[3] == "stations":
                lat, lon = (float(x) for x in parts[2].split(","))
                near = sorted(TABLE, key=lambda s: miles(lat, lon, s["lat"], s["lon"]))
                near = [s for s in near if miles(lat, lon, s["lat"], s["lon"]) <= COVERED_MILES]
                return self.send(200, {"type": "FeatureCollection", "features": [
                    {"geometry": {"type": "Point", "coordinates": [s["lon"], s["lat"]]},
                     "properties": {"stationIdentifier": s["id"], "name": s["name"],
                                    "elevation": quantity(s["elevation_m"], "m")}} for s in near]})
            if len(parts) >= 3 and parts[0] == "stations" and parts[2] == "observations":
                st = next((s for s in TABLE if s["id"] == parts[1]), None)
                if st is None:
                    return self.send(404, {"title": "Not Found", "status": 404})
                obs = sorted(st["observations"], key=lambda o: o["minutes_ago"])
                if len(parts) == 4 and parts[3] == "latest":
                    return self.send(200, observation(st, obs[0]))
                limit = int(parse_qs(url.query).get("limit", ["25"])[0])
                return self.send(200, {"type": "FeatureCollection", "features": [observation(st, o) for o in obs[:limit]]})
        except ValueError:
            return self.send(400, {"title": "Bad Request", "status": 400})
        self.send(404, {"title": "Not Found", "status": 404})

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8734
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
