using System;
using System.Threading;
using System.Windows;
namespace WpfDash
{
    public partial class MainWindow
    {
        private void PollLoop()
        {
            while (_running)
            {
                try
                {
                    // The null-forgiving operator is used because the thread starts only after
                    // _source is set.
                    var snapshot = _source!.Poll();
                    if (snapshot != null)
                    {
                        // Demo is marked before publishing, so readers never see a live-looking
                        // demo frame.
                        snapshot.Demo = !_source.IsLive && !_source.IsReplaying;
                        // A single reference write; the UI thread picks up the whole new snapshot
                        // on its next frame.
                        _latest = snapshot;
                        if (_recorder.IsRecording) _recorder.Write(snapshot);
                        // refresh session meta when the session version changes
                        int sv = _source.SessionVersion;
                        if (sv != _metaVersion)
                        {
                            _metaVersion = sv;
                            // Meta carries the same demo flag as the snapshot that triggered the
                            // reload.
                            var meta = _source.GetSessionMeta();
                            meta.Demo = snapshot.Demo;
                            _meta = meta;
                        }
                    }
                }
                // A failed session-meta load must not leave its version recorded, so the next
                // poll loads it again.
                catch { _metaVersion = -1; }

                // re-read Settings every poll so the slider takes effect without restart
                double hz = Math.Clamp(_videoRecorder.Settings.OverlayHz, 1.0, 120.0);
                // Polls at twice the overlay rate, bounded to 4–250 ms. For example, 60 Hz gives
                // 500/60 = 8 ms.
                Thread.Sleep(Math.Clamp((int)(500.0 / hz), 4, 250));
            }
        }

        /// <summary>Is the window point over one of the visible hosted WPF controls (video, panels, toolbox…)?</summary>
        private bool PointerOverHostedControl(Point p)
        {
            if (Content is not System.Windows.Controls.Panel root) return false;
            foreach (var child in root.Children)
            {
                // The surface image and the cursor canvas are skipped, because they cover the
                // whole window.
                if (child is not FrameworkElement fe || ReferenceEquals(fe, SurfaceImage) || ReferenceEquals(fe, CursorOverlay)
                    || fe.Visibility != Visibility.Visible || fe.ActualWidth < 1 || fe.ActualHeight < 1)
                    continue;
                try
                {
                    // Only the top-level children of the root grid are tested, using their
                    // bounding boxes.
                    var origin = fe.TransformToAncestor(this).Transform(new Point(0, 0));
                    if (p.X >= origin.X && p.Y >= origin.Y && p.X < origin.X + fe.ActualWidth && p.Y < origin.Y + fe.ActualHeight)
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// WPF-drawn cursor. The D2D surface cursor can't draw above hosted WPF
        /// controls, so while the pointer is over one of them this cursor is
        /// shown instead and the surface cursor is hidden.
        /// </summary>
        private void SyncWpfCursor()
        {
            if (CursorOverlay == null) return;
            try
            {
                GetCursorPos(out var screen);
                var p = PointFromScreen(new Point(screen.X, screen.Y));

                void Place(System.Windows.Shapes.Ellipse el, double rad, double thick)
                {
                    el.Width = rad * 2;
                    el.Height = rad * 2;
                    el.StrokeThickness = thick;
                    System.Windows.Controls.Canvas.SetLeft(el, p.X - rad);
                    System.Windows.Controls.Canvas.SetTop(el, p.Y - rad);
                }

                bool inWindow = p.X >= 0 && p.Y >= 0 && p.X < ActualWidth && p.Y < ActualHeight;
                if (!inWindow || !PointerOverHostedControl(p))
                {
                    if (CursorOverlay.Visibility != Visibility.Collapsed) CursorOverlay.Visibility = Visibility.Collapsed;
                    return;
                }
                // Settings size is in canvas px, scaled to window px. For example, 12 in a
                // 800-wide window gives 6.
                double radius = Math.Clamp(_videoRecorder.Settings.CursorSize, 3.0, 64.0) * (ActualWidth / BaseW);
                double ring = Math.Max(1.6, radius * 0.26);
                Place(CurHalo, radius, ring * 2);
                Place(CurRing, radius, ring);
                Place(CurDot, Math.Max(1.6, radius * 0.26), 1);
                CurDot.StrokeThickness = Math.Max(1, radius * 0.07);
                if (CursorOverlay.Visibility != Visibility.Visible) CursorOverlay.Visibility = Visibility.Visible;
                // The surface cursor is hidden so only one cursor shows over a hosted control.
                _renderer!.CursorPos = null;
            }
            catch
            {
                CursorOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }
}
