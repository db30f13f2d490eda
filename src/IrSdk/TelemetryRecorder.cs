using System;
namespace IrSdk
{
    public class TelemetryRecorder : IDisposable
    {
        public bool IsRecording => throw new NotImplementedException();
        public int FrameCount => throw new NotImplementedException();
        public string? FilePath => throw new NotImplementedException();
        public void Start(string dir, SessionMeta? meta) => throw new NotImplementedException();
        public void Write(TelemetrySnapshot snapshot) => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public void Dispose() { }
    }
}
