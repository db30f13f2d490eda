using System;
using System.Windows;
namespace WpfDash
{
    public partial class HotkeyEditor : Window
    {
        public HotkeyEditor(KeyboardConfig config) => throw new NotImplementedException();
    }
}
