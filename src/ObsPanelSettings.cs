using System;
namespace WpfDash
{
    public class ObsPanelSettings
    {
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 4455;
        public string Password { get; set; } = "";
        public static ObsPanelSettings Load() => throw new NotImplementedException();
        public void Save() => throw new NotImplementedException();
    }
}
