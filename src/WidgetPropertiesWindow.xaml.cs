using System;
using System.Windows;
namespace WpfDash
{
    public partial class WidgetPropertiesWindow : Window
    {
        public WidgetPropertiesWindow(Widget widget, WidgetLayout? layout) => throw new NotImplementedException();
        public bool DeleteRequested { get; private set; }
    }
}
