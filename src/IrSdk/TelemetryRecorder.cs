using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace IrSdk
{
    /// <summary>One line of a recording after the meta line: the seconds since the start and the snapshot.</summary>
    public sealed class RecordedFrame
    {
        [JsonPropertyName("t")] public double T { get; set; }
        [JsonPropertyName("s")] public TelemetrySnapshot? S { get; set; }
    }

    /// <summary>
    /// Records telemetry to <c>&lt;dir&gt;/&lt;yyyyMMdd-HHmmss&gt;.jsonl.gz</c>: the first line the session meta, then a
    /// <see cref="RecordedFrame"/> a line. <see cref="Load"/> reads the same format for the replay.
    /// </summary>
    public sealed class TelemetryRecorder : IDisposable
    {
        // The sim can report NaN (e.g. no lap time yet), which plain JSON numbers can't hold.
        private static readonly JsonSerializerOptions Json = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
        private readonly object _gate = new();
        private readonly Stopwatch _clock = new();
        private StreamWriter? _out;
        private int _frames;
        private string _path = "";

        public bool IsRecording { get { lock (_gate) return _out != null; } }
        public int FrameCount { get { lock (_gate) return _frames; } }
        /// <summary>The file of the current or last recording; "" before the first.</summary>
        public string FilePath { get { lock (_gate) return _path; } }

        public void Start(string dir, SessionMeta? meta)
        {
            lock (_gate)
            {
                _out?.Dispose();
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".jsonl.gz");
                _out = new StreamWriter(new GZipStream(File.Create(_path), CompressionLevel.Fastest), new UTF8Encoding(false));
                _out.WriteLine(JsonSerializer.Serialize(meta, Json));
                _frames = 0;
                _clock.Restart();
            }
        }

        public void Write(TelemetrySnapshot snapshot)
        {
            lock (_gate)
            {
                if (_out == null) return;
                _out.WriteLine(JsonSerializer.Serialize(new RecordedFrame { T = _clock.Elapsed.TotalSeconds, S = snapshot }, Json));
                _frames++;
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                _out?.Dispose();
                _out = null;
            }
        }

        public void Dispose() => Stop();

        /// <summary>A recording's meta and frames; null when the file is not a recording or holds no frame.</summary>
        public static (SessionMeta Meta, List<RecordedFrame> Frames)? Load(string path)
        {
            try
            {
                using var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress), Encoding.UTF8);
                var meta = JsonSerializer.Deserialize<SessionMeta>(reader.ReadLine() ?? "", Json) ?? new SessionMeta();
                var frames = new List<RecordedFrame>();
                for (string? line; (line = reader.ReadLine()) != null;)
                    if (line.Length > 0 && JsonSerializer.Deserialize<RecordedFrame>(line, Json) is { S: not null } frame) frames.Add(frame);
                return frames.Count > 0 ? (meta, frames) : null;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
