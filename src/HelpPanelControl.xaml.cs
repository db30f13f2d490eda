/*
 * Shows a searchable list of help entries. Entries pairs each hotkey binding, read from
 * KeyboardConfig by reflection through HotkeyEditor.Bindings, with its name and an optional note.
 * It then adds fixed rescue chords and mouse gestures, some of which depend on the current
 * MediaSettings. Search filters that list by the typed words on every change of the search box,
 * and when nothing matches it reports this through the host's flash callback. The host supplies
 * the close callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace WpfDash
{
    /// <summary>
    /// Searchable help: every hotkey with its current binding, the rescue chords and the mouse
    /// gestures of the overlay. The list is rebuilt at each search, so hotkey and setting edits show.
    /// </summary>
    public partial class HelpPanelControl : UserControl
    {
        /// <summary>
        /// Keys is the left column (binding or gesture); What is the description.
        /// </summary>
        internal sealed record Entry(string Keys, string What);

        /// <summary>What a hotkey does where its name alone doesn't say it.</summary>
        private static readonly Dictionary<string, string> Notes = new()
        {
            ["ToggleClickthrough"] = "interactive / click-through; works while the sim has focus",
            ["ExitApp"] = "closes help, the menu, the properties panel or a dialog; twice within 2 s quits",
            ["LayoutClassic"] = "preset 1",
            ["LayoutMinimal"] = "preset 2",
            ["LayoutRacing"] = "preset 3",
            ["LayoutAnalysis"] = "preset 4",
            ["LoadLayout"] = "next preset",
            ["ResetDefaults"] = "default layout (undoable)",
            ["ToggleRecording"] = "telemetry recording on / off",
            ["OpenReplay"] = "replay a telemetry recording, or stop the replay",
            ["RecenterKneeboard"] = "works while the sim has focus",
            ["ToggleFade"] = "fade the overlay out / in; works while the sim has focus",
            ["ResetRpmPeak"] = "works while the sim has focus",
            ["ToggleKneeboard"] = "works while the sim has focus",
            ["ToggleHelp"] = "this panel; works while the sim has focus",
        };

        private readonly Action<string> _flash;
        private readonly Action _close;
        /// <summary>
        /// Read again on every Search, so the list shows the current bindings.
        /// </summary>
        private readonly KeyboardConfig _keys;
        private readonly MediaSettings _settings;

        public HelpPanelControl(Action<string> flash, Action close, KeyboardConfig keys, MediaSettings settings)
        {
            // Must run before Search, which reads SearchBox and EntryList.
            InitializeComponent();
            _flash = flash;
            _close = close;
            _keys = keys;
            _settings = settings;
            Search();
        }

        public void FocusSearch()
        {
            // Rebuilds first, so bindings or settings changed while the panel was hidden are
            // shown.
            Search();
            // After the host's layout pass, so the box is visible and can take focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                // The window is activated so that the following Focus call can take keyboard
                // focus.
                Window.GetWindow(this)?.Activate();
                SearchBox.Focus();
                // Selecting the old query lets typing replace it.
                SearchBox.SelectAll();
            });
        }

        private IEnumerable<Entry> Entries()
        {
            // A null or empty binding shows "(unbound)". The note is looked up by property name,
            // not display name. Example: ToggleHelp shows its name followed by " - this panel;
            // works while the sim has focus".
            foreach (var (name, prop) in HotkeyEditor.Bindings())
                yield return new Entry(prop.GetValue(_keys)?.ToString() is { Length: > 0 } k ? k : "(unbound)",
                    Notes.TryGetValue(prop.Name, out var note) ? name + " - " + note : name);
            yield return new Entry("Ctrl+Alt+Shift+`", "Rescue: default layout, interactive mode");
            yield return new Entry("Ctrl+Alt+Shift+1", "Rescue: every opacity back to 100% (Ctrl+Z undoes)");
            // The snap distance is shown without decimals. Example: 12.4 shows as "12 px".
            yield return new Entry("Drag a widget", "move it" + (_settings.SnapEnabled ? $"; snaps to edges within {_settings.SnapDistance:0} px" : ""));
            // The margin is shown clamped to 4 through 80. Example: a setting of 100 shows as 80
            // px.
            yield return new Entry("Drag a widget's edge", $"resize it (edge band {Math.Clamp(_settings.EdgeGrabMargin, 4, 80):0} px)");
            yield return new Entry("Drag the overlay's border", "resize the overlay window");
            yield return new Entry("Drag empty space", "move the overlay window; a click there clears the group");
            yield return new Entry("Ctrl+click a widget", "add it to or remove it from the group; dragging a member moves them all");
            yield return new Entry("Drag a group member's edge", "resize the group proportionally; hold Ctrl for the same amount each");
            yield return new Entry("Group mode, or Ctrl+drag empty space", "draw a box: the widgets it touches form the group");
            yield return new Entry("Ctrl+wheel", "scale the overlay window");
            yield return new Entry("Alt+wheel over a widget", "its opacity");
            yield return new Entry("Shift+wheel over a widget", "its background opacity");
            yield return new Entry("Wheel over the timing tower", "scroll the tower (over an open menu: scroll the menu)");
            yield return new Entry("Click the tower title / a row", "relative or full field / select that car");
            yield return new Entry("Click the track map title", "next map mode");
            yield return new Entry("Click the pit service widget", "tyres, fuel, tear-off, fast repair, fuel -5 L / +5 L");
            yield return new Entry("Click the setup widget", "capture baseline A to compare with the current setup");
            yield return new Entry("Click the media widget", "record, screenshot, capture scope, settings, YouTube upload, player, sim replay");
            yield return new Entry("Click a control bar icon", "designer, keys, lock, close, presets, recenter, fade, rpm peak, kneeboard, help, properties");
            yield return new Entry("Click / right-click ★", "load the favourite preset / make the current preset the favourite");
            yield return new Entry("Right-click a widget", "menu: properties, background, front / back, map options, undo, remove");
            // Gesture entries for optional features appear only while those settings are on.
            if (_settings.StickyDrag) yield return new Entry("Sticky drag (on)", "click a widget or edge to pick it up, click again to drop");
            if (_settings.HotZones) yield return new Entry("Hot zones (on)", "in click-through, the media widget and control bar take clicks under the pointer");
            if (_settings.ShowTooltips) yield return new Entry("Hover (tooltips on)", "a widget's name and drawing cost, an icon's action");
        }

        /// <summary>Entries holding every word typed, in their keys or text.</summary>
        private void Search()
        {
            // An empty or all-space query gives no words. All() is then true, so every entry is
            // listed.
            var words = SearchBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Each word must appear somewhere in keys plus description, in any order and ignoring
            // case. Example: "ctrl wheel" matches "Ctrl+wheel".
            var found = Entries().Where(en => words.All(w => (en.Keys + " " + en.What).Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
            EntryList.ItemsSource = found;
            // The fixed entries always exist, so an empty query always finds something. This
            // message therefore only follows a typed query.
            if (found.Count == 0) _flash($"no help entry for \"{SearchBox.Text.Trim()}\"");
        }

        /// <summary>
        /// Runs on every keystroke; the entries are rebuilt each time.
        /// </summary>
        private void OnSearchChanged(object sender, TextChangedEventArgs e) => Search();

        private void OnClose(object sender, RoutedEventArgs e) => _close();
    }
}
