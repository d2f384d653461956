namespace PelriZa.Domain.VoiceInput;

/// <summary>
/// Persisted preferences for the voice-input feature.
/// </summary>
public sealed record VoiceInputSettings(
    bool IsEnabled = false,
    string Language = "en",
    WhisperModelSize ModelSize = WhisperModelSize.Base,
    string ToggleShortcut = "Ctrl+Shift+V",
    string PttShortcut = "Ctrl+Shift+B",
    bool SendToActivePanel = true,
    bool CopyToClipboard = false,
    string? MicrophoneDeviceName = null);
