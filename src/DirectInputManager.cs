using System;
using System.Collections.Generic;
namespace WpfDash
{
    public sealed class DirectInputManager : IDisposable
    {
        public IEnumerable<(string Device, int Button)> GetPressedButtons() => throw new NotImplementedException();
        public void Dispose() { }
    }
}
