using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
namespace WpfDash
{
    public enum ObsLink { Offline, Connecting, Connected, WrongPassword }

    /// <summary>
    /// A client of OBS's obs-websocket 5 (JSON over a WebSocket): Hello, Identify, then requests
    /// answered by id and events that keep the record, stream and scene state current.
    /// </summary>
    public sealed class ObsClient : IDisposable
    {
        private const int AuthFailedClose = 4009;
        private const int ScenesAndOutputs = 4 | 64;   // event subscription bits
        private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
        private ClientWebSocket? _ws;
        private int _nextId;

        public ObsLink Link { get; private set; }
        public bool Recording { get; private set; }
        public bool Streaming { get; private set; }
        public string? CurrentScene { get; private set; }
        /// <summary>The scenes in the order OBS's scene list shows them.</summary>
        public IReadOnlyList<string> Scenes { get; private set; } = Array.Empty<string>();
        /// <summary>Raised on any change of link or state, on a pool thread.</summary>
        public event Action? StateChanged;

        /// <summary>
        /// Connects, identifies and reads the state. Never throws: the outcome is <see cref="Link"/>
        /// (WrongPassword when OBS closed with 4009 after Identify).
        /// </summary>
        public async Task ConnectAsync(string host, int port, string password)
        {
            Close();
            var ws = _ws = new ClientWebSocket();
            Set(ObsLink.Connecting);
            try
            {
                using var cts = new CancellationTokenSource(Timeout);
                await ws.ConnectAsync(new Uri($"ws://{host}:{port}"), cts.Token);
                JsonElement hello = await ReceiveAsync(ws, cts.Token) ?? throw new IOException("OBS closed the connection");
                var identify = new Dictionary<string, object> { ["rpcVersion"] = 1, ["eventSubscriptions"] = ScenesAndOutputs };
                if (hello.GetProperty("d").TryGetProperty("authentication", out var auth))
                    identify["authentication"] = AuthAnswer(password, auth.GetProperty("salt").GetString()!, auth.GetProperty("challenge").GetString()!);
                await SendAsync(ws, 1, identify);
                JsonElement? identified = await ReceiveAsync(ws, cts.Token);
                if (identified == null && ws.CloseStatus == (WebSocketCloseStatus)AuthFailedClose)
                {
                    Close();
                    Set(ObsLink.WrongPassword);
                    return;
                }
                if (identified?.GetProperty("op").GetInt32() != 2) throw new IOException("OBS did not identify the client");
                Set(ObsLink.Connected);
                _ = ReceiveLoopAsync(ws);
                await RefreshAsync();
            }
            catch (Exception) when (_ws == ws)
            {
                // Not running, refused, timed out or spoke something else: all mean offline.
                // (A socket already replaced by a newer ConnectAsync or Dispose reports nothing.)
                Close();
                Set(ObsLink.Offline);
            }
            catch (Exception) { }
        }

        public Task ToggleRecordAsync() => RequestAsync("ToggleRecord");
        public Task ToggleStreamAsync() => RequestAsync("ToggleStream");
        public Task SetSceneAsync(string name) => RequestAsync("SetCurrentProgramScene", new { sceneName = name });

        public void Dispose() => Close();

        /// <summary>obs-websocket's answer: base64(sha256(base64(sha256(password + salt)) + challenge)).</summary>
        private static string AuthAnswer(string password, string salt, string challenge)
        {
            static string Hash(string s) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
            return Hash(Hash(password + salt) + challenge);
        }

        private async Task RefreshAsync()
        {
            Recording = Active(await RequestAsync("GetRecordStatus"));
            Streaming = Active(await RequestAsync("GetStreamStatus"));
            // OBS lists the bottom scene first (sceneIndex 0); its window shows the highest index on top.
            Scenes = (await RequestAsync("GetSceneList")).GetProperty("scenes").EnumerateArray()
                .OrderByDescending(s => s.GetProperty("sceneIndex").GetInt32())
                .Select(s => s.GetProperty("sceneName").GetString() ?? "").ToList();
            CurrentScene = (await RequestAsync("GetCurrentProgramScene")).GetProperty("currentProgramSceneName").GetString();
            StateChanged?.Invoke();
        }

        private static bool Active(JsonElement data) => data.GetProperty("outputActive").GetBoolean();

        /// <summary>Sends a request and returns its responseData; throws with OBS's comment when it failed.</summary>
        private async Task<JsonElement> RequestAsync(string type, object? data = null)
        {
            var ws = _ws ?? throw new InvalidOperationException("OBS is not connected");
            string id = Interlocked.Increment(ref _nextId).ToString();
            var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = reply;
            try
            {
                await SendAsync(ws, 6, new { requestType = type, requestId = id, requestData = data });
                JsonElement d = await reply.Task.WaitAsync(Timeout);
                JsonElement status = d.GetProperty("requestStatus");
                if (!status.GetProperty("result").GetBoolean())
                    throw new InvalidOperationException($"OBS {type}: " + (status.TryGetProperty("comment", out var c) ? c.GetString() : "failed"));
                return d.TryGetProperty("responseData", out var r) ? r : default;
            }
            finally { _pending.TryRemove(id, out _); }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket ws)
        {
            try
            {
                while (await ReceiveAsync(ws, CancellationToken.None) is { } msg)
                {
                    JsonElement d = msg.GetProperty("d");
                    int op = msg.GetProperty("op").GetInt32();
                    if (op == 7 && _pending.TryGetValue(d.GetProperty("requestId").GetString() ?? "", out var reply)) reply.TrySetResult(d);
                    else if (op == 5) OnEvent(d);
                }
            }
            catch (Exception)
            {
                // A broken socket or message ends the link like a close does.
            }
            if (_ws != ws) return;   // closed on purpose, nothing to report
            Close();
            Set(ObsLink.Offline);
        }

        private void OnEvent(JsonElement d)
        {
            d.TryGetProperty("eventData", out var data);
            switch (d.GetProperty("eventType").GetString())
            {
                case "RecordStateChanged": Recording = Active(data); break;
                case "StreamStateChanged": Streaming = Active(data); break;
                case "CurrentProgramSceneChanged": CurrentScene = data.GetProperty("sceneName").GetString(); break;
                default: return;
            }
            StateChanged?.Invoke();
        }

        private async Task SendAsync(ClientWebSocket ws, int op, object d)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { op, d }, Json);
            // A WebSocket takes one send at a time.
            await _sendLock.WaitAsync();
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendLock.Release(); }
        }

        /// <summary>The next whole message, or null when the peer closed.</summary>
        private static async Task<JsonElement?> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var part = await ws.ReceiveAsync(buffer, ct);
                if (part.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, part.Count);
                if (part.EndOfMessage) return JsonSerializer.Deserialize<JsonElement>(message.ToArray());
            }
        }

        /// <summary>Drops the socket (closing it politely) and fails the requests still waiting on it.</summary>
        private void Close()
        {
            var ws = Interlocked.Exchange(ref _ws, null);
            if (ws == null) return;
            foreach (var reply in _pending.Values) reply.TrySetException(new IOException("OBS connection closed"));
            // A polite close when the socket still can, then the socket goes.
            (ws.State is WebSocketState.Open or WebSocketState.CloseReceived
                ? ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                : Task.CompletedTask).ContinueWith(_ => ws.Dispose());
        }

        private void Set(ObsLink link)
        {
            Link = link;
            StateChanged?.Invoke();
        }
    }
}
