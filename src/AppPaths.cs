using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace WpfDash
{
    /// <summary>
    /// Where the program keeps its files: Documents/RaceVisor/… . Every path is rebuilt on each
    /// read, like MainWindow's own, so a moved Documents folder is followed.
    /// </summary>
    public static class AppPaths
    {
        public const string Brand = "RaceVisor";

        /// <summary>Documents/RaceVisor (Documents is created when it is missing).</summary>
        public static string Root => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), Brand);

        /// <summary>A file directly under the root; the root is created.</summary>
        public static string File(string name)
        {
            Directory.CreateDirectory(Root);
            return Path.Combine(Root, name);
        }

        /// <summary>A folder under the root, created when missing.</summary>
        public static string Dir(string sub) => Directory.CreateDirectory(Path.Combine(Root, sub)).FullName;

        /// <summary>The JSON file as a T; null when it is missing or can't be read.</summary>
        public static T? ReadJson<T>(string path) where T : class
        {
            try { return JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(path)); }
            catch { return null; }
        }

        /// <summary>The names of the folder's *.json files, without the extension, sorted.</summary>
        public static List<string> JsonNames(string dir) =>
            Directory.GetFiles(dir, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
    }
}
