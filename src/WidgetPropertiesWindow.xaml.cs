using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace WpfDash
{
    /// <summary>
    /// Edits one widget's fields in place through bindings, so the overlay shows each change at once
    /// (the main window takes an undo snapshot before opening it).
    /// </summary>
    public partial class WidgetPropertiesWindow : Window
    {
        private readonly Widget _widget;

        public WidgetPropertiesWindow(Widget widget, WidgetLayout? layout)
        {
            InitializeComponent();
            _widget = widget;
            DataContext = widget;
            HeaderText.Text = widget.Type.ToString();
            CountText.Text = layout == null ? "" : $"the layout holds {layout.Widgets.Count} widgets";
            AccentBox.Text = widget.AccentColor;
            if (widget.Type == WidgetType.TrackMap) MapPanel.Visibility = Visibility.Visible;
            if (widget.Type == WidgetType.Rpm) ResetPeakButton.Visibility = Visibility.Visible;
        }

        public bool DeleteRequested { get; private set; }

        private void OnAccentChanged(object sender, TextChangedEventArgs e)
        {
            string text = AccentBox.Text.Trim();
            // Only blank or a full "#RRGGBB" reaches the widget; anything else is marked and kept out.
            bool valid = text.Length == 0 || Regex.IsMatch(text, "^#[0-9A-Fa-f]{6}$");
            if (valid) AccentBox.ClearValue(BorderBrushProperty);
            else AccentBox.BorderBrush = Brushes.IndianRed;
            if (valid) _widget.AccentColor = text.ToUpperInvariant();
        }

        private void OnResetPeak(object sender, RoutedEventArgs e) => ((MainWindow)Owner).ResetRpmPeakFromProperties();

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            DeleteRequested = true;
            Close();
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
