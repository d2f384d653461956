/*
 * Routes voice hotkey action strings to the view model's voice input service, stores the latest
 * microphone level, and re-pushes voice shortcuts to the terminals when they change.
 */
using System;
using Avalonia.Controls;
using PelriZa.App.ViewModels;
using PelriZa.App.Services;

namespace PelriZa.App.Views;

public partial class MainWindow : Window
{
    private void OnMicLevelUpdated(object? sender, float level) => _currentMicLevel = level;

    private void HandleVoiceHotkey(string action)
    {
        if (DataContext is not MainWindowViewModel mainWindowVM)
            return;

        var voice = mainWindowVM.VoiceInputService;
        switch (action)
        {
            case "toggle":
                voice.ToggleRecording();
                break;
            case "ptt-start":
                voice.StartRecording();
                break;
            case "ptt-stop":
                // The stop task is discarded rather than awaited, so the handler returns at once;
                // any other action string matches no case and does nothing.
                _ = voice.StopRecordingAsync();
                break;
        }
    }

    private void OnVoiceShortcutsChanged(object? sender, EventArgs e)
    {
        PushVoiceShortcutsToAllTerminals();
    }
}
