using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PelriZa.Application.Logging;
using PelriZa.Domain.VoiceInput;

namespace PelriZa.Application.VoiceInput;

/// <summary>
/// Orchestrates the full voice-input pipeline: microphone capture → Whisper transcription → text event.
/// Ensures no audio or transcribed text is persisted to disk.
/// </summary>
public sealed class VoiceInputOrchestrator : IAsyncDisposable
{
    private readonly IMicrophoneCaptureService _microphone;
    private readonly IWhisperTranscriptionService _transcription;
    private readonly IWhisperModelManager _modelManager;

    private volatile bool _isRecording;
    private volatile bool _isTranscribing;
    private volatile bool _isModelReady;
    private volatile bool _disposed;
    private DateTime _recordingStart;
    private float _peakLevel;
    /// <summary>
    /// The threshold counts samples rather than time, so it holds only while the buffer is 16 kHz
    /// mono. 8000 / 16000 is 0.5 s.
    /// </summary>
    private const int MinSamplesFor05Seconds = 8000; // 0.5s at 16kHz
    /// <summary>
    /// Used only to turn sample counts into seconds for logging. It has to match the rate that
    /// MinSamplesFor05Seconds assumes.
    /// </summary>
    private const int SampleRate = 16000;

    /// <summary>True while the orchestrator is capturing audio from the microphone.</summary>
    public bool IsRecording => _isRecording;

    /// <summary>True while a background Whisper transcription job is running.</summary>
    public bool IsTranscribing => _isTranscribing;

    /// <summary>True after a successful <see cref="InitializeAsync"/> call has loaded the model.</summary>
    public bool IsModelReady => _isModelReady;

    /// <summary>
    /// Raised on a thread-pool thread when transcription completes with non-empty text.
    /// Subscribers that update UI elements must marshal back to the UI thread.
    /// </summary>
    public event EventHandler<string>? TextTranscribed;

    /// <summary>Raised to communicate a human-readable status string (e.g. "Recording...", "Ready").</summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>Raised when an unrecoverable error occurs during init or transcription.</summary>
    public event EventHandler<Exception>? ErrorOccurred;

    /// <summary>
    /// Raised while recording with a smoothed 0..1 RMS amplitude value, suitable for
    /// driving an overlay audio-level indicator. Callers marshal to UI thread.
    /// </summary>
    public event EventHandler<float>? AudioLevelChanged;

    /// <summary>Returns the list of available microphone devices on the system.</summary>
    public IReadOnlyList<(int DeviceNumber, string Name)> GetAvailableDevices() =>
        _microphone.GetAvailableDevices();

    /// <summary>Selects the microphone device to capture from by its WaveIn device index.</summary>
    public void SetDevice(int deviceNumber) => _microphone.SetDevice(deviceNumber);

    /// <summary>
    /// TEST-ONLY: records audio without loading a Whisper model.
    /// Records for the requested duration and returns 16 kHz mono samples.
    /// onLevel receives the smoothed 0..1 RMS amplitude (same scale as AudioLevelChanged).
    /// </summary>
    public async Task<float[]> RecordForTestAsync(TimeSpan duration, Action<float>? onLevel = null, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        void MicSamples(object? s, float[] samples)
        {
            // Without a level callback, the handler skips the RMS work but still stays subscribed
            // until the finally block.
            if (onLevel is null) return;
            float sum = 0;
            foreach (var v in samples) sum += v * v;
            var rms = MathF.Sqrt(sum / samples.Length);
            // The gain of 8 makes quiet speech visible, so RMS 0.05 shows as 0.4, and anything at
            // or above 0.125 clamps to 1.
            onLevel(Math.Min(1f, rms * 8f));
        }
        _microphone.StartRecording();
        _microphone.SamplesAvailable += MicSamples;
        // If ct is cancelled, the delay throws, the finally block still stops the microphone, and
        // the exception propagates without returning samples.
        try { await Task.Delay(duration, ct); }
        finally
        {
            _microphone.SamplesAvailable -= MicSamples;
            _microphone.StopRecording();
            // A final zero resets any level indicator driven by this callback.
            onLevel?.Invoke(0f);
        }
        return _microphone.GetBufferedSamples();
    }

    /// <summary>
    /// Creates the orchestrator, injecting the three service abstractions.
    /// </summary>
    public VoiceInputOrchestrator(
        IMicrophoneCaptureService microphone,
        IWhisperTranscriptionService transcription,
        IWhisperModelManager modelManager)
    {
        _microphone = microphone;
        _transcription = transcription;
        _modelManager = modelManager;
    }

