/*
 * A panel that drives an ObsClient: it connects as soon as it is built, redraws its status line,
 * record and stream buttons and scene buttons on each client change, and sends toggles and scene
 * switches on clicks. Client changes arrive on a pool thread and are posted to the dispatcher
 * before any control is touched. A ten-second timer reconnects only while the link is Offline, so
 * a wrong password stays until the user edits the connection settings. Shutdown stops the timer
 * and drops the socket.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace WpfDash
{
    /// <summary>The OBS panel: link status, record and stream toggles, and the scene list.</summary>
    public partial class ObsControlControl : UserControl
    {
        private static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));
        private static readonly Brush CurrentSceneBrush = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7));

        /// <summary>
        /// Shared with the owner: EditSettings changes it in place and _save persists it.
        /// </summary>
        private readonly ObsPanelSettings _settings;
        private readonly Action _save;
        private readonly ObsClient _client = new();
        // A lost link is retried now and then; a wrong password waits for new settings.
        private readonly DispatcherTimer _retry = new() { Interval = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Kept as a field so ShowState can relabel it Connect or Reconnect.
        /// </summary>
        private readonly MenuItem _connectItem = new();

        public ObsControlControl(ObsPanelSettings settings, Action save)
        {
            InitializeComponent();
            _settings = settings;
            _save = save;
            // BeginInvoke queues the redraw without blocking the client; each queued ShowState
            // reads the client's latest state.
            _client.StateChanged += () => Dispatcher.BeginInvoke(ShowState);
            // Connecting is already under way and Connected needs nothing, so only Offline
            // retries.
            _retry.Tick += (_, _) => { if (_client.Link == ObsLink.Offline) Connect(); };
            _retry.Start();
            _connectItem.Click += (_, _) => Connect();
            // The first attempt runs at once rather than waiting for the first tick.
            Connect();
        }

        public IEnumerable<MenuItem> BuildContextMenuItems()
        {
            var settingsItem = new MenuItem { Header = "Connection settings…" };
            settingsItem.Click += (_, _) => EditSettings();
            return new[] { _connectItem, settingsItem };
        }

        public void Shutdown()
        {
            _retry.Stop();
            _client.Dispose();
        }

        /// <summary>
        /// The task is discarded because ConnectAsync reports its outcome through Link; it also
        /// closes any current socket first, so Reconnect drops a working link.
        /// </summary>
        private void Connect() => _ = _client.ConnectAsync(_settings.Host, _settings.Port, _settings.Password);

        private void ShowState()
        {
            bool on = _client.Link == ObsLink.Connected;
            StatusText.Text = _client.Link switch
            {
                ObsLink.Connected => $"OBS connected · {_settings.Host}:{_settings.Port}",
                ObsLink.Connecting => "OBS: connecting…",
                ObsLink.WrongPassword => "OBS: wrong password (right-click → Connection settings)",
                _ => "OBS not running (retrying)",
            };
            _connectItem.Header = on ? "Reconnect" : "Connect";
            // When not connected, on is false, so the buttons are disabled and Mark also clears a
            // leftover active marker.
            RecordButton.IsEnabled = StreamButton.IsEnabled = on;
            Mark(RecordButton, on && _client.Recording, "Record");
            Mark(StreamButton, on && _client.Streaming, "Stream");
            // The scene buttons are rebuilt on every change and stay empty while not connected.
            SceneList.Children.Clear();
            if (!on) return;
            foreach (string scene in _client.Scenes)
            {
                // Matched by name; while CurrentScene is null no button is highlighted.
                bool current = scene == _client.CurrentScene;
                var b = new Button
                {
                    Content = scene, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 1, 0, 1),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    FontWeight = current ? FontWeights.Bold : FontWeights.Normal,
                };
                if (current) b.Background = CurrentSceneBrush;
                // Each button captures its own scene; the highlight moves only when OBS reports
                // the scene change, not on the click.
                b.Click += (_, _) => Run(() => _client.SetSceneAsync(scene));
                SceneList.Children.Add(b);
            }
        }

        private static void Mark(Button button, bool active, string label)
        {
            // An active Record button reads "● Record" on ActiveBrush; ClearValue then returns it
            // to its styled background.
            button.Content = active ? "● " + label : label;
            if (active) button.Background = ActiveBrush;
            else button.ClearValue(BackgroundProperty);
        }

        private void OnRecord(object sender, RoutedEventArgs e) => Run(_client.ToggleRecordAsync);
        private void OnStream(object sender, RoutedEventArgs e) => Run(_client.ToggleStreamAsync);

        /// <summary>Runs a request; a refusal or lost link shows on the status line.</summary>
        private async void Run(Func<Task> request)
        {
            // Run is async void, so a failure is caught here instead of reaching the dispatcher;
            // the next ShowState overwrites the message.
            try { await request(); }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }

        /// <summary>Asks for host, port and password; saves them and reconnects.</summary>
        private void EditSettings()
        {
            var host = new TextBox { Text = _settings.Host };
            var port = new TextBox { Text = _settings.Port.ToString() };
            var password = new PasswordBox { Password = _settings.Password };
            var ok = new Button { Content = "Save", IsDefault = true, Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            var panel = new StackPanel { Margin = new Thickness(10) };
            foreach (var (label, box) in new (string, Control)[] { ("Host", host), ("Port", port), ("Password", password) })
            {
                panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 1) });
                panel.Children.Add(box);
            }
            panel.Children.Add(ok);
            var win = new Window
            {
                Title = "OBS connection", Content = panel, Width = 280, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            // Setting DialogResult closes the dialog and makes ShowDialog return true; closing it
            // any other way leaves the settings unchanged.
            ok.Click += (_, _) => win.DialogResult = true;
            if (win.ShowDialog() != true) return;
            _settings.Host = host.Text.Trim();
            // A port that does not parse keeps the old one, while host and password are still
            // replaced.
            if (int.TryParse(port.Text.Trim(), out int p)) _settings.Port = p;
            _settings.Password = password.Password;
            _save();
            // The new values take effect at once, replacing the current connection.
            Connect();
        }
    }
}
