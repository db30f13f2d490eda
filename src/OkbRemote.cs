using System;
namespace WpfDash
{
    public static class OkbRemote
    {
        public static void Recenter() => throw new NotImplementedException();
        public static void ToggleVisibility() => throw new NotImplementedException();
        public static void SetTab(string name) => throw new NotImplementedException();
    }
}
