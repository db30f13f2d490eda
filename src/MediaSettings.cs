/*
 * Holds the overlay's recording, overlay-behaviour, kneeboard-tab, track-library and YouTube
 * options as one JSON file. Load reads it through the shared JSON helper and falls back to a fresh
 * instance, whose property initialisers are the defaults. Save writes every public property back,
 * so the whole file is rewritten each time.
 */
using System;
using System.IO;
using System.Text.Json;
namespace WpfDash
{
    /// <summary>
    /// The overlay's settings (recording, overlay behaviour, kneeboard tabs, community library,
    /// YouTube), kept in Documents/RaceVisor/media.json.
    /// </summary>
    public class MediaSettings
    {
        /// <summary>
        /// Indented output keeps the file readable by hand; one static options instance serves
        /// every Save.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
        private static string FilePath => AppPaths.File("media.json");

        // ---- recording ----
        public bool CaptureAllScreens { get; set; }
        public int RecordFps { get; set; } = 30;
        /// <summary>Output height in pixels; the width follows the screen's aspect.</summary>
        public int RecordHeight { get; set; } = 1080;
        /// <summary>
        /// The recording values and CaptureAllScreens feed Describe: height 720, 60 fps, 8 Mbps and
        /// all screens give "720p60 · 8 Mbps · all screens".
        /// </summary>
        public int RecordBitrateMbps { get; set; } = 12;

        // ---- overlay ----
        public bool LegacyTransparency { get; set; }
        public double OverlayHz { get; set; } = 60.0;
        public bool LookDownFadeEnabled { get; set; }
        public double LookDownFadeDeg { get; set; } = 30.0;
        public bool ShowResizeHandles { get; set; } = true;
        public double CursorSize { get; set; } = 12.0;
        public bool DrawnCursor { get; set; } = true;
        public bool GlobalControlBar { get; set; }
        public double GlobalControlBarX { get; set; } = 8.0;
        public double GlobalControlBarY { get; set; } = 8.0;
        public bool SnapEnabled { get; set; } = true;
        public double SnapDistance { get; set; } = 8.0;
        public double EdgeGrabMargin { get; set; } = 8.0;
        public bool HotZones { get; set; } = true;
        public bool StickyDrag { get; set; }
        public bool ShowTooltips { get; set; } = true;

        // ---- kneeboard program tabs (blank: don't switch) ----
        public string OkbTabDesigner { get; set; } = "Designer";
        /// <summary>
        /// OkbRemote.SetTab checks with IsNullOrWhiteSpace, so a name of only spaces also counts as
        /// blank and switches nothing.
        /// </summary>
        public string OkbTabOverlay { get; set; } = "Overlay";
        public string OkbTabHotkeys { get; set; } = "Hotkeys";

        // ---- community track library ----
        public bool CommunityTracksDownload { get; set; }
        public bool PioneerOptIn { get; set; }
        public bool PioneerNotStaff { get; set; }
        public string TrackLibraryUrl { get; set; } = "https://vendor.example/racevisor/tracks";

        // ---- YouTube ----
        public string YtClientId { get; set; } = "";
        /// <summary>
        /// The settings window treats a non-empty YtRefreshToken as connected, and its connect
        /// handler copies these three values into the live settings and saves them even when the
        /// dialog is then cancelled.
        /// </summary>
        public string YtClientSecret { get; set; } = "";
        public string YtRefreshToken { get; set; } = "";
        public string YtAuthUrl { get; set; } = "https://accounts.google.com/o/oauth2/v2/auth";
        public string YtTokenUrl { get; set; } = "https://oauth2.googleapis.com/token";
        public string YtUploadUrl { get; set; } = "https://www.googleapis.com/upload/youtube/v3/videos";

        /// <summary>The settings on disk; the defaults when the file is missing or broken.</summary>
        public static MediaSettings Load() => AppPaths.ReadJson<MediaSettings>(FilePath) ?? new MediaSettings();

        /// <summary>
        /// Exceptions from writing the file are not caught here and reach the caller.
        /// </summary>
        public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));

        /// <summary>Recording summary, e.g. "1080p30 · 12 Mbps".</summary>
        public string Describe() => $"{RecordHeight}p{RecordFps} · {RecordBitrateMbps} Mbps" + (CaptureAllScreens ? " · all screens" : "");
    }
}
