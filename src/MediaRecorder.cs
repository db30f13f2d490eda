using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
namespace WpfDash
{
    /// <summary>
    /// Records the primary screen or all screens to MP4 through ffmpeg (gdigrab, H.264), and takes
    /// single-frame screenshots the same way. ffmpeg must be on PATH.
    /// </summary>
    public sealed class MediaRecorder : IDisposable
    {
        /// <summary>Widest output: a wider capture (several screens side by side) is scaled down to fit.</summary>
        private const int MaxWidth = 3840;
        private const int StopTimeoutMs = 10000;
        private static readonly Regex FrameRx = new(@"frame=\s*(\d+)", RegexOptions.Compiled);

        private readonly object _lock = new();
        // Set while no recording runs or is being finished; Stop waits on it for a finish that ffmpeg's own exit began.
        private readonly ManualResetEventSlim _idle = new(true);
        private readonly Stopwatch _clock = new();
        private Process? _ffmpeg;
        private volatile int _frames;
        private volatile string? _lastLine;
        private volatile string? _error;

        public MediaSettings Settings { get; } = MediaSettings.Load();
        public bool IsRecording => !_idle.IsSet;
        public TimeSpan Elapsed => _clock.Elapsed;
        /// <summary>Frames written so far, from ffmpeg's progress lines.</summary>
        public int FrameCount => _frames;
        /// <summary>The file of the current or last recording.</summary>
        public string? FilePath { get; private set; }
        /// <summary>Why the last recording failed (ffmpeg missing or exited with an error); null when it did not.</summary>
        public string? LastError => _error;

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        /// <summary>Starts recording to dir/yyyyMMdd-HHmmss.mp4; on failure IsRecording stays false and LastError says why.</summary>
        public void Start(string dir)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".mp4");
            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-stats", "-f", "gdigrab",
                "-framerate", Settings.RecordFps.ToString(CultureInfo.InvariantCulture) };
            args.AddRange(Area(Settings.CaptureAllScreens));
            args.AddRange(["-i", "desktop",
                "-vf", $"scale={MaxWidth}:{Settings.RecordHeight}:force_original_aspect_ratio=decrease:force_divisible_by=2",
                "-c:v", "libx264", "-preset", "veryfast", "-b:v", Settings.RecordBitrateMbps + "M",
                "-pix_fmt", "yuv420p", "-y", path]);
            var p = Ffmpeg(args);
            p.EnableRaisingEvents = true;
            p.Exited += (_, _) => OnExited(p);
            p.ErrorDataReceived += (_, e) => OnStderr(e.Data);
            lock (_lock)
            {
                _error = null;
                _lastLine = null;
                _frames = 0;
                // Set before the start, so an ffmpeg that dies at once is still finished by Exited.
                _ffmpeg = p;
                _idle.Reset();
                try
                {
                    p.Start();
                }
                catch (Win32Exception ex)
                {
                    _ffmpeg = null;
                    _error = "ffmpeg could not be started (is it installed and on PATH?): " + ex.Message;
                    p.Dispose();
                    _idle.Set();
                    return;
                }
                p.BeginErrorReadLine();
                FilePath = path;
                _clock.Restart();
            }
        }

        /// <summary>Asks ffmpeg to finish the file ("q" on its input) and waits; kills it after a timeout.</summary>
        public void Stop()
        {
            // Taken under the lock, so ffmpeg's own exit no longer finishes it; the process is called outside the
            // lock, since it raises Exited while holding a lock of its own.
            Process? p;
            lock (_lock) (p, _ffmpeg) = (_ffmpeg, null);
            if (p != null)
            {
                try
                {
                    p.StandardInput.Write('q');
                    p.StandardInput.Close();
                }
                catch (IOException) { }   // it exited meanwhile
                if (!p.WaitForExit(StopTimeoutMs)) p.Kill();
                Finish(p);
            }
            // A finish that ffmpeg's own exit began ends first, so LastError is set on return.
            _idle.Wait();
        }

        /// <summary>One frame of the primary screen or all screens as dir/yyyyMMdd-HHmmss-fff.png; null when it failed.</summary>
        public static string? SaveScreenshot(string dir, bool allScreens)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".png");
            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-f", "gdigrab" };
            args.AddRange(Area(allScreens));
            args.AddRange(["-i", "desktop", "-frames:v", "1", "-y", path]);
            try
            {
                using var p = Ffmpeg(args);
                p.Start();
                p.StandardInput.Close();
                _ = p.StandardError.ReadToEndAsync();   // drained so ffmpeg never blocks on a full pipe
                if (!p.WaitForExit(StopTimeoutMs))
                {
                    p.Kill();
                    return null;
                }
                return p.ExitCode == 0 && File.Exists(path) ? path : null;
            }
            catch (Win32Exception)
            {
                return null;   // ffmpeg missing
            }
        }

        public void Dispose() => Stop();

        private static Process Ffmpeg(IEnumerable<string> args)
        {
            var psi = new ProcessStartInfo("ffmpeg")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };
            foreach (string a in args) psi.ArgumentList.Add(a);
            return new Process { StartInfo = psi };
        }

        /// <summary>
        /// gdigrab's capture area: the primary screen (it sits at the virtual screen's origin), or
        /// nothing for all screens, since gdigrab's "desktop" is the whole virtual screen.
        /// </summary>
        private static string[] Area(bool allScreens)
        {
            if (allScreens) return [];
            try
            {
                return ["-offset_x", "0", "-offset_y", "0", "-video_size", $"{GetSystemMetrics(0)}x{GetSystemMetrics(1)}"];
            }
            catch (DllNotFoundException)
            {
                return [];   // no user32: not Windows, where gdigrab is absent too and ffmpeg reports it
            }
        }

        private void OnStderr(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            var m = FrameRx.Match(line);
            if (m.Success) _frames = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            else _lastLine = line.Trim();
        }

        /// <summary>ffmpeg's own exit: finishes the recording of p unless Stop took it.</summary>
        private void OnExited(Process p)
        {
            lock (_lock)
            {
                if (_ffmpeg != p) return;
                _ffmpeg = null;
            }
            Finish(p);
        }

        /// <summary>Ends the recording of p; called once, by whoever took it from _ffmpeg.</summary>
        private void Finish(Process p)
        {
            p.WaitForExit();   // it is gone already: this waits for the last stderr lines
            _clock.Stop();
            if (p.ExitCode != 0)
                _error = $"ffmpeg exited with code {p.ExitCode}: {_lastLine ?? "no message"}";
            p.Dispose();
            _idle.Set();
        }
    }
}
