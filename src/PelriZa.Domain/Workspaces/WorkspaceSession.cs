using PelriZa.Domain.VoiceInput;

namespace PelriZa.Domain.Workspaces;

/// <summary>
/// Everything the program restores at start: the open workspaces in tab order and the settings.
/// </summary>
public sealed record WorkspaceSession(
    int Version,
    string? ActiveWorkspaceId,
    IReadOnlyList<string> WorkspaceOrder,
    IReadOnlyList<WorkspaceDefinition> Workspaces,
    string? ThemePreference,
    int? TerminalFontSize = null,
    bool AutoDownloadUpdates = true,
    IReadOnlyDictionary<string, DebugConfig>? DebugConfigs = null,
    bool? AgentPanelExpanded = null,
    VoiceInputSettings? VoiceInputSettings = null,
    string? DefaultShellId = null,
    bool EnableDebugLogging = false);

/// <summary>
/// The debug screen's choices for one project, kept as strings so unknown values survive a load.
/// </summary>
public sealed record DebugConfig(
    string? SelectedProjectName,
    string? BuildScope,
    string? BuildConfiguration,
    string? SelectedLaunchProfile);
