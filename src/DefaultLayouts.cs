/*
 * Builds the twelve-widget starter layout: a control bar across the top, then four columns of
 * widgets below it. Each widget gets a type, four numbers and a display name.
 */
namespace WpfDash
{
    public static class DefaultLayouts
    {
        /// <summary>A new layout with one widget of each drawn type, the control bar on top.</summary>
        public static WidgetLayout Layout01()
        {
            var layout = new WidgetLayout();
            // Read as x, y, width and height. The 60-high bar ends where the first row starts, at
            // 70, leaving a 10-unit gap.
            layout.Add(new Widget(WidgetType.ControlBar, 0, 0, 1600, 60, "Control Bar"));
            // Columns start at 10, 400, 830 and 1220. Example: the tower spans 10 + 380 = 390, so
            // the track map at 400 starts 10 units later.
            layout.Add(new Widget(WidgetType.Tower, 10, 70, 380, 520, "Timing Tower"));
            layout.Add(new Widget(WidgetType.TrackMap, 400, 70, 420, 320, "Track Map"));
            layout.Add(new Widget(WidgetType.Rpm, 830, 70, 380, 150, "RPM"));
            layout.Add(new Widget(WidgetType.Inputs, 830, 230, 380, 160, "Inputs"));
            layout.Add(new Widget(WidgetType.Differential, 400, 400, 420, 190, "Differential"));
            layout.Add(new Widget(WidgetType.PitService, 1220, 70, 370, 240, "Pit Service"));
            layout.Add(new Widget(WidgetType.Media, 1220, 320, 370, 330, "Media"));
            layout.Add(new Widget(WidgetType.Setup, 10, 600, 380, 290, "Setup"));
            layout.Add(new Widget(WidgetType.Clock, 400, 600, 260, 120, "Clock"));
            layout.Add(new Widget(WidgetType.Weather, 670, 600, 260, 120, "Weather"));
            layout.Add(new Widget(WidgetType.SessionInfo, 940, 600, 260, 120, "Session"));
            // Each call returns a new layout, so edits never change the preset.
            return layout;
        }
    }
}
