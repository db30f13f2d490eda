using System;
namespace IrSdk
{
    public class AutoTelemetrySource : IDisposable
    {
        public bool IsLive => throw new NotImplementedException();
        public bool IsReplaying => throw new NotImplementedException();
        public string? ReplayName => throw new NotImplementedException();
        public string SimName => "iRacing";
        public int SessionVersion => throw new NotImplementedException();
        public TelemetrySnapshot? Poll() => throw new NotImplementedException();
        public SessionMeta GetSessionMeta() => throw new NotImplementedException();
        public bool StartReplay(string path) => throw new NotImplementedException();
        public void StopReplay() => throw new NotImplementedException();
        public void SetSelectedOpponent(int carIdx) => throw new NotImplementedException();
        public float[]? GetDifferential() => throw new NotImplementedException();
        public void Dispose() { }
    }
}
