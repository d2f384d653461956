/*
 * Item view models for the Settings screen. RunnerProfileViewModel copies a runner definition into
 * editable text fields and builds an updated definition back from them. ColorSwatch carries one
 * palette entry and its selection mark. WhisperModelItemViewModel tracks one speech model's
 * download state and reports selection through a callback from its owner, which it also calls when
 * the active model finishes downloading.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriZa.Application.Logging;
using PelriZa.Application.VoiceInput;
using PelriZa.Domain.Runners;
using PelriZa.Domain.VoiceInput;

namespace PelriZa.App.ViewModels;

/// <summary>
/// One runner card on the Settings screen: the editable fields of a <see cref="RunnerDefinition"/>.
/// </summary>
public sealed partial class RunnerProfileViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _command;

    /// <summary>One argument per line.</summary>
    [ObservableProperty]
    private string _argsText;

    [ObservableProperty]
    private string? _color;

    [ObservableProperty]
    private bool _isEditing;

    public RunnerDefinition Definition { get; }

    /// <summary>Detected shells are not stored in the catalog, so they cannot be edited.</summary>
    public bool IsEditable => Definition.Type != RunnerType.System;

    public RunnerProfileViewModel(RunnerDefinition definition)
    {
        Definition = definition;
        // Backing fields are set directly, so building the card raises no PropertyChanged and
        // nothing listening on it saves.
        _name = definition.Name;
        _command = definition.Command;
        _argsText = string.Join("\n", definition.Args);
        _color = definition.Color;
    }

    /// <summary>
    /// Keeps every other field of Definition, including Id and Type. Arguments are split on either
    /// line break, with blanks dropped and entries trimmed, so "a\r\n  b \n\n" gives ["a", "b"]; an
    /// empty colour becomes null.
    /// </summary>
    public RunnerDefinition ToDefinition() => Definition with
    {
        Name = Name,
        Command = Command,
        Args = ArgsText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        Color = string.IsNullOrEmpty(Color) ? null : Color
    };
}

/// <summary>A colour the runner editor offers; <see cref="IsSelected"/> marks the edited runner's colour.</summary>
public sealed partial class ColorSwatch : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public string Hex { get; }
    public string Label { get; }

    public ColorSwatch(string hex, string label)
    {
        Hex = hex;
        Label = label;
    }
}

/// <summary>
/// One Whisper model row (SettingsView.CreateWhisperModelItem): select, download, delete.
/// </summary>
public sealed partial class WhisperModelItemViewModel : ObservableObject
{
    /// <summary>
    /// Display-only size labels keyed by model size; SizeLabel reads from this table.
    /// </summary>
    private static readonly Dictionary<WhisperModelSize, string> SizeLabels = new()
    {
        [WhisperModelSize.Tiny] = "75 MB",
        [WhisperModelSize.Base] = "142 MB",
        [WhisperModelSize.Small] = "466 MB",
        [WhisperModelSize.Medium] = "1.5 GB"
    };

    private readonly IWhisperModelManager _models;
    private readonly Action<WhisperModelItemViewModel> _select;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isDownloaded;

    [ObservableProperty]
    private bool _isDownloading;

    /// <summary>0 to 1.</summary>
    [ObservableProperty]
    private double _downloadProgress;

    public WhisperModelSize Size { get; }
    public string DisplayName => Size.ToString().ToLowerInvariant();
    public string SizeLabel => SizeLabels[Size];

    public WhisperModelItemViewModel(WhisperModelSize size, IWhisperModelManager models, Action<WhisperModelItemViewModel> select)
    {
        Size = size;
        _models = models;
        _select = select;
        // Read once from the manager here; Download and Delete read it again after they act.
        _isDownloaded = models.IsModelAvailable(size);
    }

    [RelayCommand]
    private void Select() => _select(this);

    [RelayCommand]
    private async Task DownloadAsync()
    {
        // Progress starts at zero so a new download does not show the last one's value.
        IsDownloading = true;
        DownloadProgress = 0;
        try
        {
            // Progress<T> invokes its callback through the synchronization context captured when
            // it is created, so reports reach DownloadProgress on that context.
            await _models.DownloadModelAsync(Size, new Progress<double>(p => DownloadProgress = p));
        }
        catch (Exception ex)
        {
            // The failure is logged and not rethrown; the finally block then shows the state the
            // manager reports.
            AppLog.Error(ex, $"Downloading the Whisper model '{Size}' failed");
        }
        finally
        {
            IsDownloading = false;
            // Availability is asked of the manager rather than assumed, so the flag follows what
            // the manager reports after a failure as well as after a success.
            IsDownloaded = _models.IsModelAvailable(Size);
            // The chosen model, once downloaded, is loaded at once.
            if (IsDownloaded && IsActive)
                _select(this);
        }
    }

    [RelayCommand]
    private void Delete()
    {
        _models.DeleteModel(Size);
        // The flag follows the manager after deletion instead of being set to false directly.
        IsDownloaded = _models.IsModelAvailable(Size);
    }
}
