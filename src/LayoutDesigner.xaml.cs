using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace WpfDash
{
    /// <summary>
    /// Edits a copy of a layout (widgets, their label and rectangle, overlay opacity); the overlay
    /// changes only through "Apply to overlay", presets only through "Save preset".
    /// </summary>
    public partial class LayoutDesigner : Window
    {
        private WidgetLayout _layout = new();

        public LayoutDesigner()
        {
            InitializeComponent();
            TypeBox.ItemsSource = Enum.GetValues<WidgetType>();
            TypeBox.SelectedIndex = 0;
            DataContext = _layout;
        }

        public void OpenWith(WidgetLayout layout, string name)
        {
            _layout = layout.Clone();
            DataContext = _layout;
            NameBox.Text = name;
        }

        /// <summary>Ends a cell edit in progress, so its value counts and the list may be refreshed.</summary>
        private void Commit() => WidgetGrid.CommitEdit(DataGridEditingUnit.Row, true);

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            if (TypeBox.SelectedItem is not WidgetType type) return;
            Commit();
            // The size and label its type has in the default layout, where the palette puts new widgets.
            var like = DefaultLayouts.Layout01().Widgets.Find(w => w.Type == type);
            var widget = new Widget(type, 550, 300, like?.Width ?? 500, like?.Height ?? 300, like?.Label ?? type.ToString());
            _layout.Add(widget);
            WidgetGrid.Items.Refresh();
            WidgetGrid.SelectedItem = widget;
            WidgetGrid.ScrollIntoView(widget);
        }

        private void OnRemove(object sender, RoutedEventArgs e)
        {
            if (WidgetGrid.SelectedItem is not Widget widget) return;
            Commit();
            _layout.Remove(widget);
            WidgetGrid.Items.Refresh();
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            Commit();
            // A copy, so later edits here don't reach the overlay before the next Apply.
            ((MainWindow)Owner).ApplyLayout(_layout.Clone());
            StatusText.Text = $"applied: {_layout.Widgets.Count} widgets";
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            Commit();
            string name = LayoutStore.NormalizeSaveName(NameBox.Text);
            if (name.Length == 0) { StatusText.Text = "enter a preset name"; return; }
            if (LayoutStore.SavedNames().Contains(name, StringComparer.OrdinalIgnoreCase)
                && MessageBox.Show(this, $"Replace the preset \"{name}\"?", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            LayoutStore.Save(name, _layout);
            NameBox.Text = name;
            ((MainWindow)Owner).RegisterSavedLayout(name);
            StatusText.Text = "saved preset " + name;
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
