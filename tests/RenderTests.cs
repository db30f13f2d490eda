/*
 * Tests DashRenderer's hit testing and geometry without a graphics device: the surface menu,
 * properties panel, timing tower, pit service and media buttons, and the control bar, then the
 * track map learner. Headless builds a renderer with null arguments that holds the default layout.
 * Place moves the first widget of a type and puts it last in the list, which puts it on top for
 * hit testing. Most hit tests are checked at the centre of each rectangle the renderer reports, so
 * layout and hit testing must agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using IrSdk;
using WpfDash;
using RectangleF = System.Drawing.RectangleF;

namespace RaceVisor.Tests
{
    public class RenderTests
    {
        /// <summary>A renderer built without a device, holding the default layout.</summary>
        private static DashRenderer Headless() => new(null!, null!);

        /// <summary>The layout's widget of the type, moved and sized as given and brought on top.</summary>
        private static Widget Place(DashRenderer r, WidgetType type, double x, double y, double w, double h)
        {
            // Only the first widget of the type is used; the default layout holds each drawn type
            // once.
            var widget = r.CurrentLayout.Widgets.First(i => i.Type == type);
            (widget.X, widget.Y, widget.Width, widget.Height) = (x, y, w, h);
            // Removing the widget and adding it back moves it to the end of the list, and the
            // tower test shows that a widget placed this way takes points from the widget below
            // it.
            r.CurrentLayout.Remove(widget);
            r.CurrentLayout.Add(widget);
            return widget;
        }

        private static Vector2 Mid(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

        [Fact]
        public void MenuHitTestGivesCloseBoxRowsAndMisses()
        {
            var r = Headless();
            // With no menu open, nothing is hit.
            Assert.Null(r.MenuHitTest(150, 250));
            // 25 items with 5 scrolled away; the rows below show that 20 fit.
            r.Menu = Enumerable.Range(0, 25).Select(i => new SurfaceMenuItem { Label = "item " + i }).ToList();
            r.MenuPos = new Vector2(100, 200);
            r.MenuScroll = 5;
            // The menu spans x 100 to 440, so x 425 at y 217 lies in the close box at its top
            // right, which gives -2.
            Assert.Equal(-2, r.MenuHitTest(100 + 340 - 15, 200 + 17));
            // Under a 34-unit title the rows are 30 units high, so y 200+34+2·30+15 is the middle
            // of visible row 2, which is item 5+2.
            Assert.Equal(5 + 2, r.MenuHitTest(300, 200 + 34 + 2 * 30 + 15));
            // Visible row 19 is the last of the 20 that fit, ending at y 834.
            Assert.Equal(5 + 19, r.MenuHitTest(300, 200 + 34 + 19 * 30 + 15));
            Assert.Equal(-1, r.MenuHitTest(120, 215));                      // title
            Assert.Equal(-1, r.MenuHitTest(300, 200 + 34 + 20 * 30 + 4));   // bottom padding
            // Padding below the rows still belongs to the menu up to a few units; 9 units below
            // the rows is outside, as are x 99 and 441 just past the sides.
            Assert.Null(r.MenuHitTest(300, 200 + 34 + 20 * 30 + 9));
            Assert.Null(r.MenuHitTest(99, 250));
            Assert.Null(r.MenuHitTest(441, 250));
            // a short menu ends after its rows
            r.Menu = r.Menu.Take(3).ToList();
            // With three items and no scroll the panel ends after row 2, so its padding and its
            // lower edge move up to y 200+34+90.
            r.MenuScroll = 0;
            Assert.Equal(2, r.MenuHitTest(300, 200 + 34 + 2 * 30 + 15));
            Assert.Equal(-1, r.MenuHitTest(300, 200 + 34 + 3 * 30 + 4));
            Assert.Null(r.MenuHitTest(300, 200 + 34 + 3 * 30 + 9));
        }

        [Fact]
        public void PropertiesPanelRegionsAndSliderTrack()
        {
            var r = Headless();
            r.PropsPos = new Vector2(500, 300);
            // PropsFor is not set yet, so even a point on the panel misses.
            Assert.Null(r.PropsHitTest(520, 310));
            r.PropsFor = r.CurrentLayout.Widgets[0];
            var regions = r.PropsRegions();
            // All regions but the last are checked by name.
            var named = regions.Take(regions.Count - 1).ToList();
            Assert.Equal(new[] { "close", "op", "bg", "font", "borderless" }
                .Concat(DashRenderer.PropsSwatches.Select((_, i) => "sw" + i)), named.Select(n => n.Name));
            foreach (var (name, rect) in named)
            {
                var m = Mid(rect);
                Assert.Equal(name, r.PropsHitTest(m.X, m.Y));
                // The panel spans x 500 to 800 and y 300 to 514, so every control must lie inside
                // it, and no two may overlap, or the hit test could not tell them apart.
                Assert.True(rect.Left >= 500 && rect.Right <= 800 && rect.Top >= 300 && rect.Bottom <= 514, name);
                Assert.DoesNotContain(named, o => o.Name != name && o.R.IntersectsWith(rect));
            }
            // the rest of the panel drags it; outside is nothing
            Assert.Equal("header", r.PropsHitTest(520, 310));
            // (799, 513) is the panel's bottom-right corner and still counts as header; one unit
            // past the right or bottom edge misses.
            Assert.Equal("header", r.PropsHitTest(799, 513));
            Assert.Null(r.PropsHitTest(801, 310));
            Assert.Null(r.PropsHitTest(520, 515));

            // the three sliders share one track; the value runs 0..1 along it, clamped outside
            var tracks = named.Where(n => n.Name is "op" or "bg" or "font").Select(n => r.PropsTrack(n.R)).ToList();
            // The op, bg and font regions must map through PropsTrack to the same left and right
            // ends.
            Assert.Single(tracks.Select(t => (t.Left, t.Right)).Distinct());
            var track = tracks[0];
            Assert.Equal(0f, r.PropsTrackValue(track.Left), 3);
            Assert.Equal(0.5f, r.PropsTrackValue(Mid(track).X), 3);
            Assert.Equal(1f, r.PropsTrackValue(track.Right), 3);
            // x 400 and 900 lie outside the panel's 500 to 800 and clamp to the ends.
            Assert.Equal(0f, r.PropsTrackValue(400));
            Assert.Equal(1f, r.PropsTrackValue(900));
        }

        [Fact]
        public void TowerRowsGiveTheirCarsInFullAndRelativeMode()
        {
            var r = Headless();
            var tower = Place(r, WidgetType.Tower, 700, 300, 300, 200);   // 7 rows fit
            // ten cars; P1 covers the most distance, 0.3 lap per place
            var cars = Enumerable.Range(0, 10).Select(i =>
            {
                // i·3 mod 10 + 1 gives each position from 1 to 10 once, since 3 and 10 share no
                // factor: car 0 is P1, car 1 is P4, car 2 is P7, car 3 is P10.
                int pos = i * 3 % 10 + 1;
                // Distance in laps: P1 at 20.0, P4 at 19.1, P7 at 18.2; for example, 18.2 splits
                // into Lap 18 and LapDistPct 0.2.
                float dist = 20 - 0.3f * (pos - 1);
                return new CarState { Idx = i, Position = pos, Lap = (int)dist, LapDistPct = dist - (int)dist };
            }).ToArray();
            int IdxAt(int pos) => cars.First(c => c.Position == pos).Idx;
            Assert.Equal(-1, r.HitTestTower(850, 400));   // no snapshot yet
            // The player drives the car in P7.
            r.PushInputs(new TelemetrySnapshot { PlayerCarIdx = IdxAt(7), Cars = cars });

            void Rows(params int[] positions)
            {
                // Each row's rectangle must hit-test to its car's index and count as tower area,
                // not title.
                var rows = r.TowerRows(tower);
                Assert.Equal(positions, rows.Select(x => x.Car.Position));
                foreach (var (rect, car) in rows)
                {
                    var m = Mid(rect);
                    Assert.Equal(car.Idx, r.HitTestTower(m.X, m.Y));
                    Assert.True(r.HitTestTowerArea(m.X, m.Y));
                    Assert.False(r.HitTestTowerTitle(m.X, m.Y));
                }
            }
            Rows(1, 2, 3, 4, 5, 6, 7);
            // Scrolling by 3 shows P4 to P10; larger scrolls stop at the last full page and at the
            // top.
            r.ScrollTower(3);
            Rows(4, 5, 6, 7, 8, 9, 10);
            r.ScrollTower(100);
            Rows(4, 5, 6, 7, 8, 9, 10);
            r.ScrollTower(-100);
            Rows(1, 2, 3, 4, 5, 6, 7);
            // relative: leader, last car on the lead lap (P4: 0.9 lap down), ahead, me, behind
            r.TowerRelativeMode = true;
            // P5, at 18.8, is 1.2 laps behind the leader and so off the lead lap.
            Rows(1, 4, 6, 7, 8);

            // y 310 lies in the title strip at the tower's top, which is neither car area nor a
            // car; x 650 is left of the tower, which starts at 700.
            Assert.True(r.HitTestTowerTitle(850, 310));
            Assert.False(r.HitTestTowerArea(850, 310));
            Assert.Equal(-1, r.HitTestTower(850, 310));
            Assert.False(r.HitTestTowerTitle(650, 310));
            // a widget on top takes the point
            var first = Mid(r.TowerRows(tower)[0].R);
            // The clock, placed last, covers a strip through the middle of the first row, so the
            // tower gives -1 there.
            Place(r, WidgetType.Clock, 690, first.Y - 5, 320, 10);
            Assert.Equal(-1, r.HitTestTower(first.X, first.Y));
        }

        [Fact]
        public void PitAndMediaCodesSitOnTheirButtons()
        {
            var r = Headless();
            var pit = Place(r, WidgetType.PitService, 60, 420, 330, 260);
            // Even at the larger font scale, all 9 buttons must stay inside the widget body
            // without overlapping, and the hit at each centre gives the button's index as its
            // code.
            pit.FontScale = 1.5;
            var pitRects = DashRenderer.PitButtonRects(pit);
            Assert.Equal(9, pitRects.Length);
            for (int code = 0; code < pitRects.Length; code++)
            {
                var m = Mid(pitRects[code]);
                Assert.Equal(code, r.HitTestPitService(m.X, m.Y));
                Assert.True(DashRenderer.Body(pit).Contains(pitRects[code]));
                Assert.DoesNotContain(pitRects, o => o != pitRects[code] && o.IntersectsWith(pitRects[code]));
            }
            Assert.Equal(-1, r.HitTestPitService(62, 425));   // title bar

            var media = Place(r, WidgetType.Media, 900, 100, 420, 520);
            var (buttons, info, video) = DashRenderer.MediaLayout(media);
            // Codes come in three groups, 1 to 5, 10 to 15 and 20 to 27, 19 buttons in all.
            Assert.Equal(Enumerable.Range(1, 5).Concat(Enumerable.Range(10, 6)).Concat(Enumerable.Range(20, 8)), buttons.Select(b => b.Code));
            foreach (var (code, rect) in buttons)
            {
                var m = Mid(rect);
                Assert.Equal(code, r.HitTestMedia(m.X, m.Y));
                Assert.False(rect.IntersectsWith(video) || rect.IntersectsWith(info), code.ToString());
            }
            // The video area must be larger than 300 by 250 and lie inside the body; its centre
            // hits no media button, nor a pit button, since the pit widget sits at x 60 to 390.
            Assert.True(video.Width > 300 && video.Height > 250 && DashRenderer.Body(media).Contains(video));
            Assert.Equal(-1, r.HitTestMedia(Mid(video).X, Mid(video).Y));
            Assert.Equal(-1, r.HitTestPitService(Mid(video).X, Mid(video).Y));
        }

        [Fact]
        public void IconBarHitsEveryIconOfTheControlBar()
        {
            var r = Headless();
            // The expected actions are the catalog's, in order, followed by fav and cfg.
            var acts = DashRenderer.IconCatalog.Select(c => c.Item1).Concat(new[] { "fav", "cfg" }).ToList();
            // lying and upright bars
            foreach (var (w, h) in new[] { (900.0, 60.0), (56.0, 800.0) })
            {
                // The bar is placed once lying at 900 by 60 and once upright at 56 by 800; in
                // both, the icons must keep catalog order and stay inside Box(bar).
                var bar = Place(r, WidgetType.ControlBar, 300, 40, w, h);
                var icons = r.IconRects(bar);
                Assert.Equal(acts, icons.Select(i => i.Act));
                foreach (var (act, rect) in icons)
                {
                    var m = Mid(rect);
                    // The hit gives back both the action and the bar widget itself.
                    Assert.Equal((act, bar), r.HitTestIconBar(m.X, m.Y));
                    Assert.True(DashRenderer.Box(bar).Contains(rect), act);
                }
                Assert.Null(r.HitTestIconBar(305, 45));   // bar corner, away from the icons
            }
            // (1500, 880) is outside both placements of the bar.
            Assert.Null(r.HitTestIconBar(1500, 880));
        }

        [Fact]
        public void LearnerClosesOneLapSavesItOnceAndPins()
        {
            using var home = new TempHome();
            const string key = "Test Oval - Short";
            var learner = new TrackMapLearner();
            var learned = new List<(string Key, Vector2[] Path)>();
            learner.TrackLearned += (k, p) => learned.Add((k, p));
            // A 100 m circle at 20 m/s from mid-lap, for 3.5 laps. The heading is off by up to 0.1 rad and the car
            // slides sideways, so the integrated lap misses its start by metres: the closure must take that up.
            // Each frame comes twice (a 120 Hz render of 60 Hz data), and a pause mid-way spoils the first lap.
            const float radius = 100, speed = 20;
            // One lap takes 2π·100/20, about 31.4 s, or about 1885 frames at 60 per second; the
            // loop runs 3.5 laps.
            double lapTime = 2 * Math.PI * radius / speed;
            int doneAt = -1;
            for (int f = 0; f < 60 * lapTime * 3.5; f++)
            {
                // The car starts at 0.5 of the lap, so the start line is first crossed half a lap
                // in.
                double pct = (0.5 + f / 60.0 / lapTime) % 1;
                // Once a full lap of frames has passed, SessionTime jumps by 5 s, which is the
                // pause.
                var frame = new TelemetrySnapshot
                {
                    SessionTime = 500 + f / 60.0 + (f > 60 * lapTime ? 5 : 0), LapDistPct = (float)pct,
                    Yaw = (float)(2 * Math.PI * pct + 0.1 * pct), VelocityX = speed, VelocityY = 0.4f,
                };
                learner.Feed(frame, key);
                learner.Feed(frame, key);
                if (doneAt < 0 && learner.Outline != null) doneAt = f;
            }
            // Counted from the start, the line is crossed at 0.5, 1.5 and 2.5 laps, and the pause
            // at 1.0 falls inside the first full lap.
            Assert.InRange(doneAt / 60.0 / lapTime, 2.49, 2.52);   // at the third crossing: the paused lap restarted
            var (k0, path) = Assert.Single(learned);
            Assert.Equal(key, k0);
            Assert.Same(path, learner.Outline);
            // The outline always has OutlinePoints points, however many frames went into it.
            Assert.Equal(TrackMapLearner.OutlinePoints, path.Length);
            // closed: even steps all round, across the start line too
            var steps = path.Select((p, i) => Vector2.Distance(p, path[(i + 1) % path.Length])).ToList();
            // Every step, including the wrap from the last point to the first, must lie within 20%
            // of the mean, so the closure gap is spread out rather than left as a jump.
            Assert.All(steps, d => Assert.InRange(d, steps.Average() * 0.8f, steps.Average() * 1.2f));
            var centre = path.Aggregate(Vector2.Zero, (a, p) => a + p) / path.Length;
            // Every point must lie within 10% of 100 m from the centroid, so the outline is a
            // circle of the right size despite the drift.
            Assert.All(path, p => Assert.InRange(Vector2.Distance(p, centre), radius * 0.9f, radius * 1.1f));
            // The map is saved as the key plus .json in a tracks folder under Documents and the
            // brand name.
            Assert.True(File.Exists(Path.Combine(home.Documents, AppPaths.Brand, "tracks", key + ".json")));
            // At(0) gives the outline's first point.
            Assert.Equal(path[0], learner.At(0));

            // the saved map serves the next session of that track: nothing more to learn or announce
            var next = new TrackMapLearner();
            next.TrackLearned += (k, p) => learned.Add((k, p));
            // One frame is enough for the saved map to load, and TrackLearned stays silent.
            next.Feed(new TelemetrySnapshot { SessionTime = 1, LapDistPct = 0.2f }, key);
            Assert.Equal(path.Length, next.Outline?.Length);
            Assert.Single(learned);

            // pinning: a missing map fails and changes nothing; a saved one shows until unpinned
            next.Feed(new TelemetrySnapshot { SessionTime = 2 }, "Other Track");
            // The current track, "Other Track", has no map; pinning an unknown key fails and
            // leaves the current key unchanged.
            Assert.False(next.Pin("No Such Track"));
            Assert.False(next.Pinned);
            Assert.Equal("Other Track", next.TrackKey);
            // Pinning a saved key shows its outline, and Unpin returns to "Other Track" with no
            // outline.
            Assert.True(next.Pin(key));
            Assert.Equal(key, next.TrackKey);
            Assert.NotNull(next.Outline);
            next.Unpin();
            Assert.Equal("Other Track", next.TrackKey);
            Assert.Null(next.Outline);
        }
    }
}