    /// <summary>
    /// Initializes Whisper transcription with the specified settings.
    /// Must be called before <see cref="StartRecording"/>.
    /// </summary>
    /// <param name="settings">Voice input configuration including model size and transcription language.</param>
    /// <param name="ct">Cancellation token; cancel to abort model loading (e.g. on service shutdown).</param>
    public async Task InitializeAsync(VoiceInputSettings settings, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A missing model is reported through StatusChanged only. It raises no ErrorOccurred and
        // does not throw.
        if (!_modelManager.IsModelAvailable(settings.ModelSize))
        {
            // This clears any earlier ready state, so switching to an absent model leaves
            // IsModelReady false.
            _isModelReady = false;
            AppLog.Warning($"[Voice] Model '{settings.ModelSize}' not found — cannot initialize.");
            StatusChanged?.Invoke(this,
                $"Model '{settings.ModelSize}' not found. Download it in Settings.");
            return;
        }

        AppLog.Debug($"[Voice] Initializing model={settings.ModelSize}, language={settings.Language}");
        var sw = Stopwatch.StartNew();
        try
        {
            await _transcription
                .InitializeAsync(settings.ModelSize, settings.Language, ct)
                .ConfigureAwait(false);
            sw.Stop();

            _isModelReady = true;
            AppLog.Info($"[Voice] Model ready in {sw.ElapsedMilliseconds} ms");
            StatusChanged?.Invoke(this, "Ready");
        }
        catch (Exception ex)
        {
            sw.Stop();
            _isModelReady = false;
            AppLog.Error(ex, $"[Voice] Model initialization failed after {sw.ElapsedMilliseconds} ms");
            ErrorOccurred?.Invoke(this, ex);
        }
    }

    /// <summary>
    /// Begins capturing audio from the microphone.
    /// </summary>
    public void StartRecording()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _recordingStart = DateTime.UtcNow;
        _peakLevel = 0f;
        AppLog.Debug("[Voice] Recording started");
        // The handler is subscribed before capture starts, so the first sample batch already
        // drives the level meter.
        _microphone.SamplesAvailable += OnSamplesForLevel;
        try { _microphone.StartRecording(); }
        catch { _microphone.SamplesAvailable -= OnSamplesForLevel; throw; }

        _isRecording = true;
        StatusChanged?.Invoke(this, "Recording...");
    }

    private void OnSamplesForLevel(object? sender, float[] samples)
    {
        float sumSquares = 0f;
        foreach (var s in samples) sumSquares += s * s;
        var rms = MathF.Sqrt(sumSquares / samples.Length);
        var level = Math.Min(1f, rms * 8f);
        // The peak is only read for the stop-time log line. StartRecording resets it for each
        // capture.
        if (level > _peakLevel) _peakLevel = level;
        AudioLevelChanged?.Invoke(this, level);
    }

    /// <summary>
    /// Stops recording and, if enough audio was captured, starts transcription.
    /// </summary>
    public async Task StopRecordingAndTranscribeAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Unsubscribing before the stop means no AudioLevelChanged fires once stopping begins.
        _microphone.SamplesAvailable -= OnSamplesForLevel;
        await _microphone.StopRecordingAsync(ct).ConfigureAwait(false);
        // IsRecording stays true until the microphone has fully stopped.
        _isRecording = false;

        // Samples are read only after the stop completes, so the final buffered audio is included.
        // For example, 24000 samples give 1.50 s.
        var samples = _microphone.GetBufferedSamples();
        var durationSeconds = samples.Length / (double)SampleRate;
        AppLog.Debug($"[Voice] Recording stopped — {durationSeconds:F2}s ({samples.Length} samples), peak level={_peakLevel:F2}");

        // Guard against accidental short captures (e.g. minimized window triggered hotkey release)
        if (samples.Length < MinSamplesFor05Seconds)
        {
            AppLog.Debug($"[Voice] Audio too short ({samples.Length} samples < {MinSamplesFor05Seconds}), skipping transcription");
            StatusChanged?.Invoke(this, "Ready");
            return;
        }

        _isTranscribing = true;
        AppLog.Debug($"[Voice] Transcription started ({durationSeconds:F2}s of audio)");
        StatusChanged?.Invoke(this, "Transcribing...");

        var sw = Stopwatch.StartNew();
        try
        {
            var text = await _transcription
                .TranscribeAsync(samples, ct)
                .ConfigureAwait(false);
            sw.Stop();

            // The flag and the "Ready" status are set before TextTranscribed fires, so subscribers
            // already see IsTranscribing false.
            _isTranscribing = false;
            StatusChanged?.Invoke(this, "Ready");
            // A blank or whitespace-only result raises no TextTranscribed. It is only logged.
            if (string.IsNullOrWhiteSpace(text))
            {
                AppLog.Debug($"[Voice] Transcription complete in {sw.ElapsedMilliseconds} ms — empty result");
            }
            else
            {
                // Only the log line is cut to 80 characters. Subscribers always get the full text.
                var preview = text.Length > 80 ? text[..80] + "…" : text;
                AppLog.Info($"[Voice] Transcription complete in {sw.ElapsedMilliseconds} ms — \"{preview}\"");
                TextTranscribed?.Invoke(this, text);
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            _isTranscribing = false;
            AppLog.Error(ex, $"[Voice] Transcription failed after {sw.ElapsedMilliseconds} ms");
            StatusChanged?.Invoke(this, "Ready");
            ErrorOccurred?.Invoke(this, ex);
        }
    }

    /// <summary>
    /// Releases microphone NAudio and Whisper native resources.
    /// Safe to call multiple times.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // The flag is set before teardown, so the ThrowIf guards reject new calls while the
        // services are disposed.
        _disposed = true;

        _microphone.Dispose();
        await _transcription.DisposeAsync().ConfigureAwait(false);
    }
}
