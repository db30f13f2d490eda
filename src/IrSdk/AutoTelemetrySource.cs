using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
namespace IrSdk
{
    /// <summary>
    /// Telemetry from, in order, a running replay, the live sim, else generated demo data; and the player's gap to a
    /// chosen opponent along the lap. Polled from the poll thread, read from the UI thread: all state is locked.
    /// </summary>
    public sealed class AutoTelemetrySource : IDisposable
    {
        private enum Source { Demo, Live, Replay }

        private readonly object _gate = new();
        private readonly IrsdkReader _reader = new();
        private readonly DemoTelemetry _demo = new();
        private readonly SessionMeta _demoMeta = DemoTelemetry.Meta();
        private readonly LapGaps _gaps = new();
        private Source _source = Source.Demo;
        private int _sourceKey, _version, _opponent = -1;
        private SessionMeta _meta;
        private List<RecordedFrame>? _frames;
        private SessionMeta _replayMeta = new();
        private string? _replayName;
        private int _replayCount, _replayAt;
        private readonly Stopwatch _replayClock = new();

        public AutoTelemetrySource() => _meta = _demoMeta;

        public bool IsLive { get { lock (_gate) return _frames == null && _source == Source.Live; } }
        public bool IsReplaying { get { lock (_gate) return _frames != null; } }
        public string? ReplayName { get { lock (_gate) return _replayName; } }
        public string SimName => "iRacing";
        /// <summary>Changes when the session text changes or the source switches between replay, live and demo.</summary>
        public int SessionVersion { get { lock (_gate) return _version; } }

        public TelemetrySnapshot? Poll()
        {
            lock (_gate)
            {
                TelemetrySnapshot snap;
                if (_frames != null)
                {
                    snap = ReplayFrame(_frames);
                    Use(Source.Replay, _replayCount, _replayMeta);
                }
                else if (_reader.Read() is { } live)
                {
                    snap = live;
                    Use(Source.Live, _reader.MetaVersion, _reader.Meta);
                }
                else
                {
                    snap = _demo.Next();
                    Use(Source.Demo, 0, _demoMeta);
                }
                _gaps.Add(snap);
                return snap;
            }
        }

        /// <summary>The session of the current source; never null.</summary>
        public SessionMeta GetSessionMeta()
        {
            lock (_gate) return _meta;
        }

        /// <summary>Replays a recording, looping at its recorded pace; false when the file is not a recording.</summary>
        public bool StartReplay(string path)
        {
            if (TelemetryRecorder.Load(path) is not { } rec) return false;
            lock (_gate)
            {
                (_replayMeta, _frames) = rec;
                _replayName = Path.GetFileName(path);
                _replayCount++;
                _replayAt = 0;
                _replayClock.Restart();
                return true;
            }
        }

        public void StopReplay()
        {
            lock (_gate)
            {
                _frames = null;
                _replayName = null;
            }
        }

        public void SetSelectedOpponent(int carIdx)
        {
            lock (_gate) _opponent = carIdx;
        }

        /// <summary>
        /// Per 1 % of the lap, the seconds the player is ahead of the selected opponent on their latest laps
        /// (positive favours the player); NaN where a point has no data yet; null without an opponent or data.
        /// </summary>
        public float[]? GetDifferential()
        {
            lock (_gate) return _opponent < 0 ? null : _gaps.Gap(_opponent);
        }

        public void Dispose()
        {
            lock (_gate) _reader.Dispose();
        }

        /// <summary>Switches the meta (and the version) when the source or its session changed.</summary>
        private void Use(Source source, int key, SessionMeta meta)
        {
            if (source == _source && key == _sourceKey) return;
            // Gaps of another source (or another recording) don't compare.
            if (source != _source || source == Source.Replay) _gaps.Reset();
            (_source, _sourceKey, _meta) = (source, key, meta);
            _version++;
        }

