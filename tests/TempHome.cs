using System;
using System.IO;

// Tests share process-wide state (HOME, the files under Documents): they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaceVisor.Tests
{
    /// <summary>Points HOME at a fresh folder holding Documents/ for one test, and restores it.</summary>
    public sealed class TempHome : IDisposable
    {
        private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "rv-home-" + Guid.NewGuid().ToString("N"));
        public string Documents => Path.Combine(Root, "Documents");

        public TempHome()
        {
            Directory.CreateDirectory(Documents);
            Environment.SetEnvironmentVariable("HOME", Root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
