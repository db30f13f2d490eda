using System;
namespace IrSdk
{
    /// <summary>One car of the field as the sim reports it.</summary>
    public class CarState
    {
        public int Idx { get; set; }
        public int Position { get; set; }
        public int Lap { get; set; }
        public float LapDistPct { get; set; }
        public float LastLapTime { get; set; }
        public float BestLapTime { get; set; }
        public bool OnPitRoad { get; set; }
        /// <summary>The sim's estimate of the time to reach the car's current spot on the lap.</summary>
        public float EstTime { get; set; }
    }

    /// <summary>One poll of telemetry: live, replayed or demo. Serialized a line each in recordings.</summary>
    public class TelemetrySnapshot
    {
        public bool Demo { get; set; }
        public int PlayerCarIdx { get; set; }
        public CarState[] Cars { get; set; } = Array.Empty<CarState>();
        /// <summary>Bits 0-3 tyres LF RF LR RR, 0x10 fuel, 0x20 tear-off, 0x40 fast repair.</summary>
        public int PitSvFlags { get; set; }
        public float PitSvFuel { get; set; }
        public float BestLapTime { get; set; }
        public int Incidents { get; set; }
        public float AirTemp { get; set; }
        public float TrackTemp { get; set; }
        /// <summary>m/s.</summary>
        public float Speed { get; set; }
        public float Rpm { get; set; }
        public int Gear { get; set; }
        public float Throttle { get; set; }
        public float Brake { get; set; }
        public float Clutch { get; set; }
        /// <summary>Litres.</summary>
        public float FuelLevel { get; set; }
        public int Lap { get; set; }
        public float LapDistPct { get; set; }
        /// <summary>Radians.</summary>
        public float Yaw { get; set; }
        /// <summary>m/s, car frame: X forward, Y left.</summary>
        public float VelocityX { get; set; }
        public float VelocityY { get; set; }
        public double SessionTime { get; set; }
        public double SessionTimeRemain { get; set; }
    }
}
