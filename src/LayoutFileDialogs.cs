using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
namespace WpfDash
{
    /// <summary>The "Save as…" file dialog for layouts.</summary>
    public static class LayoutFileDialogs
    {
        /// <summary>
        /// Asks where to save, starting in the layouts folder. IsPreset is true when the file lands
        /// in that folder; null when the dialog is cancelled.
        /// </summary>
        public static (string Path, string Name, bool IsPreset)? AskSave(string suggestedName, Window owner)
        {
            string dir = LayoutStore.LayoutsDir;
            var dlg = new SaveFileDialog
            {
                Title = "Save layout",
                Filter = "RaceVisor layout (*.json)|*.json",
                DefaultExt = ".json",
                InitialDirectory = dir,
                FileName = suggestedName,
            };
            if (dlg.ShowDialog(owner) != true) return null;
            string path = dlg.FileName;
            string name = Path.GetFileNameWithoutExtension(path);
            bool isPreset = string.Equals(Path.GetFullPath(Path.GetDirectoryName(path) ?? ""), Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
            return (path, name, isPreset);
        }

        public static void Write((string Path, string Name, bool IsPreset) target, WidgetLayout layout) =>
            File.WriteAllText(target.Path, LayoutStore.SessionJson(layout));
    }
}
