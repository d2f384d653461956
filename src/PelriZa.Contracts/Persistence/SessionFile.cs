namespace PelriZa.Contracts.Persistence;

public sealed class SessionFile
{
    public string? ActiveWorkspaceId { get; init; }
    public string? ThemePreference { get; init; }
    /// <summary>
    /// Font size is nullable so an unset value stays distinguishable from any explicit size.
    /// </summary>
    public int? TerminalFontSize { get; init; } // null = use default
    public bool EnableDebugLogging { get; init; } = false;
    /// <summary>
    /// Three states: true, false, or null for the collapsed default.
    /// </summary>
    public bool? AgentPanelExpanded { get; init; } = null; // null = default collapsed
    public bool AutoDownloadUpdates { get; init; } = true;
    public string? DefaultShellId { get; init; } = null; // null = use registry
    /// <summary>
    /// Format number of the saved session; a file that omits it loads as 1.
    /// </summary>
    public int Version { get; init; } = 1;
    /// <summary>
    /// Holds workspace ids as strings, so ordering is kept apart from the workspace entries.
    /// </summary>
    public List<string> WorkspaceOrder { get; init; } = [];
    /// <summary>Current single-workspace format workspaces.</summary>
    public List<WorkspaceFileItem> Workspaces { get; init; } = [];
    /// <summary>
    /// Per-project debug configuration: projectKey → last selected profile + build settings.
    /// projectKey = OriginalProjectPath (worktree-aware).
    /// </summary>
    public Dictionary<string, DebugConfigFileItem> DebugConfigs { get; init; } = [];
    /// <summary>Voice pipeline settings (auto-load on startup, no panel visit required).</summary>
    public VoiceInputSettingsFileItem? VoiceInputSettings { get; init; } = null;
}

public sealed class DebugConfigFileItem
{
    public string? SelectedProjectName { get; init; }
    public string? BuildScope { get; init; }
    public string? BuildConfiguration { get; init; }
    public string? SelectedLaunchProfile { get; init; }
}
