using System;
using System.Windows;
namespace WpfDash
{
    public partial class LayoutDesigner : Window
    {
        public LayoutDesigner() => throw new NotImplementedException();
        public void OpenWith(WidgetLayout layout, string name) => throw new NotImplementedException();
    }
}
