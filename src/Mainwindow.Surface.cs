/*
 * Pointer editing on the drawn surface. A left press picks a target in priority order (window
 * border, open menu, properties panel, sticky drop, topmost widget edge or body, marquee, window
 * drag); mouse move carries out that drag; release ends it or, for a press that barely moved,
 * passes a click to the renderer's hit tests. State set on press is read by move and cleared by
 * release or the sticky drop click. The wheel scrolls menus and the timing tower, scales the
 * window and changes widget opacities.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
namespace WpfDash
{
    public partial class MainWindow
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Any press hides the hover tip; OnMouseMove shows it again when not dragging.
            HoverTip.Visibility = Visibility.Collapsed;
            // Hot-zone presses are handled too, but the window-border resize below needs full
            // interactive mode.
            if ((!_clickthrough || _mediaHot) && _renderer != null && e.LeftButton == MouseButtonState.Pressed)
            {
                var wp = e.GetPosition(this);
                // window border resizes the overlay itself (interactive mode only)
                if (!_clickthrough)
                {
                    string? winEdge = WindowEdgeAt(wp);
                    if (winEdge != null)
                    {
                        _windowEdge = winEdge;
                        CaptureMouse();
                        e.Handled = true;
                        return;
                    }
                }
                var sp = ToSurface(wp);
                _pressSurfacePos = sp;
                var widgets = _renderer.CurrentLayout.Widgets;

                // an open surface menu takes the click
                if (_renderer.Menu != null)
                {
                    int? hit = _renderer.MenuHitTest((float)sp.X, (float)sp.Y);
                    // A valid row activates its item; a null or -2 result closes the menu, and any
                    // other result is consumed without closing.
                    if (hit is int idx && idx >= 0 && idx < _renderer.Menu.Count) ActivateMenuItem(_renderer.Menu[idx]);
                    else if (hit == null || hit == -2) CloseSurfaceMenu();
                    e.Handled = true;
                    return;
                }

                // in-surface properties panel
                string? region = _renderer.PropsHitTest((float)sp.X, (float)sp.Y);
                if (region != null)
                {
                    // A non-null region means the panel is open, so PropsFor is set here.
                    var pw = _renderer.PropsFor!;
                    switch (region)
                    {
                        case "close":
                            _renderer.PropsFor = null;
                            break;
                        case "header":
                            _propsDrag = "header";
                            _propsGrab = new Vector2((float)sp.X - _renderer.PropsPos.X, (float)sp.Y - _renderer.PropsPos.Y);
                            break;
                        case "op":
                        case "bg":
                        case "font":
                            PushUndo();
                            _propsDrag = region;
                            ApplyPropsSlider(region, (float)sp.X);
                            break;
                        case "borderless":
                            PushUndo();
                            pw.Borderless = !pw.Borderless;
                            if (!pw.Borderless && pw.BackgroundOpacity <= 0.005) pw.BackgroundOpacity = 1.0;
                            break;
                        default:
                            // Swatch regions carry their index after "sw": 0 clears the accent
                            // colour, any other index formats that palette entry as #RRGGBB.
                            if (region.StartsWith("sw"))
                            {
                                PushUndo();
                                int swatch = int.Parse(region.Substring(2));
                                pw.AccentColor = swatch != 0 ? $"#{DashRenderer.PropsSwatches[swatch]:X6}" : "";
                            }
                            break;
                    }
                    // Only a header or slider drag holds the capture; the release handler frees it.
                    if (_propsDrag != null) CaptureMouse();
                    e.Handled = true;
                    return;
                }

                // sticky drag: the second click drops what is being carried
                if (_stickyHeld)
                {
                    // The second click of a sticky drag drops the widget and resets all drag
                    // state.
                    _stickyHeld = false;
                    _activeWidget = null;
                    _activeEdge = null;
                    _movingWidget = false;
                    _movingGroup = false;
                    _resizingGroup = false;
                    _grabRects.Clear();
                    _renderer.SnapGuides.Clear();
                    ReleaseMouseCapture();
                    Flash("dropped");
                    e.Handled = true;
                    return;
                }

                // topmost widget first: an edge starts a resize, the body a move
                for (int i = widgets.Count - 1; i >= 0; i--)
                {
                    var w = widgets[i];
                    string? edge = EdgeAt(w, sp);
                    if (edge != null)
                    {
                        // Undo is pushed at press time, so one resize is one undo step.
                        PushUndo();
                        _activeWidget = w;
                        _activeEdge = edge;
                        _movingWidget = false;
                        _lastSurfacePos = sp;
                        _grabX = w.X; _grabY = w.Y; _grabW = w.Width; _grabH = w.Height;
                        var group = _renderer.GroupSelection;
                        // A resize becomes a group resize only when the widget belongs to a group
                        // of two or more.
                        _resizingGroup = group.Count > 1 && group.Contains(w);
                        _grabRects.Clear();
                        if (_resizingGroup)
                        {
                            // Each member's starting rectangle and the group bounding box are kept
                            // so every move rescales from them.
                            foreach (var g in group) _grabRects[g] = (g.X, g.Y, g.Width, g.Height);
                            _grabGx = group.Min(g => g.X);
                            _grabGy = group.Min(g => g.Y);
                            _grabGw = group.Max(g => g.X + g.Width) - _grabGx;
                            _grabGh = group.Max(g => g.Y + g.Height) - _grabGy;
                            Flash($"resizing {group.Count} widgets together — hold Ctrl for same-amount instead of proportional");
                        }
                        _stickyHeld = _videoRecorder.Settings.StickyDrag;
                        if (_stickyHeld && !_resizingGroup) Flash("resizing " + (w.Label ?? w.Type.ToString()) + " — click again to drop");
                        CaptureMouse();
                        e.Handled = true;
                        return;
                    }
                    if (Inside(w, sp))
                    {
                        // Ctrl+click toggles group membership
                        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                        {
                            // Remove returns false when the widget wasn't a member, and it is then
                            // added, so one call toggles membership.
                            if (!_renderer.GroupSelection.Remove(w)) _renderer.GroupSelection.Add(w);
                            Flash($"group: {_renderer.GroupSelection.Count} widget(s) — drag any member to move together");
                            e.Handled = true;
                            return;
                        }
                        PushUndo();
                        _activeWidget = w;
                        _activeEdge = null;
                        _movingWidget = true;
                        _grabX = w.X; _grabY = w.Y; _grabW = w.Width; _grabH = w.Height;
                        // A group move needs the pressed widget to be in a group of two or more;
                        // otherwise only it moves.
                        _movingGroup = _renderer.GroupSelection.Count > 1 && _renderer.GroupSelection.Contains(w);
                        _lastSurfacePos = sp;
                        _stickyHeld = _videoRecorder.Settings.StickyDrag;
                        if (_stickyHeld) Flash("carrying " + (w.Label ?? w.Type.ToString()) + " — click again to drop");
                        CaptureMouse();
                        e.Handled = true;
                        return;
                    }
                }

                // empty space: marquee in group mode (or with Ctrl), else drag the window
                if (_selectMode || (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    // A marquee starts on empty space in group mode, or with Ctrl held.
                    _marqueeStart = sp;
                    CaptureMouse();
                    e.Handled = true;
                    return;
                }
                // A plain press on empty space clears any group, then drags the window; DragMove
                // failures are ignored.
                if (_renderer.GroupSelection.Count > 0)
                {
                    _renderer.GroupSelection.Clear();
                    Flash("group selection cleared");
                }
                try { DragMove(); } catch { }
            }
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if ((!_clickthrough || _mediaHot) && _renderer != null)
            {
                var wp = e.GetPosition(this);
                var sp = ToSurface(wp);
                if (_renderer.Menu != null)
                    _renderer.MenuHover = _renderer.MenuHitTest((float)sp.X, (float)sp.Y) is int h && h >= 0 ? h : -1;

                // The topmost widget under the pointer, edge band included, gets the highlight
                // drawn by OnRendering.
                _hoverWidget = null;
                var widgets = _renderer.CurrentLayout.Widgets;
                for (int i = widgets.Count - 1; i >= 0; i--)
                {
                    if (Inside(widgets[i], sp) || EdgeAt(widgets[i], sp) != null)
                    {
                        _hoverWidget = widgets[i];
                        break;
                    }
                }

                // resizing the overlay window itself
                if (_windowEdge != null && e.LeftButton == MouseButtonState.Pressed)
                {
                    // Right and bottom follow the pointer with a 300×170 minimum; left and top
                    // move the window by the pointer's offset. Example: pointer at X -20 on the
                    // left edge moves Left by -20 and widens by 20.
                    if (_windowEdge.Contains('R')) Width = Math.Max(300, wp.X);
                    if (_windowEdge.Contains('B')) Height = Math.Max(170, wp.Y);
                    if (_windowEdge.Contains('L') && Width - wp.X >= 300) { Left += wp.X; Width -= wp.X; }
                    if (_windowEdge.Contains('T') && Height - wp.Y >= 170) { Top += wp.Y; Height -= wp.Y; }
                    Flash($"overlay: {Width:0}×{Height:0}");
                    e.Handled = true;
                    base.OnMouseMove(e);
                    return;
                }

                // The marquee rectangle is normalized so dragging in any direction gives positive
                // width and height.
                if (_marqueeStart is Point start && e.LeftButton == MouseButtonState.Pressed)
                {
                    _renderer.Marquee = ((float)Math.Min(start.X, sp.X), (float)Math.Min(start.Y, sp.Y),
                        (float)Math.Abs(sp.X - start.X), (float)Math.Abs(sp.Y - start.Y));
                    e.Handled = true;
                    base.OnMouseMove(e);
                    return;
                }

                if (_propsDrag != null && e.LeftButton == MouseButtonState.Pressed)
                {
                    if (_propsDrag == "header")
                    {
                        // Header drags are clamped so the panel stays on the canvas, within
                        // 0..1300 by 0..686.
                        float px = Math.Clamp((float)sp.X - _propsGrab.X, 0f, 1300f);
                        float py = Math.Clamp((float)sp.Y - _propsGrab.Y, 0f, 686f);
                        _renderer.PropsPos = new Vector2(px, py);
                    }
                    else ApplyPropsSlider(_propsDrag, (float)sp.X);
                    e.Handled = true;
                    base.OnMouseMove(e);
                    return;
                }

                // A sticky drag follows the pointer with no button held.
                if (_activeWidget != null && (_stickyHeld || e.LeftButton == MouseButtonState.Pressed))
                {
                    var w = _activeWidget;
                    double dx = sp.X - _lastSurfacePos.X;
                    double dy = sp.Y - _lastSurfacePos.Y;
                    double tx = sp.X - _pressSurfacePos.X;
                    double ty = sp.Y - _pressSurfacePos.Y;
                    if (_activeEdge != null && _resizingGroup)
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                        {
                            // same amount for every member
                            double gw = _activeEdge.Contains('R') ? tx : _activeEdge.Contains('L') ? -tx : 0;
                            double gh = _activeEdge.Contains('B') ? ty : _activeEdge.Contains('T') ? -ty : 0;
                            // The shared change is limited so the smallest member stays at least
                            // 2.5 wide or high. Example: narrowest 20, drag -30 limits it to
                            // -17.5.
                            if (gw < 0) gw = Math.Max(gw, 2.5 - _grabRects.Values.Min(r => r.W));
                            if (gh < 0) gh = Math.Max(gh, 2.5 - _grabRects.Values.Min(r => r.H));
                            foreach (var (g, r) in _grabRects)
                            {
                                g.Width = Math.Max(2.5, r.W + gw);
                                g.Height = Math.Max(2.5, r.H + gh);
                                g.X = _activeEdge.Contains('L') ? r.X + (r.W - g.Width) : r.X;
                                g.Y = _activeEdge.Contains('T') ? r.Y + (r.H - g.Height) : r.Y;
                            }
                        }
                        else
                        {
                            // proportional, anchored at the opposite edge of the group box
                            double newW = _grabGw + (_activeEdge.Contains('R') ? tx : _activeEdge.Contains('L') ? -tx : 0);
                            double newH = _grabGh + (_activeEdge.Contains('B') ? ty : _activeEdge.Contains('T') ? -ty : 0);
                            // Factors are relative to the starting group box, anchored at the
                            // opposite edge. Example: box width 400 at gx, right edge dragged +100
                            // gives fx 1.25; a member starting at gx + 200 moves to gx + 250.
                            double fx = _grabGw > 0.01 ? newW / _grabGw : 1;
                            double fy = _grabGh > 0.01 ? newH / _grabGh : 1;
                            // Factors are raised so no member ends below 2.5 in either dimension.
                            fx = Math.Max(fx, _grabRects.Values.Max(r => r.W > 0.01 ? 2.5 / r.W : 0));
                            fy = Math.Max(fy, _grabRects.Values.Max(r => r.H > 0.01 ? 2.5 / r.H : 0));
                            double ax = _activeEdge.Contains('L') ? _grabGx + _grabGw : _grabGx;
                            double ay = _activeEdge.Contains('T') ? _grabGy + _grabGh : _grabGy;
                            foreach (var (g, r) in _grabRects)
                            {
                                g.X = ax + (r.X - ax) * fx;
                                g.Y = ay + (r.Y - ay) * fy;
                                g.Width = Math.Max(2.5, r.W * fx);
                                g.Height = Math.Max(2.5, r.H * fy);
                            }
                        }
                        // Every member is clamped into the canvas after a group resize; snapping
                        // isn't applied to groups.
                        foreach (var g in _grabRects.Keys) ClampWidget(g);
                    }
                    else if (_activeEdge != null)
                    {
                        if (_activeEdge.Contains('L'))
                        {
                            // A left drag keeps the right edge fixed and stops 2.5 short of it.
                            double right = _grabX + _grabW;
                            double nx = Math.Min(right - 2.5, _grabX + tx);
                            w.X = nx;
                            w.Width = right - nx;
                        }
                        if (_activeEdge.Contains('R')) w.Width = Math.Max(2.5, _grabW + tx);
                        if (_activeEdge.Contains('T'))
                        {
                            double bottom = _grabY + _grabH;
                            double ny = Math.Min(bottom - 2.5, _grabY + ty);
                            w.Y = ny;
                            w.Height = bottom - ny;
                        }
                        if (_activeEdge.Contains('B')) w.Height = Math.Max(2.5, _grabH + ty);
                    }
                    else if (_movingWidget)
                    {
                        if (_movingGroup)
                        {
                            // move the whole group, stopping at the canvas border
                            var group = _renderer.GroupSelection;
                            // The step is clamped so the group's box stays on the canvas. Example:
                            // leftmost member at X 10 and a -30 step allow only -10.
                            dx = Math.Clamp(dx, -group.Min(g => g.X), BaseW - group.Max(g => g.X + g.Width));
                            dy = Math.Clamp(dy, -group.Min(g => g.Y), BaseH - group.Max(g => g.Y + g.Height));
                            foreach (var g in group) { g.X += dx; g.Y += dy; }
                        }
                        else
                        {
                            // Single moves start from the grab position plus the total offset, so
                            // snap shifts from earlier moves don't add up.
                            w.X = _grabX + tx;
                            w.Y = _grabY + ty;
                        }
                    }
                    // Guides are rebuilt on every move; only single-widget drags are snapped and
                    // clamped.
                    _renderer.SnapGuides.Clear();
                    if (!_movingGroup && !_resizingGroup)
                    {
                        ApplySnap(w, _activeEdge);
                        ClampWidget(w);
                    }
                    _lastSurfacePos = sp;
                }
                else
                {
                    // Outside a drag, the cursor shows what a press would do and the hover tip
                    // updates.
                    string? winEdge = WindowEdgeAt(wp);
                    Cursor = winEdge != null ? EdgeCursor(winEdge) : HoverCursor(sp);
                    UpdateHoverTip(sp, wp);
                }
            }
            base.OnMouseMove(e);
        }

        private void UpdateHoverTip(Point sp, Point wp)
        {
            string? tip = null;
            if (_videoRecorder.Settings.ShowTooltips && _renderer != null)
            {
                if (_renderer.HitTestIconBar((float)sp.X, (float)sp.Y) is { } ic)
                {
                    // Icon tips come from the renderer's catalog, falling back to the action name.
                    tip = ic.Item1 == "cfg" ? "Widget properties"
                        : ic.Item1 == "fav" ? "Favorite preset — right-click to set current as favorite"
                        : DashRenderer.IconCatalog.FirstOrDefault(c => c.Item1 == ic.Item1).Item2 ?? ic.Item1;
                }
                else
                {
                    var widgets = _renderer.CurrentLayout.Widgets;
                    for (int i = widgets.Count - 1; i >= 0; i--)
                    {
                        if (!Inside(widgets[i], sp)) continue;
                        double ms = _renderer.RenderMsFor(widgets[i]);
                        // The widget's share of the frame's render time. Example: 0.5 ms of a 4 ms
                        // frame shows 13%; a zero frame time shows 0%.
                        double pct = _renderer.FrameRenderMs > 0 ? ms / _renderer.FrameRenderMs * 100 : 0;
                        tip = $"{widgets[i].Label ?? widgets[i].Type.ToString()} — drag to move · edges resize · right-click for options"
                            + $"\ncost: {ms:0.00} ms/frame · {pct:0}% of overlay · {DashRenderer.CostLabel(ms)}";
                        break;
                    }
                }
            }
            if (tip == null)
            {
                if (HoverTip.Visibility != Visibility.Collapsed) HoverTip.Visibility = Visibility.Collapsed;
                return;
            }
            if (HoverTipText.Text != tip) HoverTipText.Text = tip;
            // The tip sits below and right of the pointer in window units.
            HoverTip.Margin = new Thickness(wp.X + 14, wp.Y + 20, 0, 0);
            if (HoverTip.Visibility != Visibility.Visible) HoverTip.Visibility = Visibility.Visible;
        }

        private Cursor HoverCursor(Point sp)
        {
            var widgets = _renderer!.CurrentLayout.Widgets;
            for (int i = widgets.Count - 1; i >= 0; i--)
            {
                // The topmost widget decides; its edge band is tested before its body.
                string? edge = EdgeAt(widgets[i], sp);
                if (edge != null) return EdgeCursor(edge);
                if (Inside(widgets[i], sp)) return Cursors.SizeAll;
            }
            return Cursors.Arrow;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_windowEdge != null)
            {
                _windowEdge = null;
                ReleaseMouseCapture();
                e.Handled = true;
                base.OnMouseLeftButtonUp(e);
                return;
            }

            // finish a marquee: select every widget the box touches
            if (_marqueeStart is Point start && _renderer != null)
            {
                var end = ToSurface(e.GetPosition(this));
                double x0 = Math.Min(start.X, end.X), y0 = Math.Min(start.Y, end.Y);
                double x1 = Math.Max(start.X, end.X), y1 = Math.Max(start.Y, end.Y);
                _marqueeStart = null;
                _renderer.Marquee = null;
                ReleaseMouseCapture();
                // Boxes no larger than 6 units in both directions count as a stray click and keep
                // the current group.
                if (x1 - x0 > 6 || y1 - y0 > 6)
                {
                    _renderer.GroupSelection.Clear();
                    // Widgets that only touch the box are selected too; strict comparisons leave
                    // out ones merely sharing a border.
                    foreach (var w in _renderer.CurrentLayout.Widgets)
                        if (w.X < x1 && w.X + w.Width > x0 && w.Y < y1 && w.Y + w.Height > y0)
                            _renderer.GroupSelection.Add(w);
                    Flash(_renderer.GroupSelection.Count > 0
                        ? $"group: {_renderer.GroupSelection.Count} widget(s) — drag any member to move together"
                        : "group: nothing in box");
                }
                e.Handled = true;
                base.OnMouseLeftButtonUp(e);
                return;
            }

            if (_propsDrag != null)
            {
                _propsDrag = null;
                ReleaseMouseCapture();
                e.Handled = true;
                base.OnMouseLeftButtonUp(e);
                return;
            }

            if (_activeWidget != null)
            {
                // A sticky drag continues after release; the next press drops it.
                if (_stickyHeld)
                {
                    e.Handled = true;
                    base.OnMouseLeftButtonUp(e);
                    return;
                }
                var sp = ToSurface(e.GetPosition(this));
                // a "move" that barely moved is a click on the widget's content
                bool click = _movingWidget && Math.Abs(sp.X - _pressSurfacePos.X) < 6 && Math.Abs(sp.Y - _pressSurfacePos.Y) < 6;
                _activeWidget = null;
                _activeEdge = null;
                _movingWidget = false;
                _movingGroup = false;
                _resizingGroup = false;
                _grabRects.Clear();
                _renderer?.SnapGuides.Clear();
                ReleaseMouseCapture();
                if (click && _renderer != null)
                {
                    float x = (float)sp.X, y = (float)sp.Y;
                    // Click targets are tried in order: icon bar, tower title, track map title,
                    // tower row, pit service, media buttons and setup panel.
                    if (_renderer.HitTestIconBar(x, y) is { } icon)
                        HandleIconClick(icon.Item1, icon.Item2);
                    else if (_renderer.HitTestTowerTitle(x, y))
                    {
                        _renderer.TowerRelativeMode = !_renderer.TowerRelativeMode;
                        Flash(_renderer.TowerRelativeMode ? "timing: relative 5 (me, ahead, behind, leader, last on lead lap)" : "timing: full field");
                    }
                    else if (_renderer.HitTestTrackMapTitle(x, y))
                    {
                        // Cycles the four track map modes, wrapping from 3 back to 0.
                        _renderer.TrackMapMode = (_renderer.TrackMapMode + 1) % 4;
                        Flash("track map: " + DashRenderer.TrackMapModeNames[_renderer.TrackMapMode]);
                    }
                    else
                    {
                        int row = _renderer.HitTestTower(x, y);
                        int pit, media;
                        if (row >= 0) _renderer.SelectedOpponentIdx = row;
                        else if ((pit = _renderer.HitTestPitService(x, y)) >= 0) HandlePitClick(pit);
                        else if ((media = _renderer.HitTestMedia(x, y)) >= 0) HandleMediaClick(media);
                        else if (_renderer.HitTestSetup(x, y))
                            Flash(_renderer.CaptureSetupBaseline() ? "setup baseline A captured — panel now shows A vs current" : "no setup data to snapshot");
                    }
                }
                e.Handled = true;
            }
            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Wheel actions need full interactive mode; hot zones alone don't enable them.
            if (!_clickthrough && _renderer != null)
            {
                // scroll an open surface menu
                if (_renderer.Menu != null)
                {
                    var mp = ToSurface(e.GetPosition(this));
                    if (_renderer.MenuHitTest((float)mp.X, (float)mp.Y) != null)
                    {
                        // Scrolls three rows per notch, up to the item count minus the 20 visible
                        // rows.
                        int maxScroll = Math.Max(0, _renderer.Menu.Count - 20);
                        _renderer.MenuScroll = Math.Clamp(_renderer.MenuScroll + (e.Delta > 0 ? -3 : 3), 0, maxScroll);
                        e.Handled = true;
                        return;
                    }
                }
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    // Ctrl+wheel scales the whole overlay window
                    double f = e.Delta > 0 ? 1.08 : 1 / 1.08;
                    double w = Math.Clamp(Width * f, 400, SystemParameters.VirtualScreenWidth);
                    double h = Math.Clamp(Height * f, 225, SystemParameters.VirtualScreenHeight);
                    Width = w;
                    Height = h;
                    Flash($"overlay scale: {w:0}×{h:0}");
                    e.Handled = true;
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                {
                    // Alt+wheel: opacity of the widget under the pointer
                    var sp = ToSurface(e.GetPosition(this));
                    var widgets = _renderer.CurrentLayout.Widgets;
                    for (int i = widgets.Count - 1; i >= 0; i--)
                    {
                        if (!Inside(widgets[i], sp)) continue;
                        // Consecutive wheel notches share one undo snapshot.
                        PushUndoWheelBurst();
                        // Steps of 5% with a 5% floor, so the wheel can't make a widget fully
                        // invisible.
                        widgets[i].Opacity = Math.Clamp(widgets[i].Opacity + (e.Delta > 0 ? 0.05 : -0.05), 0.05, 1.0);
                        Flash($"{widgets[i].Label ?? widgets[i].Type.ToString()} opacity {widgets[i].Opacity * 100:0}%");
                        e.Handled = true;
                        break;
                    }
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    // Shift+wheel: background opacity of the widget under the pointer
                    var sp = ToSurface(e.GetPosition(this));
                    var widgets = _renderer.CurrentLayout.Widgets;
                    for (int i = widgets.Count - 1; i >= 0; i--)
                    {
                        if (!Inside(widgets[i], sp)) continue;
                        PushUndoWheelBurst();
                        widgets[i].BackgroundOpacity = Math.Clamp(widgets[i].BackgroundOpacity + (e.Delta > 0 ? 0.05 : -0.05), 0.0, 1.0);
                        // A visible background turns off borderless mode so the change can be
                        // seen.
                        if (widgets[i].BackgroundOpacity > 0.01) widgets[i].Borderless = false;
                        Flash($"{widgets[i].Label ?? widgets[i].Type.ToString()} background {widgets[i].BackgroundOpacity * 100:0}%");
                        e.Handled = true;
                        break;
                    }
                }
                else
                {
                    // plain wheel scrolls the timing tower
                    var sp = ToSurface(e.GetPosition(this));
                    // A plain wheel is consumed only over the timing tower; elsewhere it passes
                    // on.
                    if (_renderer.HitTestTowerArea((float)sp.X, (float)sp.Y))
                    {
                        _renderer.ScrollTower(e.Delta > 0 ? -3 : 3);
                        e.Handled = true;
                    }
                }
            }
            base.OnMouseWheel(e);
        }
    }
}
