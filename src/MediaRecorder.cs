using System;
namespace WpfDash
{
    public sealed class MediaRecorder : IDisposable
    {
        public MediaSettings Settings { get; } = MediaSettings.Load();
        public bool IsRecording => throw new NotImplementedException();
        public TimeSpan Elapsed => throw new NotImplementedException();
        public int FrameCount => throw new NotImplementedException();
        public string? FilePath => throw new NotImplementedException();
        public string? LastError => throw new NotImplementedException();
        public void Start(string dir) => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public static string? SaveScreenshot(string dir, bool allScreens) => throw new NotImplementedException();
        public void Dispose() { }
    }
}
