/*
 * Defines how a layout widget is stored: its kind and orientation, both written to JSON by name,
 * and a Widget of position, size and display options. ParsePaletteTag splits a palette tag into a
 * type name and an orientation, and Clone gives the independent copy that WidgetLayout.Clone
 * builds its deep copy from.
 */
using System;
using System.Text.Json.Serialization;
namespace WpfDash
{
    /// <summary>
    /// Enum members are saved by name, so renaming one stops older layout files from loading it,
    /// while reordering them does not.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WidgetType
    {
        ControlBar, Tower, TrackMap, Rpm, Inputs, Differential, PitService, Media, Setup, Clock, Weather,
        SessionInfo, Obs, KneeboardPose,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WidgetOrientation { None, Horizontal, Vertical }

    /// <summary>One widget of a layout, in the renderer's 1600×900 canvas coordinates.</summary>
    public class Widget
    {
        public WidgetType Type { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Opacity { get; set; } = 1.0;
        public double BackgroundOpacity { get; set; } = 1.0;
        public double FontScale { get; set; } = 1.0;
        public bool Borderless { get; set; }
        public bool ShowShadow { get; set; }
        public bool MapRotate { get; set; }
        public bool MapChase { get; set; }
        public bool MapFocusSelected { get; set; }
        /// <summary>Chase-view zoom, 1..6.</summary>
        public double MapZoom { get; set; } = 2.0;
        public string? Label { get; set; }
        /// <summary>"" for no accent, else "#RRGGBB".</summary>
        public string AccentColor { get; set; } = "";
        public WidgetOrientation Orientation { get; set; }

        /// <summary>
        /// System.Text.Json creates widgets through this constructor when it reads a layout; the
        /// other constructor leaves every display option at its default.
        /// </summary>
        public Widget() { }

        public Widget(WidgetType type, double x, double y, double width, double height, string? label)
        {
            Type = type;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Label = label;
        }

        /// <summary>A palette tag is "Type", or "Type:H" / "Type:V" for an oriented variant.</summary>
        public static (string TypeName, WidgetOrientation Orientation) ParsePaletteTag(string tag)
        {
            int colon = tag.IndexOf(':');
            if (colon < 0) return (tag.Trim(), WidgetOrientation.None);
            // Upper-casing lets "h" and "v" work as well; an unknown suffix keeps the type name
            // but gives None, so "Tower:x" parses to ("Tower", None).
            string suffix = tag.Substring(colon + 1).Trim().ToUpperInvariant();
            var orientation = suffix switch
            {
                "H" => WidgetOrientation.Horizontal,
                "V" => WidgetOrientation.Vertical,
                _ => WidgetOrientation.None,
            };
            // Both parts are trimmed, so " Rpm : v " gives ("Rpm", Vertical).
            return (tag.Substring(0, colon).Trim(), orientation);
        }

        /// <summary>
        /// A shallow copy is enough, because every property is a number, bool, enum or immutable
        /// string.
        /// </summary>
        public Widget Clone() => (Widget)MemberwiseClone();
    }
}
