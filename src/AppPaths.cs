using System;
using System.IO;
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
    }
}
