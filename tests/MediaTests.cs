using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RaceVisor.Stubs;
using WpfDash;

namespace RaceVisor.Tests
{
    public class MediaTests
    {
        /// <summary>
        /// The stub's token endpoint never checks the client id or secret; only the refresh token,
        /// or the code, redirect and PKCE verifier, decide a grant.
        /// </summary>
        private static MediaSettings Pointing(YouTubeStub stub, string refreshToken) => new()
        {
            YtClientId = "client", YtClientSecret = "secret", YtRefreshToken = refreshToken,
            YtAuthUrl = stub.AuthUrl, YtTokenUrl = stub.TokenUrl, YtUploadUrl = stub.UploadUrl
        };

        [Fact]
        public async Task UploadDeliversEveryByteAndTheMetadataAsPrivate()
        {
            using var stub = new YouTubeStub("refresh-1");
            // The stub accepts only chunks made of whole 256 KiB granules except the last, and 9
            // MiB is such a multiple while 12345 is not, so the final chunk cannot be whole.
            var bytes = new byte[9 * 1024 * 1024 + 12345];   // three chunks, the last one short
            // A fixed seed gives the same bytes on every run, so a failure repeats.
            new Random(7).NextBytes(bytes);
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, bytes);
            var progress = new List<int>();
            try
            {
                // The upload must obtain an access token, open a resumable session and send chunks
                // in order; the stub answers 400 to any chunk with the wrong start, range or size.
                string url = await YouTubeUploader.UploadAsync(Pointing(stub, "refresh-1"), file,
                    "Spa — GT3", "line one\nline two", ["iRacing", "GT3"], progress.Add);

                var (id, video) = stub.Videos.Single();
                // The link must use the id from the stub's final 200 reply, which is also the key
                // of the stored video.
                Assert.Equal("https://youtu.be/" + id, url);
                Assert.Equal(bytes, video.Bytes);
                var meta = JsonDocument.Parse(video.Metadata).RootElement;
                var snippet = meta.GetProperty("snippet");
                Assert.Equal("Spa — GT3", snippet.GetProperty("title").GetString());
                Assert.Equal("line one\nline two", snippet.GetProperty("description").GetString());
                Assert.Equal(["iRacing", "GT3"], snippet.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
                // The call never mentions privacy, yet the metadata must ask for a private video.
                Assert.Equal("private", meta.GetProperty("status").GetProperty("privacyStatus").GetString());
                // At least one report per chunk; equality with the sorted list means the values
                // never go down.
                Assert.True(progress.Count >= 3);
                Assert.Equal(progress.Order(), progress);
                Assert.Equal(100, progress[^1]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task RefusedRefreshTokenThrowsWithTheServersError()
        {
            using var stub = new YouTubeStub("refresh-1");
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => YouTubeUploader.UploadAsync(
                Pointing(stub, "revoked"), "none.mp4", "t", "d", [], _ => { }));
            Assert.Contains("sign-in refused", ex.Message);
            Assert.Contains("invalid_grant", ex.Message);
            Assert.Empty(stub.Videos);
        }

        [Fact]
        public async Task ConnectKeepsARefreshTokenThatUploadsAndReportsADenial()
        {
            using var stub = new YouTubeStub("refresh-1");
            // The refresh token starts empty, so the upload that follows works only if
            // ConnectAsync stores its new token in this same settings object.
            var settings = Pointing(stub, "");
            using var home = new TempHome();
            string bin = Directory.CreateDirectory(Path.Combine(home.Root, "bin")).FullName;
            // The browser: requests the consent address it is given and follows the redirect back to the app.
            FakeProgram(bin, "xdg-open", "exec python3 -c 'import sys, urllib.request; "
                + "urllib.request.build_opener(urllib.request.ProxyHandler({})).open(sys.argv[1]).read()' \"$1\"");
            string file = Path.Combine(home.Root, "lap.mp4");
            File.WriteAllBytes(file, [1, 2, 3]);
            string? oldPath = Environment.GetEnvironmentVariable("PATH");
            // With bin first on PATH, the uploader's xdg-open call runs the script. The script
            // opens the consent address with proxies turned off and follows the stub's redirect to
            // the redirect_uri the app sent.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + oldPath);
            try
            {
                await YouTubeUploader.ConnectAsync(settings);
                await YouTubeUploader.UploadAsync(settings, file, "t", "d", [], _ => { });
                Assert.Equal([1, 2, 3], stub.Videos.Single().Value.Bytes);

                // Without consent the stub redirects with error=access_denied instead of a code,
                // and ConnectAsync must turn that into the exception below.
                stub.ConsentGiven = false;
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => YouTubeUploader.ConnectAsync(settings));
                Assert.Equal("YouTube sign-in was denied (access_denied)", ex.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }

        [Fact]
        public async Task RecorderReportsMissingFailingAndFinishedFfmpeg()
        {
            using var home = new TempHome();
            string bin = Directory.CreateDirectory(Path.Combine(home.Root, "bin")).FullName;
            string videos = Path.Combine(home.Root, "videos");
            string? oldPath = Environment.GetEnvironmentVariable("PATH");
            // PATH holds only the empty bin folder, so the first Start finds no ffmpeg.
            Environment.SetEnvironmentVariable("PATH", bin);
            try
            {
                var rec = new MediaRecorder();   // not disposed: a hung stop would hang the dispose too
                rec.Start(videos);
                Assert.False(rec.IsRecording);
                Assert.Contains("ffmpeg could not be started", rec.LastError);
                // SaveScreenshot gives null when ffmpeg cannot start at all.
                Assert.Null(MediaRecorder.SaveScreenshot(home.Root, false));

                // An ffmpeg that fails at once: the error carries its last line.
                FakeProgram(bin, "ffmpeg", "echo \"Unknown input format: 'gdigrab'\" >&2; exit 1");
                rec.Start(videos);
                // Start may return while the script is still running, so the exit is awaited by
                // polling for up to 10 seconds.
                Assert.True(SpinWait.SpinUntil(() => !rec.IsRecording, 10000));
                Assert.Contains("code 1: Unknown input format: 'gdigrab'", rec.LastError);
                // It also gives null when ffmpeg exits with an error.
                Assert.Null(MediaRecorder.SaveScreenshot(home.Root, true));

                // One that records until it reads "q": progress is counted and each stop is clean. The stop
                // and ffmpeg's own exit race to finish the recording: many cycles must never hang.
                FakeProgram(bin, "ffmpeg", "printf 'frame=   41 fps=30\\rframe=   42 fps=30\\r' >&2; read k; [ \"$k\" = q ] || exit 2");
                // The cycles run on a pool task so that the 60-second WaitAsync below can give up
                // on a hung Stop instead of blocking the test thread.
                var cycles = Task.Run(() =>
                {
                    for (int i = 0; i < 25; i++)
                    {
                        rec.Start(videos);
                        Assert.Null(rec.LastError);
                        // The script writes two frame= fields to stderr, separated by carriage
                        // returns, and the count must follow the last one, 42.
                        Assert.True(SpinWait.SpinUntil(() => rec.FrameCount == 42, 10000));
                        Assert.True(rec.IsRecording);
                        // The script exits with code 2 on any line other than q, so the LastError
                        // check after Stop also confirms that q was sent.
                        rec.Stop();
                        Assert.False(rec.IsRecording);
                        Assert.Null(rec.LastError);
                    }
                });
                await cycles.WaitAsync(TimeSpan.FromSeconds(60));   // TimeoutException: a stop hung
                // FilePath names the last recording, which sits in the given folder under eight
                // digits, a dash and six digits.
                Assert.Equal(videos, Path.GetDirectoryName(rec.FilePath));
                Assert.Matches(@"^\d{8}-\d{6}\.mp4$", Path.GetFileName(rec.FilePath));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }

        /// <summary>
        /// Writes a /bin/sh script that only its owner can run; SetUnixFileMode throws on Windows,
        /// so these tests need a Unix system.
        /// </summary>
        private static void FakeProgram(string bin, string name, string script)
        {
            string f = Path.Combine(bin, name);
            File.WriteAllText(f, "#!/bin/sh\n" + script + "\n");
            File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
