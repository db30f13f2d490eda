using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
namespace IrSdk
{
    /// <summary>
    /// Reads the sim's shared memory (<c>Local\IRSDKMemMapFileName</c>): the header, the variable headers, the
    /// latest telemetry buffer and the session YAML. Quiet (no data) where the sim or the mapping is absent.
    /// </summary>
    public sealed class IrsdkReader : IDisposable
    {
        private const int HeaderSize = 112, VarHeaderSize = 144;
        private MemoryMappedFile? _file;
        private MemoryMappedViewAccessor? _view;
        private byte[] _mem = Array.Empty<byte>();
        private long _nextOpen;
        private (int Update, int SessionNum) _sessionKey = (-1, -1);

        /// <summary>The session text last read; replaced when the sim updates it or the session changes.</summary>
        public SessionMeta Meta { get; private set; } = new();
        /// <summary>Counts the changes of <see cref="Meta"/>.</summary>
        public int MetaVersion { get; private set; }

        /// <summary>The newest snapshot of the running sim, or null when it is absent or not connected.</summary>
        public TelemetrySnapshot? Read() => Map() is { } mem ? Read(mem) : null;

        /// <summary>Parses a copy of the mapped memory; refreshes <see cref="Meta"/> when the session text changed.</summary>
        public TelemetrySnapshot? Read(ReadOnlySpan<byte> mem)
        {
            if (mem.Length < HeaderSize || (I32(mem, 4) & 1) == 0)
            {
                _sessionKey = (-1, -1);   // a new sim run reads its session text afresh
                return null;
            }
            var v = new Vars(mem);
            var key = (I32(mem, 12), (int)v.Get("SessionNum"));
            if (key != _sessionKey)
            {
                _sessionKey = key;
                int at = Math.Clamp(I32(mem, 20), 0, mem.Length), len = Math.Clamp(I32(mem, 16), 0, mem.Length - at);
                Meta = ParseSession(Encoding.Latin1.GetString(mem.Slice(at, len)).TrimEnd('\0'), key.Item2);
                MetaVersion++;
            }
            var cars = new List<CarState>();
            for (int i = 0; i < v.Count("CarIdxLapDistPct"); i++)
            {
                float pct = (float)v.Get("CarIdxLapDistPct", i);
                if (pct < 0 && !Meta.Drivers.Exists(d => d.CarIdx == i)) continue;
                cars.Add(new CarState
                {
                    Idx = i,
                    Position = (int)v.Get("CarIdxPosition", i),
                    Lap = (int)v.Get("CarIdxLap", i),
                    LapDistPct = pct,
                    LastLapTime = (float)v.Get("CarIdxLastLapTime", i),
                    BestLapTime = (float)v.Get("CarIdxBestLapTime", i),
                    OnPitRoad = v.Get("CarIdxOnPitRoad", i) != 0,
                    EstTime = (float)v.Get("CarIdxEstTime", i),
                });
            }
            return new TelemetrySnapshot
            {
                PlayerCarIdx = (int)v.Get("PlayerCarIdx"),
                Cars = cars.ToArray(),
                PitSvFlags = (int)v.Get("PitSvFlags"),
                PitSvFuel = (float)v.Get("PitSvFuel"),
                BestLapTime = (float)v.Get("LapBestLapTime"),
                Incidents = (int)v.Get("PlayerCarMyIncidentCount"),
                AirTemp = (float)v.Get("AirTemp"),
                TrackTemp = (float)v.Get("TrackTempCrew"),
                Speed = (float)v.Get("Speed"),
                Rpm = (float)v.Get("RPM"),
                Gear = (int)v.Get("Gear"),
                Throttle = (float)v.Get("Throttle"),
                Brake = (float)v.Get("Brake"),
                Clutch = (float)v.Get("Clutch"),
                FuelLevel = (float)v.Get("FuelLevel"),
                Lap = (int)v.Get("Lap"),
                LapDistPct = (float)v.Get("LapDistPct"),
                Yaw = (float)v.Get("Yaw"),
                VelocityX = (float)v.Get("VelocityX"),
                VelocityY = (float)v.Get("VelocityY"),
                SessionTime = v.Get("SessionTime"),
                SessionTimeRemain = v.Get("SessionTimeRemain"),
            };
        }

        /// <summary>Copies the mapping, opening it first (retried once a second while the sim is absent).</summary>
        private byte[]? Map()
        {
            if (_view == null)
            {
                if (!OperatingSystem.IsWindows() || Environment.TickCount64 < _nextOpen) return null;
                _nextOpen = Environment.TickCount64 + 1000;
                try
                {
                    _file = MemoryMappedFile.OpenExisting(@"Local\IRSDKMemMapFileName", MemoryMappedFileRights.Read);
                    _view = _file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                    _mem = new byte[_view.Capacity];
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    _file?.Dispose();
                    _file = null;
                    return null;
                }
            }
            _view.ReadArray(0, _mem, 0, _mem.Length);
            return _mem;
        }

        public void Dispose()
        {
            _view?.Dispose();
            _file?.Dispose();
            _view = null;
        }

        private static int I32(ReadOnlySpan<byte> m, int at) => BinaryPrimitives.ReadInt32LittleEndian(m.Slice(at));

