/*
 * Holds every Settings screen value and applies each change when it is made. LoadAsync sets all
 * properties while _loaded is false, so the generated change hooks return early. It then applies
 * theme, logging, default shell and voice settings itself before setting _loaded. From then on
 * each hook applies its effect and queues a save: runner edits write the whole runner list to the
 * catalog, voice changes update the voice service, and all settings go into the stored session.
 * Every save passes through Enqueue, which chains it on PendingSave so saves run one at a time in
 * call order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriZa.App.Services;
using PelriZa.App.Views;
using PelriZa.Application.Logging;
using PelriZa.Application.Runners;
using PelriZa.Application.Sessions;
using PelriZa.Application.VoiceInput;
using PelriZa.Application.Workspaces;
using PelriZa.Domain.Runners;
using PelriZa.Domain.VoiceInput;
using PelriZa.Domain.Workspaces;

namespace PelriZa.App.ViewModels;

/// <summary>
/// The Settings screen. Every change takes effect at once and is saved at once: runners to the
/// runner catalog, everything else into the session.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    public const int DefaultTerminalFontSize = 14;

    public static IReadOnlyList<string> ThemeOptions { get; } = ["System", "Light", "Dark"];

    /// <summary>
    /// Shared static swatches: MarkSelectedColor sets IsSelected on these same objects, so every
    /// SettingsViewModel sees the same marks.
    /// </summary>
    public static IReadOnlyList<ColorSwatch> ColorPalette { get; } =
    [
        new("#D97706", "Amber"),
        new("#EF4444", "Red"),
        new("#EC4899", "Pink"),
        new("#A855F7", "Purple"),
        new("#6366F1", "Indigo"),
        new("#4285F4", "Blue"),
        new("#14B8A6", "Teal"),
        new("#10A37F", "Green"),
        new("#6B7280", "Gray"),
    ];

    /// <summary>Border of a selectable option: the accent colour when selected.</summary>
    public static IValueConverter ThemeOptionBorder { get; } = new FuncValueConverter<bool, IBrush>(selected =>
        selected ? CommonConverters.ThemeBrush("AccentBrush", "#3B82F6") : CommonConverters.ThemeBrush("SubtleBorder", "#3F3F46"));

    private readonly IRunnerCatalogService _runnerCatalog;
    private readonly IShellDetectionService _shellDetection;
    private readonly IWorkspaceService _workspaceService;
    private readonly ISessionService _sessionService;
    private readonly IWhisperModelManager _whisperModels;
    private readonly VoiceInputService _voiceInputService;
    /// <summary>
    /// The current voice settings record; each change replaces it with a modified copy, and
    /// SaveSettings writes whichever one is current when the save runs.
    /// </summary>
    private VoiceInputSettings _voiceSettings = new();

    /// <summary>False while LoadAsync fills the properties, so loading neither saves nor raises events.</summary>
    private bool _loaded;

    [ObservableProperty]
    private string _themePreference = "System";

    [ObservableProperty]
    private int _terminalFontSize = DefaultTerminalFontSize;

    [ObservableProperty]
    private string? _defaultShellId;

    [ObservableProperty]
    private bool _enableDebugLogging;

    [ObservableProperty]
    private bool _autoDownloadUpdates = true;

    [ObservableProperty]
    private bool _voiceInputEnabled;

    [ObservableProperty]
    private string _toggleShortcut = "Ctrl+Shift+V";

    [ObservableProperty]
    private string _pttShortcut = "Ctrl+Shift+B";

    [ObservableProperty]
    private string _voiceLanguage = "en";

    [ObservableProperty]
    private string? _microphoneDeviceName;

    [ObservableProperty]
    private bool _sendToActivePanel = true;

    [ObservableProperty]
    private bool _copyToClipboard;

    /// <summary>0 to 1 while the microphone test runs.</summary>
    [ObservableProperty]
    private double _microphoneTestLevel;

    [ObservableProperty]
    private string _microphoneTestResult = "";

    /// <summary>
    /// Plain properties outside the change hooks; setting them queues no save, and SaveSettings
    /// does not write them.
    /// </summary>
    public string FFmpegPath { get; set; } = "";
    public string FFmpegDownloaderPath { get; set; } = "";
    public string WhisperCliPath { get; set; } = "";

    public ObservableCollection<RunnerProfileViewModel> Runners { get; } = [];
    public ObservableCollection<RunnerDefinition> AvailableShells { get; } = [];
    public ObservableCollection<WhisperModelItemViewModel> WhisperModels { get; } = [];
    public ObservableCollection<string> MicrophoneDevices { get; } = [];

    /// <summary>The last queued save; saves run one after another in the order they were made.</summary>
    public Task PendingSave { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Raised with the new size whenever TerminalFontSize changes after loading; LoadAsync does not
    /// raise it.
    /// </summary>
    public event EventHandler<int>? FontSizeChanged;
    public event EventHandler? VoiceShortcutsChanged;

    public SettingsViewModel(
        IRunnerCatalogService runnerCatalog,
        IShellDetectionService shellDetection,
        IWorkspaceService workspaceService,
        ISessionService sessionService,
        IWhisperModelManager whisperModels,
        VoiceInputService voiceInputService)
    {
        _runnerCatalog = runnerCatalog;
        _shellDetection = shellDetection;
        _workspaceService = workspaceService;
        _sessionService = sessionService;
        _whisperModels = whisperModels;
        _voiceInputService = voiceInputService;
    }

    /// <summary>
    /// Called once at start with the restored session: sets and applies every setting, then loads
    /// the runners and shells.
    /// </summary>
    public async Task LoadAsync(WorkspaceSession? session)
    {
        // Stored before any property is set, because the voice values below and the later
        // InitializeAsync call read from it.
        _voiceSettings = session?.VoiceInputSettings ?? new();

        foreach (var shell in await _shellDetection.DetectAvailableShellsAsync())
            AvailableShells.Add(shell);

        ThemePreference = session?.ThemePreference ?? "System";
        TerminalFontSize = session?.TerminalFontSize ?? DefaultTerminalFontSize;
        DefaultShellId = session?.DefaultShellId;
        EnableDebugLogging = session?.EnableDebugLogging ?? false;
        AutoDownloadUpdates = session?.AutoDownloadUpdates ?? true;
        VoiceInputEnabled = _voiceSettings.IsEnabled;
        ToggleShortcut = _voiceSettings.ToggleShortcut;
        PttShortcut = _voiceSettings.PttShortcut;
        VoiceLanguage = _voiceSettings.Language;
        SendToActivePanel = _voiceSettings.SendToActivePanel;
        CopyToClipboard = _voiceSettings.CopyToClipboard;
        foreach (var device in _voiceInputService.Orchestrator.GetAvailableDevices())
            MicrophoneDevices.Add(device.Name);
        MicrophoneDeviceName = _voiceSettings.MicrophoneDeviceName;
        // Called directly because OnMicrophoneDeviceNameChanged returns early while _loaded is
        // false.
        UseMicrophone(MicrophoneDeviceName);

        // Applied here for the same reason: the change hooks skip their effects until loading
        // ends.
        ApplyTheme(ThemePreference);
        AppLog.SetDebugLogging(EnableDebugLogging);
        _workspaceService.DefaultShellId = DefaultShellId;
        await _voiceInputService.InitializeAsync(_voiceSettings);

        // Only the row whose size matches the saved model is marked active. SelectModel is passed
        // in so a row can report clicks and finished downloads.
        foreach (var size in Enum.GetValues<WhisperModelSize>())
            WhisperModels.Add(new WhisperModelItemViewModel(size, _whisperModels, SelectModel) { IsActive = size == _voiceSettings.ModelSize });

        // Appending at Runners.Count keeps catalog order and subscribes each card so its edits
        // save.
        foreach (var runner in await _runnerCatalog.GetAllAsync())
            AddRunner(Runners.Count, new RunnerProfileViewModel(runner));

        // Set last so none of the assignments above applies twice or queues a save.
        _loaded = true;
    }

    partial void OnThemePreferenceChanged(string value)
    {
        if (!_loaded) return;
        ApplyTheme(value);
        SaveSettings();
    }

    partial void OnTerminalFontSizeChanged(int value)
    {
        if (!_loaded) return;
        FontSizeChanged?.Invoke(this, value);
        SaveSettings();
    }

    partial void OnDefaultShellIdChanged(string? value)
    {
        if (!_loaded) return;
        _workspaceService.DefaultShellId = value;
        SaveSettings();
    }

    partial void OnEnableDebugLoggingChanged(bool value)
    {
        if (!_loaded) return;
        AppLog.SetDebugLogging(value);
        SaveSettings();
    }

    partial void OnAutoDownloadUpdatesChanged(bool value)
    {
        if (!_loaded) return;
        SaveSettings();
    }

    /// <summary>
    /// Voice changes go through UpdateVoiceSettings, which queues the voice service update and the
    /// session save in one order.
    /// </summary>
    partial void OnVoiceInputEnabledChanged(bool value)
    {
        if (!_loaded) return;
        UpdateVoiceSettings(_voiceSettings with { IsEnabled = value });
    }

    /// <summary>
    /// Shortcut changes also raise VoiceShortcutsChanged, so listeners can act on the new key
    /// combination.
    /// </summary>
    partial void OnToggleShortcutChanged(string value)
    {
        if (!_loaded) return;
        UpdateVoiceSettings(_voiceSettings with { ToggleShortcut = value });
        VoiceShortcutsChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnPttShortcutChanged(string value)
    {
        if (!_loaded) return;
        UpdateVoiceSettings(_voiceSettings with { PttShortcut = value });
        VoiceShortcutsChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnVoiceLanguageChanged(string value)
    {
        if (!_loaded) return;
        UpdateVoiceSettings(_voiceSettings with { Language = value });
    }

    /// <summary>
    /// The capture device switches at once; the name is then saved even when no device matches it.
    /// </summary>
    partial void OnMicrophoneDeviceNameChanged(string? value)
    {
        if (!_loaded) return;
        UseMicrophone(value);
        UpdateVoiceSettings(_voiceSettings with { MicrophoneDeviceName = value });
    }

    partial void OnSendToActivePanelChanged(bool value)
    {
        if (!_loaded) return;
        UpdateVoiceSettings(_voiceSettings with { SendToActivePanel = value });
    }

    partial void OnCopyToClipboardChanged(bool value)
    {
        if (!_loaded) return;
        UpdateVoiceSettings(_voiceSettings with { CopyToClipboard = value });
    }

    /// <summary>Captures from the named device; an unknown or empty name keeps the current one.</summary>
    private void UseMicrophone(string? name)
    {
        // Names are compared exactly; with several devices of the same name, the last one matched
        // is used.
        foreach (var device in _voiceInputService.Orchestrator.GetAvailableDevices())
            if (device.Name == name)
                _voiceInputService.Orchestrator.SetDevice(device.DeviceNumber);
    }

    /// <summary>Records three seconds from the chosen microphone, showing its level, and reports what it heard.</summary>
    [RelayCommand]
    private async Task TestMicrophoneAsync()
    {
        // The result text is replaced first, so a previous outcome does not stay on screen during
        // the three seconds.
        MicrophoneTestResult = "Listening…";
        var peak = 0f;
        try
        {
            var samples = await _voiceInputService.TestMicrophoneAsync(TimeSpan.FromSeconds(3), level =>
            {
                // peak keeps the highest level reported, while the meter shows each level as it
                // arrives; Post keeps the bound property update on the UI thread.
                peak = Math.Max(peak, level);
                Dispatcher.UIThread.Post(() => MicrophoneTestLevel = level);
            });
            // The sample count is divided by 16000 to give seconds: 48000 samples show as 3.0 s,
            // and a null result as 0.0 s. P0 formats a peak of 0.42 as 42 percent.
            MicrophoneTestResult = $"Recorded {(samples?.Length ?? 0) / 16000.0:F1} s, peak level {peak:P0}";
        }
        catch (Exception ex)
        {
            // Any exception ends the test with its message shown instead of propagating.
            MicrophoneTestResult = "Microphone test failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Marks only the given row active and stores its size; WhisperModelItemViewModel also calls
    /// this after its active model finishes downloading.
    /// </summary>
    private void SelectModel(WhisperModelItemViewModel model)
    {
        foreach (var item in WhisperModels)
            item.IsActive = item == model;
        UpdateVoiceSettings(_voiceSettings with { ModelSize = model.Size });
    }

    /// <summary>Opens the clicked runner's editor and closes any other; shells have none.</summary>
    public void ToggleEditing(RunnerProfileViewModel runner)
    {
        // Shells return at once, so they never open an editor or change swatch marks.
        if (!runner.IsEditable) return;
        foreach (var other in Runners.Where(r => r != runner))
            other.IsEditing = false;
        runner.IsEditing = !runner.IsEditing;
        // Swatches are marked from this runner's colour whether the editor just opened or closed.
        MarkSelectedColor(runner.Color);
    }

    /// <summary>Sets the colour of the runner being edited; null clears it.</summary>
    public void SetEditedRunnerColor(string? color)
    {
        // Does nothing when no card is open; setting Color raises PropertyChanged, which saves the
        // runners.
        if (Runners.FirstOrDefault(r => r.IsEditing) is not { } runner) return;
        runner.Color = color;
        MarkSelectedColor(color);
    }

    [RelayCommand]
    private void DuplicateRunner(RunnerProfileViewModel runner)
    {
        // The copy takes the card's current edits from ToDefinition, a fresh id of "runner-" plus
        // 32 hex digits and a " (copy)" suffix, and it goes right after the original.
        var copy = runner.ToDefinition() with { Id = $"runner-{Guid.NewGuid():N}", Name = runner.Name + " (copy)" };
        AddRunner(Runners.IndexOf(runner) + 1, new RunnerProfileViewModel(copy));
        SaveRunners();
    }

    [RelayCommand]
    private void DeleteRunner(RunnerProfileViewModel runner)
    {
        // Unsubscribed first, so a removed card no longer triggers saves.
        runner.PropertyChanged -= OnRunnerPropertyChanged;
        Runners.Remove(runner);
        SaveRunners();
    }

    private void AddRunner(int index, RunnerProfileViewModel runner)
    {
        runner.PropertyChanged += OnRunnerPropertyChanged;
        Runners.Insert(index, runner);
    }

    private void OnRunnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only stored fields trigger a save; IsEditing changes from opening or closing an editor
        // do not.
        if (e.PropertyName is nameof(RunnerProfileViewModel.Name) or nameof(RunnerProfileViewModel.Command)
            or nameof(RunnerProfileViewModel.ArgsText) or nameof(RunnerProfileViewModel.Color))
            SaveRunners();
    }

    /// <summary>
    /// Comparison ignores case, so "#d97706" marks the same swatch as "#D97706"; null marks none.
    /// </summary>
    private static void MarkSelectedColor(string? color)
    {
        foreach (var swatch in ColorPalette)
            swatch.IsSelected = string.Equals(swatch.Hex, color, StringComparison.OrdinalIgnoreCase);
    }

    private static void ApplyTheme(string preference)
    {
        // Without a running application there is nothing to theme. "System" and any unknown value
        // map to Default.
        if (Avalonia.Application.Current is not { } app) return;
        app.RequestedThemeVariant = preference switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }

    /// <summary>
    /// The service update is queued before the session save, so the two run in that order behind
    /// earlier saves.
    /// </summary>
    private void UpdateVoiceSettings(VoiceInputSettings settings)
    {
        _voiceSettings = settings;
        Enqueue(() => _voiceInputService.UpdateSettingsAsync(settings));
        SaveSettings();
    }

    private void SaveRunners()
    {
        // The definitions are built now, so the save writes the list as it stands at this call
        // even if it changes before the save runs.
        var runners = Runners.Select(r => r.ToDefinition()).ToList();
        Enqueue(() => _runnerCatalog.SaveAllAsync(runners));
    }

    /// <summary>Loads the stored session (or starts one) and writes every setting into it.</summary>
    private void SaveSettings()
    {
        Enqueue(async () =>
        {
            // The properties are read when the queued work runs, not when it is queued, so a late
            // save writes the latest values. A stored session keeps its other fields through with;
            // when none is stored, a new one is started.
            var session = await _sessionService.LoadAsync() ?? new WorkspaceSession(1, null, [], [], null);
            await _sessionService.SaveAsync(session with
            {
                ThemePreference = ThemePreference,
                TerminalFontSize = TerminalFontSize,
                AutoDownloadUpdates = AutoDownloadUpdates,
                VoiceInputSettings = _voiceSettings,
                DefaultShellId = DefaultShellId,
                EnableDebugLogging = EnableDebugLogging
            });
        });
    }

    /// <summary>
    /// Each save waits for the one queued before it: changing the theme and then the font size
    /// writes in that order even if the first write is slow.
    /// </summary>
    private void Enqueue(Func<Task> save) => PendingSave = RunAfterAsync(PendingSave, save);

    private static async Task RunAfterAsync(Task previous, Func<Task> save)
    {
        // Errors are caught inside each link, so the tasks in the chain do not fault and one
        // failed save does not stop the ones after it.
        await previous;
        try
        {
            await save();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Saving settings failed");
        }
    }
}
