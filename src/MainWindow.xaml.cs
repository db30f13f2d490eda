/*
 * Runs an always-on-top overlay window that draws a 1600×900 widget layout through a
 * DirectX-backed surface and lets the user move, resize and configure those widgets. A background
 * thread polls global keys and controller buttons every 50 ms and runs matching actions on the UI
 * thread. CompositionTarget.Rendering drives OnRendering, which throttles to the configured rate,
 * feeds the latest telemetry snapshot to the renderer and lays the hosted WPF panels over their
 * widgets. Layout edits call PushUndo first, so the undo stack holds a clone from before each
 * change. Click-through is a window style bit set through ApplyWindowStyle.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using IrSdk;

namespace WpfDash
{
    public partial class MainWindow : Window
    {
        // ---- Win32 ----
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
        /// <summary>
        /// GetWindowLong and SetWindowLong read and write the extended window style;
        /// ApplyWindowStyle uses them to add or remove WS_EX_TRANSPARENT, which lets mouse input
        /// fall through to the window underneath.
        /// </summary>
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int newStyle);
        /// <summary>
        /// Polled from the keyboard thread; the high bit (0x8000) of the result means the key is
        /// down at the moment of the call, whichever window has focus.
        /// </summary>
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        /// <summary>
        /// Returns screen pixels; callers convert them with PointFromScreen before scaling to
        /// surface space.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        /// <summary>
        /// Used only by EnableDwmTransparency, with the DwmBlurBehind struct declared at the end of
        /// this class.
        /// </summary>
        [DllImport("dwmapi.dll")] private static extern int DwmEnableBlurBehindWindow(IntPtr hwnd, ref DwmBlurBehind bb);
        /// <summary>
        /// The region created here is handed to DWM and then deleted by this code, so the two calls
        /// are used as a pair.
        /// </summary>
        [DllImport("gdi32.dll")] private static extern IntPtr CreateRectRgn(int l, int t, int r, int b);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr o);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint flags);
        /// <summary>
        /// MonitorFromWindow and GetMonitorInfo give the work area of the monitor holding the
        /// window, in device pixels, for ClampWindowToScreen.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO mi);
        /// <summary>Path under the user's Documents folder (redirect-safe).</summary>
        private static string DocsDir(string root, string sub) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), root, sub);
        /// <summary>
        /// These folders are expression-bodied, so each access recomputes the path from the current
        /// Documents location.
        /// </summary>
        private static string TelemetryDir => DocsDir("iRacing", "telemetry");
        private static string VideosDir => DocsDir(AppPaths.Brand, "videos");
        private static string ScreenshotsDir => DocsDir(AppPaths.Brand, "screenshots");
        /// <summary>
        /// Passed as the insert-after handle to SetWindowPos to put the window in the topmost band.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int GWL_EXSTYLE = -20;
        private const int VK_LCONTROL = 0xA2;
        private const int VK_RCONTROL = 0xA3;
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOACTIVATE = 0x0010;

        // renderer surface size (all widget coordinates live in this space)
        private const int BaseW = 1600;
        /// <summary>
        /// Every widget rectangle, snap guide, menu and cursor position uses this 1600×900 space;
        /// ToSurface and the sx/sy factors in OnRendering convert between it and the window's
        /// actual size, which may have a different aspect ratio.
        /// </summary>
        private const int BaseH = 900;

        /// <summary>
        /// Set by HotZoneTick; while true the window takes mouse input even in click-through mode,
        /// and the mouse handlers then behave as in interactive mode.
        /// </summary>
        private bool _mediaHot;                 // cursor is over the video controls/indicator
        private DispatcherTimer? _hotTimer;

        /// <summary>
        /// Starts in click-through mode; SetClickthrough is the only place that changes it
        /// afterwards, and the keyboard thread reads it on each poll.
        /// </summary>
        private bool _clickthrough = true;
        private readonly KeyboardConfig _keyConfig = KeyboardConfig.Load();
        /// <summary>
        /// Holds cloned layouts pushed by PushUndo before each edit and popped by UndoLayout;
        /// nothing clears it, so undo can step back across preset switches too.
        /// </summary>
        private readonly Stack<WidgetLayout> _undoStack = new();
        private readonly TelemetryRecorder _recorder = new();
        private readonly MediaRecorder _videoRecorder = new();
        private DxSurface? _surface;
        private DashRenderer? _renderer;
        private AutoTelemetrySource? _source;
        private SessionMeta? _meta;
        /// <summary>
        /// Session version that PollLoop last turned into _meta; writing -1 makes the next poll
        /// reload session meta unless the source itself reports -1.
        /// </summary>
        private int _metaVersion = -1;
        private Thread? _pollThread;
        private Thread? _keyboardThread;
        /// <summary>
        /// _running ends both worker loops; _windowActive is written by Activated/Deactivated on
        /// the UI thread and read by the keyboard thread, hence volatile.
        /// </summary>
        private volatile bool _running;
        private volatile bool _windowActive;
        /// <summary>
        /// Built once by the keyboard thread; each entry's getter reads the binding from _keyConfig
        /// on every poll, so edits in the hotkey editor apply without rebuilding the array.
        /// </summary>
        private (Func<KeyBinding?> Get, Action Act, bool Background)[]? _hotActions;

        private ObsControlControl? _obsPanel;
        private KneeboardPanelControl? _kbPanel;   // software-rendered kneeboard
        private HelpPanelControl? _helpPanel;

        // ---- Video (local player; the SDK replay accepts only .rpy, so real
        // ---- video files play in this sidebar player instead) ----
        private ObsPanelSettings? _obsSettings;
        /// <summary>
        /// Track what VideoPlayer was told to do; MediaEnded clears _videoPlaying, and OnRendering
        /// copies both flags to the renderer each frame.
        /// </summary>
        private bool _videoLoaded;
        private bool _videoPlaying;
        /// <summary>
        /// Parent levels of the open surface menu as (title, items); ActivateMenuItem pushes when
        /// entering a submenu and pops on a back item, while ShowSurfaceMenu and CloseSurfaceMenu
        /// clear it.
        /// </summary>
        private List<(string Title, List<SurfaceMenuItem> Items)> _menuStack = new();
        /// <summary>
        /// Last recorder error already flashed, so OnRendering reports each distinct error once
        /// instead of every frame.
        /// </summary>
        private string? _shownMediaError;
        /// <summary>
        /// Starts at MinValue so the first Esc after launch is always more than 2 s from the
        /// "previous" one and never quits.
        /// </summary>
        private DateTime _lastEscapePress = DateTime.MinValue;
        /// <summary>
        /// Newest snapshot, replaced by the poll thread as one reference write; UI code copies it
        /// into a local before use so a frame works on a single snapshot.
        /// </summary>
        private TelemetrySnapshot? _latest;
        /// <summary>
        /// Chosen in the constructor from the saved media settings; when true, OnSourceInitialized
        /// calls EnableDwmTransparency once the window handle exists.
        /// </summary>
        private bool _dwmTransparency;    // WPF can't do per-pixel alpha without AllowsTransparency
        private DirectInputManager _diManager = new();   // global hotkeys from wheel / controller buttons

        /// <summary>
        /// Renderer and surface counters last seen; OnRendering logs and flashes whenever a live
        /// counter differs from its copy here, so each new failure is reported once.
        /// </summary>
        private int _fbLostSeen;
        private int _frameErrSeen;
        private int _presentSkipSeen;

        /// <summary>
        /// Time of the last Alt/Shift+wheel opacity change, read by PushUndoWheelBurst to group a
        /// burst of wheel ticks into one undo step.
        /// </summary>
        private DateTime _lastWheelFadeUndo = DateTime.MinValue;
        /// <summary>
        /// True while the look-down fade has hidden the overlay; UpdateLookDownFade uses it to fade
        /// once per crossing instead of every frame.
        /// </summary>
        private bool _lookDownFaded;
        private DispatcherTimer? _fadeTimer;
        /// <summary>
        /// Opacity the fade timer moves toward, 1.0 or 0.0; SetOverlayFade treats a value below 0.5
        /// as faded when toggling.
        /// </summary>
        private double _fadeTarget = 1.0;

        // ---- pointer interaction state ----
        private Widget? _activeWidget;
        private Widget? _selectedWidget;
        private string? _activeEdge;
        /// <summary>
        /// Set while the window's own 10-unit border band is dragged, holding the edges being
        /// resized.
        /// </summary>
        private string? _windowEdge;
        private bool _movingWidget;
        /// <summary>
        /// _lastSurfacePos is the previous mouse-move position and _pressSurfacePos the press
        /// position; single-widget drags use the total offset from the press, group moves the step
        /// since the last move.
        /// </summary>
        private Point _lastSurfacePos;
        private Point _pressSurfacePos;
        /// <summary>
        /// Written by the upload task on a worker thread and read by OnRendering; _ytStatus is null
        /// when no upload is running.
        /// </summary>
        private volatile bool _ytUploading;
        private volatile string? _ytStatus;
        private bool _movingGroup;
        private Widget? _hoverWidget;
        /// <summary>
        /// The active widget's rectangle at press time; resizes recompute from it plus the total
        /// pointer offset rather than adding up per-move deltas.
        /// </summary>
        private double _grabW, _grabH, _grabX, _grabY;
        private bool _resizingGroup;
        /// <summary>
        /// Group bounding box at the start of a group resize; with _grabRects (each member's
        /// starting rectangle) every move rescales from the original geometry.
        /// </summary>
        private double _grabGx, _grabGy, _grabGw, _grabGh;
        private readonly Dictionary<Widget, (double X, double Y, double W, double H)> _grabRects = new();
        /// <summary>
        /// Region of the in-surface properties panel being dragged ("header", "op", "bg" or
        /// "font"); _propsGrab is the pointer's offset from the panel origin for header drags.
        /// </summary>
        private string? _propsDrag;
        private System.Numerics.Vector2 _propsGrab;
        /// <summary>
        /// With the StickyDrag setting, a drag keeps following the pointer after the button is
        /// released, until the next left click drops it.
        /// </summary>
        private bool _stickyHeld;
        /// <summary>
        /// Surface point where a marquee drag started, or null when none is in progress.
        /// </summary>
        private Point? _marqueeStart;
        private bool _selectMode;
        /// <summary>
        /// Earliest time the next throttled frame may draw; see OnRendering.
        /// </summary>
        private DateTime _nextRenderTick;
        /// <summary>
        /// Cached settings description for the media widget; HandleMediaClick nulls it after
        /// settings or capture scope change so the next frame rebuilds it.
        /// </summary>
        private string? _mediaInfoCache;
        /// <summary>
        /// Until this time OnRendering leaves StatusText alone, which keeps a Flash message visible
        /// for three seconds.
        /// </summary>
        private DateTime _statusHold = DateTime.MinValue;

        internal DirectInputManager DiManager => _diManager;

        public MainWindow()
        {
            // An expired build shows the notice, tries to open a page in the shell and shuts down;
            // the return comes before InitializeComponent, so no content, threads or timers are
            // created.
            if (BuildInfo.IsExpired)
            {
                MessageBox.Show(BuildInfo.ExpiredMessage, "RaceVisor — build expired", MessageBoxButton.OK, MessageBoxImage.Warning);
                try
                {
                    Process.Start(new ProcessStartInfo("https://vendor.example/racevisor.html") { UseShellExecute = true });
                }
                catch { }
                Application.Current.Shutdown();
                return;
            }
            InitializeComponent();
            try
            {
                // The DWM route needs AllowsTransparency off; if the media settings can't be
                // loaded, the DWM route is turned off instead.
                _dwmTransparency = !MediaSettings.Load().LegacyTransparency;
                if (_dwmTransparency) AllowsTransparency = false;
            }
            catch
            {
                _dwmTransparency = false;
            }
            // Handle-dependent setup waits for SourceInitialized, because the native window
            // doesn't exist yet in the constructor.
            SourceInitialized += OnSourceInitialized;
            Closed += OnClosed;
            Activated += (_, _) => _windowActive = true;
            Deactivated += (_, _) => _windowActive = false;
            // At the end of a video the player rewinds to the start and is marked paused, so the
            // play button starts it again from the beginning.
            VideoPlayer.MediaEnded += (_, _) =>
            {
                _videoPlaying = false;
                VideoPlayer.Position = TimeSpan.Zero;
            };
            // Starting position at 65% across and 15% down the primary screen; ResetDefaults puts
            // the window back at the same spot.
            Left = SystemParameters.PrimaryScreenWidth * 0.65;
            Top = SystemParameters.PrimaryScreenHeight * 0.15;
        }

        // ---- Global controller + keyboard monitor (works even when overlay window isn't focused) ----
        private void KeyboardMonitorLoop()
        {
            // Runs on the keyboard thread until _running is cleared; the array order must stay
            // fixed because pressed[] below is indexed in parallel with it.
            _hotActions = BuildHotActions();
            // pressed[i] remembers whether hotkey i matched on the previous poll, so an action
            // fires once on the rising edge instead of every 50 ms while held.
            var pressed = new bool[_hotActions.Length];          // current press state per hotkey
            while (_running)
            {
                try
                {
                    // Background hotkeys (toggle click-through, kneeboard, fade, etc.) work
                    // even when the sim has focus. In-overlay-only hotkeys (Esc, Undo,
                    // Designer, Reset) require the overlay to be active to avoid
                    // accidental triggers while driving.
                    bool windowActiveForHotkeys = !_clickthrough && _windowActive;
                    
                    // Rescue hotkey: Ctrl+Alt+Shift+` — force click-through OFF and restore defaults
                    bool ctrlMonitor = (GetAsyncKeyState(VK_LCONTROL) & 0x8000) != 0 || (GetAsyncKeyState(VK_RCONTROL) & 0x8000) != 0;
                    // Both rescue chords use the generic Ctrl/Alt/Shift key codes, so either
                    // side's modifier counts; the latch makes the chord fire once per hold, and
                    // Dispatcher.Invoke blocks this thread until the restore has run on the UI
                    // thread.
                    bool emergencyChord = (GetAsyncKeyState(0x11) & 0x8000) != 0 &&  // Ctrl
                                          (GetAsyncKeyState(0x12) & 0x8000) != 0 &&  // Alt
                                          (GetAsyncKeyState(0x10) & 0x8000) != 0 &&  // Shift
                                          (GetAsyncKeyState(0xC0) & 0x8000) != 0;    // ` (grave)
                    if (emergencyChord && !_emergencyPressed)
                    {
                        _emergencyPressed = true;
                        Dispatcher.Invoke(() => { SetClickthrough(false); ResetDefaults(); Flash("EMERGENCY RESTORE — defaults loaded, interactive mode (Ctrl+Alt+Shift+`)"); });
                    }
                    else if (!emergencyChord) _emergencyPressed = false;

                    // Opacity rescue: Ctrl+Alt+Shift+1 — force-restore widget opacities to 1.0
                    bool opacityRescueChord = (GetAsyncKeyState(0x11) & 0x8000) != 0 &&  // Ctrl
                                            (GetAsyncKeyState(0x12) & 0x8000) != 0 &&  // Alt
                                            (GetAsyncKeyState(0x10) & 0x8000) != 0 &&  // Shift
                                            (GetAsyncKeyState(0x31) & 0x8000) != 0;    // 1 key
                    // Pushes undo before forcing every widget's opacity and background opacity to
                    // 1.0, so UndoLayout brings the previous values back.
                    if (opacityRescueChord && !_opacityRescuePressed)
                    {
                        _opacityRescuePressed = true;
                        Dispatcher.Invoke(() =>
                        {
                            if (_renderer == null) return;
                            PushUndo();
                            foreach (var w in _renderer.CurrentLayout.Widgets)
                            {
                                w.Opacity = 1.0;
                                w.BackgroundOpacity = 1.0;
                            }
                            _renderer.CurrentLayout.OverlayOpacity = 1.0;
                            ApplyOverlayOpacity(1.0);
                            Flash("all opacities → 100% (Ctrl+Alt+Shift+1, Ctrl+Z to undo)");
                        });
                    }
                    else if (!opacityRescueChord) _opacityRescuePressed = false;

                    // Snapshot DirectInput once per poll
                    var diPressed = _diManager.GetPressedButtons().ToList();
                    // DirectInput buttons are read once per poll (diPressed) and checked against
                    // every binding, rather than queried per binding.
                    for (int i = 0; i < _hotActions.Length; i++)
                    {
                        var (getBinding, act, background) = _hotActions[i];
                        var binding = getBinding();
                        // A null binding is skipped but keeps its slot in pressed[].
                        if (binding == null) continue;

                        // Check keyboard binding
                        bool kbMatch = binding.Vk != 0 && (GetAsyncKeyState(binding.Vk) & 0x8000) != 0;

                        // Check controller binding against the pre-snapshotted pressed buttons
                        bool ctrlMatch = false;
                        // Only a controller binding with a button index of 0 or more is compared
                        // with the pressed buttons.
                        if (binding.Controller != null && binding.Controller.Button >= 0)
                        {
                            foreach (var (dev, btn) in diPressed)
                                if (binding.Controller.Matches(dev, btn)) { ctrlMatch = true; break; }
                        }

                        // A keyboard match needs Ctrl held when the binding asks for it and, for
                        // non-background actions, an interactive and active overlay; a controller
                        // match ignores both. Example: Undo on its key while driving in
                        // click-through mode does nothing, while the same action on a wheel button
                        // runs.
                        bool match = (kbMatch && (!binding.Ctrl || ctrlMonitor) && (background || windowActiveForHotkeys)) || ctrlMatch;

                        if (match && !pressed[i])
                        {
                            pressed[i] = true;
                            // Action failures are caught on the UI thread and flashed; failures in
                            // the poll itself fall to the outer catch, so the loop keeps running.
                            Dispatcher.Invoke(() => { try { act(); } catch (Exception ex) { Flash("hotkey failed: " + ex.Message); } });
                        }
                        else if (!match)
                        {
                            pressed[i] = false;
                        }
                    }
                }
                catch { }
                // Sets the poll rate at about 20 per second; a press shorter than 50 ms can be
                // missed entirely.
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Background=true marks the six actions that work while the sim has focus; the rest need
        /// the overlay interactive and active. The LoadLayout binding steps to the next preset
        /// rather than opening a file.
        /// </summary>
        private (Func<KeyBinding?> Get, Action Act, bool Background)[] BuildHotActions() => new (Func<KeyBinding?> Get, Action Act, bool Background)[]
        {
            ((Func<KeyBinding?>)(() => _keyConfig.ToggleClickthrough), () =>
            {
                SetClickthrough(!_clickthrough);
                Flash(_clickthrough ? "clickthrough ON (overlay)" : "interactive — drag widgets to move, edges to resize, Ctrl+wheel scales overlay");
            }, true), // Global: works while sim has focus
            ((Func<KeyBinding?>)(() => _keyConfig.ExitApp), EscapeAction, false),
            ((Func<KeyBinding?>)(() => _keyConfig.LayoutClassic), () => SelectPreset(0), false),
            ((Func<KeyBinding?>)(() => _keyConfig.LayoutMinimal), () => SelectPreset(1), false),
            ((Func<KeyBinding?>)(() => _keyConfig.LayoutRacing), () => SelectPreset(2), false),
            ((Func<KeyBinding?>)(() => _keyConfig.LayoutAnalysis), () => SelectPreset(3), false),
            ((Func<KeyBinding?>)(() => _keyConfig.OpenLayoutEditor), OpenLayoutDesigner, false),
            ((Func<KeyBinding?>)(() => _keyConfig.SaveLayout), SaveLayoutAs, false),
            ((Func<KeyBinding?>)(() => _keyConfig.LoadLayout), () => CyclePreset(1), false),
            ((Func<KeyBinding?>)(() => _keyConfig.Undo), UndoLayout, false),
            ((Func<KeyBinding?>)(() => _keyConfig.ResetDefaults), ResetDefaults, false),
            ((Func<KeyBinding?>)(() => _keyConfig.OpenHotkeyEditor), OpenHotkeyEditor, false),
            ((Func<KeyBinding?>)(() => _keyConfig.ToggleRecording), ToggleRecording, false),
            ((Func<KeyBinding?>)(() => _keyConfig.OpenReplay), OpenReplay, false),
            ((Func<KeyBinding?>)(() => _keyConfig.RecenterKneeboard), () => { OkbRemote.Recenter(); Flash("kneeboard recentered"); }, true), // Global
            ((Func<KeyBinding?>)(() => _keyConfig.ToggleFade), () => SetOverlayFade(), true), // Global: clean shot mid-race
            ((Func<KeyBinding?>)(() => _keyConfig.ResetRpmPeak), () => { _renderer?.ResetRpmPeak(); Flash("peak rpm reset"); }, true), // Global
            ((Func<KeyBinding?>)(() => _keyConfig.ToggleKneeboard), () => { OkbRemote.ToggleVisibility(); Flash("kneeboard toggled"); }, true), // Global
            ((Func<KeyBinding?>)(() => _keyConfig.ToggleHelp), ToggleHelp, true), // Global
        };

        /// <summary>
        /// Latches for the two rescue chords, written only on the keyboard thread across polls.
        /// </summary>
        private bool _emergencyPressed;
        private bool _opacityRescuePressed;

        // ---- Recording (Ctrl+R) ----
        private void ToggleRecording()
        {
            if (_recorder.IsRecording)
            {
                // Frame count and file name are captured before Stop so the message describes the
                // recording just ended.
                int frames = _recorder.FrameCount;
                string path = Path.GetFileName(_recorder.FilePath);
                _recorder.Stop();
                RecIndicator.Opacity = 0;
                Flash($"recording stopped — {frames} frames → {path}");
            }
            else
            {
                // The recording is started with the current session meta; RecIndicator's opacity
                // is the on-screen recording marker.
                _recorder.Start(TelemetryDir, _meta);
                RecIndicator.Opacity = 1;
                Flash("● recording telemetry (Ctrl+R stops)");
            }
        }

        /// <summary>Start replaying a recording, or stop the current one.</summary>
        private void OpenReplay()
        {
            // Does nothing until OnSourceInitialized has created the telemetry source.
            if (_source == null) return;
            if (_source.IsReplaying)
            {
                _source.StopReplay();
                _metaVersion = -1;          // force a session-meta refresh for live/demo
                Flash("replay stopped — back to live/demo");
                return;
            }
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open RaceVisor telemetry recording",
                Filter = "RaceVisor telemetry (*.jsonl.gz)|*.jsonl.gz|All files (*.*)|*.*",
                InitialDirectory = Directory.Exists(TelemetryDir) ? TelemetryDir : null
            };
            if (dlg.ShowDialog(this) == true)
            {
                // On success _metaVersion is reset so PollLoop reloads session meta from the
                // replay; on failure the current live or demo source keeps running.
                if (_source.StartReplay(dlg.FileName))
                {
                    _metaVersion = -1;
                    Flash($"▶ replaying {Path.GetFileName(dlg.FileName)} (Ctrl+O stops)");
                }
                else Flash("could not load that file as a telemetry recording");
            }
        }

        /// <summary>
        /// Esc closes one thing per press, in priority order: help, surface menu, properties panel,
        /// then the first visible owned window; only when nothing is open does it count toward the
        /// double-press quit.
        /// </summary>
        private void EscapeAction()
        {
            // 0. In-app help overlay owns Esc while open
            if (HelpHost.Visibility == Visibility.Visible) { HelpHost.Visibility = Visibility.Collapsed; Flash("help closed"); return; }
            // 1. Close surface menu if open
            if (_renderer?.Menu != null)
            {
                CloseSurfaceMenu();
                Flash("menu closed");
                return;
            }

            // 2. Close properties panel if open
            if (_renderer?.PropsFor != null)
            {
                _renderer.PropsFor = null;
                Flash("properties panel closed");
                return;
            }

            // 3. Close any open floating panels (designer, hotkey editor, etc.)
            foreach (Window child in OwnedWindows)
            {
                // Closes the first visible owned window found and stops, so several open windows
                // need several presses.
                if (child.IsVisible)
                {
                    child.Close();
                    Flash("panel closed");
                    return;
                }
            }

            // 4. Double Esc to exit app
            if ((DateTime.UtcNow - _lastEscapePress).TotalSeconds < 2.0)
            {
                Close();
                return;
            }

            // A single press only arms the quit; a second press less than 2 s later closes the
            // window.
            _lastEscapePress = DateTime.UtcNow;
            Flash("press Esc again to quit RaceVisor");
        }

        // ---- Layout presets (keys 1-4 + dropdown) ----
        private void CyclePreset(int dir)
        {
            // Refreshes first so presets saved or deleted on disk are seen before stepping.
            RefreshPresetsKeepingCurrent();
            if (_presets.Count == 0) return;
            // Double modulo keeps the result in range for negative steps. Example: index 0, dir
            // -1, 4 presets gives ((-1 % 4) + 4) % 4 = 3, the last preset.
            _presetIndex = ((_presetIndex + dir) % _presets.Count + _presets.Count) % _presets.Count;
            ApplyPreset();
        }

        /// <summary>One undo step per burst of wheel-driven opacity changes.</summary>
        private void PushUndoWheelBurst()
        {
            // Pushes only when more than 1.5 s passed since the previous wheel change, and the
            // timestamp moves on every call, so a run of ticks under 1.5 s apart is one undo step.
            if ((DateTime.UtcNow - _lastWheelFadeUndo).TotalSeconds > 1.5) PushUndo();
            _lastWheelFadeUndo = DateTime.UtcNow;
        }

        // ---- Undo: snapshot the layout right before any change ----
        private void PushUndo()
        {
            // A clone, so later in-place edits to the current layout don't change the snapshot;
            // before the renderer exists nothing is recorded.
            if (_renderer != null) _undoStack.Push(_renderer.CurrentLayout.Clone());
        }

        private void UndoLayout()
        {
            if (_renderer != null && _undoStack.Count > 0)
            {
                // Each call undoes exactly one PushUndo by making the snapshot the current layout.
                _renderer.CurrentLayout = _undoStack.Pop();
                Flash($"undo — {_undoStack.Count} more step(s) available");
            }
            else Flash("nothing to undo");
        }

        private void ResetDefaults()
        {
            // Only the layout goes into the undo snapshot; window size and position, preset index
            // and last name set below are not restored by undo.
            PushUndo();
            if (_renderer != null) _renderer.CurrentLayout = DefaultLayouts.Layout01();
            _presetIndex = 0;
            LayoutNameText.Text = "Layout 01";
            LayoutStore.LastName = "Layout 01";
            // Saves the session at once so the reset survives a restart without waiting for the 5
            // s session timer.
            SaveSessionIfChanged();
            ApplyOverlayOpacity(1.0);
            // Default window size, then ClampWindowToScreen shrinks and moves it if it doesn't fit
            // the monitor's work area.
            Width = 1300;
            Height = 760;
            Left = SystemParameters.PrimaryScreenWidth * 0.65;
            Top = SystemParameters.PrimaryScreenHeight * 0.15;
            ClampWindowToScreen();
            Flash("reset to defaults (Ctrl+Z to undo layout)");
        }

        /// <summary>
        /// Fits the incoming layout into the canvas before it becomes current, after the undo
        /// snapshot of the old one.
        /// </summary>
        private void LoadLayout(WidgetLayout layout)
        {
            if (_renderer != null)
            {
                PushUndo();
                FitLayout(layout);
                _renderer.CurrentLayout = layout;
                Flash($"Layout: {layout.Widgets.Count} widgets");
            }
        }

        /// <summary>Open the overlay layout designer on the current layout.</summary>
        private void OpenLayoutDesigner()
        {
            // Switches OkbRemote to the designer tab from settings for the life of the modal
            // dialog; ShowDialog blocks, so the overlay tab is restored only after the designer
            // closes.
            OkbRemote.SetTab(_videoRecorder.Settings.OkbTabDesigner);
            var win = new LayoutDesigner { Owner = this };
            if (_renderer != null) win.OpenWith(_renderer.CurrentLayout, LayoutNameText.Text);
            win.ShowDialog();
            OkbRemote.SetTab(_videoRecorder.Settings.OkbTabOverlay);
        }

        /// <summary>
        /// Each entry pairs a saved layout name with a factory; _presetIndex points into this list
        /// and is re-resolved by name whenever the list is rebuilt.
        /// </summary>
        private List<(string Name, Func<WidgetLayout> Make)> _presets = new();
        private int _presetIndex;

        private void RefreshPresets()
        {
            _presets = new();
            // Factories call LayoutStore.Load only when a preset is applied, and a preset that
            // loads as null yields an empty layout; the list object is replaced, so indexes into
            // the old list must be resolved again.
            _presets.AddRange(LayoutStore.SavedNames().Select(name => (name, (Func<WidgetLayout>)(() => LayoutStore.Load(name) ?? new WidgetLayout()))));
            RefreshPresetsToolbox();
        }

        private void InitLayoutPresets()
        {
            RefreshPresets();
            string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "dashboard_layout.json");
            // Migration runs only when no presets are saved yet; the old file is deleted after the
            // save call returns, and any failure leaves it where it is.
            if (File.Exists(legacy) && LayoutStore.SavedNames().Count == 0)
            {
                try
                {
                    var migrated = System.Text.Json.JsonSerializer.Deserialize<WidgetLayout>(File.ReadAllText(legacy));
                    if (migrated != null) { LayoutStore.Save("My Layout", migrated); File.Delete(legacy); RefreshPresets(); }
                }
                catch { }
            }
            // start on the last layout that was loaded, else the first preset
            string last = LayoutStore.LastName;
            // Index of the last loaded name, else 0; with an empty list the index stays 0 and
            // ApplyPreset then returns without changing anything.
            int i = string.IsNullOrEmpty(last) ? -1 : _presets.FindIndex(p => p.Name == last);
            _presetIndex = i >= 0 ? i : 0;
            // restore the last session's working layout (only if it still has widgets)
            if (_renderer != null)
            {
                var session = LayoutStore.LoadSession();
                // A saved session with no widgets is ignored, so an emptied layout doesn't come
                // back on the next start and the preset is applied instead.
                if (session != null && session.Widgets.Count > 0)
                {
                    _renderer.CurrentLayout = session;
                    FitLayout(session);
                    ApplyOverlayOpacity(session.OverlayOpacity);
                    LayoutNameText.Text = _presets.Count > 0 ? _presets[_presetIndex].Name : "Layout 01";
                    // Seeds _sessionJson with the restored layout's text so the session timer
                    // doesn't write the same layout back.
                    _sessionJson = LayoutStore.SessionJson(session);
                    return;
                }
            }
            ApplyPreset(flash: false);
        }

        // periodic snapshot of the working layout
        private DispatcherTimer? _sessionTimer;
        private string? _sessionJson;
        /// <summary>
        /// Serializes the current layout and writes only when the text differs from the last write,
        /// so the periodic timer causes no disk writes while nothing changes; a serializer failure
        /// skips this round.
        /// </summary>
        private void SaveSessionIfChanged()
        {
            var layout = _renderer?.CurrentLayout;
            if (layout == null) return;
            string json;
            try { json = LayoutStore.SessionJson(layout); } catch { return; }
            if (json == _sessionJson) return;
            LayoutStore.SaveSession(json);
            _sessionJson = json;
        }

        private void ApplyPreset(bool flash = true)
        {
            if (_presets.Count == 0) return;
            var (name, make) = _presets[_presetIndex];
            if (_renderer != null)
            {
                // keep the existing control bar in place: it's a fixed system widget, not layout content
                var oldCb = _renderer.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.ControlBar);
                PushUndo();
                // Group selection holds widgets of the outgoing layout, so it is cleared before
                // the swap.
                _renderer.GroupSelection.Clear();
                _renderer.CurrentLayout = make();
                // FitLayout runs before the control bar geometry is copied, so the carried
                // position and size aren't rescaled by the fit.
                FitLayout(_renderer.CurrentLayout);
                if (oldCb != null)
                {
                    var newCb = _renderer.CurrentLayout.Widgets.FirstOrDefault(w => w.Type == WidgetType.ControlBar);
                    if (newCb != null) { newCb.X = oldCb.X; newCb.Y = oldCb.Y; newCb.Width = oldCb.Width; newCb.Height = oldCb.Height; }
                }
                ApplyOverlayOpacity(_renderer.CurrentLayout.OverlayOpacity);
            }
            LayoutNameText.Text = name;
            LayoutStore.LastName = name;
            if (flash) Flash($"layout: {name}  ({_presetIndex + 1}/{_presets.Count})");
        }

        /// <summary>
        /// Called every drawn frame; announce=false keeps these automatic fades from flashing
        /// status messages.
        /// </summary>
        private void UpdateLookDownFade()
        {
            var s = _videoRecorder.Settings;
            // Turning the setting off while faded brings the overlay back once and then stays
            // inactive.
            if (!s.LookDownFadeEnabled)
            {
                if (_lookDownFaded)
                {
                    _lookDownFaded = false;
                    SetOverlayFade(true, false);
                }
                return;
            }
            // Without a pitch reading the current faded state is kept.
            if (VrPose.PitchDeg is not float pitch) return;
            // Threshold is clamped to 5..80°. Example: 30 fades when pitch drops below -30° and
            // restores only above -25°.
            double threshold = Math.Clamp(s.LookDownFadeDeg, 5.0, 80.0);
            if (!_lookDownFaded && pitch < -threshold)
            {
                _lookDownFaded = true;
                SetOverlayFade(false, false);
                return;
            }
            // 5° hysteresis so the fade doesn't flicker at the threshold
            if (_lookDownFaded && pitch > -(threshold - 5.0))
            {
                _lookDownFaded = false;
                SetOverlayFade(true, false);
            }
        }

        private void ToggleHelp()
        {
            if (HelpHost.Visibility == Visibility.Visible)
            {
                HelpHost.Visibility = Visibility.Collapsed;
                Flash("help closed");
                return;
            }
            // The panel is built on first use and reused; its close callback does the same as the
            // Esc path.
            if (_helpPanel == null)
            {
                _helpPanel = new HelpPanelControl(Flash, () =>
                {
                    HelpHost.Visibility = Visibility.Collapsed;
                    Flash("help closed");
                }, _keyConfig, _videoRecorder.Settings);
                HelpHost.Child = _helpPanel;
            }
            SizeHelpHost();
            HelpHost.Visibility = Visibility.Visible;
            // The search box needs keyboard input, so click-through is turned off, which also
            // activates the window.
            if (_clickthrough) SetClickthrough(false);
            _helpPanel.FocusSearch();
            Flash("help - type to search, Esc closes");
        }

        private void SizeHelpHost()
        {
            // 72% by 80% of the window with minimums. Example: a 1300×760 window gives 936×608; a
            // 500×300 window gives 420×300.
            HelpHost.Width = Math.Max(420, ActualWidth * 0.72);
            HelpHost.Height = Math.Max(300, ActualHeight * 0.8);
        }

        public void ResetRpmPeakFromProperties()
        {
            _renderer?.ResetRpmPeak();
            Flash("peak rpm reset");
        }

        /// <summary>Fade the whole overlay out or back in (null toggles).</summary>
        private void SetOverlayFade(bool? visible = null, bool announce = true)
        {
            // With no argument this toggles: a target below 0.5 counts as faded, so the new target
            // becomes 1.0, otherwise 0.0.
            _fadeTarget = (visible ?? _fadeTarget < 0.5) ? 1.0 : 0.0;
            _fadeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            // The Tag marks that the Tick handler is already attached, so repeated calls don't add
            // handlers.
            if (_fadeTimer.Tag == null)
            {
                _fadeTimer.Tag = "wired";
                _fadeTimer.Tick += (_, _) =>
                {
                    // Each 16 ms tick moves opacity by 2/15; from 1.0 the seventh step reaches
                    // about 0.067, within one step of 0, so the eighth tick snaps to the target
                    // and stops the timer, roughly 130 ms per fade.
                    const double step = 2.0 / 15.0;
                    double cur = Opacity;
                    if (Math.Abs(cur - _fadeTarget) <= step)
                    {
                        Opacity = _fadeTarget;
                        _fadeTimer?.Stop();
                        return;
                    }
                    Opacity = cur + Math.Sign(_fadeTarget - cur) * step;
                };
            }
            _fadeTimer.Start();
            if (announce) Flash(_fadeTarget > 0.5 ? "overlay back" : "overlay faded out");
        }

        private string? _shownWidgetError;
        private void OnRendering(object? sender, EventArgs e)
        {
            // Skips frames until OnSourceInitialized has created surface, renderer and telemetry
            // source.
            if (_surface == null || _renderer == null || _source == null) return;

            // This event fires at the display refresh rate; cap the redraw at the
            // configured overlay rate (read fresh so settings apply without restart).
            double renderHz = Math.Clamp(_videoRecorder.Settings.OverlayHz, 1.0, 120.0);
            // At 119 Hz or more every Rendering event draws; below that, _nextRenderTick gates
            // frames. Example: 30 Hz allows the next draw 33.3 ms after this one. The next tick
            // counts from now, not from the previous tick.
            if (renderHz < 119.0)
            {
                var now = DateTime.UtcNow;
                if (now < _nextRenderTick) return;
                _nextRenderTick = now.AddSeconds(1.0 / renderHz);
            }

            // Read once into a local because the poll thread may replace _latest during the frame.
            TelemetrySnapshot? snap = _latest;
            if (snap != null) _renderer.PushInputs(snap);
            // Auto-select the first opponent as a default placeholder rival
            if (snap != null && _renderer.SelectedOpponentIdx < 0 && snap.Cars.Length > 1)
                _renderer.SelectedOpponentIdx = snap.Cars[1].Idx;

            // Choosing an opponent makes the source build the differential series for that car;
            // with none selected the renderer gets null.
            if (_renderer.SelectedOpponentIdx >= 0)
            {
                _source.SetSelectedOpponent(_renderer.SelectedOpponentIdx);   // builds the differential series
                var diff = _source.GetDifferential();
                _renderer.SetDifferential(diff);
            }
            else
            {
                _renderer.SetDifferential(null);
            }

            // A widget draw error is logged and flashed only when its text differs from the last
            // one shown.
            var widgetErr = _renderer.LastWidgetError;
            if (widgetErr != null && widgetErr != _shownWidgetError)
            {
                _shownWidgetError = widgetErr;
                DxSurface.LogState("WIDGET DRAW FAILED: " + widgetErr);
                Flash("widget draw failed — " + widgetErr);
            }

            // out-of-date notice: a watermark in EVERY layout, not just the default one
            _renderer.StaleNotice = BuildInfo.StaleNotice;
            _renderer.ShowResizeHandles = _videoRecorder.Settings.ShowResizeHandles;
            // The drawn resize handles use the same margin as the hit-testing in EdgeAt, so what
            // is drawn matches what can be grabbed.
            _renderer.HandleSize = (float)EdgeMargin;
            // highlight the widget being dragged, else the one under the cursor
            _renderer.HandleWidget = _activeWidget ?? _hoverWidget;
            _renderer.CursorSize = (float)_videoRecorder.Settings.CursorSize;

            bool drawCursor = _videoRecorder.Settings.DrawnCursor;
            try
            {
                // The pointer is mapped into surface space. Example: in an 800×450 window a
                // pointer at (200,100) becomes (400,200); outside the window or with DrawnCursor
                // off the cursor position is null.
                GetCursorPos(out var screen);
                var wp = PointFromScreen(new Point(screen.X, screen.Y));
                _renderer.CursorPos = drawCursor && wp.X >= 0 && wp.Y >= 0 && wp.X < ActualWidth && wp.Y < ActualHeight
                    ? new System.Numerics.Vector2((float)(wp.X * BaseW / ActualWidth), (float)(wp.Y * BaseH / ActualHeight))
                    : null;
            }
            catch { _renderer.CursorPos = null; }
            // SyncWpfCursor runs after the surface position is set and nulls it again while the
            // pointer is over a hosted WPF control, so only one cursor is drawn.
            SyncWpfCursor();                                        // WPF-drawn cursor so it shows above hosted WPF controls

            if (HelpHost.Visibility == Visibility.Visible)
                SizeHelpHost();                         // keep it sized if the window was resized
            UpdateLookDownFade();

            _renderer.MediaRecording = _videoRecorder.IsRecording;
            _renderer.MediaPlaying = _videoPlaying;
            _renderer.MediaHasVideo = _videoLoaded;
            _renderer.MediaAllScreens = _videoRecorder.Settings.CaptureAllScreens;
            // While recording the media widget shows elapsed time; otherwise upload progress if an
            // upload runs, else the cached settings description.
            _renderer.MediaInfo = _videoRecorder.IsRecording
                ? $"● {_videoRecorder.Elapsed:mm\\:ss}"
                : _ytStatus ?? (_mediaInfoCache ??= _videoRecorder.Settings.Describe());   // cached: this was a per-frame alloc

            // surface a failed video recording instead of leaving the user
            // guessing why the file is empty
            if (!_videoRecorder.IsRecording && _videoRecorder.LastError != null
                && _videoRecorder.LastError != _shownMediaError)
            {
                _shownMediaError = _videoRecorder.LastError;
                Flash("video recording FAILED: " + _shownMediaError);
            }
            // Follows _clickthrough only, so hot-zone interactivity doesn't switch the renderer
            // into interactive drawing.
            _renderer.InteractiveMode = !_clickthrough;

            // The three counters below are compared with the copies last seen; any change is
            // logged and flashed once with the new total.
            if (_renderer.FrameErrors != _frameErrSeen)
            {
                _frameErrSeen = _renderer.FrameErrors;
                DxSurface.LogState($"FRAME ERROR #{_frameErrSeen}: {_renderer.LastFrameError}");
                Flash($"frame failed to draw ({_frameErrSeen}x): {_renderer.LastFrameError}");
            }
            if (_surface.PresentSkips != _presentSkipSeen)
            {
                _presentSkipSeen = _surface.PresentSkips;
                DxSurface.LogState($"PRESENT SKIPPED #{_presentSkipSeen}");
                Flash($"frame not presented ({_presentSkipSeen}x) - WPF refused the surface");
            }
            if (_surface.FrontBufferLost != _fbLostSeen)
            {
                _fbLostSeen = _surface.FrontBufferLost;
                DxSurface.LogState($"FRONT BUFFER LOST/RESTORED #{_fbLostSeen}");
                Flash($"display surface was lost and restored ({_fbLostSeen}x) - that is the blink");
            }
            _renderer.Render(snap, _meta, snap != null);
            // Present comes after Render so the surface shows the frame just drawn.
            _surface.Present();

            var cb = _renderer.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.ControlBar);

            // LayoutPicker placement has three sources in order: the pinned global position from
            // settings, the ControlBar widget, then a fixed corner. In click-through mode none
            // runs, because SetClickthrough has collapsed the picker.
            if (_videoRecorder.Settings.GlobalControlBar && !_clickthrough)
            {
                // Pinned to a fixed screen position
                double sx = ActualWidth / BaseW, sy = ActualHeight / BaseH;
                // The pinned position is clamped in surface units, then scaled. Example: X setting
                // 1700 clamps to 1500; in an 800-wide window sx is 0.5, giving a left margin of
                // 750.
                LayoutPicker.Margin = new Thickness(
                    Math.Clamp(_videoRecorder.Settings.GlobalControlBarX, 0, BaseW - 100) * sx,
                    Math.Clamp(_videoRecorder.Settings.GlobalControlBarY, 0, 860) * sy, 0, 0);
                // NaN size lets the picker size to its content again after it followed a control
                // bar widget.
                LayoutPicker.Width = double.NaN;
                LayoutPicker.Height = double.NaN;
                LayoutPicker.Opacity = 1;
            }
            else if (cb != null && !_clickthrough)
            {
                // Follow the control bar widget on the overlay
                double sx = ActualWidth / BaseW, sy = ActualHeight / BaseH;
                LayoutPicker.Margin = new Thickness(cb.X * sx, cb.Y * sy, 0, 0);
                LayoutPicker.Width = Math.Max(1, cb.Width * sx);
                LayoutPicker.Height = Math.Max(1, cb.Height * sy);
                LayoutPicker.Opacity = cb.Opacity;
            }
            else if (!_clickthrough)
            {
                LayoutPicker.Margin = new Thickness(8, 8, 0, 0);
                LayoutPicker.Width = double.NaN;
                LayoutPicker.Height = double.NaN;
                LayoutPicker.Opacity = 1;
            }

            // VideoPlayer is a WPF element laid over the rectangle the renderer reserves in the
            // media widget; it is collapsed when no rectangle is reported or no video is loaded.
            var vr = _renderer.MediaVideoRect;
            if (vr != null && _videoLoaded)
            {
                double sx = ActualWidth / BaseW, sy = ActualHeight / BaseH;
                VideoPlayer.Visibility = Visibility.Visible;
                VideoPlayer.Margin = new Thickness(vr.Value.X * sx, vr.Value.Y * sy, 0, 0);
                VideoPlayer.Width = Math.Max(1, vr.Value.Width * sx);
                VideoPlayer.Height = Math.Max(1, vr.Value.Height * sy);
            }
            else if (VideoPlayer.Visibility != Visibility.Collapsed)
            {
                VideoPlayer.Visibility = Visibility.Collapsed;
            }

            var obs = _renderer.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.Obs);
            if (obs != null)
            {
                // Panel and context menu are built the first time the widget appears and kept
                // afterwards; removing the widget only collapses the host.
                if (_obsPanel == null)
                {
                    _obsSettings = ObsPanelSettings.Load();
                    _obsPanel = new ObsControlControl(_obsSettings, () => _obsSettings.Save());
                    var menu = new ContextMenu();
                    foreach (MenuItem it in _obsPanel.BuildContextMenuItems())
                        menu.Items.Add(it);
                    menu.Items.Add(new Separator());
                    var obsProps = new MenuItem { Header = "Widget properties…" };
                    // The menu item looks the widget up again at click time, since the layout may
                    // have been replaced after the menu was built.
                    obsProps.Click += (_, _) => { if (_renderer?.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.Obs) is { } x) OpenWidgetProperties(x); };
                    menu.Items.Add(obsProps);
                    _obsPanel.ContextMenu = menu;
                    ObsHost.Child = _obsPanel;
                }

                double sx = ActualWidth / BaseW, sy = ActualHeight / BaseH;
                ObsHost.Visibility = Visibility.Visible;
                ObsHost.Margin = new Thickness(obs.X * sx, obs.Y * sy, 0, 0);
                ObsHost.Width = Math.Max(1, obs.Width * sx);
                ObsHost.Height = Math.Max(1, obs.Height * sy);
                ObsHost.Opacity = Math.Clamp(obs.Opacity, 0.0, 1.0);
                // Hosted panels take the mouse only in interactive mode with neither design nor
                // group mode on; in those modes the drawn surface gets the clicks so the widget
                // can be moved.
                ObsHost.IsHitTestVisible = !_clickthrough && !(DesignModeToggle.IsChecked ?? false) && !(SelectModeToggle.IsChecked ?? false);
            }
            else if (ObsHost.Visibility != Visibility.Collapsed)
            {
                ObsHost.Visibility = Visibility.Collapsed;
            }

            // Software kneeboard: placement/opacity follow the Kneeboard Pose widget.
            var kb = _renderer.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.KneeboardPose);
            // The kneeboard host follows the same rules as the Obs host above: built once, placed
            // over its widget, hit-testable only in plain interactive mode.
            if (kb != null)
            {
                if (_kbPanel == null)
                {
                    _kbPanel = new KneeboardPanelControl(Flash);
                    var kbMenu = new ContextMenu();
                    var kbProps = new MenuItem { Header = "Widget properties…" };
                    kbProps.Click += (_, _) => { if (_renderer?.CurrentLayout?.Widgets.FirstOrDefault(w => w.Type == WidgetType.KneeboardPose) is { } x) OpenWidgetProperties(x); };
                    kbMenu.Items.Add(kbProps);
                    _kbPanel.ContextMenu = kbMenu;
                    KneeboardHost.Child = _kbPanel;
                }

                double sx = ActualWidth / BaseW, sy = ActualHeight / BaseH;
                KneeboardHost.Visibility = Visibility.Visible;
                KneeboardHost.Margin = new Thickness(kb.X * sx, kb.Y * sy, 0, 0);
                KneeboardHost.Width = Math.Max(1, kb.Width * sx);
                KneeboardHost.Height = Math.Max(1, kb.Height * sy);
                KneeboardHost.Opacity = Math.Clamp(kb.Opacity, 0.0, 1.0);
                KneeboardHost.IsHitTestVisible = !_clickthrough && !(DesignModeToggle.IsChecked ?? false) && !(SelectModeToggle.IsChecked ?? false);
            }
            else if (KneeboardHost.Visibility != Visibility.Collapsed)
            {
                KneeboardHost.Visibility = Visibility.Collapsed;
            }

            // Status is rebuilt only after a Flash hold expires. Prefixes are added in order, so
            // telemetry ends up leftmost: "● TELEMETRY 1200f | ● VIDEO 01:05 | live — …".
            if (DateTime.UtcNow >= _statusHold)
            {
                string status = snap == null ? "waiting for telemetry…"
                    : _source.IsReplaying ? $"▶ replay — {_source.ReplayName} (looping; Ctrl+O stops)"
                    : snap.Demo ? "demo data — start a sim to go live"
                    : $"live — {_source.SimName}";
                if (_videoRecorder.IsRecording) status = $"● VIDEO {_videoRecorder.Elapsed:mm\\:ss} | " + status;
                if (_recorder.IsRecording) status = $"● TELEMETRY {_recorder.FrameCount}f | " + status;
                if (StatusText.Text != status) StatusText.Text = status;   // skip the per-frame DependencyProperty write when unchanged
            }
        }

        /// <summary>Show a status message and keep it up for a few seconds.</summary>
        private void Flash(string message)
        {
            // Shows at once; OnRendering won't overwrite it for 3 s, and a later Flash replaces
            // the text and restarts the hold.
            StatusText.Text = message;
            _statusHold = DateTime.UtcNow.AddSeconds(3);
        }

        private void ApplyOverlayOpacity(double value)
        {
            // Clamped to 0..1; only slider values are set here, with the toolbox slider guarded by
            // a null check.
            value = Math.Clamp(value, 0.0, 1.0);
            OverlayOpacitySlider.Value = value;
            if (OverlayOpacitySliderInToolbox != null)
                OverlayOpacitySliderInToolbox.Value = value;
        }

        private void OnOverlayOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInitialized) return;   // InitializeComponent sets Value before the renderer exists
            if (_renderer != null)
            {
                // The slider value is written into the current layout, so it is saved with it and
                // included in undo snapshots.
                _renderer.CurrentLayout.OverlayOpacity = e.NewValue;
            }
        }

        private void RefreshPresetsKeepingCurrent()
        {
            // Remembers the current name before the rebuild. Example: index 5 of 6, the named
            // preset gone and 3 left, the index clamps to 2.
            var cur = _presets.Count > 0 ? _presets[Math.Clamp(_presetIndex, 0, _presets.Count - 1)].Name : null;
            RefreshPresets();
            int i = cur == null ? -1 : _presets.FindIndex(p => p.Name == cur);
            // If the preset disappeared, the old index is clamped into range.
            _presetIndex = i >= 0 ? i : Math.Clamp(_presetIndex, 0, Math.Max(0, _presets.Count - 1));
        }

        private void SelectPreset(int index)
        {
            RefreshPresetsKeepingCurrent();
            // The index refers to the refreshed list; out-of-range indexes do nothing, so a preset
            // hotkey beyond the number of saved presets is ignored.
            if (index < 0 || index >= _presets.Count) return;
            _presetIndex = index;
            ApplyPreset();
        }

        private void OnPrevLayout(object sender, RoutedEventArgs e) => CyclePreset(-1);
        private void OnNextLayout(object sender, RoutedEventArgs e) => CyclePreset(+1);
        private void OnSaveLayoutAs(object sender, RoutedEventArgs e) => SaveLayoutAs();

        /// <summary>Zoom every widget to fill the overlay window exactly (undoable), then fit the window to the content.</summary>
        private void OnFitOverlay(object sender, RoutedEventArgs e)
        {
            // Undo is pushed before the shift, so undo restores positions and sizes; the window
            // resize at the end isn't part of the snapshot.
            var ws = _renderer?.CurrentLayout.Widgets;
            if (ws == null || ws.Count == 0) { Flash("no widgets to fit"); return; }
            PushUndo();
            // 1. Anchor at top-left
            double minX = ws.Min(w => w.X);
            double minY = ws.Min(w => w.Y);
            foreach (var w in ws) { w.X -= minX; w.Y -= minY; }          // reanchor to the top-left

            // 2. Compute actual content bounds
            double contentMaxX = ws.Max(w => w.X + w.Width);
            // Extents are measured after the shift, so they equal the content's width and height.
            double contentMaxY = ws.Max(w => w.Y + w.Height);

            if (contentMaxX < 40 || contentMaxY < 40) { Flash("content too small to fit to"); return; }

            // 3. Fill layout space: stretch to exact 1600x900 canvas coordinates
            double sx = 1600.0 / contentMaxX;
            double sy = 900.0 / contentMaxY;

            foreach (var w in ws)
            {
                w.X *= sx;
                w.Width *= sx;
                w.Y *= sy;
                w.Height *= sy;
            }
            // The window shrinks by the content's share of the canvas measured before the stretch.
            // Example: 800 of 1600 wide in a 1300-wide window gives 650, with a 300×170 minimum.
            Width = Math.Max(300, ActualWidth * contentMaxX / BaseW);
            Height = Math.Max(170, ActualHeight * contentMaxY / BaseH);
            ClampWindowToScreen();
            Flash("overlay fitted to widgets (Ctrl+Z to undo layout part)");
        }

        private void OpenWidgetProperties(Widget wgt)
        {
            // Undo is pushed before the modal dialog, so everything done in it, including
            // deletion, is one undo step; a dialog closed without changes still leaves a snapshot.
            PushUndo();
            var win = new WidgetPropertiesWindow(wgt, _renderer?.CurrentLayout) { Owner = this };   // layout ref for the used-functions count
            win.ShowDialog();
            if (win.DeleteRequested && _renderer != null)
            {
                // The widget also leaves the group selection so a group drag won't move a widget
                // no longer in the layout.
                _renderer.CurrentLayout.Widgets.Remove(wgt);
                _renderer.GroupSelection.Remove(wgt);
                Flash($"{wgt.Type} removed (Ctrl+Z to undo)");
            }
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            // Right-click over a widget opens its surface menu while the overlay is
            // interactive, or while a hot zone is under the pointer.
            if (!_clickthrough || _mediaHot)
            {
                if (_renderer != null)
                {
                    // Everything below works in surface coordinates, matching the renderer's hit
                    // tests.
                    var sp = ToSurface(e.GetPosition(this));
                    // right-click also dismisses the open surface menu
                    if (_renderer.Menu != null) CloseSurfaceMenu();
                    // right-click on the ★ icon makes the current preset the favorite
                    var iconHit = _renderer.HitTestIconBar((float)sp.X, (float)sp.Y);
                    // Right-click on the ★ icon stores the shown preset name as favorite and stops
                    // here, so no widget menu opens.
                    if (iconHit != null && iconHit.Value.Act == "fav")
                    {
                        LayoutStore.FavName = LayoutNameText.Text;
                        Flash("★ favorite preset: " + LayoutNameText.Text);
                        e.Handled = true;
                        base.OnMouseRightButtonUp(e);
                        return;
                    }

                    // a hosted WPF panel on top of its widget owns the right-click
                    if (KneeboardHost.Visibility == Visibility.Visible && KneeboardHost.IsHitTestVisible)
                    {
                        // When a hosted panel over its widget is hit-testable, right-clicks inside
                        // that widget go to the panel's own context menu instead of the surface
                        // menu.
                        var kbW = _renderer.CurrentLayout.Widgets.FirstOrDefault(w => w.Type == WidgetType.KneeboardPose);
                        if (kbW != null && Inside(kbW, sp)) { base.OnMouseRightButtonUp(e); return; }
                    }
                    if (ObsHost.Visibility == Visibility.Visible && ObsHost.IsHitTestVisible)
                    {
                        var obsW = _renderer.CurrentLayout.Widgets.FirstOrDefault(w => w.Type == WidgetType.Obs);
                        if (obsW != null && Inside(obsW, sp)) { base.OnMouseRightButtonUp(e); return; }
                    }
                    // The end of the list is topmost, matching "Bring to front", which appends.
                    var widgets = _renderer.CurrentLayout.Widgets;
                    // iterate topmost-first and STOP at the first hit
                    for (int i = widgets.Count - 1; i >= 0; i--)
                    {
                        var w = widgets[i];
                        if (!Inside(w, sp)) continue;
                        var items = new List<SurfaceMenuItem>();
                        items.Add(new SurfaceMenuItem { Label = "Properties... (desktop window)", Click = _ => OpenWidgetProperties(w) });
                        // Places the panel right of the widget. Example: X 1400 plus width 150
                        // plus 12 is 1562, clamped to 1300; Y 20 clamps up to 80. The same 1300
                        // and 686 limits bound header drags.
                        items.Add(new SurfaceMenuItem { Label = "Properties here (VR-friendly)", Click = _ =>
                        {
                            _renderer.PropsFor = w;
                            float px = (float)Math.Clamp(w.X + w.Width + 12, 0, BaseW - 300);
                            float py = (float)Math.Clamp(w.Y, 80, BaseH - 214);
                            _renderer.PropsPos = new System.Numerics.Vector2(px, py);
                            Flash("properties panel - drag its header to move, X to close");
                        } });
                        // Checked means not borderless with visible background; turning it on with
                        // background near zero raises background opacity to 1 so the change shows.
                        items.Add(new SurfaceMenuItem { Label = "Show background", Checkable = true,
                            Checked = !w.Borderless && w.BackgroundOpacity > 0.005,
                            Click = it => { PushUndo(); it.Checked = !it.Checked; w.Borderless = !it.Checked;
                                if (it.Checked && w.BackgroundOpacity < 0.01) w.BackgroundOpacity = 1.0; } });
                        // Reordering the list changes drawing and hit-test order; the widget moves
                        // to the top or bottom of the stack.
                        items.Add(new SurfaceMenuItem { Label = "Bring to front", Click = _ => { PushUndo(); widgets.Remove(w); widgets.Add(w); } });
                        items.Add(new SurfaceMenuItem { Label = "Send to back", Click = _ => { PushUndo(); widgets.Remove(w); widgets.Insert(0, w); } });
                        // Track map widgets get extra submenus: map source, community library and
                        // view options.
                        if (w.Type == WidgetType.TrackMap)
                        {
                            // saved maps: Live follows the session, a saved map is pinned
                            var mapItems = new List<SurfaceMenuItem> { new SurfaceMenuItem { Label = "Live (follow session)", Checkable = true, Checked = !_renderer.TrackMap.Pinned,
                                Click = _ => { _renderer.TrackMap.Unpin(); Flash("track map: following the live session"); } } };
                            foreach (var n in TrackMapLearner.SavedMaps())
                                mapItems.Add(new SurfaceMenuItem { Label = n, Checkable = true, Checked = _renderer.TrackMap.Pinned && _renderer.TrackMap.TrackKey == n,
                                    Click = _ => Flash(_renderer.TrackMap.Pin(n) ? $"track map: {n} (pinned - Live to resume)" : $"couldn't load saved map '{n}'") });
                            items.Add(new SurfaceMenuItem { Label = "View saved track", Children = mapItems });
                            // optional community track library
                            var s = _videoRecorder.Settings;
                            // Enabling auto-download saves the setting and starts a sync at once,
                            // flashing any failure; disabling only saves.
                            var commItems = new List<SurfaceMenuItem>
                            {
                                new SurfaceMenuItem { Label = "Sync now - available soon" },
                                new SurfaceMenuItem { Label = "Auto-download community tracks", Checkable = true, Checked = s.CommunityTracksDownload,
                                    Click = async it => { it.Checked = !it.Checked; s.CommunityTracksDownload = it.Checked; s.Save(); if (it.Checked) try { await SyncCommunityTracksAsync(true); } catch (Exception ex) { Flash("community track sync failed: " + ex.Message); } } },
                                new SurfaceMenuItem { Label = "Share my learned tracks (Track Pioneer, opt-in)", Checkable = true, Checked = s.PioneerOptIn,
                                    Click = it => { it.Checked = !it.Checked; s.PioneerOptIn = it.Checked; s.Save(); Flash(s.PioneerOptIn
                                        ? (s.PioneerNotStaff ? "Track Pioneer sharing ON - new tracks you learn are shared & credited" : "sharing ON - also confirm \"I am not iRacing staff\" in Settings to claim credit")
                                        : "Track Pioneer sharing OFF - nothing leaves this PC"); } },
                                new SurfaceMenuItem { Label = "Open Track Pioneers page", Click = _ => TrackPioneers.OpenPioneersPage() },
                            };
                            items.Add(new SurfaceMenuItem { Label = "Community track library", Children = commItems });
                            // The zoom label item exists before the list, and RefZ rewrites its
                            // Label in place, so StaysOpen clicks update the open menu without
                            // rebuilding it.
                            var zLbl = new SurfaceMenuItem();
                            void RefZ() => zLbl.Label = $"Chase zoom: {w.MapZoom:0.0}x" + (w.MapChase ? "" : "   (enable chase view)");
                            RefZ();
                            // Zoom steps by 0.5 within 1..6 (e.g. 1.0 to 1.5) with no undo
                            // snapshot; the three toggles each push undo.
                            var mapInner = new List<SurfaceMenuItem>
                            {
                                new SurfaceMenuItem { Label = "Rotate with driver (heading-up)", Checkable = true, Checked = w.MapRotate, StaysOpen = true,
                                    Click = it => { PushUndo(); it.Checked = !it.Checked; w.MapRotate = it.Checked; } },
                                new SurfaceMenuItem { Label = "Rear chase view (zoomed)", Checkable = true, Checked = w.MapChase, StaysOpen = true,
                                    Click = it => { PushUndo(); it.Checked = !it.Checked; w.MapChase = it.Checked; RefZ(); } },
                                new SurfaceMenuItem { Label = "Focus selected opponent instead of me", Checkable = true, Checked = w.MapFocusSelected, StaysOpen = true,
                                    Click = it => { PushUndo(); it.Checked = !it.Checked; w.MapFocusSelected = it.Checked; } },
                                zLbl,
                                new SurfaceMenuItem { Label = "Chase zoom in  (+)", StaysOpen = true, Click = _ => { w.MapZoom = Math.Min(6, w.MapZoom + 0.5); RefZ(); } },
                                new SurfaceMenuItem { Label = "Chase zoom out (-)", StaysOpen = true, Click = _ => { w.MapZoom = Math.Max(1, w.MapZoom - 0.5); RefZ(); } },
                            };
                            items.Add(new SurfaceMenuItem { Label = "Map view", Children = mapInner });
                        }
                        items.Add(new SurfaceMenuItem { Label = "Undo last change", StaysOpen = true, Click = _ => UndoLayout() });
                        items.Add(new SurfaceMenuItem { Label = "Remove widget", Click = _ => { PushUndo(); widgets.Remove(w); _renderer.GroupSelection.Remove(w); Flash($"{w.Type} removed (Ctrl+Z to undo)"); } });
                        // The title falls back to the widget type; break stops at the topmost hit
                        // so only one menu opens.
                        ShowSurfaceMenu(w.Label ?? w.Type.ToString(), items, sp);
                        e.Handled = true;
                        break;
                    }
                }
            }
            base.OnMouseRightButtonUp(e);
        }

        private void OnSelectModeToggled(object sender, RoutedEventArgs e)
        {
            // Leaving group mode clears the group selection as well.
            _selectMode = SelectModeToggle.IsChecked ?? false;
            if (!_selectMode) _renderer?.GroupSelection.Clear();
            Flash(_selectMode ? "group mode: drag a box around widgets, then drag any of them to move all together" : "group mode off");
        }
        private void OnOpenLayoutDesigner(object sender, RoutedEventArgs e) => OpenLayoutDesigner();
        private void OnOpenHotkeyEditor(object sender, RoutedEventArgs e) => OpenHotkeyEditor();
        private void OnExitInteractive(object sender, RoutedEventArgs e) => SetClickthrough(true);

        private void SaveLayoutAs()
        {
            if (_renderer == null) return;
            var target = LayoutFileDialogs.AskSave(LayoutStore.SuggestSaveName(LayoutNameText.Text), this);
            if (target == null) return;
            LayoutFileDialogs.Write(target.Value, _renderer.CurrentLayout);
            // Only a save into the layouts folder becomes a preset and gets selected; other
            // targets are exported files.
            if (target.Value.IsPreset) RegisterSavedLayout(target.Value.Name);
            else Flash("exported: " + target.Value.Name + " (outside the layouts folder — not in the preset list)");
        }

        /// <summary>Name of the active layout/preset, for issue-report logs.</summary>
        public string CurrentLayoutName => LayoutNameText.Text;

        /// <summary>
        /// Called by the Designer after it saves a preset to the layouts folder:
        /// fold it into the preset list and select it.
        /// </summary>
        public void RegisterSavedLayout(string name)
        {
            RefreshPresets();
            // If the name isn't found after the refresh, FindIndex gives -1 and the index falls
            // back to 0 while the label still shows the given name.
            _presetIndex = Math.Max(0, _presets.FindIndex(p => p.Name == name));
            LayoutNameText.Text = name;
            LayoutStore.LastName = name;
            Flash("layout saved: " + name);
        }

        /// <summary>
        /// Called by the Designer's "Apply to overlay" button: show a layout
        /// on screen without saving it first.
        /// </summary>
        public void ApplyLayout(WidgetLayout layout)
        {
            // Unlike ApplyPreset and LoadLayout, the layout isn't passed through FitLayout here,
            // and the object passed in becomes the current layout.
            if (_renderer == null) return;
            PushUndo();
            _renderer.CurrentLayout = layout;
            ApplyOverlayOpacity(layout.OverlayOpacity);
            RefreshPresetsKeepingCurrent();
            Flash($"Applied: {layout.Widgets.Count} widgets");
        }

        private void OpenHotkeyEditor()
        {
            OkbRemote.SetTab(_videoRecorder.Settings.OkbTabHotkeys);
            // The shared _keyConfig is passed in, so changes made in the editor reach the keyboard
            // thread's getters on its next poll.
            var win = new HotkeyEditor(_keyConfig) { Owner = this };
            win.ShowDialog();
            OkbRemote.SetTab(_videoRecorder.Settings.OkbTabOverlay);    // back to the widget-settings tab
        }

        // ---- click-through toggle ----
        private void SetClickthrough(bool enabled)
        {
            // Ignored until InitializeComponent has run; any open surface menu is closed on every
            // switch.
            if (!IsInitialized) return;
            CloseSurfaceMenu();
            _clickthrough = enabled;
            if (enabled)
            {
                ClickthroughIndicator.Opacity = 0;
                LayoutPicker.Visibility = Visibility.Collapsed;
                // Clearing _mediaHot here keeps ApplyWindowStyle from leaving the window clickable
                // after switching back.
                _mediaHot = false;              // no media controls exposed in click-through
            }
            else
            {
                ClickthroughIndicator.Opacity = 1;
                LayoutPicker.Visibility = Visibility.Visible;
                Activate();           // take focus from the sim
            }
            // The style is applied last because ApplyWindowStyle reads both _clickthrough and
            // _mediaHot.
            ApplyWindowStyle();
        }

        /// <summary>
        /// Enable alpha compositing for transparent areas without AllowsTransparency:
        /// a transparent WPF composition background plus DWM blur-behind.
        /// </summary>
        private void EnableDwmTransparency(IntPtr hwnd)
        {
            // Any failure is swallowed; the window then keeps whatever background it already had.
            try
            {
                // (1) WPF root transparent colour
                var hs = HwndSource.FromHwnd(hwnd);
                if (hs?.CompositionTarget != null)
                    hs.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;
                // (2) DWM blur-behind for transparent areas
                var rgn = CreateRectRgn(0, 0, -1, -1);
                // Enable and blur-region flags are both set so DWM uses the region passed in; the
                // region handle stays owned by this code and is deleted after the call.
                var bb = new DwmBlurBehind
                {
                    dwFlags = 0x00000001 /*DWM_BB_ENABLE*/ | 0x00000002 /*DWM_BB_BLURREGION*/,
                    fEnable = true,
                    hRgnBlur = rgn,
                    fTransitionOnMaximized = false,
                };
                DwmEnableBlurBehindWindow(hwnd, ref bb);
                DeleteObject(rgn);
            }
            catch { }
        }

        // Log system display/DWM/device/power/activation messages so a visible
        // blink can be matched to the system event that preceded it.
        private void InstallBlinkTrace(IntPtr hwnd)
        {
            try
            {
                var hs = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
                if (hs == null) return;
                // The hook only logs: it returns zero and never sets handled, so every message
                // continues through normal processing.
                hs.AddHook((IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled) =>
                {
                    string? name = msg switch
                    {
                        126 => "WM_DISPLAYCHANGE",           // mode/refresh-rate transition
                        798 => "WM_DWMCOMPOSITIONCHANGED",
                        799 => $"WM_DWMNCRENDERINGCHANGED enabled={w != IntPtr.Zero}",
                        800 => "WM_DWMCOLORIZATIONCOLORCHANGED",
                        537 => "WM_DEVICECHANGE",            // hot-plug device arrived/removed
                        536 => "WM_POWERBROADCAST",          // display sleep/wake, suspend
                        28 => $"WM_ACTIVATEAPP active={w != IntPtr.Zero}",
                        736 => "WM_DPICHANGED",              // per-monitor DPI change
                        _ => null,
                    };
                    if (name != null) DxSurface.LogState(name);
                    return IntPtr.Zero;
                });
                DxSurface.LogState("--- blink trace started ---");
            }
            catch { }
        }

        /// <summary>Keep the overlay HWND_TOPMOST. Called from OnSourceInitialized.</summary>
        private void ReassertTopmost()
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (h == IntPtr.Zero) return;
                // NOMOVE and NOSIZE make SetWindowPos ignore the zero coordinates, and NOACTIVATE
                // keeps focus where it is.
                SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
            }
            catch { }
        }

        private void ApplyWindowStyle()
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Read-modify-write keeps all other extended style bits unchanged.
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            // Clicks pass through only when click-through is on and the pointer isn't over a hot
            // zone.
            bool clicks = _clickthrough && !_mediaHot;
            SetWindowLong(hwnd, GWL_EXSTYLE, clicks ? ex | WS_EX_TRANSPARENT : ex & ~WS_EX_TRANSPARENT);
        }

        // Hot zones: while otherwise click-through, go interactive if the
        // pointer is over the media video column or the control bar
        private void HotZoneTick(object? sender, EventArgs e)
        {
            if (_renderer == null) return;
            bool over = false;
            // Hit testing runs only in click-through mode with HotZones enabled; otherwise over
            // stays false, which clears _mediaHot.
            if (_clickthrough && _videoRecorder.Settings.HotZones)
            {
                try
                {
                    GetCursorPos(out POINT screen);
                    var wp = PointFromScreen(new System.Windows.Point(screen.X, screen.Y));
                    var sp = ToSurface(wp);
                    // Grace is in surface units on every side. Example: an icon bar rectangle
                    // spanning X 100..300 still counts at X 315.
                    const double grace = 20.0;   // don't drop interactivity the instant the pointer leaves
                    if (_renderer.MediaWidgetRect is { } m)
                        over = sp.X >= m.X - grace && sp.X <= m.X + m.Width + grace
                            && sp.Y >= m.Y - grace && sp.Y <= m.Y + m.Height + grace;
                    if (!over)
                        foreach (var ib in _renderer.IconBarRects)
                            if (sp.X >= ib.X - grace && sp.X <= ib.X + ib.Width + grace
                                && sp.Y >= ib.Y - grace && sp.Y <= ib.Y + ib.Height + grace)
                            { over = true; break; }
                }
                catch { }
            }
            // The window style changes only on transitions, not every 100 ms tick.
            if (over != _mediaHot)
            {
                _mediaHot = over;
                ApplyWindowStyle();
            }
        }

        // ---- coordinate mapping: window pixels -> renderer's 1600x900 surface ----
        private Point ToSurface(Point p) => new Point(p.X * BaseW / ActualWidth, p.Y * BaseH / ActualHeight);

        /// <summary>
        /// Snap the widget's just-resized/moved edge to nearby layout guides
        /// within SnapDistance canvas px; guides are drawn as thin lines while
        /// a snap is active (renderer SnapGuides, 1600×900 canvas coords).
        /// </summary>
        private void ApplySnap(Widget w, string? edge)
        {
            if (!_videoRecorder.Settings.SnapEnabled || _renderer == null) return;
            // Tolerance is clamped to 0..60 surface units; 0 disables snapping.
            double tol = Math.Clamp(_videoRecorder.Settings.SnapDistance, 0, 60);
            if (tol <= 0) return;

            // guide candidates (1600×900): window edges/thirds/center, plus every
            // other widget's edges and center lines
            var vGuides = new List<double> { 0, BaseW / 3.0, BaseW / 2.0, BaseW * 2.0 / 3.0, BaseW }; // x
            var hGuides = new List<double> { 0, BaseH / 3.0, BaseH / 2.0, BaseH * 2.0 / 3.0, BaseH }; // y
            foreach (var o in _renderer.CurrentLayout.Widgets)
            {
                if (ReferenceEquals(o, w)) continue;
                vGuides.Add(o.X); vGuides.Add(o.X + o.Width / 2.0); vGuides.Add(o.X + o.Width);
                hGuides.Add(o.Y); hGuides.Add(o.Y + o.Height / 2.0); hGuides.Add(o.Y + o.Height);
            }

            // is the edge within tol of the guide, and how far it's off
            static bool TryNear(double edgeX, double guide, double tol, out double delta)
            {
                delta = guide - edgeX;
                return Math.Abs(delta) <= tol;
            }

            if (edge == null)
            {
                // move mode: shift the widget so its left/center/right or
                // top/center/bottom lands on a guide (best single shift per axis)

                // horizontal: whichever of L/C/R is closest to any vertical guide
                double bestDX = 0, bestDist = double.MaxValue, snapVGuide = double.NaN;
                // Move mode picks the nearest of all edge/guide pairs. Example: tolerance 10, X
                // 795, width 100: the left edge is 5 from the center guide 800, but another
                // widget's edge at 897 is 2 from the right edge 895, so X shifts by +2.
                foreach (var g in vGuides)
                    foreach (var edgeX in new[] { w.X, w.X + w.Width / 2, w.X + w.Width })
                        if (TryNear(edgeX, g, tol, out double d) && Math.Abs(d) < bestDist)
                        { bestDist = Math.Abs(d); bestDX = d; snapVGuide = g; }
                // vertical: whichever of T/M/B is closest to any horizontal guide
                double bestDY = 0, bestDist2 = double.MaxValue, snapHGuide = double.NaN;
                foreach (var g in hGuides)
                    foreach (var edgeY in new[] { w.Y, w.Y + w.Height / 2, w.Y + w.Height })
                        if (TryNear(edgeY, g, tol, out double d) && Math.Abs(d) < bestDist2)
                        { bestDist2 = Math.Abs(d); bestDY = d; snapHGuide = g; }

                // A guide line is recorded only for axes that snapped; SnapGuides is cleared by
                // the mouse-move handler before each call.
                if (bestDist < double.MaxValue)
                {
                    w.X += bestDX;
                    _renderer.SnapGuides.Add(((float)snapVGuide, 0, (float)snapVGuide, BaseH));
                }
                if (bestDist2 < double.MaxValue)
                {
                    w.Y += bestDY;
                    _renderer.SnapGuides.Add((0, (float)snapHGuide, BaseW, (float)snapHGuide));
                }
                return;
            }

            // for each dragged edge, take the first guide in range that keeps the widget at least 2.5px
            if (edge.Contains('L'))
            {
                // Resize takes the first guide in list order within tolerance, not the nearest.
                // Example: tolerance 8, X 6, width 200: guide 0 gives d -6, so X becomes 0 and
                // width 206.
                foreach (var g in vGuides)
                    if (TryNear(w.X, g, tol, out double d) && w.Width - d > 2.5)
                    {
                        w.X += d; w.Width -= d;
                        _renderer.SnapGuides.Add(((float)g, 0, (float)g, BaseH));
                        break;
                    }
            }
            if (edge.Contains('R'))
            {
                foreach (var g in vGuides)
                    if (TryNear(w.X + w.Width, g, tol, out double d) && w.Width + d > 2.5)
                    {
                        w.Width += d;
                        _renderer.SnapGuides.Add(((float)g, 0, (float)g, BaseH));
                        break;
                    }
            }
            if (edge.Contains('T'))
            {
                foreach (var g in hGuides)
                    if (TryNear(w.Y, g, tol, out double d) && w.Height - d > 2.5)
                    {
                        w.Y += d; w.Height -= d;
                        _renderer.SnapGuides.Add((0, (float)g, BaseW, (float)g));
                        break;
                    }
            }
            if (edge.Contains('B'))
            {
                foreach (var g in hGuides)
                    if (TryNear(w.Y + w.Height, g, tol, out double d) && w.Height + d > 2.5)
                    {
                        w.Height += d;
                        _renderer.SnapGuides.Add((0, (float)g, BaseW, (float)g));
                        break;
                    }
            }
        }

        /// <summary>Apply a drag on one of the properties panel's sliders.</summary>
        private void ApplyPropsSlider(string? region, float x)
        {
            var wgt = _renderer?.PropsFor;
            if (wgt == null) return;
            // The renderer turns the pointer's X into a 0..1 track value for the panel's slider.
            float v = _renderer!.PropsTrackValue(x);
            if (region == "op") wgt.Opacity = Math.Clamp(v, 0.0, 1.0);
            else if (region == "bg")
            {
                wgt.BackgroundOpacity = Math.Clamp(v, 0.0, 1.0);
                if (wgt.BackgroundOpacity > 0.005) wgt.Borderless = false;
            }
            else if (region == "font") wgt.FontScale = Math.Clamp(0.5 + v * 1.5, 0.5, 2.0);
        }

        private static void ClampWidget(Widget w)
        {
            // Size is clamped first so BaseW - Width is never negative when X is clamped.
            w.Width = Math.Clamp(w.Width, 2.5, BaseW);
            w.Height = Math.Clamp(w.Height, 2.5, BaseH);
            w.X = Math.Clamp(w.X, 0, BaseW - w.Width);
            w.Y = Math.Clamp(w.Y, 0, BaseH - w.Height);
        }

        /// <summary>Pull the whole layout back inside the canvas if widgets ended up off-screen.</summary>
        private static void FitLayout(WidgetLayout layout)
        {
            // An empty layout is left alone, since Min and Max would have nothing to work on.
            if (layout.Widgets.Count == 0) return;
            double minX = layout.Widgets.Min(w => w.X);
            double minY = layout.Widgets.Min(w => w.Y);
            // Shifts only when something sits left of or above the canvas; layouts already inside
            // keep their positions.
            double dx = minX < 0 ? -minX : 0;
            double dy = minY < 0 ? -minY : 0;
            if (dx > 0 || dy > 0)
                foreach (var w in layout.Widgets) { w.X += dx; w.Y += dy; }
            double maxX = layout.Widgets.Max(w => w.X + w.Width);
            double maxY = layout.Widgets.Max(w => w.Y + w.Height);
            // Uniform shrink only, never growth. Example: content reaching X 2000 and Y 900 gives
            // min(1, 0.8, 1) = 0.8, applied to every widget.
            double scale = Math.Min(1.0, Math.Min(BaseW / maxX, BaseH / maxY));
            if (scale < 0.999)
                foreach (var w in layout.Widgets)
                {
                    w.X *= scale;
                    w.Y *= scale;
                    w.Width *= scale;
                    w.Height *= scale;
                }
            foreach (var w in layout.Widgets) ClampWidget(w);
        }

        /// <summary>Keep the window inside the work area of its monitor.</summary>
        private void ClampWindowToScreen()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            // Uses the nearest monitor if the window spans none.
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, 2 /*MONITOR_DEFAULTTONEAREST*/), ref mi)) return;
            // The work area is in device pixels and is converted to WPF units. Example: at 150%
            // scaling a 2560-pixel-wide work area is about 1707 units.
            var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topLeft = fromDevice.Transform(new Point(mi.rcWork.Left, mi.rcWork.Top));
            var bottomRight = fromDevice.Transform(new Point(mi.rcWork.Right, mi.rcWork.Bottom));
            // The size is reduced first so the Clamp bounds below stay ordered.
            if (Width > bottomRight.X - topLeft.X) Width = bottomRight.X - topLeft.X;
            if (Height > bottomRight.Y - topLeft.Y) Height = bottomRight.Y - topLeft.Y;
            Left = Math.Clamp(Left, topLeft.X, bottomRight.X - Width);
            Top = Math.Clamp(Top, topLeft.Y, bottomRight.Y - Height);
        }

        /// <summary>
        /// Setting clamped to 4..80 surface units; OnRendering also uses it as the drawn handle
        /// size.
        /// </summary>
        private double EdgeMargin => Math.Clamp(_videoRecorder.Settings.EdgeGrabMargin, 4.0, 80.0);

        /// <summary>Which edges of the widget ("T"/"B" + "L"/"R") the surface point grabs, or null.</summary>
        private string? EdgeAt(Widget w, Point sp)
        {
            // The band reaches m outside the widget as well as inside. Example: m 10, widget X
            // 100..300: X 92 near the top edge returns "TL"; X 150 at the top edge returns "T".
            double m = EdgeMargin;
            bool nearX = sp.X >= w.X - m && sp.X <= w.X + w.Width + m;
            bool nearY = sp.Y >= w.Y - m && sp.Y <= w.Y + w.Height + m;
            if (!nearX || !nearY) return null;
            string edge = "";
            // Top is tested before bottom and left before right, so on a widget smaller than 2m
            // the top or left edge wins.
            if (Math.Abs(sp.Y - w.Y) <= m) edge += "T";
            else if (Math.Abs(sp.Y - (w.Y + w.Height)) <= m) edge += "B";
            if (Math.Abs(sp.X - w.X) <= m) edge += "L";
            else if (Math.Abs(sp.X - (w.X + w.Width)) <= m) edge += "R";
            return edge.Length > 0 ? edge : null;
        }

        /// <summary>
        /// Edges are inclusive, so a point on the border counts as inside.
        /// </summary>
        private static bool Inside(Widget w, Point sp) =>
            sp.X >= w.X && sp.X <= w.X + w.Width && sp.Y >= w.Y && sp.Y <= w.Y + w.Height;

        /// <summary>Which window edges the window point is on (10px band), or null.</summary>
        private string? WindowEdgeAt(Point wp)
        {
            // Works in window units, not surface units, so the band stays 10 units whatever the
            // window size.
            string edge = "";
            if (wp.Y <= 10) edge += "T";
            else if (wp.Y >= ActualHeight - 10) edge += "B";
            if (wp.X <= 10) edge += "L";
            else if (wp.X >= ActualWidth - 10) edge += "R";
            return edge.Length > 0 ? edge : null;
        }

        /// <summary>
        /// "T", "B" and anything unmatched fall to the vertical-resize cursor.
        /// </summary>
        private static Cursor EdgeCursor(string edge) => edge switch
        {
            "TL" or "BR" => Cursors.SizeNWSE,
            "TR" or "BL" => Cursors.SizeNESW,
            "L" or "R" => Cursors.SizeWE,
            _ => Cursors.SizeNS,
        };

        /// <summary>
        /// Field order must match the native blur-behind struct; the bools are marshaled as 4-byte
        /// Win32 BOOL values.
        /// </summary>
        private struct DwmBlurBehind
        {
            public int dwFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fEnable;
            public IntPtr hRgnBlur;
            [MarshalAs(UnmanagedType.Bool)] public bool fTransitionOnMaximized;
        }

        private struct MONITORINFO
        {
            /// <summary>
            /// cbSize must be set to the struct size before GetMonitorInfo, as ClampWindowToScreen
            /// does.
            /// </summary>
            public int cbSize;
            public PixRect rcMonitor;
            public PixRect rcWork;
            public int dwFlags;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }

        private struct PixRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
