using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using IrSdk;
namespace WpfDash
{
    /// <summary>
    /// Learns a track's outline and keeps the learned maps as Documents/RaceVisor/tracks/&lt;key&gt;.json:
    /// {"Key": "...", "Points": [x0, y0, x1, y1, ...]}.
    /// </summary>
    public class TrackMapLearner
    {
        /// <summary>Points of a learned outline, evenly spaced in lap distance from the start line.</summary>
        public const int OutlinePoints = 256;

        public event Action<string, Vector2[]>? TrackLearned;
        public bool Pinned { get; private set; }
        /// <summary>The shown map's key: the pinned name, else the live track's.</summary>
        public string? TrackKey => Pinned ? _pinnedKey : _liveKey;

        private string? _liveKey, _pinnedKey;
        private Vector2[]? _live, _pinned;
        // The lap being learned: lap distance (growing past 1 after the wrap) and position of each sample.
        private readonly List<float> _pcts = new();
        private readonly List<Vector2> _pts = new();
        private Vector2 _pos;
        private double _lastTime = double.NaN;
        private float _lastPct = -1;

        /// <summary>The shown closed outline, or null while none is known.</summary>
        public Vector2[]? Outline => Pinned ? _pinned : _live;

        /// <summary>What to draw: the outline, else the lap learned so far.</summary>
        public IReadOnlyList<Vector2> Points => (IReadOnlyList<Vector2>?)Outline ?? (Pinned ? Array.Empty<Vector2>() : _pts);

        /// <summary>Loads the saved map <paramref name="name"/> and shows it instead of the live track.</summary>
        public bool Pin(string name)
        {
            var map = LoadMap(name);
            if (map == null) return false;
            (_pinned, _pinnedKey, Pinned) = (map, name, true);
            return true;
        }

        /// <summary>Back to the live track.</summary>
        public void Unpin() => (_pinned, _pinnedKey, Pinned) = (null, null, false);

        /// <summary>
        /// One telemetry frame of the live track <paramref name="key"/> (null while unknown): uses its saved map,
        /// else integrates the player's velocity from one start-line crossing to the next and saves the closed lap.
        /// </summary>
        public void Feed(TelemetrySnapshot s, string? key)
        {
            if (key != _liveKey)
            {
                _liveKey = key;
                _live = key == null ? null : LoadMap(key);
                Restart();
            }
            // A repeated frame (the overlay renders faster than the sim updates) is no new data.
            if (key == null || _live != null || s.SessionTime == _lastTime) return;
            double dt = s.SessionTime - _lastTime;
            float pct = s.LapDistPct;
            bool wrapped = _lastPct > 0.9f && pct < 0.1f;
            bool pit = s.Cars.Any(c => c.Idx == s.PlayerCarIdx && c.OnPitRoad);
            _lastTime = s.SessionTime;
            // A jump in time (pause, replay seek) or the pit lane spoils the lap: wait for the next crossing.
            if (!(dt > 0 && dt < 1) || pit)
            {
                _lastPct = pit ? -1 : pct;
                Restart();
                return;
            }
            _lastPct = pct;
            // Car frame (X forward, Y left) turned by the yaw into the track frame.
            float c = MathF.Cos(s.Yaw), n = MathF.Sin(s.Yaw);
            _pos += new Vector2(s.VelocityX * c - s.VelocityY * n, s.VelocityX * n + s.VelocityY * c) * (float)dt;
            // Recording starts at a crossing; later samples must move on, by less than a tenth of the lap
            // (jitter back over the line or a tow is left out).
            float lapPct = pct + (wrapped && _pts.Count > 0 ? 1 : 0);
            if (_pts.Count == 0 ? !wrapped : lapPct <= _pcts[^1] || lapPct > _pcts[^1] + 0.1f) return;
            _pcts.Add(lapPct);
            _pts.Add(_pos);
            if (lapPct > 1) Finish(key);
        }

        /// <summary>Where on the shown track lap distance <paramref name="pct"/> lies, or null when not known yet.</summary>
        public Vector2? At(float pct)
        {
            pct -= MathF.Floor(pct);
            if (Outline is { } o)
            {
                float i = pct * o.Length;
                int a = (int)i % o.Length;
                return Vector2.Lerp(o[a], o[(a + 1) % o.Length], i - (int)i);
            }
            if (Pinned || _pts.Count < 2) return null;
            if (pct < _pcts[0]) pct += 1;
            return pct <= _pcts[^1] ? Interp(pct) : null;
        }

        private Vector2 Interp(float pct)
        {
            int i = _pcts.BinarySearch(pct);
            if (i >= 0) return _pts[i];
            i = Math.Clamp(~i, 1, _pts.Count - 1);
            float t = (pct - _pcts[i - 1]) / (_pcts[i] - _pcts[i - 1]);
            return Vector2.Lerp(_pts[i - 1], _pts[i], Math.Clamp(t, 0, 1));
        }

        private void Finish(string key)
        {
            // The lap ends where it began: spread the integration's closure error along the lap.
            float p0 = _pcts[0], span = _pcts[^1] - p0;
            Vector2 err = _pts[^1] - _pts[0];
            for (int i = 0; i < _pts.Count; i++) _pts[i] -= err * ((_pcts[i] - p0) / span);
            var path = new Vector2[OutlinePoints];
            for (int k = 0; k < path.Length; k++)
            {
                float u = (float)k / path.Length;
                path[k] = Interp(u < p0 ? u + 1 : u);
            }
            _live = path;
            Restart();
            try { SaveMap(key, path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            TrackLearned?.Invoke(key, path);
        }

        private void Restart()
        {
            _pcts.Clear();
            _pts.Clear();
            _pos = Vector2.Zero;
        }

        private sealed class TrackFile
        {
            public string Key { get; set; } = "";
            public float[] Points { get; set; } = Array.Empty<float>();
        }

        private static string MapPath(string key) => Path.Combine(AppPaths.Dir("tracks"), LayoutStore.NormalizeSaveName(key) + ".json");

        /// <summary>An outline as the flat [x0, y0, x1, y1, …] list that track files and the library hold.</summary>
        internal static float[] Flat(Vector2[] path) => path.SelectMany(p => new[] { p.X, p.Y }).ToArray();

        internal static Vector2[] FromFlat(float[] points) =>
            Enumerable.Range(0, points.Length / 2).Select(i => new Vector2(points[2 * i], points[2 * i + 1])).ToArray();

        /// <summary>The names of the saved maps, sorted.</summary>
        public static List<string> SavedMaps() => AppPaths.JsonNames(AppPaths.Dir("tracks"));

        public static void SaveMap(string key, Vector2[] path) =>
            File.WriteAllText(MapPath(key), JsonSerializer.Serialize(new TrackFile { Key = key, Points = Flat(path) }));

        /// <summary>The saved outline, or null when there is none or it can't be read.</summary>
        public static Vector2[]? LoadMap(string key)
        {
            try
            {
                var file = JsonSerializer.Deserialize<TrackFile>(File.ReadAllText(MapPath(key)));
                if (file == null || file.Points.Length < 6 || file.Points.Length % 2 != 0) return null;
                return FromFlat(file.Points);
            }
            catch { return null; }
        }
    }
}
