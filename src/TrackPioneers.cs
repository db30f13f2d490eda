using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Threading.Tasks;
using IrSdk;
namespace WpfDash
{
    /// <summary>
    /// The community track library at <see cref="MediaSettings.TrackLibraryUrl"/>, over JSON:
    /// POST &lt;url&gt; a track {key, trackName, trackConfig, credit, points [x0, y0, x1, y1, …]};
    /// GET &lt;url&gt; the keys in the library; GET &lt;url&gt;/&lt;escaped key&gt; one track.
    /// </summary>
    public static class TrackPioneers
    {
        private const string PioneersPage = "https://vendor.example/racevisor-pioneers.html";
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        private sealed class SharedTrack
        {
            public string Key { get; set; } = "";
            public string TrackName { get; set; } = "";
            public string? TrackConfig { get; set; }
            /// <summary>The pioneer's name; null when uncredited.</summary>
            public string? Credit { get; set; }
            public float[] Points { get; set; } = Array.Empty<float>();
        }

        /// <summary>Downloads every library track missing from tracks/; returns the status line.</summary>
        public static async Task<string> SyncAsync(MediaSettings settings)
        {
            string[] keys = await Http.GetFromJsonAsync<string[]>(settings.TrackLibraryUrl) ?? Array.Empty<string>();
            var have = TrackMapLearner.SavedMaps().ToHashSet(StringComparer.OrdinalIgnoreCase);
            int added = 0;
            // Saved maps are named by the normalized key, as SaveMap names them.
            foreach (string key in keys.Where(k => !have.Contains(LayoutStore.NormalizeSaveName(k))))
            {
                var track = await Http.GetFromJsonAsync<SharedTrack>(settings.TrackLibraryUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(key));
                if (track == null) continue;
                TrackMapLearner.SaveMap(key, TrackMapLearner.FromFlat(track.Points));
                added++;
            }
            return $"community tracks: {added} new, {keys.Length} in library";
        }

        /// <summary>
        /// Shares a learned track when the player opted in and it was not learned from demo data (else null,
        /// nothing sent); the credit carries the player's name only when they declared they are not staff.
        /// </summary>
        public static async Task<string?> SubmitAsync(MediaSettings settings, string key, Vector2[] path, SessionMeta? meta)
        {
            if (!settings.PioneerOptIn || meta?.Demo == true) return null;
            string? credit = settings.PioneerNotStaff ? meta?.Drivers.FirstOrDefault(d => d.CarIdx == meta.PlayerCarIdx)?.UserName : null;
            if (string.IsNullOrWhiteSpace(credit)) credit = null;
            var track = new SharedTrack
            {
                Key = key,
                TrackName = meta?.TrackName ?? "",
                TrackConfig = meta?.TrackConfig,
                Credit = credit,
                Points = TrackMapLearner.Flat(path),
            };
            using var response = await Http.PostAsJsonAsync(settings.TrackLibraryUrl, track);
            response.EnsureSuccessStatusCode();
            return "track shared with the community library" + (credit != null ? " — credited to " + credit : " (uncredited)");
        }

        public static void OpenPioneersPage()
        {
            try { Process.Start(new ProcessStartInfo(PioneersPage) { UseShellExecute = true }); }
            catch (Win32Exception) { }   // no browser to open it with
        }
    }
}
