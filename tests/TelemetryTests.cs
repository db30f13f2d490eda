/*
 * Exercises the sim reader, the recorder, replay, the lap differential and the demo feed with no
 * sim running. SimMemory builds a byte image of the sim's shared memory by hand, so IrsdkReader
 * can be checked field by field against known values and YAML. Record writes snapshots through
 * TelemetryRecorder to a gzipped file and returns its path, which the replay tests hand to
 * AutoTelemetrySource.StartReplay. Replays are then observed by polling in time-limited loops,
 * because frames come out over time rather than all at once.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IrSdk;

namespace RaceVisor.Tests
{
    public class TelemetryTests
    {
        /// <summary>
        /// Car 0's name holds @, # and a non-ASCII letter, car numbers come both quoted and bare,
        /// and car 3 is flagged as pace car. CarSetup mixes a scalar UpdateCount with nested
        /// groups.
        /// </summary>
        private const string Yaml = "---\nWeekendInfo:\n TrackDisplayName: Test Ring\n TrackConfigName: Grand Prix\n"
            + "SessionInfo:\n Sessions:\n - SessionNum: 0\n   SessionType: Practice\n - SessionNum: 1\n   SessionType: Race\n"
            + "DriverInfo:\n DriverCarIdx: 0\n Drivers:\n - CarIdx: 0\n   UserName: @Zoë #1\n   CarNumber: \"7\"\n   CarScreenName: Roadster\n   CarClassShortName: RS\n"
            + " - CarIdx: 1\n   UserName: Bo\n   CarNumber: \"12\"\n   CarScreenName: Roadster\n   CarClassShortName: RS\n"
            + " - CarIdx: 2\n   UserName: Cy\n   CarNumber: 3\n   CarScreenName: Roadster\n   CarClassShortName: RS\n"
            + " - CarIdx: 3\n   UserName: Pace Car\n   CarIsPaceCar: 1\n"
            + "CarSetup:\n UpdateCount: 3\n Tires:\n  LeftFront:\n   ColdPressure: 152 kPa\n Chassis:\n  BrakeBias: 54.0%\n";

        /// <summary>The sim's shared memory: header, var headers, two buffers (the older zeroed) and the session YAML.</summary>
        private static byte[] SimMemory(string yaml, int status = 1)
        {
            // Each entry is a name, a type code and values: one value makes a scalar, five make a
            // per-car array for car indexes 0 to 4. Values are held as doubles here and narrowed
            // on write according to the type code.
            var vars = new (string Name, int Type, double[] V)[]
            {
                ("Speed", 4, new[] { 42.5 }), ("RPM", 4, new[] { 6800.0 }), ("Gear", 2, new[] { 4.0 }), ("Throttle", 4, new[] { 0.75 }),
                ("Brake", 4, new[] { 0.25 }), ("Clutch", 4, new[] { 0.5 }), ("FuelLevel", 4, new[] { 30.5 }), ("Lap", 2, new[] { 6.0 }),
                ("LapDistPct", 4, new[] { 0.75 }), ("Yaw", 4, new[] { -1.5 }), ("VelocityX", 4, new[] { 42.0 }), ("VelocityY", 4, new[] { 0.5 }),
                ("PlayerCarIdx", 2, new[] { 1.0 }), ("PitSvFlags", 3, new[] { 0x15 * 1.0 }), ("PitSvFuel", 4, new[] { 12.5 }),
                ("LapBestLapTime", 4, new[] { 91.25 }), ("PlayerCarMyIncidentCount", 2, new[] { 4.0 }), ("AirTemp", 4, new[] { 21.5 }),
                ("TrackTempCrew", 4, new[] { 33.5 }), ("SessionTime", 5, new[] { 1234.5 }), ("SessionTimeRemain", 5, new[] { 600.25 }),
                ("SessionNum", 2, new[] { 1.0 }), ("CarIdxPosition", 2, new[] { 2.0, 1, 0, 0, 0 }), ("CarIdxLap", 2, new[] { 5.0, 6, 0, 0, 0 }),
                ("CarIdxLapDistPct", 4, new[] { 0.25, 0.75, -1, 0.5, -1 }), ("CarIdxLastLapTime", 4, new[] { 92.5, 91.5, 0, 0, 0 }),
                ("CarIdxBestLapTime", 4, new[] { 92.0, 91.25, 0, 0, 0 }), ("CarIdxOnPitRoad", 1, new[] { 0.0, 1, 0, 0, 0 }),
                ("CarIdxEstTime", 4, new[] { 23.0, 69, 0, 0, 0 }),
            };
            // Byte width per type code: 5 takes 8 bytes, 1 a single byte, and every other code 4,
            // matching the writes below.
            int Size(int type) => type == 5 ? 8 : type == 1 ? 1 : 4;
            // The 29 variables take 221 bytes per buffer: 19 four-byte scalars, two 8-byte times,
            // SessionNum, six four-byte arrays of five and one byte array of five. With 144-byte
            // var headers from 112, the first buffer starts at 4288 and the second at 4509.
            int bufLen = vars.Sum(v => Size(v.Type) * v.V.Length), buf0 = 112 + vars.Length * 144, buf1 = buf0 + bufLen;
            // Latin1 keeps each character of the YAML in one byte, so the ë survives and
            // text.Length is the byte count.
            byte[] text = Encoding.Latin1.GetBytes(yaml);
            var m = new byte[buf1 + bufLen + text.Length + 16];   // the session text ends in NULs
            void I(int at, int v) => BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(at), v);
            // Header words by byte offset; status is 1 unless the caller passes otherwise. Offsets
            // 52 and 68 point at the two buffers, with the second paired with the larger value 9;
            // only the second receives values below, while the first stays zeroed.
            foreach (var (at, v) in new[] { (0, 2), (4, status), (8, 60), (12, 3), (16, text.Length + 16), (20, buf1 + bufLen),
                (24, vars.Length), (28, 112), (32, 2), (36, bufLen), (48, 5), (52, buf0), (64, 9), (68, buf1) })
                I(at, v);
            // The YAML goes right after the second buffer, at the offset written at 20, and the
            // length at 16 includes the 16 trailing zero bytes.
            text.CopyTo(m, buf1 + bufLen);
            // offset runs through the data buffer in declaration order, so each var header records
            // where its values start relative to the buffer.
            int offset = 0;
            for (int i = 0; i < vars.Length; i++)
            {
                // Each var header is 144 bytes: type at +0, offset at +4, count at +8 and the
                // ASCII name from +16; the zero bytes left after the name end it.
                int h = 112 + i * 144;
                I(h, vars[i].Type);
                I(h + 4, offset);
                I(h + 8, vars[i].V.Length);
                Encoding.ASCII.GetBytes(vars[i].Name).CopyTo(m, h + 16);
                foreach (double x in vars[i].V)
                {
                    // Values are written only into the second buffer, so a reader taking the first
                    // would see zeros and fail the assertions.
                    var p = m.AsSpan(buf1 + offset);
                    if (vars[i].Type == 1) p[0] = (byte)x;
                    else if (vars[i].Type == 4) BinaryPrimitives.WriteSingleLittleEndian(p, (float)x);
                    else if (vars[i].Type == 5) BinaryPrimitives.WriteDoubleLittleEndian(p, x);
                    else BinaryPrimitives.WriteInt32LittleEndian(p, (int)x);
                    offset += Size(vars[i].Type);
                }
            }
            return m;
        }

        [Fact]
        public void ReaderParsesSimMemory()
        {
            var reader = new IrsdkReader();
            var s = reader.Read(SimMemory(Yaml))!;
            // Exact float comparison works because every value used is representable in single
            // precision.
            Assert.Equal((42.5f, 6800f, 4, 0.75f, 0.25f, 0.5f, 30.5f, 6, 0.75f, -1.5f, 42f, 0.5f),
                (s.Speed, s.Rpm, s.Gear, s.Throttle, s.Brake, s.Clutch, s.FuelLevel, s.Lap, s.LapDistPct, s.Yaw, s.VelocityX, s.VelocityY));
            // SessionTime and SessionTimeRemain are type 5 and come back as doubles; PitSvFlags is
            // type 3, written as a plain 32-bit integer.
            Assert.Equal((1, 0x15, 12.5f, 91.25f, 4, 21.5f, 33.5f, 1234.5, 600.25),
                (s.PlayerCarIdx, s.PitSvFlags, s.PitSvFuel, s.BestLapTime, s.Incidents, s.AirTemp, s.TrackTemp, s.SessionTime, s.SessionTimeRemain));
            // Car 2 has a driver but is not in the world; car 3 (the pace car) is on track; car 4 is neither.
            Assert.Equal(new[] { 0, 1, 2, 3 }, s.Cars.Select(c => c.Idx));
            // Cars[1] is car index 1: its values are the second entry of each per-car array, and
            // OnPitRoad is true from the single byte 1.
            var c1 = s.Cars[1];
            Assert.Equal((1, 6, 0.75f, 91.5f, 91.25f, true, 69f), (c1.Position, c1.Lap, c1.LapDistPct, c1.LastLapTime, c1.BestLapTime, c1.OnPitRoad, c1.EstTime));

            var meta = reader.Meta;
            // PlayerCarIdx here comes from DriverCarIdx in the YAML (0), not from the PlayerCarIdx
            // variable (1); SessionType is Race because the SessionNum variable is 1.
            Assert.Equal(("Test Ring", "Grand Prix", "Race", 0), (meta.TrackName, meta.TrackConfig, meta.SessionType, meta.PlayerCarIdx));
            // The pace car is not listed, quoted and bare car numbers both come out as text, and
            // the name is kept whole despite @ and #.
            Assert.Equal(new[] { "0 @Zoë #1 7 Roadster RS", "1 Bo 12 Roadster RS", "2 Cy 3 Roadster RS" },
                meta.Drivers.Select(d => $"{d.CarIdx} {d.UserName} {d.CarNumber} {d.CarName} {d.CarClass}"));
            // Nested setup groups are flattened into slash-joined keys; the scalar UpdateCount
            // directly under CarSetup is not included.
            Assert.Equal(new Dictionary<string, string> { ["Tires/LeftFront/ColdPressure"] = "152 kPa", ["Chassis/BrakeBias"] = "54.0%" }, meta.Setup);

            // A faulty section is left out, the rest read; a disconnected sim gives nothing.
            var broken = new IrsdkReader();
            Assert.NotNull(broken.Read(SimMemory(Yaml.Replace("CarSetup:", "Bad:\n\t- [x\nCarSetup:"))));
            // The inserted section holds a tab and an unclosed bracket, yet all three drivers and
            // both setup entries are still read.
            Assert.Equal((3, 2), (broken.Meta.Drivers.Count, broken.Meta.Setup.Count));
            Assert.Null(new IrsdkReader().Read(SimMemory(Yaml, status: 0)));
        }

        /// <summary>
        /// Sleeps gapMs after each write; FrameCount is checked before Stop, and IsRecording must
        /// be false after it.
        /// </summary>
        private static string Record(string dir, SessionMeta meta, IEnumerable<TelemetrySnapshot> frames, int gapMs)
        {
            using var rec = new TelemetryRecorder();
            rec.Start(dir, meta);
            foreach (var f in frames)
            {
                rec.Write(f);
                Thread.Sleep(gapMs);
            }
            Assert.Equal(frames.Count(), rec.FrameCount);
            rec.Stop();
            Assert.False(rec.IsRecording);
            return rec.FilePath;
        }

        [Fact]
        public void RecordingReplaysLoopingThenBackToDemo()
        {
            // A fresh folder per run under the temp path, deleted at the end.
            string dir = Path.Combine(Path.GetTempPath(), "rv-rec-" + Guid.NewGuid().ToString("N"));
            var meta = new SessionMeta { TrackName = "Test Ring", Drivers = { new DriverInfo { CarIdx = 0, UserName = "Bo" } } };
            meta.Setup["Tires/LF"] = "150 kPa";
            // Speed and car 0's distance are tied to the session time, so each replayed frame can
            // be checked against its own time; BestLapTime is NaN to check that NaN survives the
            // recording.
            var frames = Enumerable.Range(1, 3).Select(i => new TelemetrySnapshot
            {
                SessionTime = i, Speed = 10 * i, BestLapTime = float.NaN, Cars = new[] { new CarState { Idx = 0, LapDistPct = 0.1f * i } },
            }).ToList();
            string path = Record(dir, meta, frames, 50);
            // The file name is eight digits, a dash and six digits, ending in .jsonl.gz.
            Assert.Matches(@"^\d{8}-\d{6}\.jsonl\.gz$", Path.GetFileName(path));

            using var source = new AutoTelemetrySource();
            // A first poll before the replay takes the demo session's version, which loading the
            // recording must change.
            source.Poll();
            int version = source.SessionVersion;
            Assert.True(source.StartReplay(path));
            var seen = new List<double>();
            // Polls every 2 ms for up to 3 s until five times are collected; a time is added only
            // when it differs from the last one, so a frame seen over several polls counts once.
            for (var end = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < end && seen.Count < 5; Thread.Sleep(2))
            {
                var s = source.Poll()!;
                Assert.Equal(10 * s.SessionTime, s.Speed);
                Assert.Equal(0.1f * (float)s.SessionTime, s.Cars[0].LapDistPct);
                Assert.True(float.IsNaN(s.BestLapTime));
                if (seen.Count == 0 || seen[^1] != s.SessionTime) seen.Add(s.SessionTime);
            }
            // In recorded order, then around again.
            Assert.StartsWith("1 2 3 1", string.Join(" ", seen));
            Assert.True(source.IsReplaying);
            Assert.Equal(Path.GetFileName(path), source.ReplayName);
            Assert.NotEqual(version, source.SessionVersion);
            var replayed = source.GetSessionMeta();
            // The replay's meta is the one passed to Start: track, driver and setup as recorded.
            Assert.Equal(("Test Ring", "Bo", "150 kPa"), (replayed.TrackName, replayed.Drivers[0].UserName, replayed.Setup["Tires/LF"]));

            source.StopReplay();
            // After StopReplay the next poll falls back to demo data, neither replaying nor live.
            Assert.True(source.Poll()!.Demo);
            Assert.False(source.IsReplaying || source.IsLive);
            Assert.True(source.GetSessionMeta().Demo);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DifferentialIsPositiveWhereThePlayerGains()
        {
            // Player (car 0) laps in 10 s, car 1 in 11 s, car 2 in 9 s; all start mid-lap. A frame every 2 s:
            // the crossings and points between frames are interpolated.
            var frames = Enumerable.Range(0, 16).Select(i => new TelemetrySnapshot
            {
                SessionTime = 2.0 * i,
                Cars = new[] { 10.0, 11, 9 }.Select(lap => 0.5 + 2.0 * i / lap)
                    .Select((d, c) => new CarState { Idx = c, Lap = (int)d + 1, LapDistPct = (float)(d % 1) }).ToArray(),
            });
            string dir = Path.Combine(Path.GetTempPath(), "rv-rec-" + Guid.NewGuid().ToString("N"));
            using var source = new AutoTelemetrySource();
            // Each frame's cars come from d, laps run from a start of 0.5: Lap is (int)d + 1 and
            // LapDistPct the fraction. For the player at frame 3, d = 0.5 + 6/10 = 1.1, so Lap 2
            // at 0.1.
            Assert.True(source.StartReplay(Record(dir, new SessionMeta(), frames, 2)));
            // Car 1 laps in 11 s, one second slower than the player.
            source.SetSelectedOpponent(1);
            float[]? gap = null;
            // Polls for up to 5 s until a differential exists and none of its points is NaN.
            for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end && (gap == null || gap.Any(float.IsNaN)); gap = source.GetDifferential())
                source.Poll();
            // The differential has 100 points per lap. At fraction k/100 the player has needed
            // 10·k/100 s and car 1 11·k/100 s, so the gap is k/100; at point 50 that is 5 s
            // against 5.5 s, giving 0.5.
            Assert.Equal(100, gap!.Length);
            Assert.All(Enumerable.Range(0, 100), k => Assert.Equal(k / 100f, gap[k], 0.01f));
            source.SetSelectedOpponent(2);
            // Car 2 laps in 9 s, so at the half-lap point it has needed 4.5 s against the player's
            // 5 s, a gap of -0.5.
            Assert.Equal(-0.5f, source.GetDifferential()![50], 0.01f);
            source.SetSelectedOpponent(-1);
            // An opponent index of -1 selects no one and gives no differential.
            Assert.Null(source.GetDifferential());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void NoRecordingNoSimStayQuiet()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rv-bad-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // plain.jsonl.gz is plain text, not gzip; meta-only.jsonl.gz is a valid gzip stream
            // holding a single meta line and no frames.
            File.WriteAllText(Path.Combine(dir, "plain.jsonl.gz"), "{\"t\":0}");
            using (var gz = new System.IO.Compression.GZipStream(File.Create(Path.Combine(dir, "meta-only.jsonl.gz")), System.IO.Compression.CompressionLevel.Fastest))
                gz.Write(Encoding.UTF8.GetBytes("{\"TrackName\":\"x\"}\n"));
            using var source = new AutoTelemetrySource();
            foreach (var name in new[] { "missing.jsonl.gz", "plain.jsonl.gz", "meta-only.jsonl.gz" })
                Assert.False(source.StartReplay(Path.Combine(dir, name)));
            Assert.False(source.IsReplaying);
            // Without the sim (and its Windows) the source is demo and commands to the sim do nothing.
            Assert.True(source.Poll()!.Demo);
            Assert.False(source.IsLive);
            // These broadcast calls must return without throwing when no sim is there to receive
            // them.
            IrsdkBroadcast.PitCommand(PitCommandMode.Fuel, 20);
            IrsdkBroadcast.ReplaySearch(ReplaySearchMode.NextLap);
            IrsdkBroadcast.ReplaySetPlaySpeed(-4, false);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DemoDataMoves()
        {
            using var source = new AutoTelemetrySource();
            // Two polls 50 ms apart must show the session time advancing and the cars moving.
            var a = source.Poll()!;
            Thread.Sleep(50);
            var b = source.Poll()!;
            Assert.True(b.SessionTime > a.SessionTime);
            Assert.NotEqual(a.Cars.Select(c => c.LapDistPct), b.Cars.Select(c => c.LapDistPct));
            Assert.Equal(8, b.Cars.Length);
            // The eight demo cars hold positions 1 to 8, one each.
            Assert.Equal(Enumerable.Range(1, 8), b.Cars.Select(c => c.Position).OrderBy(p => p));
            // The player's own car is among the cars and shares the snapshot's LapDistPct.
            Assert.Contains(b.Cars, c => c.Idx == b.PlayerCarIdx && c.LapDistPct == b.LapDistPct);
            Assert.True(b.Speed > 0 && b.Rpm > 0 && b.Gear > 0 && b.FuelLevel > 0);
            var meta = source.GetSessionMeta();
            Assert.True(meta.Demo);
            // Demo meta lists one driver per demo car, with a track name and setup entries filled
            // in.
            Assert.Equal(8, meta.Drivers.Count);
            Assert.NotEmpty(meta.TrackName);
            Assert.NotEmpty(meta.Setup);
        }
    }
}
