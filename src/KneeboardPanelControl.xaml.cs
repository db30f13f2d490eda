using System;
using System.Windows.Controls;
namespace WpfDash
{
    public partial class KneeboardPanelControl : UserControl
    {
        public KneeboardPanelControl(Action<string> flash) => throw new NotImplementedException();
        public void Shutdown() => throw new NotImplementedException();
    }
}
