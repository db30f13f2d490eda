/*
 * Maps the action names from the renderer's icon-bar hit test to window actions, reusing the
 * methods the hotkeys call. Names not listed fall through the switch and do nothing.
 */
using System.Windows;
using System.Windows.Controls;
namespace WpfDash
{
    public partial class MainWindow
    {
        /// <summary>Dispatch a click on an icon-bar glyph by its action name.</summary>
        private void HandleIconClick(string act, Widget wgt)
        {
            switch (act)
            {
                case "designer":
                {
                    OpenLayoutDesigner();
                    break;
                }
                case "keys":
                {
                    OpenHotkeyEditor();
                    break;
                }
                case "lock":
                {
                    // Toggles click-through, so from interactive mode the window goes back to
                    // passing clicks through.
                    SetClickthrough(!_clickthrough);
                    break;
                }
                case "close":
                {
                    Close();
                    break;
                }
                case "prev":
                {
                    CyclePreset(-1);
                    break;
                }
                case "next":
                {
                    CyclePreset(+1);
                    break;
                }
                case "recenter":
                {
                    OkbRemote.Recenter();
                    Flash("kneeboard recentered");
                    break;
                }
                case "fade":
                {
                    SetOverlayFade();
                    break;
                }
                case "rpmpeak":
                {
                    _renderer?.ResetRpmPeak();
                    Flash("peak rpm reset");
                    break;
                }
                case "kbtoggle":
                {
                    OkbRemote.ToggleVisibility();
                    Flash("kneeboard toggled");
                    break;
                }
                case "help":
                {
                    ToggleHelp();
                    break;
                }
                case "fav":
                {
                    // The favorite is stored by name; it is looked up in the refreshed preset
                    // list, and a name that no longer exists only produces a message.
                    var fav = LayoutStore.FavName;
                    if (string.IsNullOrEmpty(fav)) Flash("no favorite yet — right-click ★ to set the current preset as favorite");
                    else
                    {
                        RefreshPresetsKeepingCurrent();
                        int i3 = _presets.FindIndex(p => p.Name == fav);
                        if (i3 >= 0) SelectPreset(i3);
                        else Flash($"favorite '{fav}' no longer exists — right-click ★ to set a new one");
                    }
                    break;
                }
                // gear opens the full properties dialog
                case "cfg":
                {
                    // The gear opens properties for the widget the icon bar belongs to, which the
                    // hit test returns with the action name.
                    OpenWidgetProperties(wgt);
                    break;
                }
            }
        }
    }
}
