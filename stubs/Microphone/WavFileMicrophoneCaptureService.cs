// Stand-in microphone for machines where NAudio's wave-in capture (winmm) is not available. It plays
// the 16 kHz mono 16-bit PCM WAV file named by PELRIZA_STUB_MIC_WAV as if it were spoken: each
// StartRecording reads the file and delivers its samples as float PCM in 100 ms chunks, in real
// time, on a timer thread (silence once the file has run out, as a quiet microphone would), raising
// SamplesAvailable and buffering them for GetBufferedSamples. A late timer tick delivers every chunk
// due by then, and stopping delivers those due at the stop, so a busy thread pool loses no audio
// time. A missing or unusable file throws from StartRecording.
using System.Diagnostics;
using PelriZa.Application.VoiceInput;

namespace PelriZa.Stubs.Microphone;

public sealed class WavFileMicrophoneCaptureService : IMicrophoneCaptureService
{
    private const int SampleRate = 16000;
    private const int ChunkMilliseconds = 100;
    private const int ChunkSamples = SampleRate * ChunkMilliseconds / 1000;

    private readonly List<float> _buffer = new();
    private readonly object _bufferLock = new();
    private readonly object _deliverLock = new();
    private readonly Stopwatch _clock = new();
    private long _delivered;
    private Timer? _timer;
    private float[] _file = [];
    private int _position;

    public event EventHandler<float[]>? SamplesAvailable;

    public IReadOnlyList<(int Number, string Name)> GetAvailableDevices() =>
        [(0, "Stand-in microphone (WAV file)")];

    public void SetDevice(int deviceNumber)
    {
    }

    public void StartRecording()
    {
        if (_timer is not null)
            return;
        var path = Environment.GetEnvironmentVariable("PELRIZA_STUB_MIC_WAV");
        if (string.IsNullOrEmpty(path))
            throw new InvalidOperationException("No microphone: set PELRIZA_STUB_MIC_WAV to a 16 kHz mono WAV file.");
        _file = ReadWav(path);
        _position = 0;
        _delivered = 0;
        _clock.Restart();
        _timer = new Timer(_ => Deliver(), null, ChunkMilliseconds, ChunkMilliseconds);
    }

    public void StopRecording() => _ = StopRecordingAsync();

    public async Task StopRecordingAsync(CancellationToken ct = default)
    {
        var timer = Interlocked.Exchange(ref _timer, null);
        // Waits for a chunk being delivered, so everything captured is buffered when this returns.
        if (timer is not null)
        {
            await timer.DisposeAsync();
            Deliver();
        }
    }

    public float[] GetBufferedSamples()
    {
        lock (_bufferLock)
        {
            var result = _buffer.ToArray();
            _buffer.Clear();
            return result;
        }
    }

    private void Deliver()
    {
        lock (_deliverLock)
        {
            for (; _delivered < _clock.ElapsedMilliseconds / ChunkMilliseconds; _delivered++)
            {
                var chunk = new float[ChunkSamples];
                lock (_bufferLock)
                {
                    var count = Math.Clamp(_file.Length - _position, 0, ChunkSamples);
                    Array.Copy(_file, _position, chunk, 0, count);
                    _position += count;
                    _buffer.AddRange(chunk);
                }
                SamplesAvailable?.Invoke(this, chunk);
            }
        }
    }

    private static float[] ReadWav(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE")
            throw new InvalidDataException($"{path} is not a WAV file.");
        while (true)
        {
            var id = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();
            if (id == "fmt ")
            {
                var format = reader.ReadInt16();
                var channels = reader.ReadInt16();
                var rate = reader.ReadInt32();
                reader.ReadBytes(6);
                var bits = reader.ReadInt16();
                if (format != 1 || channels != 1 || rate != SampleRate || bits != 16)
                    throw new InvalidDataException($"{path} must be 16 kHz mono 16-bit PCM.");
                reader.ReadBytes(size - 16);
            }
            else if (id == "data")
            {
                var bytes = reader.ReadBytes(size);
                var samples = new float[bytes.Length / 2];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt16(bytes, i * 2) / 32768f;
                return samples;
            }
            else
            {
                reader.ReadBytes(size + (size & 1));
            }
        }
    }

    public void Dispose() => StopRecording();
}
