/*
 * Speech-to-text contract: initialize with a Whisper model size and language, then transcribe
 * float sample arrays into text; disposed asynchronously.
 */
namespace PelriZa.Application.VoiceInput;

using PelriZa.Domain.VoiceInput;

public interface IWhisperTranscriptionService : IAsyncDisposable
{
    Task InitializeAsync(WhisperModelSize modelSize, string language, CancellationToken cancellationToken = default);
    Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken = default);
}
