/*
 * Checks that layouts survive saving and editing. Presets and the session, written and read
 * through LayoutStore, must give back the same JSON. Clone must share nothing with its source, and
 * save names are cleaned. The default layout must hold each drawn widget type inside a 1600 by 900
 * canvas, and palette tags must split into a type and an orientation. Each test that writes files
 * does so inside a TempHome that is disposed when the test ends.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using WpfDash;

namespace RaceVisor.Tests
{
    public class LayoutTests
    {
        /// <summary>
        /// Layouts are compared by their serialized JSON, so every property that serializes must
        /// match and any that does not serialize goes unchecked.
        /// </summary>
        private static string Json(object o) => JsonSerializer.Serialize(o);

        [Fact]
        public void PresetRoundTripAsTheWindowUsesIt()
        {
            using var home = new TempHome();
            var layout = DefaultLayouts.Layout01();
            layout.OverlayOpacity = 0.7;
            // Each of these properties of widget 2 gets a value other than its default, so the
            // JSON comparison below fails if Save or Load drops any of them.
            var w = layout.Widgets[2];
            (w.Opacity, w.BackgroundOpacity, w.FontScale, w.MapZoom) = (0.5, 0.25, 1.5, 3.5);
            (w.Borderless, w.ShowShadow, w.MapRotate, w.MapChase, w.MapFocusSelected) = (true, true, true, true, true);
            (w.AccentColor, w.Orientation, w.Label) = ("#FF8800", WidgetOrientation.Vertical, "Map");

            LayoutStore.Save("Race", layout);
            LayoutStore.LastName = "Race";
            LayoutStore.FavName = "Race";
            // The session is saved as well, yet SavedNames must still list only the named preset.
            LayoutStore.SaveSession(LayoutStore.SessionJson(layout));

            Assert.Equal(new[] { "Race" }, LayoutStore.SavedNames());
            Assert.Equal(Json(layout), Json(LayoutStore.Load("Race")!));
            // The preset file holds the widget type as a quoted name, not a number.
            Assert.Contains("\"TrackMap\"", File.ReadAllText(LayoutStore.PresetPath("Race")));
            Assert.Equal("Race", LayoutStore.LastName);
            Assert.Equal("Race", LayoutStore.FavName);
            // A name with no preset gives null rather than an exception.
            Assert.Null(LayoutStore.Load("Missing"));
        }

        [Fact]
        public void SessionIsSavedAndRestored()
        {
            using var home = new TempHome();
            Assert.Null(LayoutStore.LoadSession());
            var layout = DefaultLayouts.Layout01();
            layout.Widgets[0].X = 42;
            LayoutStore.SaveSession(LayoutStore.SessionJson(layout));

            var restored = LayoutStore.LoadSession()!;
            Assert.Equal(Json(layout), Json(restored));
            Assert.Empty(LayoutStore.SavedNames());

            // A session file that is not valid JSON makes LoadSession give null, the same as when
            // no session was ever saved.
            File.WriteAllText(Path.Combine(AppPaths.Root, "session.json"), "{ broken");
            Assert.Null(LayoutStore.LoadSession());
        }

        [Fact]
        public void CloneIsDeep()
        {
            var layout = DefaultLayouts.Layout01();
            string before = Json(layout);
            var clone = layout.Clone();
            // The edits reach a widget field, a widget and the list itself; the source JSON stays
            // unchanged only if both the list and its widgets were copied.
            clone.Widgets[0].X += 100;
            clone.Widgets[1].Label = "changed";
            clone.Remove(clone.Widgets[2]);
            clone.Add(new Widget(WidgetType.Obs, 1, 2, 3, 4, "OBS"));
            Assert.Equal(before, Json(layout));
        }

        [Fact]
        public void NamesAreNormalized()
        {
            // Surrounding whitespace, the tab and the characters / < > | * ? are removed while an
            // inner space is kept; a name with nothing left normalizes to "", and SuggestSaveName
            // then falls back to "Layout 01".
            Assert.Equal("ab", LayoutStore.NormalizeSaveName("  a/b  "));
            Assert.Equal("Track Race", LayoutStore.NormalizeSaveName(" Track<>|*? Race\t"));
            Assert.Equal("", LayoutStore.NormalizeSaveName("   "));
            Assert.Equal("Layout 01", LayoutStore.SuggestSaveName(" ?* "));
            Assert.Equal("Wet", LayoutStore.SuggestSaveName("Wet "));
        }

        [Fact]
        public void DefaultLayoutHoldsEachDrawnTypeInsideTheCanvas()
        {
            var a = DefaultLayouts.Layout01();
            var types = a.Widgets.Select(w => w.Type).ToList();
            // Obs and KneeboardPose are left out; comparing the sorted lists requires every other
            // WidgetType to appear exactly once.
            var drawn = System.Enum.GetValues<WidgetType>().Except(new[] { WidgetType.Obs, WidgetType.KneeboardPose });
            Assert.Equal(drawn.OrderBy(t => t), types.OrderBy(t => t));
            // The control bar must be the topmost widget.
            Assert.Equal(WidgetType.ControlBar, a.Widgets.OrderBy(w => w.Y).First().Type);
            Assert.All(a.Widgets, w => Assert.True(w.X >= 0 && w.Y >= 0 && w.X + w.Width <= 1600 && w.Y + w.Height <= 900));
            // Each call builds new widgets, so editing one layout cannot change the next default.
            Assert.NotSame(a.Widgets[0], DefaultLayouts.Layout01().Widgets[0]);
        }

        [Fact]
        public void PaletteTagsGiveTypeAndOrientation()
        {
            // A tag without a suffix gives WidgetOrientation.None; ":H" and ":V" select horizontal
            // and vertical.
            Assert.Equal(("TrackMap", WidgetOrientation.None), Widget.ParsePaletteTag("TrackMap"));
            Assert.Equal(("Inputs", WidgetOrientation.Horizontal), Widget.ParsePaletteTag("Inputs:H"));
            Assert.Equal(("Rpm", WidgetOrientation.Vertical), Widget.ParsePaletteTag("Rpm:V"));
        }
    }
}
