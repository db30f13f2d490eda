/*
 * Checks that the keyboard and media settings keep their values across a save and load, and that
 * they fall back to defaults when their file is unreadable. It also checks that build expiry is
 * worked out from a build time. The first two tests run inside a TempHome, so Load and Save use a
 * fresh folder and each test starts from defaults.
 */
using System;
using System.IO;
using WpfDash;

namespace RaceVisor.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void HotkeysRoundTripWithControllerBindingAndDefaults()
        {
            using var home = new TempHome();
            var defaults = KeyboardConfig.Load();
            Assert.Equal("Esc", defaults.ExitApp!.ToString());
            Assert.Equal("1", defaults.LayoutClassic!.ToString());
            Assert.Equal("4", defaults.LayoutAnalysis!.ToString());
            Assert.Equal("Ctrl+Z", defaults.Undo!.ToString());
            Assert.Equal("Ctrl+R", defaults.ToggleRecording!.ToString());
            Assert.Equal("Ctrl+O", defaults.OpenReplay!.ToString());
            Assert.Equal("F1", defaults.ToggleHelp!.ToString());

            defaults.ToggleFade = new KeyBinding { Controller = new ControllerBinding { Device = "Wheel", Button = 4 } };
            // A binding cleared to null is expected to stay null after the reload, not to return
            // to its Ctrl+Z default.
            defaults.Undo = null;
            defaults.Save();
            var loaded = KeyboardConfig.Load();
            Assert.Null(loaded.Undo);
            var pad = loaded.ToggleFade!.Controller!;
            // Device names match without regard to case, while the button number and the device
            // must both agree.
            Assert.True(pad.Matches("wheel", 4));
            Assert.False(pad.Matches("Wheel", 5));
            Assert.False(pad.Matches("Pedals", 4));
            // A binding with no Button set does not match button -1.
            Assert.False(new ControllerBinding { Device = "Wheel" }.Matches("Wheel", -1));

            // Overwriting keys.json with text that is not JSON makes Load give the defaults again,
            // so Undo is back to Ctrl+Z.
            File.WriteAllText(Path.Combine(AppPaths.Root, "keys.json"), "not json");
            Assert.Equal("Ctrl+Z", KeyboardConfig.Load().Undo!.ToString());
        }

        [Fact]
        public void MediaSettingsRoundTripAndBrokenFile()
        {
            using var home = new TempHome();
            var s = MediaSettings.Load();
            Assert.Equal("1080p30 · 12 Mbps", s.Describe());
            (s.OverlayHz, s.SnapEnabled, s.OkbTabOverlay, s.YtRefreshToken, s.RecordHeight) = (90, false, "Cockpit", "tok", 720);
            s.Save();
            var loaded = MediaSettings.Load();
            Assert.Equal((90.0, false, "Cockpit", "tok"), (loaded.OverlayHz, loaded.SnapEnabled, loaded.OkbTabOverlay, loaded.YtRefreshToken));
            // Only RecordHeight changed among the described values, so only the leading 1080
            // becomes 720.
            Assert.Equal("720p30 · 12 Mbps", loaded.Describe());

            // A JSON text cut off after its first key is unreadable, and Load falls back to the
            // default 60 for OverlayHz.
            File.WriteAllText(Path.Combine(AppPaths.Root, "media.json"), "{\"OverlayHz\":");
            Assert.Equal(60.0, MediaSettings.Load().OverlayHz);
        }

        [Fact]
        public void BuildExpiresAfter90DaysWithNoticeFromDay60()
        {
            var built = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The notice starts on day 60 and expiry on day 90: day 59 gives neither, day 60
            // reports 30 days left, and 89.9 days is still not expired.
            Assert.Null(BuildInfo.NoticeAt(built, built.AddDays(59)));
            Assert.False(BuildInfo.ExpiredAt(built, built.AddDays(59)));
            Assert.Contains("expires in 30", BuildInfo.NoticeAt(built, built.AddDays(60)));
            Assert.False(BuildInfo.ExpiredAt(built, built.AddDays(89.9)));
            Assert.True(BuildInfo.ExpiredAt(built, built.AddDays(90)));
            // a build without a readable stamp (as this test assembly) counts as expired
            Assert.Null(BuildInfo.BuildDate);
            Assert.True(BuildInfo.IsExpired);
            Assert.NotNull(BuildInfo.StaleNotice);
        }
    }
}
