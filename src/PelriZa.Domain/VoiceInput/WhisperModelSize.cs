namespace PelriZa.Domain.VoiceInput;

/// <summary>
/// Model size choices listed smallest first, Tiny through Medium; the default is Tiny.
/// </summary>
public enum WhisperModelSize
{
    Tiny,
    Base,
    Small,
    Medium
}
