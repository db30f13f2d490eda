using System;
using System.Collections.Generic;
using System.Numerics;
namespace WpfDash
{
    public class TrackMapLearner
    {
        public event Action<string, Vector2[]>? TrackLearned;
        public bool Pinned => throw new NotImplementedException();
        public string? TrackKey => throw new NotImplementedException();
        public bool Pin(string name) => throw new NotImplementedException();
        public void Unpin() => throw new NotImplementedException();
        public static List<string> SavedMaps() => throw new NotImplementedException();
        public static void SaveMap(string key, Vector2[] path) => throw new NotImplementedException();
        public static Vector2[]? LoadMap(string key) => throw new NotImplementedException();
        private void Raise(string k, Vector2[] p) => TrackLearned?.Invoke(k, p);
    }
}
