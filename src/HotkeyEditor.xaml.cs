/*
 * Builds one row per KeyBinding property of KeyboardConfig, each with Set and Clear buttons and a
 * text showing the current binding. Set arms a wait on one property. While it waits, a key press
 * (seen in the preview key handler) or a newly pressed controller button (polled every 50 ms)
 * writes a new KeyBinding into the config by reflection, saves it, refreshes that row and ends the
 * wait. A key press keeps the binding's controller part, and a controller press keeps its key and
 * Ctrl, so the two are set independently. Set needs the Owner to be a MainWindow, since PadButtons
 * casts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
namespace WpfDash
{
    /// <summary>
    /// Sets or clears each hotkey by pressing a key or a controller button. Edits the config in
    /// place (the main window reads the bindings through delegates, so they apply at once) and saves.
    /// </summary>
    public partial class HotkeyEditor : Window
    {
        /// <summary>
        /// The instance passed in by the caller; every edit and Save goes straight to it.
        /// </summary>
        private readonly KeyboardConfig _config;
        /// <summary>
        /// Lets ShowBinding refresh just the row of the property that Apply changed.
        /// </summary>
        private readonly Dictionary<PropertyInfo, TextBlock> _texts = new();
        /// <summary>
        /// Runs only while a binding is awaited: StartWaiting starts it, and StopWaiting or closing
        /// the window stops it.
        /// </summary>
        private readonly DispatcherTimer _padTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
        /// <summary>
        /// Null when no Set is pending; both input handlers return early then.
        /// </summary>
        private PropertyInfo? _waiting;
        /// <summary>Controller buttons already down; only a new press binds.</summary>
        private HashSet<(string, int)> _held = new();

        public HotkeyEditor(KeyboardConfig config)
        {
            InitializeComponent();
            _config = config;
            _padTimer.Tick += OnPadTick;
            // Keeps polling from outliving the window.
            Closed += (_, _) => _padTimer.Stop();
            foreach (var (name, prop) in Bindings())
            {
                var set = new Button { Content = "Set" };
                set.Click += (_, _) => StartWaiting(prop, name);
                var clear = new Button { Content = "Clear" };
                clear.Click += (_, _) => Apply(prop, null);
                // Docked right in the order added, so Clear ends up at the far right with Set to
                // its left; the last child, the binding text, fills what the 190-wide name leaves.
                DockPanel.SetDock(set, Dock.Right);
                DockPanel.SetDock(clear, Dock.Right);
                var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.LightSkyBlue };
                var row = new DockPanel();
                row.Children.Add(clear);
                row.Children.Add(set);
                row.Children.Add(new TextBlock { Text = name, Width = 190, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(text);
                Rows.Children.Add(row);
                _texts[prop] = text;
                ShowBinding(prop);
            }
        }

        /// <summary>Every hotkey of KeyboardConfig with a readable name, e.g. "Toggle clickthrough".</summary>
        internal static IEnumerable<(string Name, PropertyInfo Property)> Bindings() =>
            typeof(KeyboardConfig).GetProperties()
                .Where(p => p.PropertyType == typeof(KeyBinding))
                .Select(p => (Regex.Replace(p.Name, "(?<=[a-z])[A-Z]", m => " " + m.Value.ToLowerInvariant()), p));

        /// <summary>
        /// Null when the hotkey is unbound.
        /// </summary>
        private KeyBinding? Current(PropertyInfo prop) => (KeyBinding?)prop.GetValue(_config);

        private void ShowBinding(PropertyInfo prop) =>
            _texts[prop].Text = Current(prop)?.ToString() is { Length: > 0 } s ? s : "(none)";

        /// <summary>
        /// The (device, button) pairs currently down, as reported by the owner's DiManager.
        /// </summary>
        private HashSet<(string, int)> PadButtons() => ((MainWindow)Owner).DiManager.GetPressedButtons().ToHashSet();

        private void StartWaiting(PropertyInfo prop, string name)
        {
            _waiting = prop;
            // Buttons already down when Set is clicked are recorded so that holding one does not
            // bind it at once.
            _held = PadButtons();
            _padTimer.Start();
            StatusText.Text = name + ": press a key or a controller button (Esc cancels)";
        }

        private void StopWaiting(string status)
        {
            _waiting = null;
            _padTimer.Stop();
            StatusText.Text = status;
        }

        private void OnPadTick(object? sender, EventArgs e)
        {
            if (_waiting == null) return;
            var now = PadButtons();
            var fresh = now.Where(p => !_held.Contains(p)).ToList();
            // Example: button 2 is held at Set, then released and pressed again; the tick after
            // the release stores a set without it, so the next press shows up as fresh and binds.
            if (fresh.Count == 0) { _held = now; return; }   // a released button may be pressed again
            // The key and Ctrl of the current binding carry over, or 0 and false when it is
            // unbound.
            var cur = Current(_waiting);
            // A new binding object rather than an edit, so the hotkey thread never sees half a change.
            Apply(_waiting, new KeyBinding(cur?.Vk ?? 0, cur?.Ctrl ?? false)
            {
                Controller = new ControllerBinding { Device = fresh[0].Item1, Button = fresh[0].Item2 },
            });
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_waiting == null) return;
            e.Handled = true;
            // While Alt is held, WPF reports Key.System and gives the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) { StopWaiting("cancelled"); return; }
            // A modifier alone doesn't bind: Ctrl is taken with the key that follows.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin) return;
            // Ctrl is read from the modifiers at the moment of the press; Shift, Alt and Win are
            // not stored.
            Apply(_waiting, new KeyBinding(KeyInterop.VirtualKeyFromKey(key), (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                Controller = Current(_waiting)?.Controller,
            });
        }

        /// <summary>
        /// Set by key, Set by controller and Clear all end here, so each change is saved at once
        /// and any pending wait ends with "saved".
        /// </summary>
        private void Apply(PropertyInfo prop, KeyBinding? binding)
        {
            prop.SetValue(_config, binding);
            _config.Save();
            ShowBinding(prop);
            StopWaiting("saved");
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
