using System.Collections.Generic;
using System.Linq;
namespace WpfDash
{
    /// <summary>A set of widgets and the overlay's opacity; read and written as JSON.</summary>
    public class WidgetLayout
    {
        public List<Widget> Widgets { get; set; } = new();
        public double OverlayOpacity { get; set; } = 1.0;

        /// <summary>Deep copy: the clone shares no widget with this layout.</summary>
        public WidgetLayout Clone() => new WidgetLayout
        {
            Widgets = Widgets.Select(w => w.Clone()).ToList(),
            OverlayOpacity = OverlayOpacity,
        };

        public void Add(Widget widget) => Widgets.Add(widget);

        public bool Remove(Widget widget) => Widgets.Remove(widget);
    }
}
