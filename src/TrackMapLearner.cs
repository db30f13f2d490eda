using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
namespace WpfDash
{
    /// <summary>
    /// Learns a track's outline and keeps the learned maps as Documents/RaceVisor/tracks/&lt;key&gt;.json:
    /// {"Key": "...", "Points": [x0, y0, x1, y1, ...]}.
    /// </summary>
    public class TrackMapLearner
    {
        public event Action<string, Vector2[]>? TrackLearned;
        public bool Pinned => throw new NotImplementedException();
        public string? TrackKey => throw new NotImplementedException();
        public bool Pin(string name) => throw new NotImplementedException();
        public void Unpin() => throw new NotImplementedException();
        private void Raise(string k, Vector2[] p) => TrackLearned?.Invoke(k, p);

        private sealed class TrackFile
        {
            public string Key { get; set; } = "";
            public float[] Points { get; set; } = Array.Empty<float>();
        }

        private static string MapPath(string key) => Path.Combine(AppPaths.Dir("tracks"), LayoutStore.NormalizeSaveName(key) + ".json");

        /// <summary>The names of the saved maps, sorted.</summary>
        public static List<string> SavedMaps() =>
            Directory.GetFiles(AppPaths.Dir("tracks"), "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

        public static void SaveMap(string key, Vector2[] path) =>
            File.WriteAllText(MapPath(key), JsonSerializer.Serialize(new TrackFile
            {
                Key = key,
                Points = path.SelectMany(p => new[] { p.X, p.Y }).ToArray(),
            }));

        /// <summary>The saved outline, or null when there is none or it can't be read.</summary>
        public static Vector2[]? LoadMap(string key)
        {
            try
            {
                var file = JsonSerializer.Deserialize<TrackFile>(File.ReadAllText(MapPath(key)));
                if (file == null || file.Points.Length < 6 || file.Points.Length % 2 != 0) return null;
                return Enumerable.Range(0, file.Points.Length / 2)
                    .Select(i => new Vector2(file.Points[2 * i], file.Points[2 * i + 1])).ToArray();
            }
            catch { return null; }
        }
    }
}
