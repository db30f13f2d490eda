using System;
using System.Runtime.InteropServices;
using System.Threading;
namespace WpfDash
{
    /// <summary>
    /// Reads the headset's pitch through SteamVR's openvr_api.dll on a background thread, as a
    /// background app (it never starts SteamVR). Null without a headset, SteamVR or Windows.
    /// </summary>
    public static class VrPose
    {
        private const int AppBackground = 3;
        private const int GetDeviceToAbsoluteTrackingPoseSlot = 11;   // in IVRSystem_022's function table
        private const int PoseSize = 80, PoseValidOffset = 76;       // TrackedDevicePose_t: 3x4 matrix, 2 vectors, result, 2 bools

        [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint VR_InitInternal2(ref int error, int appType, [MarshalAs(UnmanagedType.LPStr)] string? startupInfo);
        [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr VR_GetGenericInterface([MarshalAs(UnmanagedType.LPStr)] string version, ref int error);
        [DllImport("openvr_api", CallingConvention = CallingConvention.Cdecl)]
        private static extern void VR_ShutdownInternal();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GetPosesFn(int origin, float predictedSeconds, IntPtr poses, uint count);

        private static Thread? _thread;
        private static CancellationTokenSource? _stop;
        private static float _pitch = float.NaN;   // a float is written atomically; NaN = no pose

        /// <summary>Head pitch in degrees, negative looking down; null without a valid pose.</summary>
        public static float? PitchDeg => float.IsNaN(_pitch) ? null : _pitch;

        public static void Start()
        {
            if (_thread != null || !OperatingSystem.IsWindows()) return;
            var stop = _stop = new CancellationTokenSource();
            _thread = new Thread(() => Run(stop.Token)) { IsBackground = true, Name = "vr-pose" };
            _thread.Start();
        }

        public static void Stop()
        {
            _stop?.Cancel();
            _thread?.Join(1000);
            _thread = null;
            _pitch = float.NaN;
        }

        private static void Run(CancellationToken stop)
        {
            bool initialized = false;
            IntPtr poses = Marshal.AllocHGlobal(PoseSize);
            try
            {
                GetPosesFn? getPoses = null;
                while (!stop.IsCancellationRequested)
                {
                    if (getPoses == null)
                    {
                        int error = 0;
                        VR_InitInternal2(ref error, AppBackground, null);
                        initialized = error == 0;
                        IntPtr table = initialized ? VR_GetGenericInterface("FnTable:IVRSystem_022", ref error) : IntPtr.Zero;
                        if (table == IntPtr.Zero || error != 0)
                        {
                            // No SteamVR or no headset yet: ask again in a few seconds.
                            if (initialized) VR_ShutdownInternal();
                            initialized = false;
                            stop.WaitHandle.WaitOne(5000);
                            continue;
                        }
                        getPoses = Marshal.GetDelegateForFunctionPointer<GetPosesFn>(
                            Marshal.ReadIntPtr(table, GetDeviceToAbsoluteTrackingPoseSlot * IntPtr.Size));
                    }
                    // Device 0 is the headset; the seated origin suffices for pitch.
                    getPoses(0, 0f, poses, 1);
                    if (Marshal.ReadByte(poses, PoseValidOffset) != 0)
                    {
                        var m = new float[12];
                        Marshal.Copy(poses, m, 0, 12);
                        _pitch = (float)(Math.Asin(Math.Clamp(-m[1 * 4 + 2], -1f, 1f)) * 180.0 / Math.PI);
                    }
                    else _pitch = float.NaN;
                    stop.WaitHandle.WaitOne(50);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // SteamVR's runtime library isn't installed here.
            }
            finally
            {
                if (initialized) VR_ShutdownInternal();
                Marshal.FreeHGlobal(poses);
                _pitch = float.NaN;
            }
        }
    }
}
