using System;
using System.Windows;
namespace WpfDash
{
    public partial class YtUploadWindow : Window
    {
        public YtUploadWindow(string fileName, string title, string tags, string description) => throw new NotImplementedException();
        public bool Confirmed { get; private set; }
        public string VideoTitle { get; private set; } = "";
        public string VideoDescription { get; private set; } = "";
        public string[] VideoTags { get; private set; } = Array.Empty<string>();
    }
}
