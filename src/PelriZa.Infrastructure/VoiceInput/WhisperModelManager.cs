/*
 * Maps each Whisper model size to a fixed ggml file name in the app's models directory, and
 * downloads, checks and deletes those files. DownloadModelAsync streams the HTTP body into a .tmp
 * file beside the target and reports progress as a fraction from 0 to 1. Only after the whole
 * stream is written does it replace any existing model, by deleting it and moving the temp file
 * in. Any failure during the transfer removes the temp file and rethrows. The base address comes
 * from an environment variable when it is set, otherwise from a fixed default.
 */
using PelriZa.Application.VoiceInput;
using PelriZa.Domain.VoiceInput;
using PelriZa.Infrastructure.Configuration;
using Whisper.net;
using Whisper.net.Ggml;

namespace PelriZa.Infrastructure.VoiceInput;

/// <summary>
/// Управление загрузкой, проверкой и удалением моделей Whisper.
/// </summary>
public sealed class WhisperModelManager : IWhisperModelManager
{
    /// <summary>Имена файлов моделей (формат: ggml-xxx.bin).</summary>
    private static readonly Dictionary<WhisperModelSize, string> ModelFileNames = new()
    {
        [WhisperModelSize.Tiny] = "ggml-tiny.bin",
        [WhisperModelSize.Base] = "ggml-base.bin",
        [WhisperModelSize.Small] = "ggml-small.bin",
        [WhisperModelSize.Medium] = "ggml-medium.bin"
    };

    /// <summary>Маппинг размера модели на тип GGML для загрузчика.</summary>
    private static readonly Dictionary<WhisperModelSize, GgmlType> GgmlTypes = new()
    {
        [WhisperModelSize.Tiny] = GgmlType.Tiny,
        [WhisperModelSize.Base] = GgmlType.Base,
        [WhisperModelSize.Small] = GgmlType.Small,
        [WhisperModelSize.Medium] = GgmlType.Medium
    };

    /// <inheritdoc />
    public string GetModelPath(WhisperModelSize size)
    {
        // A size missing from ModelFileNames throws KeyNotFoundException. Every path and URL here
        // goes through this lookup.
        return Path.Combine(AppPaths.WhisperModelsDirectory, ModelFileNames[size]);
    }

    /// <inheritdoc />
    public bool IsModelAvailable(WhisperModelSize size)
    {
        // This checks only that the file exists, not its size or content.
        return File.Exists(GetModelPath(size));
    }

    /// <inheritdoc />
    public async Task DownloadModelAsync(
        WhisperModelSize size,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string modelPath = GetModelPath(size);

        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(AppPaths.WhisperModelsDirectory);

        // Скачиваем во временный файл, чтобы не перезаписать рабочую модель при отмене или ошибке
        string tempPath = modelPath + ".tmp";

        try
        {
            using var downloader = new HttpClient();
            string url = BuildDownloadUrl(size);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks and progress can be reported as it comes in.
            using var response = await downloader.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // The value -1 marks an unknown length; in that case no partial progress is reported,
            // only the final 1.0.
            long totalBytes = response.Content.Headers.ContentLength ?? -1;

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            byte[] buffer = new byte[81920];
            long downloadedBytes = 0;
            int read;

            while ((read = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                downloadedBytes += read;

                // For example, 40 MB received of 80 MB reports 0.5.
                if (progress is not null && totalBytes > 0)
                    progress.Report((double)downloadedBytes / totalBytes);
            }
        }
        catch
        {
            // При ошибке или отмене удаляем частично скачанный файл
            if (File.Exists(tempPath))
                File.Delete(tempPath);
            // The rethrow keeps the original exception, so a cancellation still surfaces as
            // OperationCanceledException.
            throw;
        }

        // Успешно — заменяем модель
        if (File.Exists(modelPath))
            File.Delete(modelPath);

        // Between the delete and the move no model file exists, so IsModelAvailable returns false
        // during that window.
        File.Move(tempPath, modelPath);

        // This final report is sent even when the length was unknown.
        progress?.Report(1.0);
    }

    /// <inheritdoc />
    public void DeleteModel(WhisperModelSize size)
    {
        // Deleting a model that is not there does nothing.
        string path = GetModelPath(size);
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Формирует URL для скачивания модели с Hugging Face, или из адреса в PELRIZA_WHISPER_MODEL_URL,
    /// к которому добавляется имя файла модели.
    /// </summary>
    private static string BuildDownloadUrl(WhisperModelSize size)
    {
        string fileName = ModelFileNames[size];
        // An empty variable counts as unset. Trailing slashes are trimmed, so exactly one slash
        // separates the base from the file name.
        string baseUrl = Environment.GetEnvironmentVariable("PELRIZA_WHISPER_MODEL_URL") is { Length: > 0 } overridden
            ? overridden.TrimEnd('/')
            : "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";
        return $"{baseUrl}/{fileName}";
    }
}