        /// <summary>The frame due now, the recording looping with one mean frame gap after its last frame.</summary>
        private TelemetrySnapshot ReplayFrame(List<RecordedFrame> frames)
        {
            double first = frames[0].T, span = frames[^1].T - first;
            double period = frames.Count > 1 ? span * frames.Count / (frames.Count - 1) : 0;
            double due = first + (period > 0 ? _replayClock.Elapsed.TotalSeconds % period : 0);
            if (frames[_replayAt].T > due) _replayAt = 0;
            while (_replayAt + 1 < frames.Count && frames[_replayAt + 1].T <= due) _replayAt++;
            return frames[_replayAt].S!;
        }
    }

    /// <summary>
    /// The time since each car's lap start at each 1 % of the lap, on its current and previous lap. Times between two
    /// snapshots are interpolated, so sparse polls still place the line crossing and each point well.
    /// </summary>
    internal sealed class LapGaps
    {
        private const int Buckets = 100;

        private sealed class Car
        {
            public int Lap, Reached = -1;   // Reached: the last point timed on the current lap
            public double Pct, Time, Start = double.NaN;
            public float[] Current = Empty(), Last = Empty();
        }

        private readonly Dictionary<int, Car> _cars = new();
        private int _player = -1;

        private static float[] Empty()
        {
            var a = new float[Buckets];
            Array.Fill(a, float.NaN);
            return a;
        }

        public void Reset() => _cars.Clear();

        public void Add(TelemetrySnapshot snap)
        {
            _player = snap.PlayerCarIdx;
            double now = snap.SessionTime;
            foreach (var c in snap.Cars)
            {
                if (c.LapDistPct < 0) continue;
                if (!_cars.TryGetValue(c.Idx, out var car))
                {
                    _cars[c.Idx] = new Car { Lap = c.Lap, Pct = c.LapDistPct, Time = now };
                    continue;
                }
                if (c.Lap == car.Lap + 1 && now > car.Time)
                {
                    // Crossed the line: the crossing time is interpolated between the two snapshots.
                    double cross = car.Time + (1 - car.Pct) / (1 - car.Pct + c.LapDistPct) * (now - car.Time);
                    Fill(car, 1, cross);
                    if (!double.IsNaN(car.Start)) car.Last = car.Current;
                    (car.Current, car.Start, car.Reached, car.Pct, car.Time) = (Empty(), cross, -1, 0, cross);
                }
                else if (c.Lap != car.Lap)
                {
                    // A jump (replay loop, tow, new session): this lap's start is unknown.
                    (car.Current, car.Start, car.Reached) = (Empty(), double.NaN, -1);
                }
                car.Lap = c.Lap;
                Fill(car, c.LapDistPct, now);
                (car.Pct, car.Time) = (c.LapDistPct, now);
            }
        }

        /// <summary>Times the points passed between the car's last sample and (pct, time).</summary>
        private static void Fill(Car car, double pct, double time)
        {
            if (double.IsNaN(car.Start)) return;
            for (int k = car.Reached + 1; k < Buckets && k <= pct * Buckets; k++)
            {
                double at = (double)k / Buckets, f = pct > car.Pct ? (at - car.Pct) / (pct - car.Pct) : 1;
                car.Current[k] = (float)(car.Time + Math.Clamp(f, 0, 1) * (time - car.Time) - car.Start);
                car.Reached = k;
            }
        }

        /// <summary>Opponent's time minus the player's at each point, from each car's latest pass of that point.</summary>
        public float[]? Gap(int opponent)
        {
            if (!_cars.TryGetValue(_player, out var me) || !_cars.TryGetValue(opponent, out var other) || me == other) return null;
            var gap = new float[Buckets];
            bool any = false;
            for (int k = 0; k < Buckets; k++)
            {
                gap[k] = Latest(other, k) - Latest(me, k);
                any |= !float.IsNaN(gap[k]);
            }
            return any ? gap : null;
        }

        private static float Latest(Car car, int k) => k <= car.Reached ? car.Current[k] : car.Last[k];
    }
}
