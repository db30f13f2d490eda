/*
 * Covers the community track library and the surface menu. Syncs and submits learned track shapes
 * through TrackPioneers, and opens, navigates and closes the renderer-drawn menu. Menu state lives
 * on the renderer (Menu, MenuTitle, MenuScroll, MenuHover, MenuPos), while _menuStack keeps parent
 * levels for back navigation.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
namespace WpfDash
{
    public partial class MainWindow
    {
        private async Task SyncCommunityTracksAsync(bool announce)
        {
            string msg = await TrackPioneers.SyncAsync(_videoRecorder.Settings);
            if (announce) Flash(msg);
        }

        /// <summary>
        /// Handler for the renderer's TrackLearned event; as async void, any exception would escape
        /// to the dispatcher, so all are caught here.
        /// </summary>
        private async void OnTrackLearned(string key, Vector2[] path)
        {
            try
            {
                string? msg = await TrackPioneers.SubmitAsync(_videoRecorder.Settings, key, path, _meta);
                if (msg != null) Flash(msg);
                else if (!_videoRecorder.Settings.PioneerOptIn) Flash("track shape learned & saved · share it and claim Pioneer credit: Settings → Community Track Library");
            }
            catch { }
        }

        private void ShowSurfaceMenu(string title, System.Collections.Generic.List<SurfaceMenuItem> items, System.Windows.Point sp)
        {
            if (_renderer == null) return;
            // Opening a menu always starts a new root, dropping any submenu history.
            _menuStack.Clear();
            _renderer.MenuTitle = title;
            _renderer.Menu = items;
            _renderer.MenuScroll = 0;
            _renderer.MenuHover = -1;
            float maxRows = 20f;
            // Height counts at most 20 rows. Example: 5 items give 34 + 150 + 8 = 192, so Y is
            // clamped to 80..708; X is clamped to 0..1260.
            float height = 34f + Math.Min(items.Count, maxRows) * 30f + 8f;
            _renderer.MenuPos = new System.Numerics.Vector2(
                (float)Math.Clamp(sp.X + 6, 0, BaseW - 340),
                (float)Math.Clamp(sp.Y + 6, 80, Math.Max(80, BaseH - height)));
        }

        private void CloseSurfaceMenu()
        {
            _menuStack.Clear();
            if (_renderer != null) { _renderer.Menu = null; _renderer.MenuHover = -1; _renderer.MenuScroll = 0; }
        }

        private void ActivateMenuItem(SurfaceMenuItem it)
        {
            if (_renderer == null) return;
            if (it.IsBack)
            {
                if (_menuStack.Count > 0)
                {
                    var (title, items) = _menuStack[^1];
                    _menuStack.RemoveAt(_menuStack.Count - 1);
                    _renderer.MenuTitle = title;
                    _renderer.Menu = items;
                    _renderer.MenuScroll = 0;
                    _renderer.MenuHover = -1;
                }
                else CloseSurfaceMenu();
                return;
            }
            if (it.Children != null)
            {
                // The current level is pushed and a back item prepended, so the back entry is
                // always index 0 of a submenu.
                _menuStack.Add((_renderer.MenuTitle, _renderer.Menu!));
                var items = new System.Collections.Generic.List<SurfaceMenuItem> { new SurfaceMenuItem { Label = "‹ back", IsBack = true } };
                items.AddRange(it.Children);
                _renderer.MenuTitle = it.Label;
                _renderer.Menu = items;
                _renderer.MenuScroll = 0;
                _renderer.MenuHover = -1;
                return;
            }
            if (it.Click == null) return;
            it.Click(it);
            // Leaf items close the menu after their action unless marked StaysOpen.
            if (!it.StaysOpen) CloseSurfaceMenu();
        }

    }
}
