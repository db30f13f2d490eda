/*
 * Tests the OBS panel against an ObsStub, track sharing through TrackPioneers against a
 * TrackLibraryStub, and the Windows-only helpers on a machine without them. OBS state reaches
 * ObsClient through events after a request returns, so Until polls a condition instead of checking
 * it once. Tests that save settings or maps do so inside a TempHome.
 */
using System;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using IrSdk;
using WpfDash;
using WpfDash.Stubs;

namespace RaceVisor.Tests
{
    public class ObsTests
    {
        private static async Task Until(Func<bool> done)
        {
            // 150 tries 20 ms apart allow about 3 seconds, and the final Assert reports a
            // condition that is still false after that.
            for (int i = 0; i < 150 && !done(); i++) await Task.Delay(20);
            Assert.True(done());
        }

        [Fact]
        public async Task PanelSettingsConnectAndDriveObs()
        {
            using var home = new TempHome();
            File.WriteAllText(AppPaths.File("obs.json"), "{broken");
            // A broken obs.json must not throw; Load falls back to defaults, whose port is 4455.
            Assert.Equal(4455, ObsPanelSettings.Load().Port);

            using var obs = new ObsStub("s3cret", "Race", "Replay", "Pit");
            // Host, port and password make a round trip through the settings file before the
            // client uses them.
            new ObsPanelSettings { Host = "127.0.0.1", Port = obs.Port, Password = "s3cret" }.Save();
            var settings = ObsPanelSettings.Load();
            using var client = new ObsClient();
            int changes = 0;
            client.StateChanged += () => changes++;
            await client.ConnectAsync(settings.Host, settings.Port, settings.Password);
            Assert.Equal(ObsLink.Connected, client.Link);
            Assert.Equal(new[] { "Race", "Replay", "Pit" }, client.Scenes);
            Assert.Equal("Race", client.CurrentScene);
            Assert.False(client.Recording);

            // The new state arrives by OBS's events.
            changes = 0;
            await client.ToggleRecordAsync();
            await Until(() => client.Recording && obs.Recording);
            await client.ToggleStreamAsync();
            await Until(() => client.Streaming && obs.Streaming);
            await client.SetSceneAsync("Pit");
            await Until(() => client.CurrentScene == "Pit" && obs.CurrentScene == "Pit");
            // Each of the three actions must raise StateChanged at least once.
            Assert.True(changes >= 3);
            // A scene that OBS lacks fails with its name in the message and leaves the link
            // connected.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SetSceneAsync("Nope"));
            Assert.Contains("Nope", refused.Message);
            Assert.Equal(ObsLink.Connected, client.Link);
        }

        [Fact]
        public async Task WrongPasswordAndMissingObsAreReported()
        {
            using var obs = new ObsStub("s3cret", "Race");
            using var client = new ObsClient();
            await client.ConnectAsync("127.0.0.1", obs.Port, "guess");
            Assert.Equal(ObsLink.WrongPassword, client.Link);
            // The pause gives a retrying client time to reconnect, so a single connection shows
            // that it did not.
            await Task.Delay(300);
            Assert.Equal(1, obs.Connections);   // the client doesn't retry by itself

            int freePort;
            // Disposing the stub frees its port, which leaves an address where connecting fails.
            using (var gone = new ObsStub("", "x")) freePort = gone.Port;   // nothing listens there any more
            await client.ConnectAsync("127.0.0.1", freePort, "s3cret");
            Assert.Equal(ObsLink.Offline, client.Link);
            // Once offline, commands throw.
            await Assert.ThrowsAsync<InvalidOperationException>(client.ToggleRecordAsync);
        }

        [Fact]
        public async Task SharedTrackReachesAnotherUsersTracks()
        {
            using var library = new TrackLibraryStub();
            var settings = new MediaSettings { TrackLibraryUrl = library.Url };
            var meta = new SessionMeta { TrackName = "Lime Rock", TrackConfig = "Full", PlayerCarIdx = 3 };
            meta.Drivers.Add(new DriverInfo { CarIdx = 1, UserName = "Other Driver" });
            meta.Drivers.Add(new DriverInfo { CarIdx = 3, UserName = "Ann Pioneer" });
            var path = new[] { new Vector2(0, 0), new Vector2(100, 0), new Vector2(100, 50), new Vector2(0, 50) };

            using (new TempHome())
            {
                Assert.Null(await TrackPioneers.SubmitAsync(settings, "limerock", path, meta));
                // Without PioneerOptIn nothing is sent and the result is null; Requests counts
                // every request the library received, so 0 proves no contact.
                Assert.Equal(0, library.Requests);

                settings.PioneerOptIn = true;
                meta.Demo = true;   // a track learned from demo data stays local
                Assert.Null(await TrackPioneers.SubmitAsync(settings, "limerock", path, meta));
                Assert.Equal(0, library.Requests);
                meta.Demo = false;
                Assert.Equal("track shared with the community library (uncredited)", await TrackPioneers.SubmitAsync(settings, "limerock", path, meta));
                settings.PioneerNotStaff = true;
                // The credit is the UserName of the driver whose CarIdx equals PlayerCarIdx, 3
                // here, not the first driver in the list.
                Assert.Equal("track shared with the community library — credited to Ann Pioneer",
                    await TrackPioneers.SubmitAsync(settings, "Lime Rock/Full", path, meta));
                Assert.Equal("Ann Pioneer", library.Tracks["Lime Rock/Full"].GetProperty("credit").GetString());
                // The earlier, uncredited submission stores credit as JSON null.
                Assert.Null(library.Tracks["limerock"].GetProperty("credit").GetString());
            }

            // A second, fresh home plays another user who has no maps, so the sync must download
            // both library tracks.
            using var other = new TempHome();
            Assert.Equal("community tracks: 2 new, 2 in library", await TrackPioneers.SyncAsync(settings));
            // Saved map names lose the key's '/', so "Lime Rock/Full" is listed as "Lime
            // RockFull", yet LoadMap still finds it by the original key.
            Assert.Equal(new[] { "Lime RockFull", "limerock" }, TrackMapLearner.SavedMaps());
            Assert.Equal(path, TrackMapLearner.LoadMap("Lime Rock/Full"));
            // A second sync finds both maps already present and downloads nothing.
            Assert.Equal("community tracks: 0 new, 2 in library", await TrackPioneers.SyncAsync(settings));
        }

        [Fact]
        public void WindowsOnlyPartsStayQuietWithoutThem()
        {
            // Without Windows these calls must return without throwing, and VrPose must report no
            // pitch.
            OkbRemote.Recenter();
            OkbRemote.ToggleVisibility();
            OkbRemote.SetTab("Overlay");
            VrPose.Start();
            Assert.Null(VrPose.PitchDeg);
            VrPose.Stop();
        }
    }
}
