using System;
using System.Collections.Generic;
using System.Windows.Controls;
namespace WpfDash
{
    public partial class ObsControlControl : UserControl
    {
        public ObsControlControl(ObsPanelSettings settings, Action save) => throw new NotImplementedException();
        public IEnumerable<MenuItem> BuildContextMenuItems() => throw new NotImplementedException();
        public void Shutdown() => throw new NotImplementedException();
    }
}
