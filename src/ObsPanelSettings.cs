using System.IO;
using System.Text.Json;
namespace WpfDash
{
    /// <summary>Where the OBS panel finds obs-websocket, kept in Documents/RaceVisor/obs.json.</summary>
    public class ObsPanelSettings
    {
        private static string FilePath => AppPaths.File("obs.json");

        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 4455;
        public string Password { get; set; } = "";

        /// <summary>The settings on disk; the defaults when the file is missing or broken.</summary>
        public static ObsPanelSettings Load() => AppPaths.ReadJson<ObsPanelSettings>(FilePath) ?? new ObsPanelSettings();

        public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
