// Stand-in for Google's OAuth consent page and token endpoint (authorization code with PKCE, refresh grant) and
// YouTube's resumable upload endpoint, served on 127.0.0.1 so the uploader can run end to end without Google.
// It keeps what arrives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
namespace RaceVisor.Stubs
{
    public sealed class YouTubeStub : IDisposable
    {
        private const int Granule = 256 * 1024;
        private readonly HttpListener _http = new();
        private readonly HashSet<string> _refreshTokens = new();
        // Codes handed out by the consent step, until a token grant uses them: the redirect and PKCE challenge they came with.
        private readonly Dictionary<string, (string RedirectUri, string Challenge)> _codes = new();
        private readonly string _accessToken = Guid.NewGuid().ToString("N");
        private readonly Dictionary<string, (string Metadata, long Length, MemoryStream Data)> _sessions = new();

        public string AuthUrl { get; }
        public string TokenUrl { get; }
        /// <summary>The user's answer on the consent page: false denies (error=access_denied).</summary>
        public bool ConsentGiven { get; set; } = true;
        public string UploadUrl { get; }
        /// <summary>Finished uploads by video id: the metadata JSON and every byte received.</summary>
        public Dictionary<string, (string Metadata, byte[] Bytes)> Videos { get; } = new();

        /// <summary>A server that grants access for refreshToken and for the ones its code grants hand out.</summary>
        public YouTubeStub(string refreshToken)
        {
            _refreshTokens.Add(refreshToken);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string root = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
            l.Stop();
            AuthUrl = root + "auth";
            TokenUrl = root + "token";
            UploadUrl = root + "upload/youtube/v3/videos";
            _http.Prefixes.Add(root);
            _http.Start();
            _ = Task.Run(ServeAsync);
        }

        public void Dispose() => _http.Close();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); }
                catch (Exception) { return; }   // closed
                // One request at a time: the sessions need no lock.
                var res = ctx.Response;
                try { Handle(ctx.Request, res); }
                catch (Exception ex) { Answer(res, 500, new { error = new { message = ex.Message } }); }
                res.Close();
            }
        }

        private void Handle(HttpListenerRequest req, HttpListenerResponse res)
        {
            using var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            string url = req.Url!.GetLeftPart(UriPartial.Path);
            if (req.HttpMethod == "GET" && url == AuthUrl)
            {
                // The consent page: the browser goes back to the app's redirect with a new code, or with the denial.
                var q = req.QueryString;
                string answer;
                if (ConsentGiven)
                {
                    string code = Guid.NewGuid().ToString("N");
                    _codes[code] = (q["redirect_uri"] ?? "", q["code_challenge"] ?? "");
                    answer = "code=" + code;
                }
                else answer = "error=access_denied";
                res.Redirect(q["redirect_uri"] + "?" + answer + "&state=" + Uri.EscapeDataString(q["state"] ?? ""));
                return;
            }
            if (req.HttpMethod == "POST" && url == TokenUrl)
            {
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(ms.ToArray()));
                if (form["grant_type"] == "refresh_token" && _refreshTokens.Contains(form["refresh_token"] ?? ""))
                    Answer(res, 200, new { access_token = _accessToken, expires_in = 3599, token_type = "Bearer" });
                else if (form["grant_type"] == "authorization_code" && _codes.Remove(form["code"] ?? "", out var issued)
                    && issued.RedirectUri == form["redirect_uri"] && issued.Challenge == Challenge(form["code_verifier"] ?? ""))
                {
                    string refresh = Guid.NewGuid().ToString("N");
                    _refreshTokens.Add(refresh);
                    Answer(res, 200, new { access_token = _accessToken, refresh_token = refresh, expires_in = 3599, token_type = "Bearer" });
                }
                else
                    Answer(res, 400, new { error = "invalid_grant" });
                return;
            }
            if (req.Headers["Authorization"] != "Bearer " + _accessToken)
            {
                Answer(res, 401, new { error = new { message = "Invalid Credentials" } });
                return;
            }
            if (req.HttpMethod == "POST" && url == UploadUrl && req.QueryString["uploadType"] == "resumable")
            {
                string id = Guid.NewGuid().ToString("N");
                _sessions[id] = (Encoding.UTF8.GetString(ms.ToArray()), long.Parse(req.Headers["X-Upload-Content-Length"]!), new MemoryStream());
                res.RedirectLocation = UploadUrl + "?uploadType=resumable&upload_id=" + id;
                Answer(res, 200, null);
                return;
            }
            if (req.HttpMethod == "PUT" && url == UploadUrl && _sessions.TryGetValue(req.QueryString["upload_id"] ?? "", out var s))
            {
                var range = Regex.Match(req.Headers["Content-Range"] ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
                bool last = range.Success && long.Parse(range.Groups[2].Value) + 1 == s.Length;
                // A chunk must start where the last ended, match its range, and be whole granules unless it is the last.
                if (!range.Success || long.Parse(range.Groups[1].Value) != s.Data.Length
                    || long.Parse(range.Groups[2].Value) - long.Parse(range.Groups[1].Value) + 1 != ms.Length
                    || long.Parse(range.Groups[3].Value) != s.Length || (!last && ms.Length % Granule != 0))
                {
                    Answer(res, 400, new { error = new { message = "bad chunk" } });
                    return;
                }
                ms.WriteTo(s.Data);
                if (!last)
                {
                    res.AddHeader("Range", $"bytes=0-{s.Data.Length - 1}");
                    Answer(res, 308, null);
                    return;
                }
                string videoId = Guid.NewGuid().ToString("N")[..11];
                Videos[videoId] = (s.Metadata, s.Data.ToArray());
                Answer(res, 200, new { kind = "youtube#video", id = videoId });
                return;
            }
            Answer(res, 404, new { error = new { message = "not found" } });
        }

        /// <summary>The S256 code challenge of a PKCE verifier: base64url of its SHA-256, unpadded.</summary>
        private static string Challenge(string verifier) =>
            Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static void Answer(HttpListenerResponse res, int status, object? json)
        {
            res.StatusCode = status;
            if (json == null) return;
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(json);
            res.ContentType = "application/json";
            res.OutputStream.Write(body);
        }
    }
}
