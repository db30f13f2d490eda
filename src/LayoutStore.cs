using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace WpfDash
{
    /// <summary>
    /// Presets are Documents/RaceVisor/layouts/&lt;name&gt;.json; the working layout is session.json and
    /// the last and favourite preset names are kept in state.json.
    /// </summary>
    public static class LayoutStore
    {
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        public static string LayoutsDir => AppPaths.Dir("layouts");
        private static string SessionPath => AppPaths.File("session.json");
        private static string StatePath => AppPaths.File("state.json");

        public static List<string> SavedNames() => AppPaths.JsonNames(LayoutsDir);

        /// <summary>The preset of that name, or null when it is missing or unreadable.</summary>
        public static WidgetLayout? Load(string name) => AppPaths.ReadJson<WidgetLayout>(PresetPath(name));

        public static void Save(string name, WidgetLayout layout) =>
            File.WriteAllText(PresetPath(name), JsonSerializer.Serialize(layout, Json));

        public static string PresetPath(string name) => Path.Combine(LayoutsDir, NormalizeSaveName(name) + ".json");

        public static string LastName
        {
            get => ReadState().GetValueOrDefault("LastName") ?? "";
            set => WriteState("LastName", value);
        }

        public static string FavName
        {
            get => ReadState().GetValueOrDefault("FavName") ?? "";
            set => WriteState("FavName", value);
        }

        public static string SessionJson(WidgetLayout layout) => JsonSerializer.Serialize(layout, Json);

        public static void SaveSession(string json) => File.WriteAllText(SessionPath, json);

        /// <summary>The last working layout, or null when none was saved or it can't be read.</summary>
        public static WidgetLayout? LoadSession() => AppPaths.ReadJson<WidgetLayout>(SessionPath);

        /// <summary>Trimmed, without the characters a file name can't hold.</summary>
        public static string NormalizeSaveName(string text)
        {
            var bad = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
            return new string(text.Where(c => !bad.Contains(c) && !char.IsControl(c)).ToArray()).Trim().TrimEnd('.');
        }

        public static string SuggestSaveName(string current)
        {
            string name = NormalizeSaveName(current ?? "");
            return name.Length > 0 ? name : "Layout 01";
        }

        private static Dictionary<string, string> ReadState() => AppPaths.ReadJson<Dictionary<string, string>>(StatePath) ?? new();

        private static void WriteState(string key, string value)
        {
            var state = ReadState();
            state[key] = value;
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, Json));
        }
    }
}