        /// <summary>The variables of the latest buffer (the one with the highest tickCount), by name.</summary>
        private readonly ref struct Vars
        {
            private readonly ReadOnlySpan<byte> _mem;
            private readonly int _buf;
            private readonly Dictionary<string, (int Type, int Offset, int Count)> _index = new();

            public Vars(ReadOnlySpan<byte> mem)
            {
                _mem = mem;
                int numBuf = Math.Clamp(I32(mem, 32), 1, 4), best = 0;
                for (int b = 1; b < numBuf; b++)
                    if (I32(mem, 48 + b * 16) > I32(mem, 48 + best * 16)) best = b;
                _buf = I32(mem, 52 + best * 16);
                for (int i = 0, at = I32(mem, 28); i < I32(mem, 24) && at + VarHeaderSize <= mem.Length; i++, at += VarHeaderSize)
                {
                    var name = mem.Slice(at + 16, 32);
                    int end = name.IndexOf((byte)0);
                    _index[Encoding.ASCII.GetString(end < 0 ? name : name.Slice(0, end))] = (I32(mem, at), I32(mem, at + 4), I32(mem, at + 8));
                }
            }

            public int Count(string name) => _index.TryGetValue(name, out var v) ? v.Count : 0;

            /// <summary>Element <paramref name="i"/> of a variable as a number; 0 when the sim has no such variable.</summary>
            public double Get(string name, int i = 0)
            {
                if (!_index.TryGetValue(name, out var v) || i >= v.Count) return 0;
                int size = v.Type switch { 0 or 1 => 1, 5 => 8, _ => 4 }, at = _buf + v.Offset + i * size;
                if (at < 0 || at + size > _mem.Length) return 0;
                var p = _mem.Slice(at);
                return v.Type switch
                {
                    0 or 1 => p[0],
                    2 or 3 => BinaryPrimitives.ReadInt32LittleEndian(p),
                    4 => BinaryPrimitives.ReadSingleLittleEndian(p),
                    5 => BinaryPrimitives.ReadDoubleLittleEndian(p),
                    _ => 0,
                };
            }
        }

        // A plain "key: value" line; its value gets quoted, since the sim writes values (names, "#", "@", ...)
        // that YAML would reject or read as something else.
        private static readonly Regex PlainValue = new(@"^([ \t]*(?:- )?[^\s:'""][^:\r\n]*:[ \t]+)([^'""\s][^\r\n]*?)[ \t\r]*$", RegexOptions.Multiline);
        private static readonly Regex TopLevel = new(@"^(?=[^\s.-])", RegexOptions.Multiline);

        /// <summary>The session text as a <see cref="SessionMeta"/>: what could be read of it.</summary>
        private static SessionMeta ParseSession(string yaml, int sessionNum)
        {
            var meta = new SessionMeta();
            var root = LoadYaml(yaml);
            var week = Child(root, "WeekendInfo");
            meta.TrackName = Text(week, "TrackDisplayName") ?? "";
            meta.TrackConfig = Text(week, "TrackConfigName");
            meta.SessionType = Items(Child(root, "SessionInfo"), "Sessions")
                .FirstOrDefault(s => Text(s, "SessionNum") == sessionNum.ToString()) is { } session ? Text(session, "SessionType") : null;
            meta.PlayerCarIdx = int.TryParse(Text(Child(root, "DriverInfo"), "DriverCarIdx"), out int me) ? me : -1;
            foreach (var d in Items(Child(root, "DriverInfo"), "Drivers"))
            {
                if (Text(d, "CarIsPaceCar") == "1" || !int.TryParse(Text(d, "CarIdx"), out int idx)) continue;
                meta.Drivers.Add(new DriverInfo
                {
                    CarIdx = idx,
                    UserName = Text(d, "UserName") ?? "",
                    CarNumber = Text(d, "CarNumber") ?? "",
                    CarName = Text(d, "CarScreenName") ?? "",
                    CarClass = Text(d, "CarClassShortName") ?? "",
                });
            }
            if (Child(root, "CarSetup") is YamlMappingNode setup) Flatten(setup, "", meta.Setup);
            return meta;
        }

        /// <summary>The document's top-level sections, each read on its own so a fault loses only its section.</summary>
        private static YamlMappingNode LoadYaml(string yaml)
        {
            var root = new YamlMappingNode();
            string text = PlainValue.Replace(yaml, m => m.Groups[1].Value + "'" + m.Groups[2].Value.Replace("'", "''") + "'");
            foreach (string section in TopLevel.Split(text))
            {
                try
                {
                    var stream = new YamlStream();
                    stream.Load(new StringReader(section));
                    if (stream.Documents.Count > 0 && stream.Documents[0].RootNode is YamlMappingNode m)
                        foreach (var (k, v) in m.Children) root.Children[k] = v;
                }
                catch (YamlException)
                {
                    // A section YAML can't read is left out.
                }
            }
            return root;
        }

        private static YamlNode? Child(YamlNode? node, string key) =>
            node is YamlMappingNode m && m.Children.TryGetValue(new YamlScalarNode(key), out var c) ? c : null;

        private static string? Text(YamlNode? node, string key) => (Child(node, key) as YamlScalarNode)?.Value;

        private static IEnumerable<YamlNode> Items(YamlNode? node, string key) =>
            Child(node, key) as YamlSequenceNode ?? Enumerable.Empty<YamlNode>();

        /// <summary>Nested mappings joined with '/', scalars only; the sim's UpdateCount left out.</summary>
        private static void Flatten(YamlMappingNode node, string prefix, Dictionary<string, string> into)
        {
            foreach (var (k, v) in node.Children)
            {
                string key = prefix + (k as YamlScalarNode)?.Value;
                if (v is YamlMappingNode m) Flatten(m, key + "/", into);
                else if (v is YamlScalarNode s && key != "UpdateCount") into[key] = s.Value ?? "";
            }
        }
    }
}
