using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
namespace WpfDash
{
    /// <summary>
    /// The software kneeboard: the images in Documents/RaceVisor/kneeboard, sorted by name; a click on
    /// the left half turns back, on the right half forward (wrapping).
    /// </summary>
    public partial class KneeboardPanelControl : UserControl
    {
        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".bmp" };
        private readonly Action<string> _flash;
        private readonly FileSystemWatcher _watcher;
        private List<string> _pages = new();
        private int _page;

        public KneeboardPanelControl(Action<string> flash)
        {
            InitializeComponent();
            _flash = flash;
            _watcher = new FileSystemWatcher(AppPaths.Dir("kneeboard"));
            // The watcher reports on a pool thread; the pages belong to the UI thread.
            FileSystemEventHandler changed = (_, _) => Dispatcher.BeginInvoke(Reload);
            _watcher.Created += changed;
            _watcher.Changed += changed;
            _watcher.Deleted += changed;
            _watcher.Renamed += (_, _) => Dispatcher.BeginInvoke(Reload);
            _watcher.EnableRaisingEvents = true;
            Reload();
        }

        public void Shutdown() => _watcher.Dispose();

        private void Reload()
        {
            _pages = Directory.GetFiles(AppPaths.Dir("kneeboard"))
                .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _page = Math.Clamp(_page, 0, Math.Max(0, _pages.Count - 1));
            ShowPage();
        }

        private void ShowPage()
        {
            PageImage.Source = null;
            HintText.Text = "";
            if (_pages.Count == 0)
            {
                HintText.Text = "No kneeboard pages: put images (png, jpg, bmp) in " + AppPaths.Dir("kneeboard");
                return;
            }
            try
            {
                // Read into memory, so the file stays free to be replaced while it is shown.
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(File.ReadAllBytes(_pages[_page]));
                image.EndInit();
                image.Freeze();
                PageImage.Source = image;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FormatException)
            {
                // Often a page still being written; the watcher's next event shows it.
                HintText.Text = "can't read " + Path.GetFileName(_pages[_page]);
            }
        }

        private void OnClick(object sender, MouseButtonEventArgs e)
        {
            // The panel takes the press, so the window doesn't start moving the widget under it.
            e.Handled = true;
            if (_pages.Count == 0) return;
            int step = e.GetPosition(this).X < ActualWidth / 2 ? -1 : 1;
            _page = (_page + step + _pages.Count) % _pages.Count;
            ShowPage();
            _flash($"page {_page + 1}/{_pages.Count}");
        }
    }
}
