namespace PelriZa.Contracts.Persistence;

/// <summary>
/// Persisted voice input settings. Stored in session.json under the "voiceInputSettings" key
/// so they are loaded on startup without requiring the user to open the Voice panel.
/// </summary>
public sealed class VoiceInputSettingsFileItem
{
    /// <summary>
    /// Settings default to off, English and the Base model when fields are missing.
    /// </summary>
    public bool IsEnabled { get; init; }
    public string Language { get; init; } = "en";
    public string ModelSize { get; init; } = "Base";
    public string ToggleShortcut { get; init; } = "Ctrl+Shift+V";
    public string PttShortcut { get; init; } = "Ctrl+Shift+B";
    /// <summary>
    /// Recognized text goes to the active panel by default; clipboard copy stays opt-in.
    /// </summary>
    public bool SendToActivePanel { get; init; } = true;
    public bool CopyToClipboard { get; init; }
    /// <summary>
    /// Null leaves the microphone choice unset.
    /// </summary>
    public string? MicrophoneDeviceName { get; init; }
}
