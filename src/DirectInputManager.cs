using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
namespace WpfDash
{
    /// <summary>
    /// Pressed buttons of the game controllers (wheels, button boxes, pads) through winmm's joystick
    /// API. The hotkey thread and the hotkey editor both poll it, so calls are serialized. Empty where
    /// winmm or controllers are absent.
    /// </summary>
    public sealed class DirectInputManager : IDisposable
    {
        private const int MaxIds = 16;
        private const uint JOY_RETURNBUTTONS = 0x80;
        private const int CapsSize = 728;   // sizeof(JOYCAPSW); szPname (32 WCHARs) follows wMid and wPid
        // Probing ids with nothing plugged in is slow in winmm, so the device list is rebuilt only
        // this often; between rebuilds only the known devices are read.
        private static readonly TimeSpan CapsRefresh = TimeSpan.FromSeconds(3);

        private readonly object _lock = new();
        private readonly string?[] _names = new string?[MaxIds];   // null: no controller at that id
        private DateTime _capsAt = DateTime.MinValue;
        private bool _off;   // winmm missing, or disposed

        [StructLayout(LayoutKind.Sequential)]
        private struct JOYINFOEX
        {
            public uint dwSize, dwFlags, dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
            public uint dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
        }

        [DllImport("winmm.dll")] private static extern uint joyGetNumDevs();
        [DllImport("winmm.dll")] private static extern uint joyGetDevCapsW(UIntPtr id, byte[] caps, uint size);
        [DllImport("winmm.dll")] private static extern uint joyGetPosEx(uint id, ref JOYINFOEX info);

        /// <summary>Every pressed button of every connected controller; buttons count from 0.</summary>
        public IEnumerable<(string Device, int Button)> GetPressedButtons()
        {
            var pressed = new List<(string Device, int Button)>();
            lock (_lock)
            {
                if (_off) return pressed;
                try
                {
                    if (DateTime.UtcNow - _capsAt > CapsRefresh) RefreshDevices();
                    for (uint id = 0; id < MaxIds; id++)
                    {
                        if (_names[id] is not string name || !ReadButtons(id, out uint buttons)) continue;
                        for (int b = 0; b < 32; b++)
                            if ((buttons & (1u << b)) != 0) pressed.Add((name, b));
                    }
                }
                catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
                {
                    _off = true;
                }
            }
            return pressed;
        }

        private void RefreshDevices()
        {
            _capsAt = DateTime.UtcNow;
            uint count = Math.Min(joyGetNumDevs(), MaxIds);
            var caps = new byte[CapsSize];
            for (uint id = 0; id < MaxIds; id++)
                _names[id] = id < count && ReadButtons(id, out _) && joyGetDevCapsW((UIntPtr)id, caps, CapsSize) == 0
                    ? Encoding.Unicode.GetString(caps, 4, 64).Split('\0')[0].Trim()
                    : null;
        }

        private static bool ReadButtons(uint id, out uint buttons)
        {
            var info = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNBUTTONS };
            bool ok = joyGetPosEx(id, ref info) == 0;
            buttons = ok ? info.dwButtons : 0;
            return ok;
        }

        public void Dispose()
        {
            lock (_lock) _off = true;
        }
    }
}
