using System;
using System.Windows.Media;
namespace WpfDash
{
    public sealed class DxSurface : IDisposable
    {
        public DxSurface(int width, int height, IntPtr hwnd) => throw new NotImplementedException();
        public bool AdapterMatched => throw new NotImplementedException();
        public string AdapterName => throw new NotImplementedException();
        public SharpDX.Direct2D1.RenderTarget RenderTarget => throw new NotImplementedException();
        public SharpDX.DirectWrite.Factory TextFactory => throw new NotImplementedException();
        public ImageSource ImageSource => throw new NotImplementedException();
        public int PresentSkips => throw new NotImplementedException();
        public int FrontBufferLost => throw new NotImplementedException();
        public void Present() => throw new NotImplementedException();
        public static void LogState(string message) => throw new NotImplementedException();
        public void Dispose() { }
    }
}
