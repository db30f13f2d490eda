using System;
using System.Collections.Generic;
using System.Linq;
using IrSdk;
using RectangleF = System.Drawing.RectangleF;
namespace WpfDash
{
    /// <summary>
    /// The geometry of everything clickable, computed from the widget's box and font scale and the renderer's
    /// state: drawing and the hit tests both use it, so they always agree.
    /// </summary>
    public partial class DashRenderer
    {
        public static readonly (string, string)[] IconCatalog =
        {
            ("designer", "Layout designer"), ("keys", "Hotkey editor"), ("lock", "Lock: back to click-through"),
            ("close", "Close RaceVisor"), ("prev", "Previous preset"), ("next", "Next preset"),
            ("recenter", "Recenter the kneeboard"), ("fade", "Fade the overlay out / in"), ("rpmpeak", "Reset the RPM peak"),
            ("kbtoggle", "Show / hide the kneeboard"), ("help", "Help"),
        };
        // The control bar's icons: the catalog, then the favourite preset and the widget's properties.
        private static readonly string[] IconActs = IconCatalog.Select(c => c.Item1).Concat(new[] { "fav", "cfg" }).ToArray();

        public static readonly string[] TrackMapModeNames = { "all cars", "all cars with positions", "me and selected opponent", "cars near me" };

        /// <summary>Accent swatches of the properties panel (RGB); index 0 means no accent.</summary>
        public static readonly int[] PropsSwatches = { 0, 0x4FC3F7, 0xFF7043, 0x66BB6A, 0xFFCA28, 0xAB47BC, 0xEC407A, 0xFFFFFF };

        private const float MenuW = 340, MenuHead = 34, MenuRow = 30, PropsW = 300, PropsH = 214, TrackX = 110, TrackW = 176;
        private const int MenuRows = 20;

        private static float Fs(Widget w) => (float)Math.Clamp(w.FontScale, 0.5, 2.0);
        internal static RectangleF Box(Widget w) => new((float)w.X, (float)w.Y, (float)w.Width, (float)w.Height);
        internal static RectangleF TitleBar(Widget w) => new((float)w.X, (float)w.Y, (float)w.Width, Math.Min((float)w.Height, 24 * Fs(w)));

        /// <summary>The content area under the title bar.</summary>
        internal static RectangleF Body(Widget w)
        {
            var t = TitleBar(w);
            return new RectangleF(t.X + 6, t.Bottom + 2, t.Width - 12, (float)(w.Y + w.Height) - t.Bottom - 8);
        }

        /// <summary><paramref name="n"/> equal cells across (or down) <paramref name="r"/>, <paramref name="gap"/> apart.</summary>
        private static RectangleF[] Split(RectangleF r, int n, float gap = 4, bool down = false)
        {
            float len = ((down ? r.Height : r.Width) - gap * (n - 1)) / n;
            return Enumerable.Range(0, n).Select(i => down
                ? new RectangleF(r.X, r.Y + i * (len + gap), r.Width, len)
                : new RectangleF(r.X + i * (len + gap), r.Y, len, r.Height)).ToArray();
        }

        /// <summary>The topmost widget at the point when it is of <paramref name="type"/>, else null.</summary>
        private Widget? TopAt(float x, float y, WidgetType type)
        {
            var top = CurrentLayout.Widgets.LastOrDefault(w => Box(w).Contains(x, y));
            return top?.Type == type ? top : null;
        }

        /// <summary>The control bar's icons, square, packed at its right (or bottom, when upright) end.</summary>
        internal List<(string Act, RectangleF R)> IconRects(Widget w)
        {
            var b = Box(w);
            bool upright = b.Height > b.Width;
            float along = upright ? b.Height : b.Width, across = upright ? b.Width : b.Height;
            int n = IconActs.Length;
            float s = Math.Max(1, Math.Min(40, Math.Min(across - 8, (along - 4) / n - 4))), c = (across - s) / 2;
            return IconActs.Select((act, i) =>
            {
                float a = along - (n - i) * (s + 4);
                return (act, upright ? new RectangleF(b.X + c, b.Y + a, s, s) : new RectangleF(b.X + a, b.Y + c, s, s));
            }).ToList();
        }

