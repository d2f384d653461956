/*
 * Coordinates the main window: at construction it builds the agent, debug, git and settings screen
 * models over the shared Workspaces collection, hooks the agent, voice and timer events, and
 * starts loading without awaiting it. Loading restores saved workspaces behind the splash, then
 * checks sign-in, then looks for an update. Workspace commands ask the workspace service for a new
 * definition, swap the workspace's panel view models, and raise events so the window builds its
 * views again. Many changes end in SaveSessionAsync, which a one-slot semaphore runs one at a
 * time. Terminals start only after sign-in and only once per workspace until they are stopped.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriZa.App.Services;
using PelriZa.Application.Auth;
using PelriZa.Application.Git;
using PelriZa.Application.Logging;
using PelriZa.Application.Projects;
using PelriZa.Application.Runners;
using PelriZa.Application.Sessions;
using PelriZa.Application.Updates;
using PelriZa.Application.VoiceInput;
using PelriZa.Application.Workspaces;
using PelriZa.Domain.Agents;
using PelriZa.Domain.Runners;
using PelriZa.Domain.Workspaces;

namespace PelriZa.App.ViewModels;

/// <summary>
/// Workspaces is the value 0, so it is the mode at start, and the form commands and agent
/// navigation switch back to it.
/// </summary>
public enum SidebarMode
{
    Workspaces,
    Debug,
    Git
}

/// <summary>
/// Cancel must stay 0: a close dialog shut without a choice yields the default value.
/// </summary>
public enum WorkspaceCloseAction
{
    Cancel = 0,
    /// <summary>
    /// Sleep stops the workspace's terminals but keeps it open; Delete also removes it from the
    /// workspace service and stops its app.
    /// </summary>
    Sleep,
    Delete
}

/// <summary>
/// The main window's state: sign-in, updates, the sidebar modes, the open workspaces and their
/// terminals, and the screens' view models. It starts its own loading when it is created.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly IWorkspaceService _workspaceService;
    private readonly ISessionService _sessionService;
    private readonly SessionRestoreService _sessionRestore;
    private readonly TerminalRuntimeService _runtime;
    private readonly IRunnerCatalogService _runnerCatalog;
    private readonly IRecentPathsService _recentPaths;
    private readonly IWorkspacePresetService _presets;
    private readonly IAuthService _auth;
    private readonly IUpdateService _updates;
    private readonly IAppRunnerService _appRunner;
    private readonly AgentMonitorService _agentMonitor;
    /// <summary>
    /// Saves fire unawaited from layout changes, moves, selection and commands, and each one loads
    /// and rewrites the whole session, so this semaphore lets only one run at a time.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    /// <summary>
    /// Ticks four times a second, only while recording or transcribing, to refresh the elapsed
    /// recording time.
    /// </summary>
    private readonly DispatcherTimer _voiceTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Set when recording is first seen in UpdateVoiceState; the shown time counts from here.
    /// </summary>
    private DateTime _voiceStartedAt;
    /// <summary>
    /// Non-null only while a sign-in is in progress, so CancelLogin does nothing at other times.
    /// </summary>
    private CancellationTokenSource? _loginCts;

    public MainWindowViewModel(
        IWorkspaceService workspaceService,
        ISessionService sessionService,
        SessionRestoreService sessionRestore,
        TerminalRuntimeService runtime,
        IRunnerCatalogService runnerCatalog,
        IShellDetectionService shellDetection,
        IRecentPathsService recentPaths,
        IWorkspacePresetService presets,
        IAuthService auth,
        IUpdateService updates,
        IProjectDetectionService projectDetection,
        IAppRunnerService appRunner,
        IGitService gitService,
        AgentMonitorService agentMonitor,
        VoiceInputService voiceInputService,
        IWhisperModelManager whisperModels)
    {
        _workspaceService = workspaceService;
        _sessionService = sessionService;
        _sessionRestore = sessionRestore;
        _runtime = runtime;
        _runnerCatalog = runnerCatalog;
        _recentPaths = recentPaths;
        _presets = presets;
        _auth = auth;
        _updates = updates;
        _appRunner = appRunner;
        _agentMonitor = agentMonitor;
        VoiceInputService = voiceInputService;

        // The lambda reads Workspaces each time the panel calls it, so the id list follows later
        // adds and removes.
        AgentPanelViewModel = new AgentPanelViewModel(agentMonitor, () => Workspaces.Select(w => w.Id).ToList(), NavigateToAgent);
        // The debug and git screens get the same Workspaces instance and follow its changes
        // through its CollectionChanged event.
        DebugViewModel = new DebugViewModel(projectDetection, appRunner, Workspaces, sessionService);
        GitViewModel = new GitViewModel(gitService, Workspaces);
        SettingsViewModel = new SettingsViewModel(runnerCatalog, shellDetection, workspaceService, sessionService, whisperModels, voiceInputService);

        AgentPanelViewModel.PropertyChanged += OnAgentPanelPropertyChanged;
        _agentMonitor.StateChanged += OnAgentStateChanged;
        VoiceInputService.StatusChanged += OnVoiceStatusChanged;
        _voiceTimer.Tick += (_, _) => UpdateVoiceState();

        // Not awaited: LoadAsync catches its own failures, and IsAppLoading starts true so the
        // splash shows while it runs.
        _ = LoadAsync();
    }

    // ---- Screens -------------------------------------------------------------------------

    public AgentPanelViewModel AgentPanelViewModel { get; }

    public DebugViewModel DebugViewModel { get; }

    public GitViewModel GitViewModel { get; }

    public SettingsViewModel SettingsViewModel { get; }

    public VoiceInputService VoiceInputService { get; }

    /// <summary>
    /// A change of mode also raises change notifications for IsDebugMode and IsGitMode, which are
    /// computed and have no field of their own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDebugMode), nameof(IsGitMode))]
    private SidebarMode _currentMode;

    public bool IsDebugMode => CurrentMode == SidebarMode.Debug;

    public bool IsGitMode => CurrentMode == SidebarMode.Git;

    [ObservableProperty]
    private bool _isSettingsOpen;

    [ObservableProperty]
    private bool _isCreatingWorkspace;

    [ObservableProperty]
    private bool _isEditingWorkspace;

    [ObservableProperty]
    private NewWorkspaceDialogViewModel? _createFormViewModel;

    // ---- Start and sign-in ---------------------------------------------------------------

    [ObservableProperty]
    private bool _isAppLoading = true;

    [ObservableProperty]
    private bool _isAuthenticated;

    [ObservableProperty]
    private bool _isCheckingAuth;

    [ObservableProperty]
    private bool _isLoggingIn;

    /// <summary>
    /// Holds the message of the last failed sign-in; each new attempt clears it.
    /// </summary>
    [ObservableProperty]
    private string? _loginError;

    /// <summary>
    /// Restores the session under the splash, then checks the stored sign-in, then looks for an
    /// update.
    /// </summary>
    private async Task LoadAsync()
    {
        // A failed restore is logged and loading goes on to the sign-in check and the update
        // check.
        try
        {
            await RestoreSessionAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Session restore failed");
        }
        finally
        {
            // Cleared in finally so the splash always goes; while it was true, changes made by the
            // restore did not trigger session saves.
            IsAppLoading = false;
        }

        IsCheckingAuth = true;
        try
        {
            // Signed in means the service returned a user; a failed check leaves IsAuthenticated
            // as it was, false at start.
            IsAuthenticated = await _auth.GetCurrentUserAsync() is not null;
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Session check failed");
        }
        finally
        {
            IsCheckingAuth = false;
        }

        // Runs after the sign-in check; its own failures are caught inside it.
        await CheckForUpdateAsync();
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        LoginError = null;
        IsLoggingIn = true;
        // A new source for each attempt, so a cancel only reaches the sign-in that is running.
        _loginCts = new CancellationTokenSource();
        try
        {
            await _auth.LoginAsync(_loginCts.Token);
            // Read back from the service rather than assumed, since LoginAsync can return without
            // signing in.
            IsAuthenticated = _auth.IsAuthenticated;
        }
        catch (OperationCanceledException)
        {
            // Cancel is the user's choice, not an error.
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Sign-in failed");
            LoginError = ex.Message;
        }
        finally
        {
            IsLoggingIn = false;
            // Disposed and set to null, so a later CancelLogin does nothing instead of reaching a
            // disposed source.
            _loginCts.Dispose();
            _loginCts = null;
        }
    }

    [RelayCommand]
    private void CancelLogin() => _loginCts?.Cancel();

    // ---- Updates ---------------------------------------------------------------------------

    [ObservableProperty]
    private bool _updateAvailable;

    [ObservableProperty]
    private bool _updateReady;

    [ObservableProperty]
    private bool _isDownloadingUpdate;

    [ObservableProperty]
    private string? _updateVersion;

    [ObservableProperty]
    private double _downloadProgress;

    private async Task CheckForUpdateAsync()
    {
        try
        {
            // A null result means no update, and the flags stay as they were.
            var update = await _updates.CheckForUpdateAsync();
            if (update is null)
                return;
            UpdateVersion = update.NewVersion;
            UpdateAvailable = true;
            // With automatic download on, the download starts right away; otherwise it waits for
            // the command.
            if (SettingsViewModel.AutoDownloadUpdates)
                await DownloadUpdateAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Update check failed");
        }
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        IsDownloadingUpdate = true;
        try
        {
            // Progress<T> posts its reports to the context it was created on, so DownloadProgress
            // is set on the UI thread.
            await _updates.DownloadUpdateAsync(new Progress<int>(p => DownloadProgress = p));
            // Set only when the download finished without an exception.
            UpdateReady = true;
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Update download failed");
        }
        finally
        {
            IsDownloadingUpdate = false;
        }
    }

    [RelayCommand]
    private async Task ApplyUpdateAsync()
    {
        // The session is written first, because applying the update restarts the program.
        await SaveSessionAsync();
        await _updates.ApplyUpdateAndRestart();
    }

    // ---- Workspaces ------------------------------------------------------------------------

    public ObservableCollection<WorkspaceHostViewModel> Workspaces { get; } = [];

    [ObservableProperty]
    private WorkspaceHostViewModel? _activeWorkspace;

    /// <summary>Raised after a panel leaves the active workspace: the window removes its view.</summary>
    public event Action<string>? PanelRemoved;

    /// <summary>Raised when a workspace's view must be built anew (deleted, edited, reloaded, a panel added or split).</summary>
    public event Action<string>? WorkspaceViewRemoved;

    /// <summary>Raised after navigating to an agent: the window focuses its panel.</summary>
    public event Action<string>? FocusPanelRequested;

    /// <summary>Asks the user how to close a workspace (name, whether Sleep is offered).</summary>
    public Func<string, bool, Task<WorkspaceCloseAction>>? ShowCloseDialog { get; set; }

    /// <summary>
    /// Runs after the new value is stored: the IsActive flags move from the old workspace to the
    /// new one.
    /// </summary>
    partial void OnActiveWorkspaceChanged(WorkspaceHostViewModel? oldValue, WorkspaceHostViewModel? newValue)
    {
        if (oldValue is not null)
            oldValue.IsActive = false;
        if (newValue is not null)
            newValue.IsActive = true;
        // Skipped while loading, so setting the active workspace during the restore does not write
        // the session back.
        if (!IsAppLoading)
            _ = SaveSessionAsync();
    }

    private async Task RestoreSessionAsync()
    {
        // Workspaces listed in WorkspaceOrder come first, in that order; ids with no definition
        // are dropped, and definitions missing from the order follow in stored order. For example,
        // order [b, x, a] with definitions [a, b, c] gives b, a, c.
        var session = await _sessionRestore.LoadForRestoreAsync();
        if (session is not null)
        {
            // A duplicate workspace id makes ToDictionary throw, which LoadAsync logs as a failed
            // restore.
            var byId = session.Workspaces.ToDictionary(w => w.Id);
            var ordered = session.WorkspaceOrder.Where(byId.ContainsKey).Select(id => byId[id])
                .Concat(session.Workspaces.Where(w => !session.WorkspaceOrder.Contains(w.Id)));
            foreach (var definition in ordered)
                Workspaces.Add(CreateWorkspaceViewModel(definition));
            // Falls back to the first workspace when the stored active id is missing or unknown,
            // and to null when there are none.
            ActiveWorkspace = Workspaces.FirstOrDefault(w => w.Id == session.ActiveWorkspaceId) ?? Workspaces.FirstOrDefault();
        }

        // Without a stored session the agent panel starts collapsed.
        AgentPanelViewModel.IsExpanded = session?.AgentPanelExpanded ?? false;
        // Settings load even when there is no stored session; they receive null.
        await SettingsViewModel.LoadAsync(session);
    }

    private WorkspaceHostViewModel CreateWorkspaceViewModel(WorkspaceDefinition definition)
    {
        // Each panel of the definition gets its view model here, keyed by panel id.
        var workspace = new WorkspaceHostViewModel(definition, CreatePanelViewModels(definition));
        // Swaps, moves and splitter sizes made in the view are saved as they happen.
        workspace.LayoutChanged += (_, _) => _ = SaveSessionAsync();
        return workspace;
    }

    /// <summary>
    /// With a keep map, panels whose id is already there reuse their view model and only new ids
    /// get a fresh one. For example, keep {p1, p2} with panels [p1, p3] reuses p1, creates p3 and
    /// drops p2.
    /// </summary>
    private Dictionary<string, TerminalPanelViewModel> CreatePanelViewModels(WorkspaceDefinition definition, IReadOnlyDictionary<string, TerminalPanelViewModel>? keep = null) =>
        definition.Panels.ToDictionary(p => p.Id, p => keep is not null && keep.TryGetValue(p.Id, out var existing)
            ? existing
            : new TerminalPanelViewModel(p.Id, definition.RootPath, _runtime));

    [RelayCommand]
    private void CreateWorkspace()
    {
        IsSettingsOpen = false;
        CurrentMode = SidebarMode.Workspaces;
        IsEditingWorkspace = false;
        // The form gets the submit and close callbacks; submit returns false to keep the form
        // open.
        CreateFormViewModel = new NewWorkspaceDialogViewModel(_runnerCatalog, _recentPaths, _presets, SubmitCreateAsync, CloseForm);
        IsCreatingWorkspace = true;
        // Loading the form is not awaited here, unlike the edit command.
        _ = CreateFormViewModel.LoadedCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task EditWorkspaceAsync(string workspaceId)
    {
        var workspace = Workspaces.FirstOrDefault(w => w.Id == workspaceId);
        if (workspace is null)
            return;
        IsSettingsOpen = false;
        CurrentMode = SidebarMode.Workspaces;
        CreateFormViewModel = new NewWorkspaceDialogViewModel(_runnerCatalog, _recentPaths, _presets,
            request => SubmitEditAsync(workspace, request), CloseForm, workspace.Definition);
        IsEditingWorkspace = true;
        IsCreatingWorkspace = true;
        await CreateFormViewModel.LoadedCommand.ExecuteAsync(null);
    }

    private void CloseForm()
    {
        IsCreatingWorkspace = false;
        IsEditingWorkspace = false;
        CreateFormViewModel = null;
    }

    /// <summary>
    /// On success the workspace is added, the form closes and the workspace becomes active, which
    /// starts a save through OnActiveWorkspaceChanged before the awaited save below; the semaphore
    /// keeps the two apart.
    /// </summary>
    private async Task<bool> SubmitCreateAsync(CreateWorkspaceRequest request)
    {
        var definition = await TrySubmitAsync(() => _workspaceService.CreateAsync(request));
        if (definition is null)
            return false;
        var workspace = CreateWorkspaceViewModel(definition);
        Workspaces.Add(workspace);
        CloseForm();
        ActiveWorkspace = workspace;
        await SaveSessionAsync();
        return true;
    }

    /// <summary>
    /// Name, colour and columns alone keep the panels and layout; another set of runners rebuilds
    /// the workspace's panels.
    /// </summary>
    private async Task<bool> SubmitEditAsync(WorkspaceHostViewModel workspace, CreateWorkspaceRequest request)
    {
        // Runners are compared by how many panels each has, not by panel order. For example,
        // panels [r1, r1, r2] give {r1: 2, r2: 1}, which matches a request of {r1: 2, r2: 1, r3:
        // 0} once the zero count is dropped.
        var current = workspace.Definition.Panels.GroupBy(p => p.RunnerId).ToDictionary(g => g.Key, g => g.Count());
        var requested = request.RequestedRunners.Where(r => r.Count > 0).ToDictionary(r => r.RunnerId, r => r.Count);
        // The root path and the environment variables must also match exactly; any difference
        // takes the full update that rebuilds the panels.
        var samePanels = current.Count == requested.Count && current.All(kv => requested.TryGetValue(kv.Key, out var n) && n == kv.Value)
            && request.RootPath == workspace.Definition.RootPath
            && request.EnvironmentVariables.Count == workspace.Definition.EnvironmentVariables.Count
            && request.EnvironmentVariables.All(kv => workspace.Definition.EnvironmentVariables.TryGetValue(kv.Key, out var v) && v == kv.Value);

        // The metadata update passes only the name, colour and columns to the service.
        var definition = await TrySubmitAsync(() => samePanels
            ? _workspaceService.UpdateMetadataAsync(workspace.Id, request.Name, request.Color, request.Columns)
            : _workspaceService.UpdateAsync(workspace.Id, request));
        if (definition is null)
            return false;
        if (samePanels)
        {
            // Another column count comes with a new layout: the view is built again to show it.
            var columnsChanged = definition.Columns != workspace.Columns;
            workspace.UpdateDefinition(definition);
            if (columnsChanged)
                WorkspaceViewRemoved?.Invoke(workspace.Id);
        }
        else
            await RestartWorkspaceAsync(workspace, definition);

        // The form closes only after the change succeeded; a refused request returned false above
        // and left it open.
        CloseForm();
        await SaveSessionAsync();
        return true;
    }

    /// <summary>
    /// A request the workspace service refuses (no such folder, too many panels) is logged and the
    /// form stays open.
    /// </summary>
    private static async Task<WorkspaceDefinition?> TrySubmitAsync(Func<Task<WorkspaceDefinition>> submit)
    {
        // Only ArgumentException and InvalidOperationException become a null result; any other
        // exception reaches the form's caller.
        try
        {
            return await submit();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            AppLog.Warning(ex, "Workspace form was refused");
            return null;
        }
    }

    [RelayCommand]
    private async Task ReloadWorkspaceAsync(string workspaceId)
    {
        var workspace = Workspaces.FirstOrDefault(w => w.Id == workspaceId);
        if (workspace is null)
            return;
        // The stored definition is used when the service still has it; otherwise the workspace's
        // current definition is used.
        var stored = (await _workspaceService.GetAllAsync()).FirstOrDefault(w => w.Id == workspaceId);
        await RestartWorkspaceAsync(workspace, stored ?? workspace.Definition);
    }

    /// <summary>
    /// Stops the workspace's terminals, gives it fresh panels and view, and starts it again if it
    /// was running.
    /// </summary>
    private async Task RestartWorkspaceAsync(WorkspaceHostViewModel workspace, WorkspaceDefinition definition)
    {
        // Captured before stopping, since StopWorkspaceTerminalsAsync sets IsStarted to false.
        var wasStarted = workspace.IsStarted;
        await StopWorkspaceTerminalsAsync(workspace);
        // No keep map: every panel gets a new view model.
        workspace.UpdateDefinition(definition, CreatePanelViewModels(definition));
        // The window builds the active workspace's view again and starts its terminals.
        WorkspaceViewRemoved?.Invoke(workspace.Id);
        // The active workspace is started by the window after its view is rebuilt; an inactive one
        // is started here only if it was running, so a sleeping workspace stays stopped.
        if (ActiveWorkspace != workspace && wasStarted)
            StartWorkspaceTerminals(workspace);
    }

    [RelayCommand]
    private async Task DeleteWorkspaceAsync(string workspaceId)
    {
        var workspace = Workspaces.FirstOrDefault(w => w.Id == workspaceId);
        if (workspace is null)
            return;

        // With no dialog hooked the workspace is deleted directly. Sleep is offered only when the
        // workspace is started.
        var action = ShowCloseDialog is null
            ? WorkspaceCloseAction.Delete
            : await ShowCloseDialog(workspace.Name, workspace.IsStarted);
        if (action == WorkspaceCloseAction.Cancel)
            return;

        // Both Sleep and Delete stop the terminals; only Delete goes on.
        await StopWorkspaceTerminalsAsync(workspace);
        if (action == WorkspaceCloseAction.Sleep)
            return;

        await _workspaceService.DeleteAsync(workspaceId);
        await _appRunner.StopAsync(workspaceId);
        // The index is taken before removal to pick a neighbour. For example, in [A, B, C]
        // deleting B (index 1) activates C, now at 1, and deleting C (index 2) activates B at
        // Math.Min(2, 1).
        var index = Workspaces.IndexOf(workspace);
        // Removing from the shared collection also removes the workspace's debug and git items
        // through their sync.
        Workspaces.Remove(workspace);
        workspace.DisposeAllPanels();
        // Another tab is made active first, so the window does not show and start the deleted one again.
        if (ActiveWorkspace == workspace)
            ActiveWorkspace = Workspaces.Count == 0 ? null : Workspaces[Math.Min(index, Workspaces.Count - 1)];
        WorkspaceViewRemoved?.Invoke(workspaceId);
        await SaveSessionAsync();
    }

    public void MoveWorkspace(int fromIndex, int toIndex)
    {
        // Out-of-range indices are ignored. Move raises CollectionChanged, so the debug and git
        // lists follow the new order.
        if (fromIndex < 0 || fromIndex >= Workspaces.Count || toIndex < 0 || toIndex >= Workspaces.Count)
            return;
        Workspaces.Move(fromIndex, toIndex);
        _ = SaveSessionAsync();
    }

    public Task<IReadOnlyList<RunnerDefinition>> GetRunnerCatalogAsync() => _runnerCatalog.GetAllAsync();

    // ---- Terminals -------------------------------------------------------------------------

    /// <summary>
    /// Starts every panel of a workspace once, after sign-in; later calls for a started workspace do
    /// nothing.
    /// </summary>
    public void StartWorkspaceTerminals(WorkspaceHostViewModel workspace)
    {
        // Without sign-in nothing starts and IsStarted stays false, so a later call can still
        // start the workspace.
        if (workspace.IsStarted || !IsAuthenticated)
            return;
        // Set before the panels start, so a second call returns at once; the panels then start
        // concurrently without being awaited.
        workspace.IsStarted = true;
        foreach (var panel in workspace.Definition.Panels)
            _ = StartPanelAsync(workspace, panel);
    }

    private async Task StartPanelAsync(WorkspaceHostViewModel workspace, PanelDefinition panel)
    {
        // A panel with no view model is skipped.
        if (!workspace.PanelsById.TryGetValue(panel.Id, out var panelVm))
            return;
        try
        {
            // An unknown runner id falls back to the id for the name and to an empty colour.
            var runner = (await GetRunnerCatalogAsync()).FirstOrDefault(r => r.Id == panel.RunnerId);
            var (background, foreground) = Views.MainWindow.ResolveTerminalColors();
            // The terminal's theme, font size and voice shortcuts are set before the process
            // starts.
            await panelVm.Bridge.SetThemeAsync(background, foreground);
            await panelVm.Bridge.SetFontSizeAsync(SettingsViewModel.TerminalFontSize);
            await panelVm.Bridge.SetVoiceShortcutsAsync(SettingsViewModel.ToggleShortcut, SettingsViewModel.PttShortcut);
            // The panel is registered with the agent monitor before starting, so the output
            // callback below can feed it from the first data.
            _agentMonitor.RegisterPanel(panel.Id, workspace.Id, workspace.Name, runner?.Name ?? panel.RunnerId,
                runner?.Color ?? "", workspace.Color ?? "", panel.RunnerId);
            await _runtime.StartPanelAsync(panel, workspace.Definition,
                data =>
                {
                    panelVm.AppendOutput(data);
                    _agentMonitor.ProcessOutput(panel.Id, data);
                },
                code => AppLog.Info($"Panel {panel.Id} exited with code {code}"));
            // The shell id can only be read once the start has finished.
            _agentMonitor.SetShellPid(panel.Id, _runtime.GetShellPid(panel.Id));
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Failed to start panel " + panel.Id);
            // A failed start is shown as text in the panel's own output.
            panelVm.AppendOutput($"\r\nFailed to start {panel.Command}: {ex.Message}\r\n");
        }
    }

    private async Task StopWorkspaceTerminalsAsync(WorkspaceHostViewModel workspace)
    {
        // Once the runtime has stopped the workspace, every panel is unregistered from the agent
        // monitor and its status goes back to NotStarted.
        await _runtime.StopWorkspaceAsync(workspace.Definition);
        foreach (var panel in workspace.PanelsById.Values)
        {
            _agentMonitor.UnregisterPanel(panel.PanelId);
            panel.TerminalStatus = TerminalStatus.NotStarted;
        }
        workspace.IsStarted = false;
    }

    /// <summary>Adds a panel of the given runner to the active workspace and starts it.</summary>
    public async Task AddPanelAsync(string runnerId)
    {
        var workspace = ActiveWorkspace;
        if (workspace is null)
            return;
        // With no active workspace nothing is added.
        await ShowNewPanelsAsync(workspace, await _workspaceService.AddPanelAsync(workspace.Id, runnerId));
    }

    /// <summary>Puts a copy of a panel beside it and starts it; the view is built again.</summary>
    public async Task SplitPanelAsync(string panelId)
    {
        var workspace = Workspaces.FirstOrDefault(w => w.PanelsById.ContainsKey(panelId));
        if (workspace is null)
            return;
        // A split always asks the service for a horizontal split.
        await ShowNewPanelsAsync(workspace, await _workspaceService.SplitPanelAsync(workspace.Id, panelId, "horizontal"));
    }

    /// <summary>
    /// Takes the service's new definition, whose layout it built afresh: the view is built again to
    /// show that layout, and the panels it gained are started.
    /// </summary>
    private async Task ShowNewPanelsAsync(WorkspaceHostViewModel workspace, WorkspaceDefinition definition)
    {
        // Captured before UpdateDefinition so the panels that are new can be told apart from the
        // ones already there.
        var existing = workspace.PanelsById;
        workspace.UpdateDefinition(definition, CreatePanelViewModels(definition, existing));
        WorkspaceViewRemoved?.Invoke(workspace.Id);
        // Added panels start only in a started workspace, one after another; otherwise they start
        // with the rest when the workspace starts.
        if (workspace.IsStarted)
        {
            foreach (var added in definition.Panels.Where(p => !existing.ContainsKey(p.Id)))
                await StartPanelAsync(workspace, added);
        }
    }

    /// <summary>Stops a panel and takes it out of its workspace.</summary>
    public async Task RemovePanelAsync(string panelId)
    {
        var workspace = Workspaces.FirstOrDefault(w => w.PanelsById.ContainsKey(panelId));
        if (workspace is null)
            return;
        // The service is asked first: it refuses the last panel, which then keeps its shell.
        var definition = await _workspaceService.RemovePanelAsync(workspace.Id, panelId);
        await _runtime.StopPanelAsync(panelId);
        _agentMonitor.UnregisterPanel(panelId);
        // The remaining panels keep their view models through the keep map.
        workspace.UpdateDefinition(definition, CreatePanelViewModels(definition, workspace.PanelsById));
        PanelRemoved?.Invoke(panelId);
    }

    public async Task ReloadAllPanelsAsync()
    {
        if (ActiveWorkspace is null)
            return;
        // Each panel is refreshed in turn, awaiting the one before.
        foreach (var panel in ActiveWorkspace.PanelsById.Values)
            await panel.Bridge.RefreshAsync(true);
    }

    public async Task ResetAllPanelsAsync()
    {
        var workspace = ActiveWorkspace;
        if (workspace is null)
            return;
        // A reset is a stop followed by a start, and the start does nothing without sign-in.
        await StopWorkspaceTerminalsAsync(workspace);
        StartWorkspaceTerminals(workspace);
    }

    private void OnAgentStateChanged(string panelId, AgentState oldState, AgentState newState)
    {
        // Posted to the UI thread before the bound status is touched, since the monitor's event is
        // not assumed to arrive there.
        Dispatcher.UIThread.Post(() =>
        {
            // Each workspace is checked, and the panel whose id matches takes the status mapped
            // from the new agent state.
            foreach (var workspace in Workspaces)
            {
                if (workspace.PanelsById.TryGetValue(panelId, out var panel))
                    panel.TerminalStatus = TerminalStatusExtensions.FromAgentState(newState);
            }
        });
    }

    private void NavigateToAgent(string workspaceId, string panelId)
    {
        var workspace = Workspaces.FirstOrDefault(w => w.Id == workspaceId);
        if (workspace is null)
            return;
        IsSettingsOpen = false;
        CurrentMode = SidebarMode.Workspaces;
        // Setting the active workspace also saves the session, and the focus event is raised after
        // it.
        ActiveWorkspace = workspace;
        FocusPanelRequested?.Invoke(panelId);
    }

    private void OnAgentPanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Skipped while loading, since the restore itself sets IsExpanded.
        if (e.PropertyName == nameof(AgentPanelViewModel.IsExpanded) && !IsAppLoading)
            _ = SaveSessionAsync();
    }

    // ---- Voice -----------------------------------------------------------------------------

    [ObservableProperty]
    private string? _voiceStatusMessage;

    [ObservableProperty]
    private string _voiceRecordingTime = "";

    [ObservableProperty]
    private bool _isVoiceRecording;

    [ObservableProperty]
    private bool _isVoiceTranscribing;

    private void OnVoiceStatusChanged(object? sender, string status)
    {
        Dispatcher.UIThread.Post(() =>
        {
            VoiceStatusMessage = status;
            UpdateVoiceState();
        });
    }

    private void UpdateVoiceState()
    {
        // Recording is caught starting by comparing the service with this flag before it is
        // updated, so the start time is set once per recording.
        if (VoiceInputService.IsRecording && !IsVoiceRecording)
            _voiceStartedAt = DateTime.UtcNow;
        IsVoiceRecording = VoiceInputService.IsRecording;
        IsVoiceTranscribing = VoiceInputService.IsTranscribing;
        // Elapsed time as minutes and seconds; for example, 75 seconds shows as 1:15.
        VoiceRecordingTime = IsVoiceRecording ? (DateTime.UtcNow - _voiceStartedAt).ToString(@"m\:ss") : "";
        // The timer runs only while recording or transcribing, and each tick calls back into this
        // method.
        if (IsVoiceRecording || IsVoiceTranscribing)
            _voiceTimer.Start();
        else
            _voiceTimer.Stop();
    }

    // ---- Session and shutdown --------------------------------------------------------------

    /// <summary>
    /// Writes the open workspaces (order, active one, layouts) and the agent panel state into the
    /// stored session, keeping its settings.
    /// </summary>
    public async Task SaveSessionAsync()
    {
        await _saveLock.WaitAsync();
        try
        {
            // Starting from the stored session keeps its other fields, such as settings; with none
            // stored, a new session at version 1 is used.
            var session = await _sessionService.LoadAsync() ?? new WorkspaceSession(1, null, [], [], null);
            await _sessionService.SaveAsync(session with
            {
                Version = session.Version + 1,
                ActiveWorkspaceId = ActiveWorkspace?.Id,
                WorkspaceOrder = Workspaces.Select(w => w.Id).ToList(),
                Workspaces = Workspaces.Select(w => w.Definition).ToList(),
                AgentPanelExpanded = AgentPanelViewModel.IsExpanded,
            });
        }
        catch (Exception ex)
        {
            // Failures are logged, not rethrown, since most callers do not await the save.
            AppLog.Error(ex, "Session save failed");
        }
        finally
        {
            // Released in finally, so a failed save does not block every later one.
            _saveLock.Release();
        }
    }

    public async Task OnShutdownAsync()
    {
        // The settings' pending save finishes before the session is loaded and rewritten.
        await SettingsViewModel.PendingSave;
        await SaveSessionAsync();
        // The terminals are disposed only after the session is written, and the screens after
        // that.
        await _runtime.DisposeAsync();
        AgentPanelViewModel.Dispose();
        DebugViewModel.Dispose();
        GitViewModel.Dispose();
    }
}
