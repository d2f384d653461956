/*
 * Connects a voice recording and transcription orchestrator to terminal panels and the clipboard.
 * The constructor subscribes to the orchestrator's transcription, error and status events, and
 * DisposeAsync detaches them before disposing the orchestrator. The settings record held in
 * _currentSettings decides whether start and toggle requests proceed, and where transcribed text
 * is sent when it arrives. Until InitializeAsync or UpdateSettingsAsync supplies enabled settings,
 * the defaults keep voice input off, so recording requests only raise a status message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PelriZa.Application.Logging;
using PelriZa.Application.VoiceInput;
using PelriZa.Domain.VoiceInput;

namespace PelriZa.App.Services;

/// <summary>
/// Service that wires the voice input orchestrator to terminal panels.
/// Handles recording requests, transcription, and text output.
/// </summary>
public sealed class VoiceInputService : IAsyncDisposable
{
    private readonly VoiceInputOrchestrator _orchestrator;
    private readonly TerminalRuntimeService _terminalRuntime;
    /// <summary>
    /// Called on every transcription, so text goes to whichever panel is active at that moment; a
    /// null result skips the terminal write.
    /// </summary>
    private readonly Func<string?> _getActivePanelId;
    private readonly Func<string, Task> _setClipboardText;
    /// <summary>
    /// Replaced as a whole by InitializeAsync and UpdateSettingsAsync, and read again by each
    /// recording request and each transcribed-text event.
    /// </summary>
    private VoiceInputSettings _currentSettings;

    /// <summary>
    /// Raised when the recording/transcribing status changes.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// Raised when audio level changes during recording.
    /// </summary>
    public event EventHandler<float>? AudioLevelChanged
    {
        // Handlers are attached straight to the orchestrator's event rather than stored here, so
        // they receive whatever sender the orchestrator passes.
        add => _orchestrator.AudioLevelChanged += value;
        remove => _orchestrator.AudioLevelChanged -= value;
    }

    public bool IsRecording => _orchestrator.IsRecording;
    public bool IsTranscribing => _orchestrator.IsTranscribing;
    public VoiceInputOrchestrator Orchestrator => _orchestrator;

    public VoiceInputService(
        VoiceInputOrchestrator orchestrator,
        TerminalRuntimeService terminalRuntime,
        Func<string?> getActivePanelId,
        Func<string, Task> setClipboardText)
    {
        _orchestrator = orchestrator;
        _terminalRuntime = terminalRuntime;
        _getActivePanelId = getActivePanelId;
        _setClipboardText = setClipboardText;
        // These defaults have IsEnabled false, so ToggleRecording and StartRecording refuse to
        // record until enabled settings arrive.
        _currentSettings = new VoiceInputSettings(
            IsEnabled: false,
            Language: "en",
            ModelSize: WhisperModelSize.Medium,
            ToggleShortcut: "Ctrl+Shift+V",
            PttShortcut: "Ctrl+Shift+B",
            SendToActivePanel: true,
            CopyToClipboard: false);

        _orchestrator.TextTranscribed += OnTextTranscribed;
        _orchestrator.ErrorOccurred += OnErrorOccurred;
        _orchestrator.StatusChanged += OnStatusChanged;
    }

    public async Task InitializeAsync(VoiceInputSettings settings, CancellationToken ct = default)
    {
        _currentSettings = settings;
        
        if (settings.IsEnabled)
        {
            await _orchestrator.InitializeAsync(settings, ct);
        }
    }

    public async Task UpdateSettingsAsync(VoiceInputSettings settings, CancellationToken ct = default)
    {
        _currentSettings = settings;
        
        // Disabling only stores the settings and never shuts the orchestrator down; the IsEnabled
        // checks in the recording methods are what block new recordings.
        if (settings.IsEnabled)
        {
            // If enabled, ensure orchestrator is initialized
            await _orchestrator.InitializeAsync(settings, ct);
        }
    }

    /// <summary>
    /// Toggles recording: starts if idle, stops and transcribes if recording.
    /// </summary>
    public void ToggleRecording()
    {
        if (!_currentSettings.IsEnabled)
        {
            StatusChanged?.Invoke(this, "Voice input is disabled. Enable it in Settings.");
            return;
        }

        if (!_orchestrator.IsModelReady)
        {
            StatusChanged?.Invoke(this, "No model ready. Download a Whisper model in Settings → Voice Input.");
            return;
        }

        if (_orchestrator.IsRecording)
        {
            // The task is discarded on purpose, so this method returns at once; StopRecordingSafe
            // logs any failure, because nothing else observes it.
            _ = StopRecordingSafe();
        }
        else
        {
            _orchestrator.StartRecording();
        }
    }

    /// <summary>
    /// Starts recording. No-op if already recording or not ready.
    /// </summary>
    public void StartRecording()
    {
        if (!_currentSettings.IsEnabled)
        {
            StatusChanged?.Invoke(this, "Voice input is disabled. Enable it in Settings.");
            return;
        }

        if (!_orchestrator.IsModelReady)
        {
            StatusChanged?.Invoke(this, "No Whisper model loaded. Download a model in Settings → Voice Input.");
            return;
        }

        if (!_orchestrator.IsRecording)
        {
            _orchestrator.StartRecording();
        }
    }

    public Task<float[]?> TestMicrophoneAsync(TimeSpan duration, Action<float>? onLevel = null, CancellationToken ct = default)
    {
        return _orchestrator.RecordForTestAsync(duration, onLevel, ct);
    }

    /// <summary>
    /// Stops recording and transcribes. No-op if not recording.
    /// </summary>
    public async Task StopRecordingAsync()
    {
        // No IsEnabled check here, so a recording can still be stopped after voice input has been
        // disabled; any exception reaches the awaiting caller.
        if (_orchestrator.IsRecording)
        {
            await _orchestrator.StopRecordingAndTranscribeAsync();
        }
    }

    private async Task StopRecordingSafe()
    {
        try
        {
            await _orchestrator.StopRecordingAndTranscribeAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Voice transcription failed after stop");
        }
    }

    /// <summary>
    /// An async void handler cannot pass exceptions to the orchestrator, so the try/catch logs
    /// every failure instead of letting it escape.
    /// </summary>
    private async void OnTextTranscribed(object? sender, string text)
    {
        try
        {
            // Output to active terminal panel if enabled
            if (_currentSettings.SendToActivePanel)
            {
                var panelId = _getActivePanelId();
                if (panelId != null)
                {
                    // Both outputs sit in one try block, so if this write throws, the clipboard
                    // copy below is skipped as well.
                    await _terminalRuntime.WriteAsync(panelId, text);
                }
            }

            // Copy to clipboard if enabled
            if (_currentSettings.CopyToClipboard)
            {
                await _setClipboardText(text);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Failed to output transcribed text");
        }
    }

    /// <summary>
    /// Static because it only logs and touches no instance state.
    /// </summary>
    private static void OnErrorOccurred(object? sender, Exception ex)
    {
        AppLog.Error(ex, "Voice input error");
    }

    private void OnStatusChanged(object? sender, string status)
    {
        // Re-raises the event with the orchestrator's sender, not this service, so subscribers see
        // the original source.
        StatusChanged?.Invoke(sender, status);
    }

    public async ValueTask DisposeAsync()
    {
        // The handlers are detached before the orchestrator is disposed, so no event raised during
        // disposal reaches this service.
        _orchestrator.TextTranscribed -= OnTextTranscribed;
        _orchestrator.ErrorOccurred -= OnErrorOccurred;
        _orchestrator.StatusChanged -= OnStatusChanged;
        
        await _orchestrator.DisposeAsync();
    }
}
