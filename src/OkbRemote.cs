using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
namespace WpfDash
{
    /// <summary>
    /// Remote control of the kneeboard program: one event per write to its mailslot. Nothing
    /// happens when the program (or Windows) isn't there.
    /// </summary>
    public static class OkbRemote
    {
        private const string Mailslot = @"\\.\mailslot\com.openkneeboard.events.v1.3";
        private const uint GenericWrite = 0x40000000, FileShareRead = 1, OpenExisting = 3;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool WriteFile(IntPtr file, byte[] buffer, int count, out int written, IntPtr overlapped);
        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);

        public static void Recenter() => Send("RemoteUserAction", "RECENTER_VR");
        public static void ToggleVisibility() => Send("RemoteUserAction", "TOGGLE_VISIBILITY");

        /// <summary>Switches the kneeboard to the named tab; a blank name means "don't switch".</summary>
        public static void SetTab(string name)
        {
            if (!string.IsNullOrWhiteSpace(name)) Send("SetTabByName", JsonSerializer.Serialize(new { Name = name }));
        }

        private static void Send(string name, string value)
        {
            byte[] packet = Encoding.UTF8.GetBytes($"{name.Length:x8}!{name}!{value.Length:x8}!{value}!");
            try
            {
                IntPtr slot = CreateFileW(Mailslot, GenericWrite, FileShareRead, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                if (slot == new IntPtr(-1)) return;   // the program isn't running
                WriteFile(slot, packet, packet.Length, out _, IntPtr.Zero);
                CloseHandle(slot);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // No kernel32: not Windows.
            }
        }
    }
}
