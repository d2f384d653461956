/*
 * Turns 16 kHz mono float samples into text with a whisper.net processor loaded from a local model
 * file. InitializeAsync, TranscribeAsync and DisposeAsync all take the same one-slot semaphore, so
 * loading, transcription and disposal do not overlap. Initialization first frees any existing
 * processor and factory. It then loads the file the model manager gives for the chosen size and
 * builds a processor for the given language. TranscribeAsync needs a successful InitializeAsync
 * first; it joins the text of every segment and logs the timing.
 */
using PelriZa.Application.Logging;
using PelriZa.Application.VoiceInput;
using PelriZa.Domain.VoiceInput;
using Whisper.net;

namespace PelriZa.Infrastructure.VoiceInput;

/// <summary>
/// Транскрибация речи через whisper.net с загрузкой ggml-модели из локального файла.
/// </summary>
public sealed class WhisperTranscriptionService : IWhisperTranscriptionService, IAsyncDisposable
{
    /// <summary>Целевая частота дискретизации для Whisper (16 кГц).</summary>
    private const int SampleRate = 16000;

    /// <summary>Менеджер путей к моделям Whisper.</summary>
    private readonly IWhisperModelManager _modelManager;

    /// <summary>Whisper-модель (загружается при инициализации).</summary>
    private WhisperFactory? _factory;

    /// <summary>Процессор транскрибации (построен с настройками языка).</summary>
    private WhisperProcessor? _processor;

    /// <summary>Диспозен-флаг объекта.</summary>
    private bool _disposed;

    /// <summary>Блокировка для потокобезопасного повторного создания процессора.</summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Инициализирует сервис транскрибации Whisper.
    /// </summary>
    /// <param name="modelManager">Менеджер моделей Whisper.</param>
    public WhisperTranscriptionService(IWhisperModelManager modelManager)
    {
        _modelManager = modelManager;
    }

    /// <inheritdoc />
    public async Task InitializeAsync(
        WhisperModelSize modelSize,
        string language,
        CancellationToken cancellationToken = default)
    {
        // A disposed service throws before waiting on the semaphore.
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _semaphore.WaitAsync(cancellationToken);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The old processor and factory are freed first. If the new load fails, both fields
            // stay null, and TranscribeAsync reports "not initialized" until a later init
            // succeeds.
            if (_processor is not null)
            {
                AppLog.Debug($"[Whisper] Disposing previous processor before re-init");
                _processor.Dispose();
                _processor = null;
            }

            if (_factory is not null)
            {
                _factory.Dispose();
                _factory = null;
            }

            string modelPath = _modelManager.GetModelPath(modelSize);
            // Whisper uses all cores but one: 8 cores give 7 threads, and a single core still gets
            // 1 through Math.Max.
            AppLog.Debug($"[Whisper] Loading model={modelSize}, " +
                $"language={language}, threads={Math.Max(1, Environment.ProcessorCount - 1)}, " +
                $"path={modelPath}");

            // Checking for the file here gives a clear message naming the path before the native
            // load is tried.
            if (!File.Exists(modelPath))
                throw new FileNotFoundException(
                    $"Whisper model not found: {modelPath}. Download it first using WhisperModelManager.",
                    modelPath);

            // The factory holds the loaded model, and the processor is built from it. Both are
            // disposed processor first.
            _factory = WhisperFactory.FromPath(modelPath);

            _processor = _factory.CreateBuilder()
                .WithLanguage(language)
                .WithThreads(Math.Max(1, Environment.ProcessorCount - 1))
                .Build();

            sw.Stop();
            AppLog.Info($"[Whisper] Model {modelSize} loaded in {sw.ElapsedMilliseconds} ms");
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task<string> TranscribeAsync(
        float[] samples,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // This early check avoids waiting on the semaphore when the service was never initialized.
        if (_processor is null)
            throw new InvalidOperationException(
                "WhisperTranscriptionService is not initialized. Call InitializeAsync first.");

        // For example, 48000 samples give 3.00 s; this assumes the samples really are at
        // SampleRate.
        double audioSec = samples.Length / (double)SampleRate;
        AppLog.Debug($"[Whisper] Transcribing {samples.Length} samples ({audioSec:F2}s)");

        // Only one transcription runs at a time, and a second call waits for the first to finish.
        await _semaphore.WaitAsync(cancellationToken);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // A local copy holds the processor for this whole run. A re-initialization that failed
            // while this call waited has left none.
            WhisperProcessor processor = _processor ?? throw new InvalidOperationException(
                "WhisperTranscriptionService is not initialized. Call InitializeAsync first.");
            int segmentCount = 0;
            // The token goes to both Task.Run and ProcessAsync, so cancelling stops the segment
            // enumeration as well.
            string result = await Task.Run(async () =>
            {
                var sb = new System.Text.StringBuilder();
                await foreach (SegmentData segment in processor.ProcessAsync(samples, cancellationToken))
                {
                    AppLog.Debug($"[Whisper] Segment [{segment.Start:mm\\:ss\\.ff}→{segment.End:mm\\:ss\\.ff}]: " +
                        $"\"{segment.Text.Trim()}\"");
                    // Segment texts are appended as produced, and only the joined result is
                    // trimmed.
                    sb.Append(segment.Text);
                    segmentCount++;
                }
                return sb.ToString().Trim();

            }, cancellationToken);
            sw.Stop();
            // The real-time factor is processing time divided by audio length: 1.5 s of work on 3
            // s of audio gives 0.50. Empty audio logs 0 instead of dividing by zero.
            double rtf = audioSec > 0 ? sw.Elapsed.TotalSeconds / audioSec : 0;
            AppLog.Info($"[Whisper] Done in {sw.ElapsedMilliseconds} ms " +
                $"({segmentCount} segments, RTF={rtf:F2}x) — result length={result.Length} chars");
            return result;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // A second dispose returns at once, and the flag makes later calls to the other methods
        // throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        // Waits for a running transcription or initialization, so the native objects are not freed
        // under it.
        await _semaphore.WaitAsync();

        // The processor is disposed before the factory that created it.
        _processor?.Dispose();
        _processor = null;

        _factory?.Dispose();
        _factory = null;

        _semaphore.Dispose();
    }
}
