// Stand-in for OBS Studio's obs-websocket 5 server (tests only): Hello with salt and challenge,
// checks the Identify answer (wrong: close 4009), keeps record, stream and scene state, answers the
// requests the panel sends and emits the matching events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace WpfDash.Stubs
{
    public sealed class ObsStub : IDisposable
    {
        private readonly HttpListener _http = new();
        private readonly string _password;
        private int _connections;

        public int Port { get; }
        /// <summary>WebSocket sessions opened so far.</summary>
        public int Connections => _connections;
        public bool Recording { get; private set; }
        public bool Streaming { get; private set; }
        /// <summary>Scenes top first, as OBS's window lists them.</summary>
        public List<string> Scenes { get; }
        public string CurrentScene { get; private set; }

        public ObsStub(string password, params string[] scenes)
        {
            _password = password;
            Scenes = scenes.ToList();
            CurrentScene = scenes[0];
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _http.Start();
            _ = AcceptAsync();
        }

        public void Dispose() => _http.Close();

        private async Task AcceptAsync()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); }
                catch (Exception) { return; }   // closed
                _ = ServeAsync(ctx);
            }
        }

        private async Task ServeAsync(HttpListenerContext ctx)
        {
            Interlocked.Increment(ref _connections);
            using WebSocket ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            try
            {
                string salt = Guid.NewGuid().ToString("N"), challenge = Guid.NewGuid().ToString("N");
                // The authentication block is always sent, even with an empty password. Real
                // obs-websocket leaves it out when authentication is off.
                await SendAsync(ws, 0, new { obsWebSocketVersion = "5.0.0", rpcVersion = 1, authentication = new { challenge, salt } });
                JsonElement? identify = await ReceiveAsync(ws);
                string secret = Sha64(_password + salt);
                if (identify?.GetProperty("op").GetInt32() != 1 ||
                    !identify.Value.GetProperty("d").TryGetProperty("authentication", out var answer) || answer.GetString() != Sha64(secret + challenge))
                {
                    await ws.CloseOutputAsync((WebSocketCloseStatus)4009, "Authentication failed.", CancellationToken.None);
                    return;
                }
                await SendAsync(ws, 2, new { negotiatedRpcVersion = 1 });
                while (await ReceiveAsync(ws) is { } msg)
                    if (msg.GetProperty("op").GetInt32() == 6) await AnswerAsync(ws, msg.GetProperty("d"));
            }
            catch (WebSocketException) { }   // the client went away
        }

        private async Task AnswerAsync(WebSocket ws, JsonElement d)
        {
            string type = d.GetProperty("requestType").GetString()!;
            object? data = null;
            string? error = null;
            (string Type, int Intent, object Data)? evt = null;   // intent: 4 scenes, 64 outputs
            switch (type)
            {
                case "GetRecordStatus": data = new { outputActive = Recording }; break;
                case "GetStreamStatus": data = new { outputActive = Streaming }; break;
                case "ToggleRecord":
                    Recording = !Recording;
                    data = new { outputActive = Recording };
                    evt = ("RecordStateChanged", 64, new { outputActive = Recording });
                    break;
                case "ToggleStream":
                    Streaming = !Streaming;
                    data = new { outputActive = Streaming };
                    evt = ("StreamStateChanged", 64, new { outputActive = Streaming });
                    break;
                case "GetSceneList":
                    // Like OBS: bottom scene first, sceneIndex 0.
                    data = new
                    {
                        currentProgramSceneName = CurrentScene,
                        scenes = Scenes.Select((n, i) => new { sceneName = n, sceneIndex = Scenes.Count - 1 - i }).Reverse(),
                    };
                    break;
                case "GetCurrentProgramScene": data = new { currentProgramSceneName = CurrentScene }; break;
                case "SetCurrentProgramScene":
                    string name = d.GetProperty("requestData").GetProperty("sceneName").GetString() ?? "";
                    if (!Scenes.Contains(name)) { error = $"No source was found by the name of `{name}`."; break; }
                    CurrentScene = name;
                    evt = ("CurrentProgramSceneChanged", 4, new { sceneName = name });
                    break;
                // An unknown request type gets code 600 here. Real obs-websocket answers with 204,
                // UnknownRequestType.
                default: error = "Your request type is not valid."; break;
            }
            await SendAsync(ws, 7, new
            {
                requestType = type,
                requestId = d.GetProperty("requestId").GetString(),
                requestStatus = new { result = error == null, code = error == null ? 100 : 600, comment = error },
                responseData = data,
            });
            // Events are sent whatever the client's Identify asked to subscribe to, while real
            // obs-websocket sends only the subscribed ones. A record or stream toggle also sends
            // one event with only outputActive, not OBS's series of output states.
            if (evt is { } e) await SendAsync(ws, 5, new { eventType = e.Type, eventIntent = e.Intent, eventData = e.Data });
        }

        private static string Sha64(string s) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

        private static Task SendAsync(WebSocket ws, int op, object d) =>
            ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { op, d }), WebSocketMessageType.Text, true, CancellationToken.None);

        private static async Task<JsonElement?> ReceiveAsync(WebSocket ws)
        {
            var buffer = new byte[65536];
            int count = 0;
            while (true)
            {
                var part = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close) return null;
                count += part.Count;
                if (part.EndOfMessage) return JsonSerializer.Deserialize<JsonElement>(buffer.AsSpan(0, count));
            }
        }
    }
}
