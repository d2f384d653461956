using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.Domain.Agents;

namespace PelriZa.App.ViewModels;

/// <summary>
/// One terminal panel of a workspace: its id, folder, status and the bridge to its page.
/// </summary>
public sealed partial class TerminalPanelViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private TerminalStatus _terminalStatus;

    public TerminalPanelViewModel(string panelId, string? rootPath)
    {
        PanelId = panelId;
        RootPath = rootPath;
    }

    public string PanelId { get; }

    public string? RootPath { get; }

    public TerminalBridge Bridge { get; } = new();

    public void Dispose()
    {
    }
}

/// <summary>
/// The calls the window makes on a terminal page.
/// </summary>
public sealed class TerminalBridge
{
    public Task SetThemeAsync(string background, string foreground) => Task.CompletedTask;

    public Task SetFontSizeAsync(int size) => Task.CompletedTask;

    public Task SetVoiceShortcutsAsync(string toggle, string ptt) => Task.CompletedTask;

    public Task RefreshAsync(bool force) => Task.CompletedTask;
}
