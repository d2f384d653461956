using NAudio.Wave;

namespace PelriZa.Infrastructure.VoiceInput;

using PelriZa.Application.Logging;

/// <summary>
/// Захват аудио с микрофона с буферизацией во время транскрибации.
/// После каждой остановки WaveIn пересоздаётся заново —
/// это гарантирует чистые stale-флаги NAudio (IsRecording/DoingRecordingInitialized).
/// </summary>
public sealed class MicrophoneCaptureService : PelriZa.Application.VoiceInput.IMicrophoneCaptureService, IDisposable
{
    /// <summary>Целевая частота дискретизации для Whisper.</summary>
    private const int SampleRate = 16000;

    /// <summary>Битность сэмпла (глубина) — 16 бит.</summary>
    private const int BitsPerSample = 16;

    /// <summary>Один канал (моно).</summary>
    private const int Channels = 1;

    /// <summary>Устройство ввода по умолчанию (−1 = NAudio default).</summary>
    private int _deviceNumber = -1;

    /// <summary>WaveIn-захват — пересоздаётся после каждой остановки.</summary>
    private WaveInEvent? _waveIn;

    /// <summary>Буфер записей во время транскрибации.</summary>
    private readonly List<float> _buffer = new();

    /// <summary>Блокировка доступа к буферу.</summary>
    private readonly object _bufferLock = new();

    /// <summary>Диспозен-флаг объекта.</summary>
    private bool _disposed;

    /// <inheritdoc />
    public event EventHandler<float[]>? SamplesAvailable;

    /// <inheritdoc />
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    /// <inheritdoc />
    public IReadOnlyList<(int Number, string Name)> GetAvailableDevices()
    {
        var devices = new List<(int Number, string Name)>();
        int count = WaveInEvent.DeviceCount;
        for (int i = 0; i < count; i++)
        {
            var caps = WaveInEvent.GetCapabilities(i);
            devices.Add((i, caps.ProductName));
        }

        AppLog.Debug($"[Mic] Enumerated {count} device(s): " +
            $"{string.Join(", ", devices.Select(d => $"[{d.Number}] {d.Name}"))}");
        return devices;
    }

    /// <inheritdoc />
    public void SetDevice(int deviceNumber)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The device is fixed when WaveIn is created, so it can change only while no instance
        // exists.
        if (_waveIn is not null)
            throw new InvalidOperationException(
                "Cannot change device while WaveIn is active. Stop recording first.");

        AppLog.Debug($"[Mic] Device set to index={deviceNumber}");
        _deviceNumber = deviceNumber;
    }

    /// <inheritdoc />
    public void StartRecording()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        EnsureWaveIn();

        AppLog.Debug($"[Mic] StartRecording — device={_deviceNumber}, " +
            $"{SampleRate}Hz/{BitsPerSample}bit/{Channels}ch");
        // EnsureWaveIn has just guaranteed an instance here. A device that fails to open raises no
        // stopped event, so the instance is let go here and the next start or SetDevice is free.
        try { _waveIn!.StartRecording(); }
        catch { DisposeWaveIn(); throw; }
    }

    /// <inheritdoc />
    public void StopRecording()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        AppLog.Debug($"[Mic] StopRecording (sync)");
        _waveIn?.StopRecording();
    }

    /// <inheritdoc />
    public Task StopRecordingAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_waveIn is null) return Task.CompletedTask;

        AppLog.Debug($"[Mic] StopRecordingAsync — waiting for NAudio to flush");
        // Continuations run asynchronously so the awaiting code does not run inside NAudio's
        // stopped callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var reg = default(CancellationTokenRegistration);

        void onStopped(object? s, StoppedEventArgs e)
        {
            reg.Dispose();
            RecordingStopped -= onStopped;
            if (e.Exception is not null)
                AppLog.Warning(e.Exception, $"[Mic] NAudio stopped with error");
            else
                AppLog.Debug($"[Mic] NAudio recording stopped cleanly");
            tcs.TrySetResult();
        }

        RecordingStopped += onStopped;
        // Cancelling only stops the wait. The device still stops, and the internal handler still
        // disposes WaveIn.
        reg = ct.Register(() => { RecordingStopped -= onStopped; tcs.TrySetCanceled(ct); });

        _waveIn.StopRecording();
        return tcs.Task;
    }

    /// <summary>
    /// Создаёт новый WaveInEvent с текущими параметрами и подписывается на события.
    /// Вызывается перед каждой записью, чтобы исключить stale-флаги.
    /// </summary>
    private void EnsureWaveIn()
    {
        // An existing instance is reused until it stops. The stopped handler clears it.
        if (_waveIn is not null)
            return;

        _waveIn = new WaveInEvent
        {
            DeviceNumber = _deviceNumber,
            WaveFormat = new WaveFormat(SampleRate, BitsPerSample, Channels)
        };

        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
    }

    /// <inheritdoc />
    public float[] GetBufferedSamples()
    {
        lock (_bufferLock)
        {
            // Copying and clearing under one lock means no sample that arrives in between is lost
            // or returned twice.
            float[] result = _buffer.ToArray();
            AppLog.Debug($"[Mic] GetBufferedSamples — {result.Length} samples flushed from buffer");
            _buffer.Clear();
            return result;
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Each sample is 16-bit mono, so two bytes per sample. Example: 3200 bytes give 1600
        // samples, which is 100 ms at 16 kHz.
        int sampleCount = e.BytesRecorded / 2;
        var floatBuffer = new float[sampleCount];

        for (int i = 0; i < sampleCount; i++)
        {
            short sample = BitConverter.ToInt16(e.Buffer, i * 2);
            // Dividing by 32768 maps -32768..32767 onto -1.0..0.99997, the float range Whisper
            // takes.
            floatBuffer[i] = sample / 32768f;
        }

        lock (_bufferLock)
        {
            // The buffer keeps growing until GetBufferedSamples drains it.
            _buffer.AddRange(floatBuffer);
        }

        // The event is raised outside the lock so that slow handlers do not hold up
        // GetBufferedSamples.
        SamplesAvailable?.Invoke(this, floatBuffer);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // WaveIn is disposed before the event is raised, so a handler that calls StartRecording
        // gets a fresh instance.
        DisposeWaveIn();
        RecordingStopped?.Invoke(this, e);
    }

    /// <summary>Отписывается и уничтожает текущий WaveInEvent.</summary>
    private void DisposeWaveIn()
    {
        if (_waveIn is not null)
        {
            _waveIn.DataAvailable -= OnDataAvailable;
            _waveIn.RecordingStopped -= OnRecordingStopped;
            _waveIn.Dispose();
            _waveIn = null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated Dispose calls are no-ops.
        if (_disposed) return;
        _disposed = true;
        DisposeWaveIn();
    }
}
