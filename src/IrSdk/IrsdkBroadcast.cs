using System;
namespace IrSdk
{
    public enum PitCommandMode { Clear = 0, WindShield = 1, Fuel = 2, ClearTires = 7, FastRepair = 8, ClearWs = 9, ClearFr = 10, ClearFuel = 11 }
    public enum ReplaySearchMode { ToStart = 0, ToEnd = 1, PrevLap = 4, NextLap = 5 }
    public static class IrsdkBroadcast
    {
        public static void PitCommand(PitCommandMode mode, int value) => throw new NotImplementedException();
        public static void ReplaySearch(ReplaySearchMode mode) => throw new NotImplementedException();
        public static void ReplaySetPlaySpeed(int speed, bool slowMotion) => throw new NotImplementedException();
    }
}
