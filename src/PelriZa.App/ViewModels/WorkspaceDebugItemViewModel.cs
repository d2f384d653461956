using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriZa.Application.Logging;
using PelriZa.Application.Projects;
using PelriZa.Application.Sessions;
using PelriZa.Domain.Projects;
using PelriZa.Domain.Workspaces;

namespace PelriZa.App.ViewModels;

/// <summary>
/// One workspace on the Debug screen: its detected projects, the build and run choices, the
/// running state and the console output.
/// </summary>
public sealed partial class WorkspaceDebugItemViewModel : ObservableObject, IDisposable
{
    /// <summary>Serialises the session load-modify-save of every item, so one save never drops another's choices.</summary>
    private static readonly SemaphoreSlim SessionLock = new(1, 1);

    private readonly IProjectDetectionService _projectDetection;
    private readonly IAppRunnerService _appRunner;
    private readonly ISessionService _sessionService;
    private readonly DispatcherTimer _elapsedTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch _elapsed = new();
    private CancellationTokenSource? _cts;
    private bool _restoring;

    [ObservableProperty] private string _workspaceName;
    [ObservableProperty] private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProjectTypeName))]
    private bool _isDetecting = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusColor), nameof(CanRun), nameof(CanBuild), nameof(CanStop), nameof(CanOpenBrowser))]
    private ProjectStatus _status;

    [ObservableProperty] private string? _elapsedText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenBrowser))]
    private string? _listeningUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMultipleProjects), nameof(ProjectTypeName))]
    private IReadOnlyList<ProjectProfile> _detectedProjects = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProjectTypeName), nameof(ShowBuildScope), nameof(CanBuildSolution), nameof(HasBuildStep), nameof(CanRun), nameof(CanBuild))]
    private ProjectProfile? _selectedProject;

    [ObservableProperty] private BuildScope _buildScope;
    [ObservableProperty] private BuildConfiguration _buildConfiguration;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLaunchProfiles))]
    private IReadOnlyList<string> _availableLaunchProfiles = [];

    [ObservableProperty] private string? _selectedLaunchProfile;
    [ObservableProperty] private bool _isConfigExpanded;
    [ObservableProperty] private string _customEnvVarsText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBuild))]
    private bool _useCustomBuildCommand;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBuild))]
    private string _customBuildCommand = "";

    [ObservableProperty] private bool _useCustomRunCommand;
    [ObservableProperty] private string _customRunCommand = "";

    public WorkspaceDebugItemViewModel(WorkspaceHostViewModel workspace, IProjectDetectionService projectDetection,
        IAppRunnerService appRunner, ISessionService sessionService)
    {
        Workspace = workspace;
        _workspaceName = workspace.Name;
        _projectDetection = projectDetection;
        _appRunner = appRunner;
        _sessionService = sessionService;
        workspace.PropertyChanged += OnWorkspacePropertyChanged;
        _elapsedTimer.Tick += (_, _) => UpdateElapsedText();
        // Not awaited; the projects and the saved choices arrive after the constructor returns.
        _ = DetectProjectsAsync();
    }

    public WorkspaceHostViewModel Workspace { get; }
    public string WorkspaceId => Workspace.Id;
    public string RootPath => Workspace.Definition.RootPath;

    public IReadOnlyList<BuildScope> BuildScopes { get; } = Enum.GetValues<BuildScope>();
    public IReadOnlyList<BuildConfiguration> BuildConfigurations { get; } = Enum.GetValues<BuildConfiguration>();

    public ObservableCollection<ConsoleLine> ConsoleLines { get; } = [];

    /// <summary>Raised on the UI thread after lines were added to <see cref="ConsoleLines"/>.</summary>
    public event Action? OutputAppended;

    public string ConsoleOutput => string.Join(Environment.NewLine, ConsoleLines.Select(l => l.Text));

    public string StatusText => Status.ToString();

    public string StatusColor => Status switch
    {
        ProjectStatus.Building => "#EAB308",
        ProjectStatus.Running => "#22C55E",
        ProjectStatus.Failed => "#EF4444",
        _ => "#888888",
    };

    public string ProjectTypeName => SelectedProject is { } p
        ? $"{p.Language} · {p.Type}"
        : IsDetecting ? "Detecting..." : "No project detected";

    public bool HasMultipleProjects => DetectedProjects.Count > 1;
    public bool ShowBuildScope => SelectedProject?.Language == ProjectLanguage.CSharp;
    public bool CanBuildSolution => SelectedProject?.SolutionPath is not null;
    public bool HasBuildStep => SelectedProject is { } p && (p.Language == ProjectLanguage.CSharp || p.DefaultBuildCommand is not null);
    public bool ShowLaunchProfiles => AvailableLaunchProfiles.Count > 0;

    private bool IsBusy => Status is ProjectStatus.Building or ProjectStatus.Running;
    public bool CanRun => SelectedProject is not null && !IsBusy;
    /// <summary>
    /// A custom build command counts only when it is enabled and not blank.
    /// </summary>
    public bool CanBuild => CanRun && (HasBuildStep || (UseCustomBuildCommand && !string.IsNullOrWhiteSpace(CustomBuildCommand)));
    public bool CanStop => IsBusy;
    public bool CanOpenBrowser => Status == ProjectStatus.Running && ListeningUrl is not null;

    public string GetConsoleOutputForCopy() => ConsoleOutput;

    private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkspaceHostViewModel.Name))
            WorkspaceName = Workspace.Name;
    }

    private async Task DetectProjectsAsync()
    {
        try
        {
            var projects = await _projectDetection.DetectAllAsync(RootPath);
            var session = await _sessionService.LoadAsync();
            DebugConfig? saved = null;
            session?.DebugConfigs?.TryGetValue(RootPath, out saved);

            // The saved choices are put back without being saved again.
            _restoring = true;
            // Setting the project fills AvailableLaunchProfiles first, so the saved launch profile
            // is checked against the chosen project's list.
            DetectedProjects = projects;
            // Falls back to the first project when the saved name is missing or nothing is saved.
            // With no projects the choice is null.
            SelectedProject = projects.FirstOrDefault(p => p.ProjectName == saved?.SelectedProjectName) ?? projects.FirstOrDefault();
            if (Enum.TryParse<BuildScope>(saved?.BuildScope, out var scope)) BuildScope = scope;
            if (Enum.TryParse<BuildConfiguration>(saved?.BuildConfiguration, out var configuration)) BuildConfiguration = configuration;
            if (saved?.SelectedLaunchProfile is { } profile && AvailableLaunchProfiles.Contains(profile)) SelectedLaunchProfile = profile;
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, $"Project detection failed for {RootPath}");
        }
        finally
        {
            // Cleared in finally, so a failed detection cannot leave saving switched off.
            _restoring = false;
            IsDetecting = false;
        }
    }

    partial void OnSelectedProjectChanged(ProjectProfile? oldValue, ProjectProfile? value)
    {
        // A picker clears its choice while the screen switches between workspaces; that null is no
        // choice, so the project stays (the change notification that follows puts it back).
        if (value is null && DetectedProjects.Count > 0)
        {
            // Writing the field skips the generated setter, so no further handlers and no save
            // run.
            _selectedProject = oldValue;
            return;
        }
        // The list is replaced before the choice, so a picker never holds a profile outside its list.
        AvailableLaunchProfiles = value?.AvailableLaunchProfiles ?? [];
        SelectedLaunchProfile = value?.LaunchProfile;
        _ = SaveConfigAsync();
    }

    partial void OnBuildScopeChanged(BuildScope value) => _ = SaveConfigAsync();
    partial void OnBuildConfigurationChanged(BuildConfiguration value) => _ = SaveConfigAsync();
    partial void OnSelectedLaunchProfileChanged(string? oldValue, string? value)
    {
        // As for the project: a picker switching between workspaces clears its choice on the way.
        if (value is null && AvailableLaunchProfiles.Count > 0)
        {
            // The field is written directly for the same reason as in OnSelectedProjectChanged.
            _selectedLaunchProfile = oldValue;
            return;
        }
        _ = SaveConfigAsync();
    }

    /// <summary>
    /// Stores the choices under the workspace folder in the session's DebugConfigs. With no stored
    /// session there is nothing to attach them to, and nothing is written.
    /// </summary>
    private async Task SaveConfigAsync()
    {
        if (_restoring || SelectedProject is null) return;
        var config = new DebugConfig(SelectedProject.ProjectName, BuildScope.ToString(), BuildConfiguration.ToString(), SelectedLaunchProfile);

        await SessionLock.WaitAsync();
        try
        {
            var session = await _sessionService.LoadAsync();
            // Returning here still releases the lock in the finally block.
            if (session is null) return;
            // A copy is written, so the loaded session's dictionary is left untouched and other
            // folders' entries are kept.
            var configs = new Dictionary<string, DebugConfig>(session.DebugConfigs ?? new Dictionary<string, DebugConfig>())
            {
                [RootPath] = config,
            };
            await _sessionService.SaveAsync(session with { DebugConfigs = configs });
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, $"Saving debug choices failed for {RootPath}");
        }
        finally
        {
            SessionLock.Release();
        }
    }

    [RelayCommand]
    private async Task BuildAndRunAsync()
    {
        // The commands declare no CanExecute, so each one checks its own guard here.
        if (!CanRun) return;
        if (await BuildCoreAsync())
            await RunCoreAsync();
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        if (!CanRun) return;
        await RunCoreAsync();
    }

    [RelayCommand]
    private async Task BuildAsync()
    {
        if (!CanBuild) return;
        await BuildCoreAsync();
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        // Cancelling ends a build; StopAsync ends a running app.
        _cts?.Cancel();
        await _appRunner.StopAsync(WorkspaceId);
    }

    [RelayCommand]
    private void OpenInBrowser()
    {
        if (ListeningUrl is null) return;
        try
        {
            // On Linux and macOS .NET hands a URL to the desktop opener (xdg-open, open).
            using var _ = Process.Start(new ProcessStartInfo(ListeningUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AddLine($"Failed to open {ListeningUrl}: {ex.Message}", ConsoleLineType.Error);
        }
    }

    [RelayCommand]
    private void ClearConsole()
    {
        ConsoleLines.Clear();
        // ConsoleOutput is computed from the lines, so its change is raised by hand.
        OnPropertyChanged(nameof(ConsoleOutput));
    }

    /// <summary>Returns true when the build succeeded or the project has no build step.</summary>
    private async Task<bool> BuildCoreAsync()
    {
        // Every caller checks CanRun or CanBuild first, so a project is selected here.
        var profile = SelectedProject!;
        var ct = Begin(ProjectStatus.Building);
        AddLine($"Building {profile.ProjectName} ({BuildConfiguration})...", ConsoleLineType.Info);
        try
        {
            await _appRunner.BuildAsync(WorkspaceId, profile, CreateRunConfiguration(), AppendOutput, ct);
            AddLine("Build succeeded.", ConsoleLineType.Info);
            End(ProjectStatus.Stopped);
            return true;
        }
        catch (OperationCanceledException)
        {
            AddLine("Build cancelled.", ConsoleLineType.Info);
            End(ProjectStatus.Cancelled);
        }
        catch (Exception ex)
        {
            AddLine(ex.Message, ConsoleLineType.Error);
            End(ProjectStatus.Failed);
        }
        return false;
    }

    private async Task RunCoreAsync()
    {
        // The chosen launch profile applies to this run only; SelectedProject is left as it is.
        var profile = SelectedProject! with { LaunchProfile = SelectedLaunchProfile };
        var ct = Begin(ProjectStatus.Running);
        // Cleared so a URL from an earlier run cannot enable the browser button.
        ListeningUrl = null;
        AddLine($"Starting {profile.ProjectName}...", ConsoleLineType.Info);
        try
        {
            await _appRunner.RunAsync(WorkspaceId, profile, CreateRunConfiguration(), AppendOutput,
                url => Dispatcher.UIThread.Post(() => ListeningUrl = url), ct);
            // Queued behind the output lines still waiting to be shown, so it comes after them.
            Dispatcher.UIThread.Post(() => AddLine("Process exited.", ConsoleLineType.Info));
            // End does not wait for the queued "Process exited." line, so the status can show
            // Stopped before that line appears.
            End(ProjectStatus.Stopped);
        }
        catch (OperationCanceledException)
        {
            AddLine("Stopped.", ConsoleLineType.Info);
            End(ProjectStatus.Stopped);
        }
        catch (Exception ex)
        {
            AddLine(ex.Message, ConsoleLineType.Error);
            End(ProjectStatus.Failed);
        }
    }

    private CancellationToken Begin(ProjectStatus status)
    {
        // Run and Build both require that nothing is busy, so the previous source belongs to a
        // finished step and is only disposed.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        Status = status;
        _elapsed.Restart();
        UpdateElapsedText();
        _elapsedTimer.Start();
        return _cts.Token;
    }

    private void End(ProjectStatus status)
    {
        _elapsedTimer.Stop();
        _elapsed.Stop();
        UpdateElapsedText();
        Status = status;
    }

    private void UpdateElapsedText()
    {
        var t = _elapsed.Elapsed;
        // 75 seconds show "01:15"; 3725 seconds show "1:02:05".
        ElapsedText = t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
    }

    private RunConfiguration CreateRunConfiguration() => new(
        BuildScope,
        BuildConfiguration,
        ParseEnvVars(CustomEnvVarsText),
        UseCustomBuildCommand && !string.IsNullOrWhiteSpace(CustomBuildCommand) ? CustomBuildCommand : null,
        UseCustomRunCommand && !string.IsNullOrWhiteSpace(CustomRunCommand) ? CustomRunCommand : null);

    /// <summary>KEY=VALUE, one a line; lines without a key before '=' are skipped.</summary>
    private static Dictionary<string, string> ParseEnvVars(string text)
    {
        var vars = new Dictionary<string, string>();
        foreach (var line in text.Split('\n'))
        {
            var eq = line.IndexOf('=');
            // A line like "=x" or " =x" is skipped. The value keeps everything after the first
            // '=', so "A=b=c" gives A → "b=c". A repeated key keeps its last value, and a trailing
            // '\r' is trimmed away.
            if (eq > 0 && line[..eq].Trim() is { Length: > 0 } key)
                vars[key] = line[(eq + 1)..].Trim();
        }
        return vars;
    }

    /// <summary>Called from the process reader threads; the runner marks stderr lines with "[ERR] ".</summary>
    private void AppendOutput(string text)
    {
        // The check is ordinal, and the "[ERR]" prefix stays in the shown text.
        var type = text.StartsWith("[ERR]", StringComparison.Ordinal) ? ConsoleLineType.Error : ConsoleLineType.Output;
        // Posted because ConsoleLines is bound to the view and may only change on the UI thread.
        Dispatcher.UIThread.Post(() => AddLine(text, type));
    }

    private void AddLine(string text, ConsoleLineType type)
    {
        ConsoleLines.Add(new ConsoleLine(text, type));
        OnPropertyChanged(nameof(ConsoleOutput));
        OutputAppended?.Invoke();
    }

    public void Dispose()
    {
        Workspace.PropertyChanged -= OnWorkspacePropertyChanged;
        _elapsedTimer.Stop();
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        // Not awaited, so Dispose returns before the app has stopped.
        _ = _appRunner.StopAsync(WorkspaceId);
    }
}
