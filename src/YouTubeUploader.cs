/*
 * Signs the user in to YouTube and uploads recordings. ConnectAsync runs the installed-app OAuth
 * flow with a loopback HttpListener and PKCE and stores the refresh token in the settings.
 * UploadAsync needs that token: it trades it for an access token through TokenAsync, opens a
 * resumable session, then sends the file in fixed-size chunks. Every request goes through
 * BodyAsync, so any non-success status becomes an InvalidOperationException that carries the
 * server's body. One HttpClient serves all calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
namespace WpfDash
{
    /// <summary>
    /// YouTube through its public API: the installed-app sign-in that keeps a refresh token, and the
    /// resumable upload of a recording as a private video. Addresses come from MediaSettings.
    /// </summary>
    public static class YouTubeUploader
    {
        /// <summary>Bytes a PUT carries; the resumable protocol wants a multiple of 256 KiB.</summary>
        private const int ChunkSize = 16 * 256 * 1024;
        /// <summary>
        /// The timeout applies to each request, so each 4 MiB chunk PUT must finish within five
        /// minutes.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>Uploads file as a private video and returns its address; percent gets 0..100 as chunks arrive.</summary>
        public static async Task<string> UploadAsync(MediaSettings settings, string file, string title, string description, string[] tags, Action<int> percent)
        {
            // A refresh_token grant. If the response has no access_token, GetProperty throws
            // before anything is sent.
            string? token = (await TokenAsync(settings, ("grant_type", "refresh_token"), ("refresh_token", settings.YtRefreshToken)))
                .GetProperty("access_token").GetString();
            // The size goes in X-Upload-Content-Length and also as the total of every
            // Content-Range below.
            long size = new FileInfo(file).Length;
            var meta = new { snippet = new { title, description, tags }, status = new { privacyStatus = "private" } };
            using var begin = new HttpRequestMessage(HttpMethod.Post, settings.YtUploadUrl + "?uploadType=resumable&part=snippet,status")
            {
                Content = new StringContent(JsonSerializer.Serialize(meta), Encoding.UTF8, "application/json")
            };
            begin.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            begin.Headers.Add("X-Upload-Content-Length", size.ToString());
            begin.Headers.Add("X-Upload-Content-Type", "video/mp4");
            Uri session;
            // The Location header of this response is the session address, and every chunk PUT
            // goes there.
            using (var res = await Http.SendAsync(begin))
            {
                await BodyAsync(res, "YouTube refused the upload");
                session = res.Headers.Location ?? throw new InvalidOperationException("YouTube gave no upload session address");
            }

            await using var fs = File.OpenRead(file);
            var buf = new byte[ChunkSize];
            // The loop ends only by returning the link or by an exception.
            for (long sent = 0; ; )
            {
                // The buffer is filled unless the file ends, so every chunk except the last is a
                // full 4 MiB. A 10 MiB file goes as 4, 4 and 2 MiB.
                int n = await fs.ReadAtLeastAsync(buf, buf.Length, throwOnEndOfStream: false);
                using var put = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ByteArrayContent(buf, 0, n) };
                put.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The range is inclusive. For that 10 MiB file the ranges are 0-4194303,
                // 4194304-8388607 and 8388608-10485759, each out of 10485760. An empty file gives
                // n = 0 and the range 0..-1, which this constructor rejects with an exception.
                put.Content.Headers.ContentRange = new ContentRangeHeaderValue(sent, sent + n - 1, size);
                using var res = await Http.SendAsync(put);
                sent += n;
                // 308 Resume Incomplete: the server wants the next chunk.
                if ((int)res.StatusCode == 308)
                {
                    // After the first 4 MiB of 10 MiB, the caller gets 4194304*100/10485760 = 40.
                    percent((int)(sent * 100 / size));
                    continue;
                }
                // Any status other than 308 ends the upload: a failure throws here, and a success
                // body is the new video resource, whose id makes the link.
                string body = await BodyAsync(res, "YouTube upload failed");
                percent(100);
                return "https://youtu.be/" + JsonDocument.Parse(body).RootElement.GetProperty("id").GetString();
            }
        }

        /// <summary>
        /// The installed-app sign-in: opens the browser at Google's consent page with a loopback
        /// redirect and PKCE, takes the code it sends back and puts the refresh token in settings
        /// (the caller saves them).
        /// </summary>
        public static async Task ConnectAsync(MediaSettings settings)
        {
            // The client id is checked first, before any port, listener or browser is opened.
            if (string.IsNullOrWhiteSpace(settings.YtClientId))
                throw new InvalidOperationException("enter the YouTube client id (a Google OAuth client of type Desktop app) first");
            string redirect = $"http://127.0.0.1:{FreePort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(redirect);
            // The listener starts before the browser opens, so the redirect cannot arrive while
            // nothing is listening.
            listener.Start();
            // 32 random bytes give a 43-character verifier. The challenge sent below is
            // base64url(SHA-256(verifier)), as the S256 method requires.
            string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            // The state is sent with the request and compared when the redirect comes back, so an
            // answer to another request is rejected.
            string state = Base64Url(RandomNumberGenerator.GetBytes(16));
            string query = string.Join("&", new (string Key, string Value)[]
            {
                ("client_id", settings.YtClientId), ("redirect_uri", redirect), ("response_type", "code"),
                ("scope", "https://www.googleapis.com/auth/youtube.upload"), ("access_type", "offline"), ("prompt", "consent"),
                ("code_challenge", Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))),
                ("code_challenge_method", "S256"), ("state", state)
            }.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
            Process.Start(new ProcessStartInfo(settings.YtAuthUrl + "?" + query) { UseShellExecute = true });

            // Only the first request to the listener is read. After five minutes WaitAsync throws
            // a TimeoutException.
            var ctx = await listener.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(5));
            var q = ctx.Request.QueryString;
            // The checks run in order: a returned error first, then a state mismatch, then a
            // missing code.
            string? error = q["error"] != null ? "sign-in was denied (" + q["error"] + ")"
                : q["state"] != state ? "the answer did not match the request"
                : q["code"] == null ? "no authorization code came back" : null;
            // The page is HTML-encoded because the error text includes a value from the query
            // string. The page is written before any throw, so the browser tab always shows the
            // outcome.
            byte[] page = Encoding.UTF8.GetBytes("<html><body><h3>RaceVisor: "
                + WebUtility.HtmlEncode(error ?? "YouTube is connected") + "</h3>You can close this tab.</body></html>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(page);
            ctx.Response.Close();
            if (error != null) throw new InvalidOperationException("YouTube " + error);

            // Exchanging the code needs the same redirect_uri as the consent request, plus the
            // verifier matching the challenge.
            var tokens = await TokenAsync(settings, ("grant_type", "authorization_code"), ("code", q["code"]!),
                ("code_verifier", verifier), ("redirect_uri", redirect));
            // When no refresh token comes back, this throws and leaves the stored token unchanged.
            settings.YtRefreshToken = tokens.TryGetProperty("refresh_token", out var rt) ? rt.GetString() ?? ""
                : throw new InvalidOperationException("YouTube gave no refresh token");
        }

        /// <summary>A grant at the token endpoint with the client's id and secret; throws with the server's error when refused.</summary>
        private static async Task<JsonElement> TokenAsync(MediaSettings s, params (string Key, string Value)[] grant)
        {
            // The client id and secret go in first. Grant pairs are added after them and would
            // overwrite a key with the same name.
            var form = new Dictionary<string, string> { ["client_id"] = s.YtClientId, ["client_secret"] = s.YtClientSecret };
            foreach (var (k, v) in grant) form[k] = v;
            using var res = await Http.PostAsync(s.YtTokenUrl, new FormUrlEncodedContent(form));
            string body = await BodyAsync(res, "YouTube sign-in refused (connect again in the media settings)");
            // Clone gives an element that does not depend on the parsed document's lifetime.
            return JsonDocument.Parse(body).RootElement.Clone();
        }

        /// <summary>The response's body; a failure status throws with what, the status and the server's answer.</summary>
        private static async Task<string> BodyAsync(HttpResponseMessage res, string what)
        {
            // The body is read before the status check so the error message can include the
            // server's answer.
            string body = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
                throw new InvalidOperationException($"{what}: {(int)res.StatusCode} {body.Trim()}");
            return body;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. That port is released again before
            // the HttpListener binds it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Standard base64 is changed to the URL alphabet, and the padding is dropped: 32 bytes
        /// give 44 characters ending in '=', so 43 remain.
        /// </summary>
        private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
