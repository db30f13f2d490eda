using System;
using System.Collections.Generic;
using System.Numerics;
using IrSdk;
using RectangleF = System.Drawing.RectangleF;
using SharpDX.Direct2D1;
namespace WpfDash
{
    public partial class DashRenderer : IDisposable
    {
        public DashRenderer(RenderTarget target, SharpDX.DirectWrite.Factory textFactory) { }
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
        public static readonly string[] TrackMapModeNames = { "a", "b", "c", "d" };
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
        public double FrameRenderMs { get; private set; }
        public double RenderMsFor(Widget w) => throw new NotImplementedException();
        public static string CostLabel(double ms) => throw new NotImplementedException();
        public void Render(TelemetrySnapshot? snap, SessionMeta? meta, bool hasData) => throw new NotImplementedException();
        public void PushInputs(TelemetrySnapshot snap) => throw new NotImplementedException();
        public void SetDifferential(float[]? diff) => throw new NotImplementedException();
        public void ResetRpmPeak() => throw new NotImplementedException();
        public void ScrollTower(int rows) => throw new NotImplementedException();
        public bool CaptureSetupBaseline() => throw new NotImplementedException();
        public static readonly (string, string)[] IconCatalog = { };
        public (string Act, Widget Widget)? HitTestIconBar(float x, float y) => throw new NotImplementedException();
        public int HitTestTower(float x, float y) => throw new NotImplementedException();
        public bool HitTestTowerTitle(float x, float y) => throw new NotImplementedException();
        public bool HitTestTowerArea(float x, float y) => throw new NotImplementedException();
        public bool HitTestTrackMapTitle(float x, float y) => throw new NotImplementedException();
        public int HitTestPitService(float x, float y) => throw new NotImplementedException();
        public int HitTestMedia(float x, float y) => throw new NotImplementedException();
        public bool HitTestSetup(float x, float y) => throw new NotImplementedException();
        public List<SurfaceMenuItem>? Menu { get; set; }
        public string MenuTitle { get; set; } = "";
        public Vector2 MenuPos { get; set; }
        public int MenuScroll { get; set; }
        public int MenuHover { get; set; } = -1;
        public int? MenuHitTest(float x, float y) => throw new NotImplementedException();
        public Widget? PropsFor { get; set; }
        public Vector2 PropsPos { get; set; }
        public string? PropsHitTest(float x, float y) => throw new NotImplementedException();
        public float PropsTrackValue(float x) => throw new NotImplementedException();
        public static readonly int[] PropsSwatches = { 0 };
        public void Dispose() { }
    }
}
