using System;
using System.Windows.Controls;
namespace WpfDash
{
    public partial class HelpPanelControl : UserControl
    {
        public HelpPanelControl(Action<string> flash, Action close, KeyboardConfig keys, MediaSettings settings) => throw new NotImplementedException();
        public void FocusSearch() => throw new NotImplementedException();
    }
}
