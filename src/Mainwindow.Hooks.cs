using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using IrSdk;
namespace WpfDash
{
    public partial class MainWindow
    {
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            // Native handle exists — exactly what GWL_EXSTYLE and SetWindowLong need.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            // Request transparency before WPF renders its first frame.
            if (_dwmTransparency)
            {
                // This must run before the first frame, or one opaque frame can show.
                EnableDwmTransparency(hwnd);
            }
            // log the system events that precede a blink
            InstallBlinkTrace(hwnd);
            // Topmost is set again through the Win32 call on top of the XAML Topmost flag.
            ReassertTopmost();

            // The surface is fixed at BaseW×BaseH; window resizing stretches the image rather than
            // reallocating it.
            _surface = new DxSurface(BaseW, BaseH, hwnd);
            Flash(_surface.AdapterMatched
                ? "GPU: " + _surface.AdapterName
                : "GPU: " + _surface.AdapterName + " — adapter match FAILED (flicker possible on hybrid graphics)");
            _renderer = new DashRenderer(_surface.RenderTarget, _surface.TextFactory);
            _renderer.TrackMap.TrackLearned += OnTrackLearned;
            SurfaceImage.Source = _surface.ImageSource;

            _source = new AutoTelemetrySource();
            _running = true;
            // Both loops are background threads so a hung loop cannot keep the process alive after
            // the window closes.
            _pollThread = new Thread(PollLoop) { IsBackground = true, Name = "irsdk-poll" };
            _pollThread.Start();

            // Global keyboard monitor — works even when the overlay window is
            // NOT focused (because click-through mode keeps it non-focusable
            // so the player can keep driving while the overlay is visible).
            _keyboardThread = new Thread(KeyboardMonitorLoop) { IsBackground = true, Name = "keyboard-monitor" };
            _keyboardThread.Start();

            // Rendering needs _renderer and _source; both are set above, and OnRendering returns
            // early until they are.
            CompositionTarget.Rendering += OnRendering;
            // Start click-through enabled so the overlay never steals focus from the sim.
            SetClickthrough(true);
            // VR head-pose reader (drives the look-down fade)
            VrPose.Start();
            if (_videoRecorder.Settings.CommunityTracksDownload) Dispatcher.InvokeAsync(async () => { try { await SyncCommunityTracksAsync(false); } catch { } });
            // Presets load after the renderer exists, because the session restore writes into
            // _renderer.CurrentLayout.
            InitLayoutPresets();
            FitLayout(_renderer.CurrentLayout);   // nothing renders off-canvas
            ClampWindowToScreen();
            // The working layout is saved every 5 s, and only when its JSON changed.
            _sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.0) };
            _sessionTimer.Tick += (_, _) => SaveSessionIfChanged();
            _sessionTimer.Start();
            // 100 ms sets how quickly a hot zone becomes clickable after the pointer enters it.
            _hotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100.0) };
            _hotTimer.Tick += HotZoneTick;
            _hotTimer.Start();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            _sessionTimer?.Stop();
            // Called after the timer stops so the final state is written exactly once.
            SaveSessionIfChanged();
            CompositionTarget.Rendering -= OnRendering;
            _obsPanel?.Shutdown();
            _kbPanel?.Shutdown();
            VrPose.Stop();
            // The loop flag is cleared before Join, so the threads exit. The 500 ms timeout means
            // disposal goes ahead even if a loop is stuck.
            _running = false;
            _pollThread?.Join(500);
            _keyboardThread?.Join(500);
            _recorder.Dispose();
            _videoRecorder.Dispose();
            _source?.Dispose();
            _renderer?.Dispose();
            _surface?.Dispose();
            _diManager?.Dispose();
        }
    }
}
