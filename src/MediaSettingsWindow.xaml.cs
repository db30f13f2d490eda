using System;
using System.Text.Json;
using System.Windows;
namespace WpfDash
{
    /// <summary>
    /// Edits a copy of the settings; Save writes every value into the live instance and to disk,
    /// Cancel leaves both untouched but for a YouTube connection made meanwhile.
    /// </summary>
    public partial class MediaSettingsWindow : Window
    {
        private readonly MediaSettings _settings;
        private readonly MediaSettings _edit;

        public MediaSettingsWindow(MediaSettings settings)
        {
            InitializeComponent();
            _settings = settings;
            _edit = JsonSerializer.Deserialize<MediaSettings>(JsonSerializer.Serialize(settings))!;
            DataContext = _edit;
            YtState.Text = TokenState();
        }

        public bool Saved { get; private set; }

        private string TokenState() => _edit.YtRefreshToken.Length > 0 ? "connected (refresh token stored)" : "not connected";

        private async void OnConnect(object sender, RoutedEventArgs e)
        {
            ConnectButton.IsEnabled = false;
            YtState.Text = "finish the sign-in in your browser…";
            try
            {
                // The copy carries the client id and secret typed here, and receives the token.
                await YouTubeUploader.ConnectAsync(_edit);
                // The connection is kept even when the other edits are cancelled: the live settings take it
                // and are saved.
                (_settings.YtClientId, _settings.YtClientSecret, _settings.YtRefreshToken) = (_edit.YtClientId, _edit.YtClientSecret, _edit.YtRefreshToken);
                _settings.Save();
                YtState.Text = TokenState();
            }
            catch (Exception ex)
            {
                YtState.Text = "connect failed: " + ex.Message;
            }
            ConnectButton.IsEnabled = true;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            foreach (var p in typeof(MediaSettings).GetProperties())
                if (p.CanWrite) p.SetValue(_settings, p.GetValue(_edit));
            _settings.Save();
            Saved = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();
    }
}
