/*
 * Draws everything that sits over the widgets, in a fixed order so later items paint over earlier
 * ones: resize handles, group and single selection frames, snap guides, the marquee, the surface
 * menu, the properties panel, the cursor overlay and the stale-build notice. The menu and panel
 * are driven by public state set from outside (Menu, MenuScroll, MenuHover, PropsFor, PropsPos).
 * Their geometry comes from the same helpers the hit tests use (MenuBox, MenuRowRect,
 * PropsRegions, PropsTrack), so what is drawn and what is clickable line up.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using SharpDX.DirectWrite;
using RectangleF = System.Drawing.RectangleF;
namespace WpfDash
{
    /// <summary>What is drawn over the widgets: handles, selection, guides, marquee, menu, properties panel, cursor, notice.</summary>
    public partial class DashRenderer
    {
        /// <summary>
        /// Null means the menu is closed; DrawMenu and MenuHitTest both return early on null.
        /// </summary>
        public List<SurfaceMenuItem>? Menu { get; set; }
        public string MenuTitle { get; set; } = "";
        public Vector2 MenuPos { get; set; }
        /// <summary>
        /// Index of the first visible item; MenuShown clamps the visible rows to what is left, so a
        /// scroll at or past the end draws no rows.
        /// </summary>
        public int MenuScroll { get; set; }
        /// <summary>
        /// An item index, not a row index: it is compared with MenuScroll + k; -1 highlights
        /// nothing.
        /// </summary>
        public int MenuHover { get; set; } = -1;
        /// <summary>The widget the in-surface properties panel edits, or null when it is closed.</summary>
        public Widget? PropsFor { get; set; }
        /// <summary>
        /// Top-left corner of the 300 x 214 panel; every region, slider track and PropsTrackValue
        /// is offset from it.
        /// </summary>
        public Vector2 PropsPos { get; set; }

        /// <summary>
        /// Inflates every side, so the width and height grow by twice the amount.
        /// </summary>
        private static RectangleF Grow(RectangleF r, float by) => RectangleF.Inflate(r, by, by);

        private void DrawChrome()
        {
            if (ShowResizeHandles && InteractiveMode && HandleWidget is { } h)
            {
                // The grab band reaches HandleSize both sides of each edge; squares mark the corners and mid-edges.
                var r = Box(h);
                Frame(r, DefaultAccent, 2 * HandleSize, 0.15f);
                Frame(r, DefaultAccent, 1, 0.8f);
                // i % 3 picks the column and i / 3 the row at 0, half or full size, and -4 centres
                // the 8 px square; for example i = 5 gives the right mid-edge, and i = 4 would be
                // the centre, which is skipped.
                for (int i = 0; i < 9; i++)
                    if (i != 4) Fill(new RectangleF(r.X + r.Width * (i % 3) / 2 - 4, r.Y + r.Height * (i / 3) / 2 - 4, 8, 8), DefaultAccent);
            }
            // Group frames are drawn before the single selection, so a widget in both shows the
            // accent frame on top.
            foreach (var g in GroupSelection) Frame(Grow(Box(g), 3), Warn, 2, 0.9f);
            if (SelectedWidget != null) Frame(Grow(Box(SelectedWidget), 3), DefaultAccent, 2);
            foreach (var (x1, y1, x2, y2) in SnapGuides) Line(new Vector2(x1, y1), new Vector2(x2, y2), Guide, 1);
            if (Marquee is { } m)
            {
                Fill(new RectangleF(m.X, m.Y, m.W, m.H), DefaultAccent, 0.12f);
                Frame(new RectangleF(m.X, m.Y, m.W, m.H), DefaultAccent, 1);
            }
            // The panel is drawn after the menu, so it covers the menu where the two overlap.
            DrawMenu();
            DrawProps();
            if (CursorPos is { } c)
            {
                // As the window's own cursor overlay: halo, ring and dot.
                float rad = Math.Clamp(CursorSize, 3, 64), ring = Math.Max(1.6f, rad * 0.26f);
                // rad is clamped to 3..64 and ring is at least 1.6 px; with CursorSize 20, ring is
                // 5.2 and the last outline is 1.4 wide.
                Dot(c, rad, Ink, 0.38f, ring * 2);
                Dot(c, rad, Rgb(0xFFFFFF), 1, ring);
                Dot(c, ring, Rgb(0xFFFFFF));
                Dot(c, ring, Ink, 1, Math.Max(1, rad * 0.07f));
            }
            if (StaleNotice != null)
            {
                // Needs the render target to exist; the notice sits in a 60 px band starting 90 px
                // above the bottom edge.
                var size = _rt!.Size;
                Text(StaleNotice, new RectangleF(0, size.Height - 90, size.Width, 60), 26, Fg, TextAlignment.Center, true, 0.35f);
            }
        }

        /// <summary>A dark panel with an accent frame, a title and a close box.</summary>
        private void Window(RectangleF box, string title, RectangleF close, float headH)
        {
            Fill(box, Panel, 0.96f, 6);
            Frame(box, DefaultAccent, 1, 0.6f, 6);
            // The title stops 16 px short of the close box so a long title cannot run under it.
            Text(title, new RectangleF(box.X + 12, box.Y, close.X - box.X - 16, headH), 14, DefaultAccent, bold: true);
            Text("✕", close, 14, Fg, TextAlignment.Center);
        }

        private void Tick(RectangleF box, bool on)
        {
            Frame(box, Fg, 1, 0.7f, 2);
            if (on) Text("✓", box, 13, DefaultAccent, TextAlignment.Center, true);
        }

        private void DrawMenu()
        {
            if (Menu == null) return;
            Window(MenuBox, MenuTitle, MenuClose, MenuHead);
            for (int k = 0; k < MenuShown; k++)
            {
                // k counts visible rows; MenuScroll + k is the item that row shows.
                var it = Menu[MenuScroll + k];
                var r = MenuRowRect(k);
                if (MenuScroll + k == MenuHover) Fill(new RectangleF(r.X + 4, r.Y + 1, r.Width - 8, r.Height - 2), DefaultAccent, 0.25f, 4);
                if (it.Checkable) Tick(new RectangleF(r.X + 10, r.Y + 7, 16, 16), it.Checked);
                // A row that does nothing (a readout) is greyed.
                bool acts = it.Click != null || it.Children != null || it.IsBack;
                // The 32 px inset leaves room for the tick, and the 64 px cut keeps the label
                // clear of the submenu arrow.
                Text(it.Label, new RectangleF(r.X + 32, r.Y, r.Width - 64, r.Height), 13, acts ? Fg : Dim);
                if (it.Children != null) Text("›", new RectangleF(r.Right - 30, r.Y, 20, r.Height), 18, Fg, TextAlignment.Center);
            }
            // The scrollbar appears only when there are more items than the 20 visible rows.
            if (Menu.Count > MenuRows)
            {
                var track = new RectangleF(MenuPos.X + MenuW - 5, MenuPos.Y + MenuHead, 3, MenuRows * MenuRow);
                Fill(track, Fg, 0.1f);
                // The thumb starts at MenuScroll / Count of the track and is MenuRows / Count
                // long; with 50 items and scroll 10, a 600 px track has a 240 px thumb starting
                // 120 px down.
                Fill(new RectangleF(track.X, track.Y + track.Height * MenuScroll / Menu.Count, 3, track.Height * MenuRows / Menu.Count), DefaultAccent);
            }
        }

        private void DrawProps()
        {
            var w = PropsFor;
            if (w == null) return;
            // Regions come in hit order: the first is the close box and the last is the whole
            // panel, used here as the window box.
            var regions = PropsRegions();
            var (_, panel) = regions[^1];
            Window(panel, "Properties · " + (w.Label ?? w.Type.ToString()), regions[0].R, 32);
            foreach (var (name, r) in regions)
            {
                if (name is "op" or "bg" or "font")
                {
                    // Font scale maps 0.5..2.0 onto 0..1, so 1.25 puts the knob halfway; the label
                    // stops 6 px before the track.
                    float v = (float)(name == "op" ? w.Opacity : name == "bg" ? w.BackgroundOpacity : (w.FontScale - 0.5) / 1.5);
                    string label = name == "op" ? $"Opacity {w.Opacity:0%}" : name == "bg" ? $"Background {w.BackgroundOpacity:0%}" : $"Font {w.FontScale:0.00}x";
                    Text(label, new RectangleF(r.X, r.Y, PropsPos.X + TrackX - r.X - 6, r.Height), 12, Fg);
                    var t = PropsTrack(r);
                    // Out-of-range values are pinned so the knob never leaves the track.
                    v = Math.Clamp(v, 0, 1);
                    Fill(t, Fg, 0.2f, 2);
                    Fill(new RectangleF(t.X, t.Y, t.Width * v, t.Height), DefaultAccent, 0.9f, 2);
                    Dot(new Vector2(t.X + t.Width * v, t.Y + t.Height / 2), 7, Fg);
                }
                else if (name == "borderless")
                {
                    Tick(new RectangleF(r.X + 2, r.Y + 6, 16, 16), w.Borderless);
                    Text("Borderless (no background)", new RectangleF(r.X + 26, r.Y, r.Width - 26, r.Height), 12, Fg);
                }
                else if (name.StartsWith("sw"))
                {
                    // The swatch index is the number after "sw", so "sw3" picks PropsSwatches[3].
                    int i = int.Parse(name.Substring(2));
                    // Swatch 0 is chosen when there is no accent; the others match the "#RRGGBB"
                    // text case-insensitively, e.g. 0x4FC3F7 against "#4fc3f7".
                    bool chosen = i == 0 ? w.AccentColor == "" : w.AccentColor.Equals($"#{PropsSwatches[i]:X6}", StringComparison.OrdinalIgnoreCase);
                    if (i == 0) Text("none", r, 10, Fg, TextAlignment.Center);
                    else Fill(r, Rgb(PropsSwatches[i]), 1, 4);
                    // The chosen swatch gets a frame grown by 2 px, drawn 2 px wide at full
                    // opacity.
                    Frame(chosen ? Grow(r, 2) : r, Fg, chosen ? 2 : 1, chosen ? 1 : 0.4f, 4);
                }
            }
        }
    }
}
