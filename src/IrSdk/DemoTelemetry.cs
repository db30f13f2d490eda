/*
 * Simulates eight cars on an 1800 m oval from a stopwatch. Each Next call moves every car along
 * the lap by a speed that depends on where it is on the lap, a per-car pace and a half-speed pit
 * window. From those positions it derives lap times, positions and the player's inputs, fuel and
 * heading. Meta describes the same field with the same indices and player, so snapshot cars line
 * up with its drivers. All state lives in the instance and advances only on Next, by at most half
 * a second per call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
namespace IrSdk
{
    /// <summary>
    /// Generated data for when there is no sim: eight cars lapping an oval at slightly different paces, the player
    /// among them with inputs, fuel, yaw and velocities that follow the oval (so a track map can be learned).
    /// </summary>
    internal sealed class DemoTelemetry
    {
        /// <summary>
        /// Index of the player in Names, in Meta and in each snapshot's Cars.
        /// </summary>
        private const int Player = 3;
        private const double TrackLength = 1800;   // m: straights of 30 % of the lap, half-circle turns of 20 %
        private static readonly string[] Names =
            { "A. Moreau", "J. Lindqvist", "K. Tanaka", "Demo Driver", "R. Okafor", "M. Rossi", "L. Novak", "S. Kaur" };

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// The whole part is laps completed and the fraction is LapDistPct; the current lap number
        /// is the whole part plus one.
        /// </summary>
        private readonly double[] _dist = new double[Names.Length];        // laps covered
        /// <summary>
        /// NaN until a car first crosses the line, so the partial lap from the grid gets no lap
        /// time.
        /// </summary>
        private readonly double[] _lapStart = new double[Names.Length];
        /// <summary>
        /// 0 means no lap timed yet; _best takes the first real lap time as it is.
        /// </summary>
        private readonly float[] _last = new float[Names.Length], _best = new float[Names.Length];
        private double _time, _fuel = 38, _clutch;
        private int _gear = 5;

        public DemoTelemetry()
        {
            for (int i = 0; i < Names.Length; i++)
            {
                // Car 0 starts at 0.97 and car 7 at 0.886, so even the last car reaches the line
                // within a few seconds.
                _dist[i] = 0.97 - i * 0.012;   // the grid, about to start the first timed lap
                _lapStart[i] = double.NaN;
            }
        }

        /// <summary>The demo session: its track, drivers and a small setup.</summary>
        public static SessionMeta Meta() => new()
        {
            Demo = true,
            TrackName = "Demo Speedway",
            TrackConfig = "Oval",
            SessionType = "Race",
            PlayerCarIdx = Player,
            Drivers = Names.Select((n, i) => new DriverInfo
            {
                CarIdx = i, UserName = n, CarNumber = ((i * 17 + 3) % 100).ToString(), CarName = "Demo Stock Car", CarClass = "DSC",
            }).ToList(),
            Setup = new Dictionary<string, string>
            {
                ["Tires/LeftFront/ColdPressure"] = "165 kPa",
                ["Tires/RightFront/ColdPressure"] = "179 kPa",
                ["Tires/LeftRear/ColdPressure"] = "160 kPa",
                ["Tires/RightRear/ColdPressure"] = "174 kPa",
                ["Chassis/Front/CrossWeight"] = "52.5%",
                ["Chassis/Front/BrakeBias"] = "56.0%",
                ["Chassis/Rear/TrackBar"] = "255 mm",
            },
        };

        /// <summary>Speed along the oval: fastest mid-straight (pct 0.15, 0.65), slowest mid-turn.</summary>
        private static double Speed(double pct) => 61 + 8 * Math.Cos(4 * Math.PI * (pct - 0.15));

        /// <summary>
        /// Heading 0 on the first straight, turning through π over the first turn, π on the back
        /// straight and on to 2π in the last turn; IEEERemainder wraps that into −π..π, so pct 0.9
        /// (1.5π) reads as −0.5π.
        /// </summary>
        private static double Yaw(double pct) => Math.IEEERemainder(
            pct < 0.3 ? 0 : pct < 0.5 ? (pct - 0.3) / 0.2 * Math.PI : pct < 0.8 ? Math.PI : Math.PI * (1 + (pct - 0.8) / 0.2), 2 * Math.PI);

        /// <summary>
        /// Each higher index is 0.4 % slower at base, car 5 at 0.98; on top sits a ±1 % wobble with
        /// a period of about 57 s, offset per car.
        /// </summary>
        private static double Pace(int car, double now) => (1 - 0.004 * car) * (1 + 0.01 * Math.Sin(now / 9 + car));

        /// <summary>
        /// Cars other than the player pit near the line (pct above 0.93 or below 0.05) on laps that
        /// are a multiple of 5, 6 or 7, chosen by car % 3.
        /// </summary>
        private static bool InPits(int car, int lap, double pct) => car != Player && lap % (5 + car % 3) == 0 && (pct > 0.93 || pct < 0.05);

        /// <summary>Advances the field by the time since the last call and returns its snapshot.</summary>
        public TelemetrySnapshot Next()
        {
            // The step is capped so a long pause between calls moves cars at most half a second's
            // worth.
            double now = _clock.Elapsed.TotalSeconds, dt = Math.Min(now - _time, 0.5);
            _time = now;
            var cars = new CarState[Names.Length];
            for (int i = 0; i < cars.Length; i++)
            {
                double before = _dist[i], pct = before - Math.Floor(before);
                // Example: at pct 0.15 Speed gives 69 m/s; car 0 at a pace near 1 with dt 0.05
                // gains about 69 × 0.05 / 1800 ≈ 0.0019 laps.
                _dist[i] += Speed(pct) * Pace(i, now) * (InPits(i, (int)before + 1, pct) ? 0.5 : 1) * dt / TrackLength;
                // The whole part grew, so the car crossed the line during this step.
                if (Math.Floor(_dist[i]) > Math.Floor(before))
                {
                    if (!double.IsNaN(_lapStart[i]))
                    {
                        _last[i] = (float)(now - _lapStart[i]);
                        _best[i] = _best[i] > 0 ? Math.Min(_best[i], _last[i]) : _last[i];
                    }
                    _lapStart[i] = now;
                }
                pct = _dist[i] - Math.Floor(_dist[i]);
                cars[i] = new CarState
                {
                    Idx = i, Lap = (int)_dist[i] + 1, LapDistPct = (float)pct, LastLapTime = _last[i], BestLapTime = _best[i],
                    OnPitRoad = InPits(i, (int)_dist[i] + 1, pct), EstTime = (float)(pct * TrackLength / 61),
                };
            }
            int pos = 1;
            // The car with the most distance covered gets position 1.
            foreach (int i in Enumerable.Range(0, cars.Length).OrderByDescending(i => _dist[i])) cars[i].Position = pos++;

            var me = cars[Player];
            double p = me.LapDistPct, speed = Speed(p) * Pace(Player, now);
            double decel = Math.Sin(4 * Math.PI * (p - 0.15));   // > 0 where the speed falls
            // One gear per 13 m/s, clamped to 1..6; 61 m/s gives gear 5. Rpm below climbs by 4000
            // across each 13 m/s band.
            int gear = Math.Clamp(1 + (int)(speed / 13), 1, 6);
            // A shift sets the clutch to 1, and it falls to 0 over 0.2 s at 5 per second.
            if (gear != _gear) _clutch = 1;
            _gear = gear;
            _clutch = Math.Max(0, _clutch - dt * 5);
            _fuel -= 2.4 * speed * dt / TrackLength;   // 2.4 L a lap
            if (_fuel < 4) _fuel = 60;   // a stop for fuel
            // Steps through five flag values, one every 12 s, repeating each minute; PitSvFuel is
            // non-zero only in the phases whose value has bit 0x10 set.
            int phase = (int)(now / 12) % 5, flags = new[] { 0x1F, 0x10, 0x4F, 0x30, 0 }[phase];
            // The same turn ranges that Yaw uses.
            bool turn = p is >= 0.3 and < 0.5 or >= 0.8;
            return new TelemetrySnapshot
            {
                Demo = true,
                PlayerCarIdx = Player,
                Cars = cars,
                PitSvFlags = flags,
                PitSvFuel = (flags & 0x10) != 0 ? 20 + 5 * phase : 0,
                BestLapTime = me.BestLapTime,
                Incidents = 2 * (int)(now / 75),
                AirTemp = (float)(24 + Math.Sin(now / 120)),
                TrackTemp = (float)(35 + 2 * Math.Sin(now / 200)),
                Speed = (float)speed,
                Rpm = (float)(4000 + 4000 * (speed / 13 - (gear - 1))),
                Gear = gear,
                Throttle = (float)Math.Clamp(1 - 2.2 * decel + 0.03 * Math.Sin(now * 7), 0, 1),
                Brake = (float)Math.Clamp(2.5 * decel - 1.2, 0, 1),
                Clutch = (float)_clutch,
                FuelLevel = (float)_fuel,
                Lap = me.Lap,
                LapDistPct = me.LapDistPct,
                Yaw = (float)Yaw(p),
                VelocityX = (float)speed,
                VelocityY = turn ? 0.4f : 0,
                SessionTime = 600 + now,
                SessionTimeRemain = 3600 - (600 + now) % 3600,
            };
        }
    }
}
