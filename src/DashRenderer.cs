/*
 * Holds the state a dashboard frame needs and draws it with Direct2D. PushInputs runs first each
 * frame: it keeps the latest snapshot, appends the pedal sample to a 240-entry trace, raises the
 * rpm maxima and feeds the track learner. Render then takes the snapshot, session meta and current
 * layout, recomputes the control bar and media rectangles, draws each widget and then the chrome,
 * and times every widget. All drawing uses one shared brush whose colour is rewritten before each
 * primitive and scaled by the current widget's opacity. Any exception in a frame is counted and
 * recorded, so later frames still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using IrSdk;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using RectangleF = System.Drawing.RectangleF;
namespace WpfDash
{
    /// <summary>
    /// Draws the layout's widgets and the surface chrome with Direct2D, and answers the window's hit tests from
    /// the same geometry (DashRenderer.Layout.cs). Built without a device (null target) it still hit-tests.
    /// </summary>
    public partial class DashRenderer : IDisposable
    {
        /// <summary>
        /// Nullable so the renderer can exist without a device. Render returns at once when this or
        /// _dw is null, so the primitives below dereference both with !.
        /// </summary>
        private readonly RenderTarget? _rt;
        private readonly SharpDX.DirectWrite.Factory? _dw;
        /// <summary>
        /// The only brush. Brush() recolours it for each primitive, so each primitive uses it
        /// immediately.
        /// </summary>
        private SolidColorBrush? _brush;
        // The target's native object the brush belongs to: the surface swaps it in after a device loss.
        private IntPtr _brushFor;
        /// <summary>
        /// Text formats keyed by half-point size and weight. Text() shows how the key is built.
        /// </summary>
        private readonly Dictionary<int, TextFormat> _fonts = new();
        /// <summary>
        /// Replaced by a new dictionary every frame, so widgets that were removed or not reached
        /// drop out of the timings.
        /// </summary>
        private Dictionary<Widget, double> _widgetMs = new();
        // Opacity and accent of the widget being drawn.
        private float _alpha = 1;
        private RawColor4 _accent;

        // Inputs of the hit tests and widgets: the latest pushed snapshot; the frame's snapshot and meta.
        private TelemetrySnapshot? _snap, _frame;
        private SessionMeta? _meta;
        private string? _trackKey;
        /// <summary>
        /// Indexed by lap-distance bucket; widgets read it as set by SetDifferential.
        /// </summary>
        private float[]? _diff;
        /// <summary>
        /// Both rise to the highest rpm pushed. ResetRpmPeak clears only _rpmPeak.
        /// </summary>
        private float _rpmPeak, _rpmTop;
        /// <summary>
        /// Index of the first tower row; ScrollTower keeps it between 0 and the overflow count.
        /// </summary>
        private int _towerScroll;
        private Dictionary<string, string>? _setupA;
        private const int InputSamples = 240;
        /// <summary>
        /// X = throttle, Y = brake, Z = clutch, oldest sample first.
        /// </summary>
        private readonly Queue<Vector3> _inputs = new();

        public DashRenderer(RenderTarget target, SharpDX.DirectWrite.Factory textFactory)
        {
            _rt = target;
            _dw = textFactory;
        }

        public WidgetLayout CurrentLayout { get; set; } = DefaultLayouts.Layout01();
        public HashSet<Widget> GroupSelection { get; } = new();
        public Widget? SelectedWidget { get; set; }
        public Widget? HandleWidget { get; set; }
        public float HandleSize { get; set; }
        public bool ShowResizeHandles { get; set; }
        public bool InteractiveMode { get; set; }
        public Vector2? CursorPos { get; set; }
        public float CursorSize { get; set; }
        public string? StaleNotice { get; set; }
        public List<(float X1, float Y1, float X2, float Y2)> SnapGuides { get; } = new();
        public (float X, float Y, float W, float H)? Marquee { get; set; }
        public int SelectedOpponentIdx { get; set; } = -1;
        public bool TowerRelativeMode { get; set; }
        public int TrackMapMode { get; set; }
        public TrackMapLearner TrackMap { get; } = new();
        public bool MediaRecording { get; set; }
        public bool MediaPlaying { get; set; }
        public bool MediaHasVideo { get; set; }
        public bool MediaAllScreens { get; set; }
        public string? MediaInfo { get; set; }
        public RectangleF? MediaWidgetRect { get; private set; }
        public RectangleF? MediaVideoRect { get; private set; }
        public List<RectangleF> IconBarRects { get; } = new();
        public string? LastWidgetError { get; private set; }
        public int FrameErrors { get; private set; }
        public string? LastFrameError { get; private set; }
        /// <summary>Smoothed time of a whole frame's drawing.</summary>
        public double FrameRenderMs { get; private set; }

        /// <summary>Smoothed drawing time of the widget, 0 before it was drawn.</summary>
        public double RenderMsFor(Widget w) => _widgetMs.GetValueOrDefault(w);

        /// <summary>
        /// Example: 0.5 ms is at least 0.3 and below 1, so it is labelled "moderate"; 3 ms or more
        /// is "very heavy".
        /// </summary>
        public static string CostLabel(double ms) =>
            ms < 0.05 ? "negligible" : ms < 0.3 ? "light" : ms < 1 ? "moderate" : ms < 3 ? "heavy" : "very heavy";

        /// <summary>
        /// Exponential average with weight 0.1 for the new sample; 0 counts as no history. Example:
        /// old 2, now 4 gives 2.2. An average of exactly 0 restarts from the new value.
        /// </summary>
        private static double Smooth(double old, double now) => old == 0 ? now : old * 0.9 + now * 0.1;

        public void Render(TelemetrySnapshot? snap, SessionMeta? meta, bool hasData)
        {
            if (_rt == null || _dw == null) return;
            long t0 = Stopwatch.GetTimestamp();
            // Without data the frame's snapshot is null even when one is passed; _snap from
            // PushInputs is unaffected.
            _frame = hasData ? snap : null;
            _meta = meta;
            // Example: TrackName "Ring" and TrackConfig "GP" give "Ring - GP". A blank config
            // gives just "Ring", and a blank name gives null.
            _trackKey = string.IsNullOrWhiteSpace(meta?.TrackName) ? null
                : meta.TrackName + (string.IsNullOrWhiteSpace(meta.TrackConfig) ? "" : " - " + meta.TrackConfig);
            // Iterates a copy, so a layout change during drawing cannot break the loop.
            var widgets = CurrentLayout.Widgets.ToList();
            IconBarRects.Clear();
            // Icon rectangles are rebuilt before drawing, so they stay current for input even if
            // the drawing below throws.
            foreach (var cb in widgets.Where(w => w.Type == WidgetType.ControlBar)) IconBarRects.AddRange(IconRects(cb).Select(i => i.R));
            // With several media widgets only the last one's rectangles are published.
            var media = widgets.LastOrDefault(w => w.Type == WidgetType.Media);
            MediaWidgetRect = media == null ? null : Box(media);
            MediaVideoRect = media == null ? null : MediaLayout(media).Video;
            var times = new Dictionary<Widget, double>();
            try
            {
                // A brush belongs to one native target. When DxSurface swaps in a new target after
                // a device loss, the pointer changes and the brush is recreated on it.
                if (_brush == null || _brushFor != _rt.NativePointer)
                {
                    _brush?.Dispose();
                    _brush = new SolidColorBrush(_rt, Rgb(0xFFFFFF));
                    _brushFor = _rt.NativePointer;
                }
                // EndDraw sits in the finally block, so every BeginDraw is paired even when a
                // widget throws.
                _rt.BeginDraw();
                try
                {
                    // Transparent clear, so only drawn pixels cover what lies beneath.
                    _rt.Clear(new RawColor4(0, 0, 0, 0));
                    foreach (var w in widgets)
                    {
                        long w0 = Stopwatch.GetTimestamp();
                        DrawWidget(w);
                        // Smooths against last frame's value. A widget that throws leaves no
                        // entry, and its history is lost.
                        times[w] = Smooth(_widgetMs.GetValueOrDefault(w), Stopwatch.GetElapsedTime(w0).TotalMilliseconds);
                    }
                    (_alpha, _accent) = (1, DefaultAccent);
                    DrawChrome();
                }
                finally { _rt.EndDraw(); }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here, so the caller keeps calling Render on later
                // frames.
                FrameErrors++;
                LastFrameError = ex.Message;
            }
            _widgetMs = times;
            // Includes the rectangle setup before drawing and also counts failed frames.
            FrameRenderMs = Smooth(FrameRenderMs, Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
        }

        /// <summary>Every frame, before Render: the input trace, the rpm peak, the track learner and the hit tests' data.</summary>
        public void PushInputs(TelemetrySnapshot snap)
        {
            _snap = snap;
            _inputs.Enqueue(new Vector3(snap.Throttle, snap.Brake, snap.Clutch));
            while (_inputs.Count > InputSamples) _inputs.Dequeue();
            _rpmPeak = Math.Max(_rpmPeak, snap.Rpm);
            _rpmTop = Math.Max(_rpmTop, snap.Rpm);
            // _trackKey is set by Render, so the learner receives the key from the previous
            // frame's meta; it is null before the first Render.
            TrackMap.Feed(snap, _trackKey);
        }

        /// <summary>Seconds the player is ahead of the selected opponent by lap-distance bucket (NaN: no data), or null.</summary>
        public void SetDifferential(float[]? diff) => _diff = diff;

        public void ResetRpmPeak() => _rpmPeak = 0;

        public void ScrollTower(int rows)
        {
            var tower = CurrentLayout.Widgets.FirstOrDefault(w => w.Type == WidgetType.Tower);
            // Example: 40 cars with 25 rows fitting allows a scroll of 0 to 15. Without a tower,
            // or when all rows fit, the scroll is reset to 0.
            int max = tower == null ? 0 : Math.Max(0, (_snap?.Cars.Length ?? 0) - TowerFit(tower));
            _towerScroll = Math.Clamp(_towerScroll + rows, 0, max);
        }

        /// <summary>Keeps the current setup as baseline A; false without setup data.</summary>
        public bool CaptureSetupBaseline()
        {
            // Without meta or setup entries, the existing baseline is kept.
            if (_meta == null || _meta.Setup.Count == 0) return false;
            // A copy, so later changes to the meta's setup do not alter the baseline.
            _setupA = new Dictionary<string, string>(_meta.Setup);
            return true;
        }

        // ---- drawing primitives, all scaled by the current widget's opacity ----

        private static RawColor4 Rgb(int rgb, float a = 1) =>
            new(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, a);

        private static readonly RawColor4 Fg = Rgb(0xD7E3EF), Dim = Rgb(0x7F8C99), Panel = Rgb(0x0E141B), Ink = Rgb(0),
            Good = Rgb(0x66BB6A), Bad = Rgb(0xEF5350), Warn = Rgb(0xFFCA28), Guide = Rgb(0xFF40FF), DefaultAccent = Rgb(0x4FC3F7);

        /// <summary>
        /// Accepts only "#RRGGBB". Example: "#FF8800" gives Rgb(0xFF8800); "#F80", "red" or an
        /// empty string give DefaultAccent.
        /// </summary>
        private static RawColor4 Accent(string hex) =>
            hex.Length == 7 && hex[0] == '#' && int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, null, out int v) ? Rgb(v) : DefaultAccent;

        private static RawRectangleF Raw(RectangleF r) => new(r.Left, r.Top, r.Right, r.Bottom);

        private SolidColorBrush Brush(RawColor4 c, float a)
        {
            // The alpha is the colour's, times the call's, times the widget's. Example: colour 1,
            // a = 0.7, _alpha = 0.5 gives 0.35.
            _brush!.Color = new RawColor4(c.R, c.G, c.B, c.A * a * _alpha);
            return _brush;
        }

        private void Fill(RectangleF r, RawColor4 c, float a = 1, float radius = 0)
        {
            if (radius > 0) _rt!.FillRoundedRectangle(new RoundedRectangle { Rect = Raw(r), RadiusX = radius, RadiusY = radius }, Brush(c, a));
            else _rt!.FillRectangle(Raw(r), Brush(c, a));
        }

        private void Frame(RectangleF r, RawColor4 c, float width = 1, float a = 1, float radius = 0)
        {
            if (radius > 0) _rt!.DrawRoundedRectangle(new RoundedRectangle { Rect = Raw(r), RadiusX = radius, RadiusY = radius }, Brush(c, a), width);
            else _rt!.DrawRectangle(Raw(r), Brush(c, a), width);
        }

        private void Line(Vector2 p, Vector2 q, RawColor4 c, float width = 1, float a = 1) =>
            _rt!.DrawLine(new RawVector2(p.X, p.Y), new RawVector2(q.X, q.Y), Brush(c, a), width);

        /// <summary>A filled disc, or a ring when <paramref name="ring"/> is above 0.</summary>
        private void Dot(Vector2 p, float radius, RawColor4 c, float a = 1, float ring = 0)
        {
            var e = new Ellipse(new RawVector2(p.X, p.Y), radius, radius);
            if (ring > 0) _rt!.DrawEllipse(e, Brush(c, a), ring);
            else _rt!.FillEllipse(e, Brush(c, a));
        }

        private void Poly(IReadOnlyList<Vector2> pts, RawColor4 c, float width, bool closed, float a = 1)
        {
            // Fewer than two points draw nothing. The closing segment needs at least three.
            for (int i = 1; i < pts.Count; i++) Line(pts[i - 1], pts[i], c, width, a);
            if (closed && pts.Count > 2) Line(pts[^1], pts[0], c, width, a);
        }

        /// <summary>One line of text, vertically centred in <paramref name="r"/> and clipped to it.</summary>
        private void Text(string s, RectangleF r, float size, RawColor4 c, TextAlignment align = TextAlignment.Leading, bool bold = false, float a = 1)
        {
            // Example: size 12 gives key 48; bold gives 49, whose format size is 49 / 4 = 12.25.
            // Sizes below 1 share the smallest key.
            int key = Math.Max(2, (int)(size * 2)) * 2 + (bold ? 1 : 0);
            if (!_fonts.TryGetValue(key, out var f))
                _fonts[key] = f = new TextFormat(_dw, "Segoe UI", bold ? FontWeight.SemiBold : FontWeight.Normal, FontStyle.Normal, key / 4f)
                {
                    WordWrapping = WordWrapping.NoWrap,
                    ParagraphAlignment = ParagraphAlignment.Center,
                };
            // Cached formats are shared, so the alignment is set on every call.
            f.TextAlignment = align;
            _rt!.DrawText(s, f, Raw(r), Brush(c, a), DrawTextOptions.Clip);
        }

        /// <summary>A push button: filled when on, outlined when off, greyed text when disabled.</summary>
        private void Button(RectangleF r, string label, bool on, float size, RawColor4? onColor = null, bool enabled = true)
        {
            var c = onColor ?? _accent;
            Fill(r, on ? c : Fg, on ? 0.85f : 0.08f, 4);
            Frame(r, on ? c : Dim, 1, 0.7f, 4);
            // On a filled button the label uses Ink for contrast. Otherwise it is Fg, or Dim when
            // disabled.
            Text(label, r, size, on ? Ink : enabled ? Fg : Dim, TextAlignment.Center, true);
        }

        /// <summary>Runs <paramref name="draw"/> clipped to <paramref name="r"/>.</summary>
        private void Clipped(RectangleF r, Action draw)
        {
            // The clip is popped in finally, so an exception in draw cannot leave the target
            // clipped.
            _rt!.PushAxisAlignedClip(Raw(r), AntialiasMode.Aliased);
            try { draw(); }
            finally { _rt.PopAxisAlignedClip(); }
        }

        /// <summary>
        /// Only releases the brush and cached fonts. The target and text factory passed in are
        /// disposed by DxSurface.Dispose.
        /// </summary>
        public void Dispose()
        {
            _brush?.Dispose();
            _brush = null;
            foreach (var f in _fonts.Values) f.Dispose();
            _fonts.Clear();
        }
    }
}
