/*
 * Draws each widget in two steps. DrawWidget sets the widget's opacity and accent, paints the
 * panel and title, and hands the clipped body to DrawContent. DrawContent switches on the widget
 * type and calls a dedicated drawer, or shows a centred message when its data is missing. The
 * drawers read shared renderer state: the latest frame (_frame), the session metadata (_meta), the
 * differential, input samples, setup snapshot, RPM peak and the track map. The geometry comes from
 * the same layout helpers the hit tests use (Body, TowerRows, PitButtonRects, MediaLayout,
 * IconRects).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using IrSdk;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using RectangleF = System.Drawing.RectangleF;
namespace WpfDash
{
    /// <summary>The widgets' drawing.</summary>
    public partial class DashRenderer
    {
        /// <summary>
        /// These glyphs pair with IconActs by position: the 11 catalog icons, then the favourite
        /// and the properties icon, 13 in all. Zip drops any extras on either side.
        /// </summary>
        private static readonly string[] IconGlyphs = { "▦", "⌨", "⊠", "✕", "◀", "▶", "⊕", "◐", "⤒", "▤", "?", "★", "⚙" };
        /// <summary>
        /// Indexed in PitButtonRects order: four tyres, fuel, tear-off, fast repair, then -5 L and
        /// +5 L. Entry 4 is replaced by the live fuel amount when drawn.
        /// </summary>
        private static readonly string[] PitLabels = { "LF", "RF", "LR", "RR", "Fuel", "Tear-off", "Fast repair", "-5 L", "+5 L" };

        /// <summary>One widget: its frame and title, then its content; a failure skips it for this frame.</summary>
        private void DrawWidget(Widget w)
        {
            // Set before this widget's drawing starts, so each widget starts from its own values;
            // the widget's opacity and the layout's overlay opacity are each clamped to 0..1 and
            // then multiplied, so 0.8 and 0.5 give 0.4.
            _alpha = (float)(Math.Clamp(w.Opacity, 0, 1) * Math.Clamp(CurrentLayout.OverlayOpacity, 0, 1));
            _accent = Accent(w.AccentColor);
            var box = Box(w);
            float fs = Fs(w);
            try
            {
                // A borderless widget skips the shadow, panel and frame, but its title and content
                // are still drawn.
                if (!w.Borderless)
                {
                    if (w.ShowShadow) Fill(new RectangleF(box.X + 4, box.Y + 5, box.Width, box.Height), Ink, 0.35f, 6);
                    // The panel's opacity is 85 % times the widget's background opacity.
                    Fill(box, Panel, 0.85f * (float)Math.Clamp(w.BackgroundOpacity, 0, 1), 6);
                    Frame(box, _accent, 1, 0.35f, 6);
                }
                var t = TitleBar(w);
                var title = new RectangleF(t.X + 8, t.Y, t.Width - 16, t.Height);
                // Clipping to the widget's box keeps long titles and content from spilling onto
                // neighbouring widgets.
                Clipped(box, () =>
                {
                    Text(w.Label ?? w.Type.ToString(), title, 12 * fs, _accent, bold: true);
                    DrawContent(w, title, fs);
                });
            }
            catch (Exception ex)
            {
                // Only the latest failure is kept. The remaining widgets of the frame are still
                // drawn.
                LastWidgetError = $"{w.Type}: {ex.Message}";
            }
        }

        private void DrawContent(Widget w, RectangleF title, float fs)
        {
            // Null when no telemetry frame has arrived; each case below decides what to show then.
            var s = _frame;
            var b = Body(w);
            // A short state note at the right of the title bar.
            void Note(string note) => Text(note, title, 11 * fs, Dim, TextAlignment.Trailing);
            void Centered(string msg) => Text(msg, b, 12 * fs, Dim, TextAlignment.Center);
            switch (w.Type)
            {
                case WidgetType.ControlBar:
                    // Each icon rectangle is drawn as a button with its glyph at half the icon's
                    // height.
                    foreach (var ((_, r), glyph) in IconRects(w).Zip(IconGlyphs)) Button(r, glyph, false, r.Height * 0.5f);
                    break;
                case WidgetType.Tower:
                    Note(TowerRelativeMode ? "relative" : "full field");
                    if (s == null) Centered("no data");
                    else DrawTower(w, s, fs);
                    break;
                case WidgetType.TrackMap:
                    // The mode is clamped to 0..3 before indexing the four names; a pinned map
                    // also shows its track key.
                    Note(TrackMapModeNames[Math.Clamp(TrackMapMode, 0, 3)] + (TrackMap.Pinned ? " · " + TrackMap.TrackKey : ""));
                    // At least two points are needed to draw a line. Without telemetry the message
                    // is "no data"; with it, the map is still being learned.
                    if (TrackMap.Points.Count < 2) Centered(s == null ? "no data" : "learning the track: drive a full lap");
                    else Clipped(b, () => DrawTrackMap(w, s, b, fs));
                    break;
                case WidgetType.Rpm:
                    if (s == null) Centered("no data");
                    else DrawRpm(s, b, fs);
                    break;
                case WidgetType.Inputs:
                    DrawInputs(b, fs);
                    break;
                case WidgetType.Differential:
                    var opp = _meta?.Drivers.FirstOrDefault(d => d.CarIdx == SelectedOpponentIdx);
                    Note(opp == null ? "no opponent" : $"vs #{opp.CarNumber} {opp.UserName}");
                    // At least two samples are needed, because DrawDifferential divides by the
                    // length minus one.
                    if (_diff == null || _diff.Length < 2) Centered("no differential yet");
                    else DrawDifferential(_diff, s, b, fs);
                    break;
                case WidgetType.PitService:
                    var rects = PitButtonRects(w);
                    for (int i = 0; i < rects.Length; i++)
                        Button(rects[i], i == 4 ? $"Fuel {s?.PitSvFuel ?? 0:0} L" : PitLabels[i], i < 7 && ((s?.PitSvFlags ?? 0) & (1 << i)) != 0, 12 * fs);
                    if (s?.Demo == true) Note("demo");
                    break;
                case WidgetType.Media:
                    DrawMedia(w, fs);
                    break;
                case WidgetType.Setup:
                    Note(_setupA == null ? "click: keep as A" : "A vs current");
                    if (_meta == null || _meta.Setup.Count == 0) Centered("no setup data");
                    else DrawSetup(_meta.Setup, b, fs);
                    break;
                case WidgetType.Clock:
                    // The time fills the top 62 % of the body, with a font 40 % of the body
                    // height.
                    Text(DateTime.Now.ToString("HH:mm:ss"), new RectangleF(b.X, b.Y, b.Width, b.Height * 0.62f), b.Height * 0.4f, Fg, TextAlignment.Center, true);
                    double left = s?.SessionTimeRemain ?? -1;
                    // Only values from 0 up to 1e6 seconds are shown. Hours come from integer
                    // division and the rest from the TimeSpan, so 3725 s reads "1:02:05".
                    Text("session left " + (left >= 0 && left < 1e6 ? $"{(int)left / 3600}:{TimeSpan.FromSeconds(left):mm\\:ss}" : "--"),
                        RectangleF.FromLTRB(b.X, b.Y + b.Height * 0.62f, b.Right, b.Bottom), 12 * fs, Dim, TextAlignment.Center);
                    break;
                case WidgetType.Weather:
                    if (s == null) Centered("no data");
                    else Lines(b, fs, $"Air {s.AirTemp:0.0} °C", $"Track {s.TrackTemp:0.0} °C");
                    break;
                case WidgetType.SessionInfo:
                    Lines(b, fs, string.IsNullOrEmpty(_meta?.TrackName) ? "track unknown" : _meta.TrackName, _meta?.TrackConfig ?? "",
                        _meta?.SessionType ?? "", s == null ? "no data" : $"Lap {s.Lap} · {s.Incidents}x incidents",
                        s == null ? "" : s.Demo || _meta?.Demo == true ? "DEMO data" : "LIVE");
                    break;
            }
        }

        private void Lines(RectangleF b, float fs, params string[] lines)
        {
            // Lines share the body evenly but are at most 22 * fs tall; a 60 px body with five
            // lines gives 12 px rows.
            float rh = Math.Min(b.Height / lines.Length, 22 * fs);
            for (int i = 0; i < lines.Length; i++) Text(lines[i], new RectangleF(b.X, b.Y + i * rh, b.Width, rh), 13 * fs, i == 0 ? Fg : Dim);
        }

        /// <summary>
        /// Zero or negative times show dashes; 83.456 s reads "1:23.456".
        /// </summary>
        private static string LapTime(float t) => t > 0 ? TimeSpan.FromSeconds(t).ToString(@"m\:ss\.fff") : "-:--.---";

        private void DrawTower(Widget w, TelemetrySnapshot s, float fs)
        {
            var me = s.Cars.FirstOrDefault(c => c.Idx == s.PlayerCarIdx);
            // Gaps in time are read from lap distance at the best lap's pace.
            float lap = s.BestLapTime > 0 ? s.BestLapTime : 90;
            // The five columns start at 0, 34 and 80 from the left and at 128 and 58 from the
            // right, all scaled by fs. Each column ends where the next starts, and the last one
            // ends at the row's right edge.
            float[] cols = { 0, 34, 80, -128, -58 };
            foreach (var (r, c) in TowerRows(w))
            {
                bool mine = c.Idx == s.PlayerCarIdx;
                // The player's row is tinted with the accent and the selected opponent's with
                // Warn.
                if (mine || c.Idx == SelectedOpponentIdx) Fill(r, mine ? _accent : Warn, 0.22f, 3);
                var d = _meta?.Drivers.FirstOrDefault(x => x.CarIdx == c.Idx);
                // Positive when the player is ahead of this car. Player at lap 5 + 0.30 against a
                // car at lap 5 + 0.25 gives 0.05, which at a 90 s lap shows "+4.5". A full lap or
                // more shows whole laps, such as "+1L".
                float ahead = me == null ? 0 : me.Lap + me.LapDistPct - c.Lap - c.LapDistPct;
                string gap = me == null || mine ? "" : Math.Abs(ahead) >= 1 ? $"{ahead:+0;-0}L" : $"{ahead * lap:+0.0;-0.0}";
                string[] text = { c.Position > 0 ? "P" + c.Position : "-", "#" + (d?.CarNumber ?? c.Idx.ToString()),
                    (d?.UserName ?? "Car " + c.Idx) + (c.OnPitRoad ? " (pit)" : ""), LapTime(c.LastLapTime), gap };
                // Column edges: from the left when positive, from the right when negative.
                float X(int i) => i == cols.Length ? r.Right : cols[i] >= 0 ? r.X + cols[i] * fs : r.Right + cols[i] * fs;
                // The last lap and the gap are right-aligned, and only the position is bold; a gap
                // starting with '+' is drawn Good, any other gap Bad.
                for (int i = 0; i < text.Length; i++)
                    Text(text[i], RectangleF.FromLTRB(X(i) + 4, r.Y, X(i + 1) - 4, r.Bottom), 12 * fs, i == 4 && gap.Length > 0 ? (gap[0] == '+' ? Good : Bad) : Fg,
                        i >= 3 ? TextAlignment.Trailing : TextAlignment.Leading, i == 0);
            }
        }

        /// <summary>
        /// The outline fitted to the box (world y up), or turned heading-up about the focus car, or the chase view:
        /// heading-up, zoomed and centred low on the focus car.
        /// </summary>
        private Matrix3x2 MapTransform(Widget w, RectangleF b, IReadOnlyList<Vector2> pts, CarState? focus)
        {
            // Bounding box of the outline, which is fitted into the box in the plain view.
            Vector2 lo = new(float.MaxValue), hi = new(float.MinValue);
            foreach (var p in pts) (lo, hi) = (Vector2.Min(lo, p), Vector2.Max(hi, p));
            Vector2 centre = (lo + hi) / 2, anchor = new(b.X + b.Width / 2, b.Y + b.Height / 2);
            // A tiny minimum size avoids dividing by zero when all points coincide.
            var size = Vector2.Max(hi - lo, new Vector2(1e-3f));
            float k = 0.9f * Math.Min(b.Width / size.X, b.Height / size.Y), angle = 0;
            // Rotating needs a focus car and two track points 1 % of the lap apart to get its
            // heading.
            if ((w.MapRotate || w.MapChase) && focus != null && TrackMap.At(focus.LapDistPct) is { } f && TrackMap.At(focus.LapDistPct + 0.01f) is { } next)
            {
                // After the y flip the heading's angle is atan2(-dy, dx); rotating by -π/2 minus
                // it puts the heading at -π/2, straight up on a y-down screen.
                angle = -MathF.PI / 2 - MathF.Atan2(-(next - f).Y, (next - f).X);
                // fitted by the outline's radius so that no heading leaves the box
                k = 0.9f * Math.Min(b.Width, b.Height) / (2 * pts.Max(p => Vector2.Distance(p, centre)) + 1e-3f);
                // Chase view centres on the focus car, multiplies the scale by the zoom clamped to
                // 1..6 and places the car 72 % down the box, so more of the track ahead is shown.
                if (w.MapChase)
                {
                    centre = f;
                    k *= (float)Math.Clamp(w.MapZoom, 1, 6);
                    anchor.Y = b.Y + b.Height * 0.72f;
                }
            }
            // Row-vector order: move the centre to the origin, flip y, rotate, scale, then move to
            // the anchor.
            return Matrix3x2.CreateTranslation(-centre) * Matrix3x2.CreateScale(1, -1) * Matrix3x2.CreateRotation(angle)
                * Matrix3x2.CreateScale(k) * Matrix3x2.CreateTranslation(anchor);
        }

        private void DrawTrackMap(Widget w, TelemetrySnapshot? s, RectangleF b, float fs)
        {
            var me = s?.Cars.FirstOrDefault(c => c.Idx == s.PlayerCarIdx);
            // Focusing the selected opponent falls back to the player when that car is not in the
            // frame.
            var focus = w.MapFocusSelected ? s?.Cars.FirstOrDefault(c => c.Idx == SelectedOpponentIdx) ?? me : me;
            var pts = TrackMap.Points;
            var m = MapTransform(w, b, pts, focus);
            var screen = pts.Select(p => Vector2.Transform(p, m)).ToList();
            bool closed = TrackMap.Outline != null;
            // A wide faint stroke under a thin bright one; the outline is closed only when
            // TrackMap.Outline is set.
            Poly(screen, Fg, 7 * fs, closed, 0.18f);
            Poly(screen, Fg, 1.5f * fs, closed, 0.8f);
            if (closed && TrackMap.At(0) is { } start) Dot(Vector2.Transform(start, m), 4 * fs, Fg, 1, 2 * fs);
            if (s == null) return;
            // Mode 2 shows the player and the selected opponent, mode 3 the cars within 5 % of the lap of the player.
            var cars = s.Cars.Where(c => TrackMapMode switch
            {
                2 => c == me || c.Idx == SelectedOpponentIdx,
                3 => me == null || MathF.Abs(c.LapDistPct - me.LapDistPct - MathF.Round(c.LapDistPct - me.LapDistPct)) < 0.05f,
                _ => true,
            });
            // False sorts before true, so the player and the selected opponent are drawn last, on
            // top of the others.
            foreach (var c in cars.OrderBy(c => c == me || c.Idx == SelectedOpponentIdx))
            {
                if (TrackMap.At(c.LapDistPct) is not { } p) continue;
                var q = Vector2.Transform(p, m);
                bool mine = c == me, sel = c.Idx == SelectedOpponentIdx;
                Dot(q, (mine || sel ? 6.5f : 4.5f) * fs, mine ? _accent : sel ? Warn : Fg);
                if (TrackMapMode == 1 && c.Position > 0)
                    Text(c.Position.ToString(), new RectangleF(q.X + 7 * fs, q.Y - 9 * fs, 30 * fs, 18 * fs), 11 * fs, Fg, bold: true);
            }
        }

        private void DrawRpm(TelemetrySnapshot s, RectangleF b, float fs)
        {
            // The scale top is the recorded top RPM rounded up to the next 1000, at least 1000, so
            // 7350 gives 8000. The gear area is as wide as the body height, but at most a third of
            // the width.
            float top = MathF.Ceiling(Math.Max(_rpmTop, 1000) / 1000) * 1000, gw = Math.Min(b.Height, b.Width / 3);
            var bar = new RectangleF(b.X, b.Y + 4, b.Width - gw - 8, b.Height * 0.45f);
            float f = Math.Clamp(s.Rpm / top, 0, 1);
            Fill(bar, Fg, 0.08f, 3);
            // The fill is Bad above 92 % of the scale, Warn above 80 % and Good below.
            Fill(new RectangleF(bar.X, bar.Y, bar.Width * f, bar.Height), f > 0.92f ? Bad : f > 0.8f ? Warn : Good, 0.9f, 3);
            float px = bar.X + bar.Width * Math.Clamp(_rpmPeak / top, 0, 1);
            Line(new Vector2(px, bar.Y - 3), new Vector2(px, bar.Bottom + 3), Fg, 2);
            // Speed is multiplied by 3.6 for the km/h readout.
            Text($"{s.Rpm:0} rpm · peak {_rpmPeak:0} · {s.Speed * 3.6f:0} km/h", RectangleF.FromLTRB(bar.X, bar.Bottom + 4, bar.Right, b.Bottom), 12 * fs, Fg);
            // A negative gear shows R and gear 0 shows N.
            Text(s.Gear < 0 ? "R" : s.Gear == 0 ? "N" : s.Gear.ToString(), new RectangleF(b.Right - gw, b.Y, gw, b.Height), gw * 0.7f, _accent, TextAlignment.Center, true);
        }

        private void DrawInputs(RectangleF b, float fs)
        {
            RawColor4[] colors = { Good, Bad, DefaultAccent };
            float bw = 12 * fs;
            var trace = new RectangleF(b.X, b.Y, b.Width - 3 * (bw + 4), b.Height);
            Fill(trace, Fg, 0.05f, 3);
            var samples = _inputs.ToArray();
            for (int ch = 0; ch < 3; ch++)
            {
                // Samples are spread over InputSamples - 1 steps, so the trace reaches the right
                // edge only once the buffer holds InputSamples entries.
                Poly(samples.Select((v, i) => new Vector2(trace.X + trace.Width * i / (InputSamples - 1),
                    trace.Bottom - trace.Height * Math.Clamp(v[ch], 0, 1))).ToList(), colors[ch], 1.5f * fs, false);
                var bar = new RectangleF(trace.Right + 4 + ch * (bw + 4), b.Y, bw, b.Height);
                // Each bar shows that channel's newest sample, or zero when there are no samples.
                float v = samples.Length > 0 ? Math.Clamp(samples[^1][ch], 0, 1) : 0;
                Fill(bar, Fg, 0.08f, 2);
                Fill(RectangleF.FromLTRB(bar.X, bar.Bottom - bar.Height * v, bar.Right, bar.Bottom), colors[ch], 0.9f, 2);
            }
        }

        private void DrawDifferential(float[] d, TelemetrySnapshot? s, RectangleF b, float fs)
        {
            // The vertical scale is the largest absolute non-NaN value, at least 0.5 s, so the
            // graph spans ±span around the middle; with a maximum of 1.2, a value of 0.6 sits a
            // quarter of the height above the midline.
            float span = Math.Max(0.5f, d.Where(v => !float.IsNaN(v)).Select(MathF.Abs).DefaultIfEmpty(0).Max()), mid = b.Y + b.Height / 2;
            Vector2 At(int i) => new(b.X + b.Width * i / (d.Length - 1), mid - d[i] / span * b.Height / 2);
            Line(new Vector2(b.X, mid), new Vector2(b.Right, mid), Dim, 1, 0.6f);
            // A segment is skipped when either end is NaN, leaving a gap, and it takes its colour
            // from the sign of its later point.
            for (int i = 1; i < d.Length; i++)
                if (!float.IsNaN(d[i - 1]) && !float.IsNaN(d[i])) Line(At(i - 1), At(i), d[i] >= 0 ? Good : Bad, 2 * fs);
            Text($"±{span:0.0} s", new RectangleF(b.X, b.Y, b.Width, 16 * fs), 11 * fs, Dim, TextAlignment.Trailing);
            if (s == null) return;
            // The cursor sample follows the player's lap fraction; 0.5 with 200 samples gives
            // index 100.
            int k = Math.Clamp((int)(s.LapDistPct * d.Length), 0, d.Length - 1);
            float x = b.X + b.Width * k / (d.Length - 1);
            Line(new Vector2(x, b.Y), new Vector2(x, b.Bottom), Fg, 1, 0.7f);
            Text(float.IsNaN(d[k]) ? "--" : $"{d[k]:+0.00;-0.00} s", new RectangleF(b.X, b.Y, b.Width, 20 * fs), 14 * fs,
                float.IsNaN(d[k]) ? Dim : d[k] >= 0 ? Good : Bad, bold: true);
        }

        private void DrawMedia(Widget w, float fs)
        {
            var (buttons, info, video) = MediaLayout(w);
            foreach (var (code, r) in buttons)
            {
                // Labels follow the codes from MediaLayout: 1-5 capture, 10-15 player, 20-26
                // replay, and any other code (27) reads "Live".
                string label = code switch
                {
                    1 => MediaRecording ? "■ Stop" : "● Rec", 2 => "Shot", 3 => MediaAllScreens ? "All" : "Main", 4 => "Set", 5 => "YT",
                    10 => "Open", 11 => "|◀", 12 => "-10s", 13 => MediaPlaying ? "❚❚" : "▶", 14 => "+10s", 15 => "✕",
                    20 => "|◀", 21 => "◀◀", 22 => "◀L", 23 => "❚❚", 24 => "▶", 25 => "L▶", 26 => "▶▶", _ => "Live",
                };
                bool on = code == 1 && MediaRecording || code == 3 && MediaAllScreens || code == 13 && MediaPlaying;
                // Code 1 gets the Bad colour; the last argument is true for codes outside 11..15,
                // or for any code once a video is loaded.
                Button(r, label, on, 11 * fs, code == 1 ? Bad : null, code is < 11 or > 15 || MediaHasVideo);
            }
            // The info line turns red while recording.
            Text(MediaInfo ?? "", info, 11 * fs, MediaRecording ? Bad : Dim);
            Fill(video, Ink, 0.5f, 4);
            if (!MediaHasVideo) Text("no video · Open to play one", video, 12 * fs, Dim, TextAlignment.Center);
        }

        private void DrawSetup(Dictionary<string, string> setup, RectangleF b, float fs)
        {
            var a = _setupA;
            float rh = 18 * fs;
            // Differences from A first.
            var rows = setup.OrderBy(kv => a == null || a.GetValueOrDefault(kv.Key) == kv.Value).Take((int)(b.Height / rh)).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                var (key, value) = (rows[i].Key, rows[i].Value);
                var r = new RectangleF(b.X, b.Y + i * rh, b.Width, rh);
                string? was = a?.GetValueOrDefault(key);
                // A key missing from A also counts as a difference, because was is then null.
                bool diff = a != null && was != value;
                if (diff) Fill(r, Warn, 0.15f, 2);
                // Without A, the key takes the left 62 % and the value the rest. With A, the key
                // takes up to 50 %, A's value 50-75 % and the current value the last quarter.
                float valueX = r.X + r.Width * (a == null ? 0.62f : 0.5f);
                Text(key, RectangleF.FromLTRB(r.X, r.Y, valueX - 4, r.Bottom), 11 * fs, Dim);
                if (a != null) Text(was ?? "--", RectangleF.FromLTRB(valueX, r.Y, r.X + r.Width * 0.75f - 4, r.Bottom), 11 * fs, Dim);
                Text(value, RectangleF.FromLTRB(a == null ? valueX : r.X + r.Width * 0.75f, r.Y, r.Right, r.Bottom), 11 * fs, diff ? Warn : Fg, bold: diff);
            }
        }
    }
}
