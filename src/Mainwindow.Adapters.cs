/*
 * Turns clicks decoded by the renderer into actions: pit-service codes become pit commands sent to
 * the sim through IrsdkBroadcast, and media codes control screen recording, screenshots, a YouTube
 * upload, the local video player and the sim's replay. Both read the latest snapshot and session
 * meta from the poll thread and report through Flash.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using IrSdk;
namespace WpfDash
{
    public partial class MainWindow
    {
        /// <summary>
        /// Interactive Pit Service Panel command. In demo mode (no sim running)
        /// the flash says that nothing could be commanded.
        /// </summary>
        private void HandlePitClick(int code)
        {
            // Nothing can be commanded before the first snapshot, so the click is dropped.
            var snap = _latest;
            if (snap == null) return;
            // Bits 0-3 are the four tire flags in LF, RF, LR, RR order, then 0x10 fuel, 0x20
            // tear-off and 0x40 fast repair, as the cases below test them.
            int f = snap.PitSvFlags;
            string act;
            switch (code)
            {
                case 0: // LF
                case 1: // RF
                case 2: // LR
                case 3: // RR
                    var mode = (PitCommandMode)(3 + code); // LF=3, RF=4, LR=5, RR=6
                    string name = new[] { "LF", "RF", "LR", "RR" }[code];
                    // There is no per-tire clear, so all tires are cleared and the other flagged
                    // ones re-requested. Example: LF, RF and LR flagged (0b0111) and RF clicked:
                    // clear, then request LF (3) and LR (5).
                    if ((f & (1 << code)) != 0) // already flagged
                    {
                        // clear all tires, then re-request the other flagged ones
                        IrsdkBroadcast.PitCommand(PitCommandMode.ClearTires, 0);
                        for (int i = 0; i < 4; i++)
                            if (i != code && (f & (1 << i)) != 0)
                                IrsdkBroadcast.PitCommand((PitCommandMode)(3 + i), 0);
                        act = $"{name} tire OFF";
                    }
                    else
                    {
                        IrsdkBroadcast.PitCommand(mode, 0);
                        act = $"{name} tire ON";
                    }
                    break;
                case 4: // Fuel on/off
                    // Each toggle sends the clear command when the bit is set and the request
                    // command when it isn't.
                    if ((f & 0x10) != 0) { IrsdkBroadcast.PitCommand(PitCommandMode.ClearFuel, 0); act = "fuel OFF"; }
                    else { IrsdkBroadcast.PitCommand(PitCommandMode.Fuel, 0); act = "fuel ON"; }
                    break;
                case 5: // Tear-off
                    if ((f & 0x20) != 0) { IrsdkBroadcast.PitCommand(PitCommandMode.ClearWs, 0); act = "tearoff OFF"; }
                    else { IrsdkBroadcast.PitCommand(PitCommandMode.WindShield, 0); act = "tearoff ON"; }
                    break;
                case 6: // Fast repair
                    if ((f & 0x40) != 0) { IrsdkBroadcast.PitCommand(PitCommandMode.ClearFr, 0); act = "fast repair OFF"; }
                    else { IrsdkBroadcast.PitCommand(PitCommandMode.FastRepair, 0); act = "fast repair ON"; }
                    break;
                case 7: // −5 L
                {
                    // Rounds the current request, subtracts 5 and floors at 1. Example: 3.4 rounds
                    // to 3, minus 5 is -2, so 1 L is sent.
                    int st = Math.Max(1, (int)Math.Round(snap.PitSvFuel) - 5);
                    IrsdkBroadcast.PitCommand(PitCommandMode.Fuel, st);
                    act = $"fuel set {st} L";
                    break;
                }
                case 8: // +5 L
                {
                    // Adds 5 to the rounded request with no upper limit here.
                    int st = (int)Math.Round(snap.PitSvFuel) + 5;
                    IrsdkBroadcast.PitCommand(PitCommandMode.Fuel, st);
                    act = $"fuel set {st} L";
                    break;
                }
                default: return;
            }
            // The command is sent even in demo mode; only the message says nothing could be
            // commanded.
            Flash(snap.Demo
                ? $"pit: {act} — demo mode, sim not running so nothing to command"
                : $"pit: {act} → sent to iRacing");
        }

        /// <summary>
        /// Media widget buttons: video capture (1-5), local video player (10-15)
        /// and sim replay transport (20-27).
        /// </summary>
        private void HandleMediaClick(int code)
        {
            switch (code)
            {
                case 1: // record / stop
                    if (_videoRecorder.IsRecording)
                    {
                        // The file name is captured before Stop, and LastError is read after it,
                        // so a failure during stopping is reported instead of a success.
                        string saved = Path.GetFileName(_videoRecorder.FilePath);
                        _videoRecorder.Stop();
                        Flash(_videoRecorder.LastError != null
                            ? "video recording FAILED: " + _videoRecorder.LastError
                            : $"video saved — {saved} ({_videoRecorder.FrameCount} frames)");
                        return;
                    }
                    _videoRecorder.Start(VideosDir);
                    Flash("● recording " + (_videoRecorder.Settings.CaptureAllScreens ? "ALL screens" : "primary screen")
                        + " — " + _videoRecorder.Settings.Describe());
                    return;

                case 2: // screenshot
                {
                    string? shot = MediaRecorder.SaveScreenshot(ScreenshotsDir, _videoRecorder.Settings.CaptureAllScreens);
                    Flash(shot != null ? "screenshot → " + Path.GetFileName(shot) : "screenshot failed");
                    return;
                }

                case 3: // capture scope
                    // Scope and settings can't change mid-recording, since the running capture
                    // uses them.
                    if (_videoRecorder.IsRecording) { Flash("stop recording before changing screen scope"); return; }
                    _videoRecorder.Settings.CaptureAllScreens = !_videoRecorder.Settings.CaptureAllScreens;
                    _videoRecorder.Settings.Save();
                    // Clearing the cache makes OnRendering rebuild the description on its next
                    // frame.
                    _mediaInfoCache = null;
                    Flash(_videoRecorder.Settings.CaptureAllScreens
                        ? "capture scope: ALL monitors (auto-downscaled if very wide)"
                        : "capture scope: primary monitor");
                    return;

                case 4: // settings
                {
                    if (_videoRecorder.IsRecording) { Flash("stop recording before changing settings"); return; }
                    var settingsWin = new MediaSettingsWindow(_videoRecorder.Settings) { Owner = this };
                    settingsWin.ShowDialog();
                    // Cancelling the settings window leaves the cached description and status
                    // unchanged.
                    if (!settingsWin.Saved) return;
                    _mediaInfoCache = null;
                    Flash($"settings: {_videoRecorder.Settings.Describe()} · overlay {_videoRecorder.Settings.OverlayHz:0} Hz");
                    return;
                }

                case 5: // upload the latest recording to YouTube (private)
                {
                    if (_videoRecorder.IsRecording) { Flash("stop recording before uploading"); return; }
                    if (_ytUploading) { Flash("a YouTube upload is already running"); return; }
                    string? file = _videoRecorder.FilePath;
                    // Falls back to the newest .mp4 in the videos folder by last write time when
                    // the last recording's file isn't there.
                    if (file == null || !File.Exists(file))
                        file = Directory.Exists(VideosDir)
                            ? Directory.GetFiles(VideosDir, "*.mp4").OrderByDescending(File.GetLastWriteTime).FirstOrDefault()
                            : null;
                    if (file == null) { Flash("no recording found to upload"); return; }
                    var s = _videoRecorder.Settings;
                    // Uploading needs a stored refresh token from the one-time connect step.
                    if (string.IsNullOrEmpty(s.YtRefreshToken)) { Flash("YouTube not connected — SET → YouTube → Connect (one-time)"); return; }

                    // prefill title/description/tags from the session
                    var meta = _meta;
                    var snap = _latest;
                    // Missing meta falls back to a generic track name, and missing fields drop out
                    // of the texts below.
                    string track = string.IsNullOrEmpty(meta?.TrackName) ? "iRacing" : meta.TrackName;
                    string config = meta?.TrackConfig ?? "";
                    var me = meta?.Drivers.FirstOrDefault(d => d.CarIdx == snap?.PlayerCarIdx);
                    string car = me?.CarName ?? "";
                    string carClass = me?.CarClass ?? "";
                    int pos = snap?.Cars.FirstOrDefault(c => c.Idx == snap.PlayerCarIdx)?.Position ?? 0;
                    int fieldSize = snap?.Cars.Length ?? 0;
                    // Best lap appears only above 1 s, so a zero or missing lap time gives an
                    // empty string. Example: 92.345 s prints "1:32.345".
                    string best = snap != null && snap.BestLapTime > 1
                        ? TimeSpan.FromSeconds((double)snap.BestLapTime).ToString("m\\:ss\\.fff")
                        : "";
                    // Example title: "Track — Car — P3 · date"; the car and position parts are
                    // dropped when empty or zero.
                    string title = track + (car.Length > 0 ? " — " + car : "") + (pos > 0 ? $" — P{pos}" : "")
                        + $" · {DateTime.Now:yyyy-MM-dd}";
                    string desc = "iRacing at " + track + (config.Length > 0 ? " (" + config + ")" : "") + "\n"
                        + (car.Length > 0 ? "Car: " + car + (carClass.Length > 0 ? " (" + carClass + ")" : "") + "\n" : "")
                        + (pos > 0 ? $"Finish: P{pos}" + (fieldSize > 1 ? $" of {fieldSize}" : "") + "\n" : "")
                        + (best.Length > 0 ? "Best lap: " + best + "\n" : "")
                        + (snap != null ? $"Incidents: {snap.Incidents}x\n" : "")
                        + (snap != null ? $"Conditions: air {snap.AirTemp:0}°C · track {snap.TrackTemp:0}°C\n" : "")
                        + (string.IsNullOrEmpty(meta?.SessionType) ? "" : "Session: " + meta.SessionType + "\n")
                        + $"Date: {DateTime.Now:yyyy-MM-dd HH:mm}\n"
                        + "\nRecorded with RaceVisor.";
                    // Blank tags are removed and duplicates, such as a car class equal to the car
                    // name, appear once.
                    string tags = string.Join(", ", new[] { "iRacing", "sim racing", track, car, carClass, meta?.SessionType ?? "", "motorsport", "racing", "RaceVisor" }
                        .Where(t => !string.IsNullOrWhiteSpace(t))
                        .Distinct());
                    string fileName = Path.GetFileName(file);

                    var dlg = new YtUploadWindow(fileName, title, tags, desc) { Owner = this };
                    dlg.ShowDialog();
                    if (!dlg.Confirmed) { Flash("upload canceled"); return; }
                    string upTitle = dlg.VideoTitle;
                    string upDesc = dlg.VideoDescription;
                    string[] upTags = dlg.VideoTags;

                    // Both fields are set before the task starts, so a second click is refused and
                    // OnRendering shows progress at once.
                    _ytUploading = true;
                    _ytStatus = "↑ YouTube 0%";
                    Flash($"uploading {fileName} → YouTube (private): \"{upTitle}\"");
                    // The upload runs on the thread pool; the progress callback only writes
                    // _ytStatus, and messages go through Dispatcher.Invoke to reach StatusText.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            string url = await YouTubeUploader.UploadAsync(s, file, upTitle, upDesc, upTags, pct => _ytStatus = $"↑ YouTube {pct}%");
                            Dispatcher.Invoke(() => Flash("uploaded (private): " + url + " — publish it in YouTube Studio"));
                        }
                        catch (Exception ex)
                        {
                            Dispatcher.Invoke(() => Flash("YouTube upload failed: " + ex.Message));
                        }
                        finally
                        {
                            // Cleared in finally, so a failed upload also frees the slot and
                            // restores the normal media info.
                            _ytStatus = null;
                            _ytUploading = false;
                        }
                    });
                    return;
                }

                case 10: // open a local video
                {
                    var dlg = new OpenFileDialog
                    {
                        Title = "Open video",
                        Filter = "Video (*.mp4;*.avi;*.wmv;*.mkv)|*.mp4;*.avi;*.wmv;*.mkv|All files (*.*)|*.*",
                        InitialDirectory = Directory.Exists(VideosDir) ? VideosDir : null
                    };
                    if (dlg.ShowDialog(this) != true) return;
                    // Playback starts at once and both flags are set, so OnRendering shows the
                    // player over the media widget on the next frame.
                    VideoPlayer.Source = new Uri(dlg.FileName);
                    VideoPlayer.Play();
                    _videoLoaded = true;
                    _videoPlaying = true;
                    Flash("playing " + Path.GetFileName(dlg.FileName));
                    return;
                }
                case 11: // to start
                    // Seek and play buttons do nothing until a video has been opened.
                    if (!_videoLoaded) return;
                    VideoPlayer.Position = TimeSpan.Zero;
                    return;
                case 12: // back 10 s
                    if (!_videoLoaded) return;
                    VideoPlayer.Position -= TimeSpan.FromSeconds(10);
                    return;
                case 13: // play / pause
                    if (!_videoLoaded) return;
                    if (_videoPlaying)
                    {
                        VideoPlayer.Pause();
                        _videoPlaying = false;
                        return;
                    }
                    VideoPlayer.Play();
                    _videoPlaying = true;
                    return;
                case 14: // forward 10 s
                    if (!_videoLoaded) return;
                    VideoPlayer.Position += TimeSpan.FromSeconds(10);
                    return;
                case 15: // close video
                    // Close works even with nothing loaded and resets both flags, which collapses
                    // the player on the next frame.
                    VideoPlayer.Stop();
                    VideoPlayer.Source = null;
                    _videoLoaded = false;
                    _videoPlaying = false;
                    return;

                // ---- sim replay transport ----
                case 20:
                    IrsdkBroadcast.ReplaySearch(ReplaySearchMode.ToStart);
                    Flash("sim replay: to start");
                    return;
                case 21:
                    // Speeds sent: -4 rewind, 0 pause, 1 play and 4 fast forward; the false
                    // argument is the same for all four.
                    IrsdkBroadcast.ReplaySetPlaySpeed(-4, false);
                    Flash("sim replay: rewind 4×");
                    return;
                case 22:
                    IrsdkBroadcast.ReplaySearch(ReplaySearchMode.PrevLap);
                    Flash("sim replay: previous lap");
                    return;
                case 23:
                    IrsdkBroadcast.ReplaySetPlaySpeed(0, false);
                    Flash("sim replay: paused");
                    return;
                case 24:
                    IrsdkBroadcast.ReplaySetPlaySpeed(1, false);
                    Flash("sim replay: play");
                    return;
                case 25:
                    IrsdkBroadcast.ReplaySearch(ReplaySearchMode.NextLap);
                    Flash("sim replay: next lap");
                    return;
                case 26:
                    IrsdkBroadcast.ReplaySetPlaySpeed(4, false);
                    Flash("sim replay: FF 4×");
                    return;
                case 27:
                    IrsdkBroadcast.ReplaySearch(ReplaySearchMode.ToEnd);
                    Flash("sim replay: to live");
                    return;
                default:
                    return;
            }
        }
    }
}