        public (string Act, Widget Widget)? HitTestIconBar(float x, float y)
        {
            var w = TopAt(x, y, WidgetType.ControlBar);
            if (w == null) return null;
            foreach (var (act, r) in IconRects(w))
                if (r.Contains(x, y)) return (act, w);
            return null;
        }

        private static float TowerRow(Widget w) => 22 * Fs(w);
        private static int TowerFit(Widget w) => Math.Max(0, (int)(Body(w).Height / TowerRow(w)));

        /// <summary>
        /// The tower's rows for the latest pushed snapshot: the field by position from the scroll offset, or in
        /// relative mode the player, the cars ahead and behind, the leader and the last car on the lead lap.
        /// </summary>
        internal List<(RectangleF R, CarState Car)> TowerRows(Widget w)
        {
            var s = _snap;
            if (s == null) return new();
            var cars = s.Cars.OrderBy(c => c.Position > 0 ? c.Position : int.MaxValue).ToList();
            var me = cars.Find(c => c.Idx == s.PlayerCarIdx);
            IEnumerable<CarState> shown;
            if (TowerRelativeMode && me != null)
            {
                int i = cars.IndexOf(me);
                var lead = cars[0];
                var lastOnLead = cars.Last(c => lead.Lap + lead.LapDistPct - c.Lap - c.LapDistPct < 1);
                shown = new[] { lead, cars[Math.Max(0, i - 1)], me, cars[Math.Min(cars.Count - 1, i + 1)], lastOnLead }
                    .Distinct().OrderBy(cars.IndexOf);
            }
            else shown = cars.Skip(Math.Clamp(_towerScroll, 0, Math.Max(0, cars.Count - TowerFit(w))));
            var b = Body(w);
            float rh = TowerRow(w);
            return shown.Take(TowerFit(w)).Select((c, k) => (new RectangleF(b.X, b.Y + k * rh, b.Width, rh), c)).ToList();
        }

        public int HitTestTower(float x, float y)
        {
            var w = TopAt(x, y, WidgetType.Tower);
            return w == null ? -1 : TowerRows(w).FirstOrDefault(r => r.R.Contains(x, y)).Car?.Idx ?? -1;
        }

        public bool HitTestTowerTitle(float x, float y) => TopAt(x, y, WidgetType.Tower) is { } w && TitleBar(w).Contains(x, y);

        public bool HitTestTowerArea(float x, float y) => TopAt(x, y, WidgetType.Tower) is { } w && Body(w).Contains(x, y);

        public bool HitTestTrackMapTitle(float x, float y) => TopAt(x, y, WidgetType.TrackMap) is { } w && TitleBar(w).Contains(x, y);

        /// <summary>The pit buttons by code: tyres LF RF / LR RR at the left; fuel, -5 L | +5 L, tear-off, fast repair at the right.</summary>
        internal static RectangleF[] PitButtonRects(Widget w)
        {
            var b = Body(w);
            float split = b.Width * 0.42f;
            var tyres = Split(new RectangleF(b.X, b.Y, split, b.Height), 2, 6, true).SelectMany(r => Split(r, 2, 6)).ToArray();
            var right = Split(new RectangleF(b.X + split + 6, b.Y, b.Width - split - 6, b.Height), 4, 6, true);
            var adjust = Split(right[1], 2, 6);
            return tyres.Concat(new[] { right[0], right[2], right[3], adjust[0], adjust[1] }).ToArray();
        }

        public int HitTestPitService(float x, float y) =>
            TopAt(x, y, WidgetType.PitService) is { } w ? Array.FindIndex(PitButtonRects(w), r => r.Contains(x, y)) : -1;

