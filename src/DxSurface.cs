/*
 * Gives the dashboard a Direct2D target and shows what is drawn in WPF. Build picks the adapter
 * driving the window's monitor, creates a GPU texture with a CPU-readable staging twin, and wraps
 * the texture in a RenderTarget. After each frame is drawn, Present copies texture to staging to
 * the WriteableBitmap. On device removal or reset it rebuilds everything and moves the new native
 * target into the existing RenderTarget object, so holders of that object keep working.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using D2D = SharpDX.Direct2D1;
using Device = SharpDX.Direct3D11.Device;
namespace WpfDash
{
    /// <summary>
    /// The drawing surface: a Direct2D target on a D3D11 texture of the GPU that drives the window's monitor,
    /// copied each frame into a WriteableBitmap that WPF shows. A lost device is rebuilt behind the same
    /// RenderTarget object, so the renderer keeps drawing through it.
    /// </summary>
    public sealed class DxSurface : IDisposable
    {
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        /// <summary>
        /// MONITOR_DEFAULTTONEAREST: a window lying off every monitor still gets the closest one.
        /// </summary>
        private const uint MonitorDefaultToNearest = 2;

        private readonly int _w, _h;
        private readonly IntPtr _hwnd;
        private readonly D2D.Factory _d2d = new();
        /// <summary>
        /// Pbgra32 has the same byte layout as the texture's premultiplied B8G8R8A8, so rows are
        /// copied without conversion.
        /// </summary>
        private readonly WriteableBitmap _bitmap;
        private Device? _device;
        /// <summary>
        /// Drawing goes into _texture. _staging has the same size and format and is the one the CPU
        /// maps for reading.
        /// </summary>
        private Texture2D? _texture, _staging;

        public DxSurface(int width, int height, IntPtr hwnd)
        {
            (_w, _h, _hwnd) = (width, height, hwnd);
            // At 96 dpi one bitmap pixel is one WPF unit.
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            Build();
        }

        public bool AdapterMatched { get; private set; }
        public string AdapterName { get; private set; } = "";
        /// <summary>
        /// Set by the first Build. Later builds keep this object and only replace its native
        /// pointer.
        /// </summary>
        public D2D.RenderTarget RenderTarget { get; private set; } = null!;
        public SharpDX.DirectWrite.Factory TextFactory { get; } = new();
        public ImageSource ImageSource => _bitmap;
        /// <summary>Frames WPF's bitmap refused (TryLock timed out).</summary>
        public int PresentSkips { get; private set; }
        /// <summary>Device losses recovered.</summary>
        public int FrontBufferLost { get; private set; }

        /// <summary>Device, textures and Direct2D target; on a rebuild the new target goes into the same RenderTarget object.</summary>
        private void Build()
        {
            using (var factory = new Factory1())
            {
                IntPtr monitor = MonitorFromWindow(_hwnd, MonitorDefaultToNearest);
                var adapters = factory.Adapters1;
                // Each output is disposed as it is checked. The first adapter with an output on
                // the window's monitor wins.
                var match = adapters.FirstOrDefault(a => a.Outputs.Any(o => { using (o) return o.Description.MonitorHandle == monitor; }));
                AdapterMatched = match != null;
                // Without a match, the default hardware adapter is used. BgraSupport is required
                // for Direct2D to draw on the texture.
                _device = match != null ? new Device(match, DeviceCreationFlags.BgraSupport)
                    : new Device(SharpDX.Direct3D.DriverType.Hardware, DeviceCreationFlags.BgraSupport);
                // The matched adapter is disposed too, once the device holds it.
                foreach (var a in adapters) a.Dispose();
            }
            using (var dxgi = _device.QueryInterface<SharpDX.DXGI.Device>())
            using (var adapter = dxgi.Adapter)
                AdapterName = adapter.Description.Description.TrimEnd('\0');
            var desc = new Texture2DDescription
            {
                Width = _w, Height = _h, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            };
            _texture = new Texture2D(_device, desc);
            // Staging resources cannot be bound to the pipeline, so the bind flags are cleared and
            // CPU read access is added.
            desc.Usage = ResourceUsage.Staging;
            desc.BindFlags = BindFlags.None;
            desc.CpuAccessFlags = CpuAccessFlags.Read;
            _staging = new Texture2D(_device, desc);
            using var surface = _texture.QueryInterface<Surface>();
            var target = new D2D.RenderTarget(_d2d, surface,
                new D2D.RenderTargetProperties(new D2D.PixelFormat(Format.B8G8R8A8_UNorm, D2D.AlphaMode.Premultiplied)));
            if (RenderTarget == null) RenderTarget = target;
            else
            {
                // Hand the new native target to the object the renderer holds; it re-creates its brushes on the change.
                IntPtr old = RenderTarget.NativePointer;
                // Moves the new native object into the existing wrapper and clears target's
                // pointer, so disposing target cannot release it. The old native target is then
                // released.
                RenderTarget.NativePointer = target.NativePointer;
                target.NativePointer = IntPtr.Zero;
                Marshal.Release(old);
            }
        }

        /// <summary>Copies the drawn frame into the bitmap; rebuilds the device when it was lost.</summary>
        public void Present()
        {
            try
            {
                // Throws when the device was removed, which routes into the rebuild below.
                _device!.DeviceRemovedReason.CheckError();
                var context = _device.ImmediateContext;
                context.CopyResource(_texture, _staging);
                var box = context.MapSubresource(_staging, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                try
                {
                    // Waits at most 5 ms for WPF and drops the frame rather than blocking. The
                    // finally block still unmaps the staging texture.
                    if (!_bitmap.TryLock(new Duration(TimeSpan.FromMilliseconds(5))))
                    {
                        PresentSkips++;
                        return;
                    }
                    // Copied row by row with _w * 4 bytes each, because the mapped row pitch and
                    // the bitmap stride can differ.
                    for (int y = 0; y < _h; y++)
                        Utilities.CopyMemory(_bitmap.BackBuffer + y * _bitmap.BackBufferStride, box.DataPointer + y * box.RowPitch, _w * 4);
                    _bitmap.AddDirtyRect(new Int32Rect(0, 0, _w, _h));
                    _bitmap.Unlock();
                }
                finally { context.UnmapSubresource(_staging, 0); }
            }
            catch (SharpDXException ex) when (ex.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved || ex.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset
                || _device!.DeviceRemovedReason.Failure)
            {
                // The filter passes only removal, reset, or any error while the device reports
                // removal. Other errors reach the caller.
                LogState($"device lost ({ex.ResultCode}), rebuilding");
                // The old device must be released before Build creates the new one.
                ReleaseDevice();
                Build();
                FrontBufferLost++;
            }
        }

        private void ReleaseDevice()
        {
            _staging?.Dispose();
            _texture?.Dispose();
            _device?.Dispose();
        }

        /// <summary>Appends a timestamped line to render.log; never throws.</summary>
        public static void LogState(string message)
        {
            // Example line: "2000-01-01 12:00:00.000 device lost (...), rebuilding". Any I/O error
            // is swallowed.
            try { File.AppendAllText(AppPaths.File("render.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}"); }
            catch { }
        }

        public void Dispose()
        {
            // The target is disposed before the device it draws on, and the factories last.
            RenderTarget?.Dispose();
            ReleaseDevice();
            TextFactory.Dispose();
            _d2d.Dispose();
        }
    }
}
