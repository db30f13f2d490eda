using System;
using System.Windows;
namespace WpfDash
{
    public partial class MediaSettingsWindow : Window
    {
        public MediaSettingsWindow(MediaSettings settings) => throw new NotImplementedException();
        public bool Saved { get; private set; }
    }
}
