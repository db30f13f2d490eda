// Stand-in for the community track library server (tests only): POST <url> stores a submitted
// track (with its credit), GET <url> lists the keys, GET <url>/<escaped key> serves one track.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace WpfDash.Stubs
{
    public sealed class TrackLibraryStub : IDisposable
    {
        private readonly HttpListener _http = new();
        private int _requests;

        /// <summary>The library's address, for MediaSettings.TrackLibraryUrl.</summary>
        public string Url { get; }
        /// <summary>The stored tracks by key, as submitted.</summary>
        public ConcurrentDictionary<string, JsonElement> Tracks { get; } = new();
        public int Requests => _requests;

        public TrackLibraryStub()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/tracks";
            _http.Prefixes.Add($"http://127.0.0.1:{port}/");
            _http.Start();
            _ = ServeAsync();
        }

        public void Dispose() => _http.Close();

        private async Task ServeAsync()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); }
                catch (Exception) { return; }   // closed
                Interlocked.Increment(ref _requests);
                var (status, body) = Answer(ctx.Request);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        private (int Status, object? Body) Answer(HttpListenerRequest req)
        {
            // RawUrl keeps the key's escapes, so a key holding '/' stays one segment.
            string path = req.RawUrl!.Split('?')[0].TrimEnd('/');
            if (path == "/tracks" && req.HttpMethod == "POST")
            {
                var track = JsonSerializer.Deserialize<JsonElement>(req.InputStream);
                string key = track.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                if (key == "" || !track.TryGetProperty("points", out _)) return (400, new { error = "key and points required" });
                Tracks[key] = track;
                return (201, new { key });
            }
            if (path == "/tracks" && req.HttpMethod == "GET") return (200, Tracks.Keys.OrderBy(k => k).ToArray());
            if (path.StartsWith("/tracks/") && req.HttpMethod == "GET" &&
                Tracks.TryGetValue(Uri.UnescapeDataString(path["/tracks/".Length..]), out var found))
                return (200, found);
            return (404, new { error = "not found" });
        }
    }
}
