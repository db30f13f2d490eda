/*
 * Backs the designer toolbox: it keeps the selected widget in sync between the window, the
 * renderer and the toolbox controls, applies slider and checkbox edits straight to that widget,
 * adds widgets from the palette, lists presets as buttons and saves the layout under a typed name.
 * Adding, deleting, clearing and the all-borderless toggle push undo first; the per-widget sliders
 * and checkboxes don't.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace WpfDash
{
    public partial class MainWindow
    {
        // ===== Designer toolbox =====
        private void SetSelectedWidget(Widget? w)
        {
            // The renderer gets the same selection, keeping toolbox and surface highlight in step.
            _selectedWidget = w;
            if (_renderer != null) _renderer.SelectedWidget = w;
            if (w != null)
            {
                SelectedWidgetLabel.Text = (w.Label ?? w.Type.ToString()).ToUpperInvariant();
                WidgetPropertiesPanel.Visibility = Visibility.Visible;
                // Setting control values may raise their change handlers, which write the same
                // values back to this widget.
                WidgetOpacitySlider.Value = w.Opacity;
                WidgetBgOpacitySlider.Value = w.BackgroundOpacity;
                WidgetBorderlessCheckbox.IsChecked = w.Borderless;
                WidgetShadowCheckbox.IsChecked = w.ShowShadow;
                return;
            }
            SelectedWidgetLabel.Text = "No Widget Selected";
            WidgetPropertiesPanel.Visibility = Visibility.Collapsed;
        }

        private void OnDesignModeToggled(object sender, RoutedEventArgs e)
        {
            if (DesignModeToggle.IsChecked ?? false)
            {
                DesignerToolbox.Visibility = Visibility.Visible;
                // Re-selecting the kept widget refreshes the toolbox controls with its current
                // values.
                SetSelectedWidget(_selectedWidget);
                RefreshPresetsToolbox();
                if (SaveLayoutNameInput != null)
                    SaveLayoutNameInput.Text = LayoutStore.SuggestSaveName(LayoutNameText.Text);
                if (OverlayOpacitySliderInToolbox != null && _renderer != null)
                    OverlayOpacitySliderInToolbox.Value = _renderer.CurrentLayout.OverlayOpacity;
            }
            else
            {
                DesignerToolbox.Visibility = Visibility.Collapsed;
                SetSelectedWidget(null);
            }
        }

        private void OnWidgetOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_selectedWidget == null) return;
            _selectedWidget.Opacity = e.NewValue;
            // Shown as a whole percent, e.g. 0.374 displays as 37%.
            WidgetOpacityLabel.Text = $"Widget Opacity: {Math.Round(e.NewValue * 100)}%";
        }

        private void OnWidgetBgOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_selectedWidget == null) return;
            _selectedWidget.BackgroundOpacity = e.NewValue;
            WidgetBgOpacityLabel.Text = $"Background Only: {Math.Round(e.NewValue * 100)}%";
        }

        private void OnWidgetPropertiesChanged(object sender, RoutedEventArgs e)
        {
            if (_selectedWidget == null) return;
            _selectedWidget.Borderless = WidgetBorderlessCheckbox.IsChecked ?? false;
            _selectedWidget.ShowShadow = WidgetShadowCheckbox.IsChecked ?? false;
        }

        private void OnAllBorderlessToggled(object sender, RoutedEventArgs e)
        {
            if (_renderer == null) return;
            // One undo snapshot covers the whole layout, then every widget gets the same
            // borderless value.
            bool borderless = AllBorderlessCheckbox.IsChecked ?? false;
            PushUndo();
            foreach (var w in _renderer.CurrentLayout.Widgets) w.Borderless = borderless;
            if (WidgetBorderlessCheckbox != null && _selectedWidget != null)
                WidgetBorderlessCheckbox.IsChecked = borderless;
            Flash(borderless ? "all widget backgrounds hidden (content stays)" : "all widget backgrounds restored");
        }

        private void OnDeleteSelectedWidget(object sender, RoutedEventArgs e)
        {
            if (_selectedWidget == null || _renderer == null) return;
            PushUndo();
            // Goes through the layout's Remove method, then clears the selection so the toolbox no
            // longer points at the deleted widget.
            _renderer.CurrentLayout.Remove(_selectedWidget);
            SetSelectedWidget(null);
        }

        private void OnWidgetPaletteDoubleClick(object sender, MouseButtonEventArgs e) => OnAddWidgetFromPalette(sender, e);

        private void OnAddWidgetFromPalette(object sender, RoutedEventArgs e)
        {
            if (WidgetPaletteList.SelectedItem is not ListBoxItem item || item.Tag is not string tag) return;
            // The tag holds the widget type name and orientation; unknown type names are ignored.
            var (typeName, orientation) = Widget.ParsePaletteTag(tag);
            if (!Enum.TryParse(typeName, out WidgetType type) || _renderer == null) return;
            PushUndo();
            // default size by orientation / kind
            var (width, height) = orientation switch
            {
                WidgetOrientation.Horizontal => (340, 110),
                WidgetOrientation.Vertical => (140, 340),
                _ when type == WidgetType.KneeboardPose => (320, 440),
                _ when type is WidgetType.Clock or WidgetType.Weather or WidgetType.SessionInfo => (260, 120),
                _ => (500, 300),
            };
            // Strips a trailing parenthesized part from the palette text, e.g. "Track Map (large)"
            // becomes "Track Map".
            string label = Regex.Replace(item.Content?.ToString() ?? tag, @"\s*\(.*\)$", "");
            // New widgets start at (550, 300) in surface space with the size chosen above.
            var widget = new Widget(type, 550, 300, width, height, label) { Orientation = orientation };
            _renderer.CurrentLayout.Add(widget);
            SetSelectedWidget(widget);
            Flash("Added " + widget.Label + " to layout");
        }

        private void RefreshPresetsToolbox()
        {
            if (PresetsToolboxPanel == null) return;
            PresetsToolboxPanel.Children.Clear();
            foreach (var (name, _) in _presets)
            {
                var btn = new Button
                {
                    Content = name,
                    Margin = new Thickness(0, 0, 0, 4),
                    Padding = new Thickness(6, 4, 6, 4),
                    Background = new SolidColorBrush(Color.FromRgb(29, 40, 53)),
                    Foreground = new SolidColorBrush(Color.FromRgb(215, 227, 239)),
                    BorderThickness = new Thickness(0),
                    FontWeight = FontWeights.SemiBold,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                // The name is copied for the click handler, which finds the preset by name at
                // click time because the list may have been rebuilt since.
                string pName = name;
                btn.Click += (_, _) =>
                {
                    int i = _presets.FindIndex(p => p.Name == pName);
                    if (i < 0) return;
                    SelectPreset(i);
                    if (SaveLayoutNameInput != null)
                        SaveLayoutNameInput.Text = LayoutStore.SuggestSaveName(pName);
                };
                PresetsToolboxPanel.Children.Add(btn);
            }
        }

        private void OnSaveLayoutNameKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            OnSaveLayoutFromToolbox(sender, e);
        }

        private void OnSaveLayoutFromToolbox(object sender, RoutedEventArgs e)
        {
            if (_renderer == null) return;
            // An empty name after normalization is refused before any disk access.
            string name = LayoutStore.NormalizeSaveName(SaveLayoutNameInput.Text ?? "");
            if (string.IsNullOrEmpty(name))
            {
                Flash("Please enter a preset name");
                return;
            }
            // Existing names are compared ignoring case; answering anything but Yes cancels the
            // save.
            if (LayoutStore.SavedNames().Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
                && MessageBox.Show("“" + name + "” already exists. Overwrite it?", "Overwrite layout?",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            LayoutStore.Save(name, _renderer.CurrentLayout);
            RegisterSavedLayout(name);
        }

        private void OnOverlayOpacityChangedInToolbox(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInitialized) return;
            if (_renderer != null)
            {
                _renderer.CurrentLayout.OverlayOpacity = e.NewValue;
                // The main slider is set to match, so both opacity sliders show the same value.
                OverlayOpacitySlider.Value = e.NewValue;
            }
        }

        private void OnUndoLayout(object sender, RoutedEventArgs e) => UndoLayout();

        private void OnResetDefaultsLayout(object sender, RoutedEventArgs e)
        {
            ResetDefaults();
            SetSelectedWidget(null);
        }

        private void OnClearAllWidgets(object sender, RoutedEventArgs e)
        {
            if (_renderer == null) return;
            PushUndo();
            _renderer.CurrentLayout.Widgets.Clear();
            SetSelectedWidget(null);
            Flash("layout cleared");
        }
    }
}
