/*
 * Sends pit and replay commands to the sim as a registered window message broadcast to all
 * top-level windows. Each public method passes a command number and two arguments to Send. Send
 * registers the message name on every call and packs the command into the low 16 bits of wParam,
 * the first argument into the high 16 bits and the second into lParam.
 */
using System;
using System.Runtime.InteropServices;
namespace IrSdk
{
    public enum PitCommandMode { Clear = 0, WindShield = 1, Fuel = 2, ClearTires = 7, FastRepair = 8, ClearWs = 9, ClearFr = 10, ClearFuel = 11 }
    public enum ReplaySearchMode { ToStart = 0, ToEnd = 1, PrevLap = 4, NextLap = 5 }

    /// <summary>Commands to the sim through its broadcast window message; quiet where user32 is absent.</summary>
    public static class IrsdkBroadcast
    {
        private const int CmdReplaySetPlaySpeed = 3, CmdReplaySearch = 5, CmdPitCommand = 9;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
        private static extern uint RegisterWindowMessage(string name);

        [DllImport("user32.dll", EntryPoint = "SendNotifyMessageW")]
        private static extern bool SendNotifyMessage(IntPtr hwnd, uint msg, UIntPtr wParam, IntPtr lParam);

        public static void PitCommand(PitCommandMode mode, int value) => Send(CmdPitCommand, (int)mode, value);

        public static void ReplaySearch(ReplaySearchMode mode) => Send(CmdReplaySearch, (int)mode, 0);

        /// <summary>
        /// The speed goes into the 16-bit first argument and slow motion into lParam as 1 or 0.
        /// </summary>
        public static void ReplaySetPlaySpeed(int speed, bool slowMotion) => Send(CmdReplaySetPlaySpeed, speed, slowMotion ? 1 : 0);

        /// <summary>SendNotifyMessage(HWND_BROADCAST, msg, MAKELONG(cmd, var1), var2).</summary>
        private static void Send(int cmd, int var1, int var2)
        {
            // Only a missing user32 or entry point is caught; any other exception reaches the
            // caller.
            try
            {
                uint msg = RegisterWindowMessage("IRSDK_BROADCASTMSG");
                // A zero message means registration failed. 0xFFFF is HWND_BROADCAST. Example:
                // ReplaySearch(NextLap) packs cmd 5 and var1 5 into wParam 0x00050005.
                if (msg != 0) SendNotifyMessage((IntPtr)0xFFFF, msg, (UIntPtr)(uint)((cmd & 0xFFFF) | ((var1 & 0xFFFF) << 16)), (IntPtr)var2);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                // Not Windows: there is no sim to tell.
            }
        }
    }
}
