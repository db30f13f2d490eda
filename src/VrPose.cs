using System;
namespace WpfDash
{
    public static class VrPose
    {
        public static float? PitchDeg => throw new NotImplementedException();
        public static void Start() => throw new NotImplementedException();
        public static void Stop() => throw new NotImplementedException();
    }
}
