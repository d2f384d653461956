/*
 * Manages Whisper model files for each size: path lookup, availability check, download with double
 * progress, and deletion.
 */
namespace PelriZa.Application.VoiceInput;

using PelriZa.Domain.VoiceInput;

public interface IWhisperModelManager
{
    string GetModelPath(WhisperModelSize size);
    bool IsModelAvailable(WhisperModelSize size);
    Task DownloadModelAsync(WhisperModelSize size, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
    void DeleteModel(WhisperModelSize size);
}