        /// <summary>
        /// The media widget: capture buttons 1-5 on top, the info line, the video area, the player's buttons
        /// 10-15 and the sim replay's 20-27 at the bottom.
        /// </summary>
        internal static (List<(int Code, RectangleF R)> Buttons, RectangleF Info, RectangleF Video) MediaLayout(Widget w)
        {
            var b = Body(w);
            float bh = Math.Min(26 * Fs(w), b.Height / 5);
            var rows = new[] { (1, 5, b.Y), (10, 6, b.Bottom - 2 * bh - 4), (20, 8, b.Bottom - bh) };
            var buttons = rows.SelectMany(r => Split(new RectangleF(b.X, r.Item3, b.Width, bh), r.Item2).Select((c, i) => (r.Item1 + i, c))).ToList();
            var info = new RectangleF(b.X, b.Y + bh + 4, b.Width, bh * 0.75f);
            return (buttons, info, RectangleF.FromLTRB(b.X, info.Bottom + 4, b.Right, b.Bottom - 2 * bh - 8));
        }

        public int HitTestMedia(float x, float y) =>
            TopAt(x, y, WidgetType.Media) is { } w ? MediaLayout(w).Buttons.FirstOrDefault(b => b.R.Contains(x, y), (Code: -1, R: RectangleF.Empty)).Code : -1;

        public bool HitTestSetup(float x, float y) => TopAt(x, y, WidgetType.Setup) is { } w && Body(w).Contains(x, y);

        // ---- surface menu: 340 wide, 34 header, 30 a row, 20 rows shown from MenuScroll, 8 px bottom padding ----

        private int MenuShown => Menu == null ? 0 : Math.Clamp(Menu.Count - MenuScroll, 0, MenuRows);
        private RectangleF MenuBox => new(MenuPos.X, MenuPos.Y, MenuW, MenuHead + MenuShown * MenuRow + 8);
        private RectangleF MenuClose => new(MenuPos.X + MenuW - 30, MenuPos.Y + 4, 26, 26);
        private RectangleF MenuRowRect(int k) => new(MenuPos.X, MenuPos.Y + MenuHead + k * MenuRow, MenuW, MenuRow);

        /// <summary>-2 on the close box, the item index over a row, -1 elsewhere on the menu, null outside it.</summary>
        public int? MenuHitTest(float x, float y)
        {
            if (Menu == null || !MenuBox.Contains(x, y)) return null;
            if (MenuClose.Contains(x, y)) return -2;
            for (int k = 0; k < MenuShown; k++)
                if (MenuRowRect(k).Contains(x, y)) return MenuScroll + k;
            return -1;
        }

        // ---- properties panel, 300 x 214 at PropsPos ----

        /// <summary>The panel's regions in hit order; the last, "header", is the whole panel, which drags it.</summary>
        internal List<(string Name, RectangleF R)> PropsRegions()
        {
            float x = PropsPos.X, y = PropsPos.Y;
            var list = new List<(string, RectangleF)> { ("close", new RectangleF(x + PropsW - 30, y + 3, 26, 26)) };
            string[] sliders = { "op", "bg", "font" };
            for (int i = 0; i < sliders.Length; i++) list.Add((sliders[i], new RectangleF(x + 8, y + 38 + i * 32, PropsW - 16, 28)));
            list.Add(("borderless", new RectangleF(x + 8, y + 134, PropsW - 16, 28)));
            for (int i = 0; i < PropsSwatches.Length; i++) list.Add(("sw" + i, new RectangleF(x + 10 + i * 35, y + 174, 30, 30)));
            list.Add(("header", new RectangleF(x, y, PropsW, PropsH)));
            return list;
        }

        /// <summary>The slider track inside a slider's row.</summary>
        internal RectangleF PropsTrack(RectangleF row) => new(PropsPos.X + TrackX, row.Y + row.Height / 2 - 2, TrackW, 4);

        public string? PropsHitTest(float x, float y) =>
            PropsFor == null ? null : PropsRegions().FirstOrDefault(r => r.R.Contains(x, y)).Name;

        public float PropsTrackValue(float x) => Math.Clamp((x - PropsPos.X - TrackX) / TrackW, 0, 1);
    }
}
