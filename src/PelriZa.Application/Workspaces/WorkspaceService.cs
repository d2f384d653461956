/*
 * Manages the workspaces held inside one persisted session object. Each change loads the session,
 * builds a new copy with the edit and a Version one higher, then saves it. The load-edit-save runs
 * under a one-slot semaphore, so concurrent calls on this instance cannot overwrite each other's
 * results. Input checks, runner catalog reads and default-shell lookup run before the lock is
 * taken. Panel layouts are either rebuilt in full through WorkspaceFactory.GenerateLayout or
 * edited in place through LayoutNodeOperations. GetAllAsync only reads and does not take the lock.
 */
using PelriZa.Application.Logging;
using PelriZa.Application.Runners;
using PelriZa.Application.Sessions;
using PelriZa.Domain.Runners;
using PelriZa.Domain.Workspaces;

namespace PelriZa.Application.Workspaces;

public sealed class WorkspaceService : IWorkspaceService
{
    /// <summary>
    /// One cap serves two checks: the total runner count at create or update time, and the
    /// per-panel check before adding or splitting.
    /// </summary>
    private const int MaxRunnersPerWorkspace = WorkspaceLimits.MaxPanels;

    private readonly IRunnerCatalogService _runnerCatalogService;
    private readonly ISessionService _sessionService;
    private readonly IShellDetectionService _shellDetection;
    private readonly WorkspaceFactory _workspaceFactory;
    /// <summary>
    /// Starts with one free slot and allows at most one holder. Only one load-edit-save on this
    /// instance runs at a time. Other instances or processes are not covered by it.
    /// </summary>
    private readonly SemaphoreSlim _sessionLock = new(1, 1);

    /// <summary>
    /// Read again on every call through GetDefaultShellAsync, so a change here affects only
    /// workspaces and panels built afterwards. It may be null, and that null is passed on to shell
    /// detection as is.
    /// </summary>
    public string? DefaultShellId { get; set; }

    public WorkspaceService(
        IRunnerCatalogService runnerCatalogService,
        ISessionService sessionService,
        IShellDetectionService shellDetection,
        WorkspaceFactory workspaceFactory)
    {
        _runnerCatalogService = runnerCatalogService;
        _sessionService = sessionService;
        _shellDetection = shellDetection;
        _workspaceFactory = workspaceFactory;
    }

    private async Task<RunnerDefinition?> GetDefaultShellAsync(CancellationToken ct)
    {
        return await _shellDetection.GetDefaultShellAsync(DefaultShellId, ct);
    }

    /// <summary>
    /// Validates the request, resolves runners and the default shell, and builds the workspace
    /// through the factory, all before locking. Under the lock it appends the workspace to the
    /// session's list and order.
    /// </summary>
    public async Task<WorkspaceDefinition> CreateAsync(
        CreateWorkspaceRequest request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Name must not be null or whitespace.", nameof(request));
        }

        // Directory.Exists blocks, so it runs on the thread pool. The token only stops the task if
        // cancellation happens before it starts. Directory.Exists returns false for null or empty
        // paths, so those also raise ArgumentException here.
        var rootExists = await Task.Run(() => Directory.Exists(request.RootPath), cancellationToken).ConfigureAwait(false);
        if (!rootExists)
        {
            throw new ArgumentException($"RootPath does not exist: {request.RootPath}", nameof(request));
        }
        // Example: entries with counts 3 and 2 give 5, which must fall between 1 and the cap. An
        // empty RequestedRunners list sums to 0 and is rejected.
        var totalRequested = request.RequestedRunners.Sum(r => r.Count);
        if (totalRequested < 1 || totalRequested > MaxRunnersPerWorkspace)
        {
            throw new ArgumentOutOfRangeException(nameof(request), $"Total runner count must be between 1 and {MaxRunnersPerWorkspace}.");
        }

        var runners = await _runnerCatalogService
            .GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each entry is checked on its own, so two entries may name the same runner. The first
        // unknown id throws, and nothing is saved in that case.
        foreach (var requested in request.RequestedRunners)
        {
            var exists = runners.Any(a => a.Id == requested.RunnerId);
            if (!exists)
            {
                throw new InvalidOperationException($"Runner with id '{requested.RunnerId}' was not found in the catalog.");
            }
        }

        var defaultShell = await GetDefaultShellAsync(cancellationToken);
        var workspace = _workspaceFactory.Create(request, runners, defaultShell);

        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = await _sessionService.LoadAsync(cancellationToken).ConfigureAwait(false);
            // With no saved session yet, a fresh one is made with Version 1. It is then saved as
            // Version 2 by the increment below.
            session ??= new WorkspaceSession(1, null, [], [], null);

            var updatedWorkspaces = session.Workspaces.ToList();
            updatedWorkspaces.Add(workspace);

            var updatedOrder = session.WorkspaceOrder.ToList();
            updatedOrder.Add(workspace.Id);

            // The first workspace ever created becomes active. An existing active workspace is
            // kept.
            var activeId = session.ActiveWorkspaceId ?? workspace.Id;

            var updatedSession = session with
            {
                Version = session.Version + 1,
                ActiveWorkspaceId = activeId,
                WorkspaceOrder = updatedOrder,
                Workspaces = updatedWorkspaces
            };

            await _sessionService.SaveAsync(updatedSession, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a failed load or save does not leave later calls waiting
            // forever.
            _sessionLock.Release();
        }

        return workspace;
    }

    /// <summary>
    /// Repeats CreateAsync's checks, then rebuilds the whole workspace through the factory overload
    /// that keeps workspaceId. Under the lock, the entry with that id is swapped for the rebuilt
    /// one.
    /// </summary>
    public async Task<WorkspaceDefinition> UpdateAsync(
        string workspaceId,
        CreateWorkspaceRequest request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Name must not be null or whitespace.", nameof(request));
        }
        var rootExists = await Task.Run(() => Directory.Exists(request.RootPath), cancellationToken).ConfigureAwait(false);
        if (!rootExists)
        {
            throw new ArgumentException($"RootPath does not exist: {request.RootPath}", nameof(request));
        }
        var totalRequested = request.RequestedRunners.Sum(r => r.Count);
        if (totalRequested < 1 || totalRequested > MaxRunnersPerWorkspace)
        {
            throw new ArgumentOutOfRangeException(nameof(request), $"Total runner count must be between 1 and {MaxRunnersPerWorkspace}.");
        }
        var runners = await _runnerCatalogService
            .GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var requested in request.RequestedRunners)
        {
            var exists = runners.Any(a => a.Id == requested.RunnerId);
            if (!exists)
            {
                throw new InvalidOperationException($"Runner with id '{requested.RunnerId}' was not found in the catalog.");
            }
        }

        var defaultShell = await GetDefaultShellAsync(cancellationToken);
        var workspace = _workspaceFactory.Create(workspaceId, request, runners, defaultShell);

        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = await _sessionService.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Unlike CreateAsync, a missing session is an error here rather than a reason to start
            // a new one.
            if (session is null)
            {
                throw new InvalidOperationException("Session not found.");
            }

            // If no workspace matches workspaceId, the list stays as it was. The session is still
            // saved with a higher Version, and the built workspace is still returned. Order and
            // active id are left untouched.
            var updatedWorkspaces = session.Workspaces.Select(w => w.Id == workspaceId ? workspace : w).ToList();
            var updatedSession = session with
            {
                Version = session.Version + 1,
                ActiveWorkspaceId = session.ActiveWorkspaceId,
                WorkspaceOrder = session.WorkspaceOrder,
                Workspaces = updatedWorkspaces
            };

            await _sessionService.SaveAsync(updatedSession, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sessionLock.Release();
        }

        return workspace;
    }

    /// <summary>
    /// Changes name, color and column count of an existing workspace and leaves its panels alone.
    /// Color may be null and is stored as given.
    /// </summary>
    public async Task<WorkspaceDefinition> UpdateMetadataAsync(
        string workspaceId,
        string? name,
        string? color,
        int columns,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name must not be null or whitespace.", nameof(name));
        }

        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = await _sessionService.LoadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Session not found.");

            var workspace = session.Workspaces.FirstOrDefault(w => w.Id == workspaceId)
                ?? throw new InvalidOperationException($"Workspace '{workspaceId}' not found.");

            // Example: moving from 2 to 3 columns rebuilds the layout from panel ids in panel-list
            // order. Keeping 2 columns leaves the current layout tree, with any edits, as it is.
            var layout = workspace.Columns != columns
                ? _workspaceFactory.GenerateLayout(workspace.Panels.Select(p => p.Id).ToList(), columns)
                : workspace.Layout;

            var updated = workspace with { Name = name, Color = color, Columns = columns, Layout = layout };
            var updatedWorkspaces = session.Workspaces
                .Select(w => w.Id == workspaceId ? updated : w)
                .ToList();
            var updatedSession = session with
            {
                Version = session.Version + 1,
                ActiveWorkspaceId = session.ActiveWorkspaceId,
                WorkspaceOrder = session.WorkspaceOrder,
                Workspaces = updatedWorkspaces
            };

            await _sessionService.SaveAsync(updatedSession, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// Reads without the lock, so it may return the state from just before a save that is running.
    /// With no session it returns an empty array.
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var session = await _sessionService
            .LoadAsync(cancellationToken)
            .ConfigureAwait(false);

        return session?.Workspaces ?? Array.Empty<WorkspaceDefinition>();
    }

    /// <summary>
    /// Looks up the runner and resolves its command and arguments before locking. It then appends a
    /// panel and rebuilds the workspace layout.
    /// </summary>
    public async Task<WorkspaceDefinition> AddPanelAsync(
        string workspaceId,
        string runnerId,
        CancellationToken cancellationToken = default)
    {
        var runners = await _runnerCatalogService
            .GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        var runner = runners.FirstOrDefault(a => a.Id == runnerId)
            ?? throw new InvalidOperationException($"Runner with id '{runnerId}' was not found in the catalog.");

        var defaultShell = await GetDefaultShellAsync(cancellationToken);
        var (command, args) = WorkspaceFactory.ResolveCommandAndArgs(runner, defaultShell);

        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = await _sessionService.LoadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Session not found.");

            var workspace = session.Workspaces.FirstOrDefault(w => w.Id == workspaceId)
                ?? throw new InvalidOperationException($"Workspace '{workspaceId}' not found.");

            // The count is checked against the loaded session inside the lock, so two concurrent
            // adds on this instance cannot both pass the check. Example: with the cap's number of
            // panels already present, the call throws.
            if (workspace.Panels.Count >= MaxRunnersPerWorkspace)
            {
                throw new InvalidOperationException($"Maximum of {MaxRunnersPerWorkspace} panels reached.");
            }

            // The id is "panel-" followed by a GUID in "N" format, 32 hex digits with no dashes.
            // The panel starts in the workspace root.
            var newPanel = new PanelDefinition($"panel-{Guid.NewGuid():N}", runner.Id, command, args, workspace.RootPath);

            var updatedPanels = workspace.Panels.ToList();
            updatedPanels.Add(newPanel);

            var panelIds = updatedPanels.Select(p => p.Id).ToList();
            // The layout is regenerated from scratch in grid form, so an add replaces any tree
            // built earlier by splits.
            var layout = _workspaceFactory.GenerateLayout(panelIds, workspace.Columns);

            var updated = workspace with { Panels = updatedPanels, Layout = layout };
            var updatedWorkspaces = session.Workspaces
                .Select(w => w.Id == workspaceId ? updated : w)
                .ToList();

            var updatedSession = session with
            {
                Version = session.Version + 1,
                ActiveWorkspaceId = session.ActiveWorkspaceId,
                WorkspaceOrder = session.WorkspaceOrder,
                Workspaces = updatedWorkspaces
            };

            await _sessionService.SaveAsync(updatedSession, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// Removes one panel and tries to keep the remaining layout tree. It falls back to a flat grid
    /// only when the tree edit yields null.
    /// </summary>
    public async Task<WorkspaceDefinition> RemovePanelAsync(
        string workspaceId,
        string panelId,
        CancellationToken cancellationToken = default)
    {
        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = await _sessionService.LoadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Session not found.");

            var workspace = session.Workspaces.FirstOrDefault(w => w.Id == workspaceId)
                ?? throw new InvalidOperationException($"Workspace '{workspaceId}' not found.");

            // This runs before the id is looked up. A one-panel workspace therefore reports "last
            // panel" even when panelId matches nothing.
            if (workspace.Panels.Count <= 1)
            {
                throw new InvalidOperationException("Cannot remove the last panel.");
            }

            var updatedPanels = workspace.Panels.Where(p => p.Id != panelId).ToList();
            // Filtering removed nothing, so no panel had that id.
            if (updatedPanels.Count == workspace.Panels.Count)
            {
                throw new InvalidOperationException($"Panel '{panelId}' not found.");
            }

            AppLog.Debug($"[Layout] RemovePanelAsync wsId={workspaceId} panelId={panelId} panelsBefore={workspace.Panels.Count} layoutType={workspace.Layout.GetType().Name}");

            var panelIds = updatedPanels.Select(p => p.Id).ToList();
            // Removing the panel from the current tree keeps the arrangement of the other panels.
            // A null result leads to GenerateLayout with the configured column count.
            var layout = LayoutNodeOperations.RemovePanelFromLayout(workspace.Layout, panelId);
            if (layout is null)
                AppLog.Warning("[Layout] RemovePanelFromLayout returned null for panelId=" + panelId + ", falling back to flat generation");
            layout ??= _workspaceFactory.GenerateLayout(panelIds, workspace.Columns);

            AppLog.Debug($"[Layout] RemovePanelAsync result layoutType={layout.GetType().Name} panelsAfter={updatedPanels.Count}");

            var updated = workspace with { Panels = updatedPanels, Layout = layout };
            var updatedWorkspaces = session.Workspaces
                .Select(w => w.Id == workspaceId ? updated : w)
                .ToList();

            var updatedSession = session with
            {
                Version = session.Version + 1,
                ActiveWorkspaceId = session.ActiveWorkspaceId,
                WorkspaceOrder = session.WorkspaceOrder,
                Workspaces = updatedWorkspaces
            };

            await _sessionService.SaveAsync(updatedSession, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// Duplicates a panel, keeping its runner, command, arguments and working directory, under a
    /// new id. It places the copy beside the source in the layout tree rather than rebuilding the
    /// grid.
    /// </summary>
    public async Task<WorkspaceDefinition> SplitPanelAsync(
        string workspaceId,
        string sourcePanelId,
        string orientation,
        CancellationToken cancellationToken = default)
    {
        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = await _sessionService.LoadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Session not found.");

            var workspace = session.Workspaces.FirstOrDefault(w => w.Id == workspaceId)
                ?? throw new InvalidOperationException($"Workspace '{workspaceId}' not found.");

            // The cap is checked before the source panel is looked up. A full workspace therefore
            // throws the cap error even if sourcePanelId is unknown.
            if (workspace.Panels.Count >= MaxRunnersPerWorkspace)
            {
                throw new InvalidOperationException($"Maximum of {MaxRunnersPerWorkspace} panels reached.");
            }

            var sourcePanel = workspace.Panels.FirstOrDefault(p => p.Id == sourcePanelId)
                ?? throw new InvalidOperationException($"Panel '{sourcePanelId}' not found.");

            var newPanel = sourcePanel with { Id = $"panel-{Guid.NewGuid():N}" };
            var updatedPanels = workspace.Panels.ToList();
            updatedPanels.Add(newPanel);

            // Only the exact, case-sensitive string "vertical" places the copy below. Any other
            // value, such as "Vertical" or "horizontal", places it to the right.
            var dropPosition = orientation == "vertical" ? DropPosition.Bottom : DropPosition.Right;

            var layout = LayoutNodeOperations.InsertNextTo(
                workspace.Layout, sourcePanelId, newPanel.Id, dropPosition);

            var updated = workspace with { Panels = updatedPanels, Layout = layout };
            var updatedWorkspaces = session.Workspaces
                .Select(w => w.Id == workspaceId ? updated : w)
                .ToList();

            var updatedSession = session with
            {
                Version = session.Version + 1,
                ActiveWorkspaceId = session.ActiveWorkspaceId,
                WorkspaceOrder = session.WorkspaceOrder,
                Workspaces = updatedWorkspaces
            };

            await _sessionService.SaveAsync(updatedSession, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// With no saved session this returns without saving. An unknown workspaceId still leads to a
    /// save with a higher Version.
    /// </summary>
    public async Task DeleteAsync(string workspaceId, CancellationToken cancellationToken = default)
    {
        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = await _sessionService.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (session is null)
            {
                return;
            }

            var updatedWorkspaces = session.Workspaces.Where(w => w.Id != workspaceId).ToList();
            var updatedOrder = session.WorkspaceOrder.Where(id => id != workspaceId).ToList();

            var activeId = session.ActiveWorkspaceId;
            if (activeId == workspaceId)
            {
                // Example: order [a, b, c] with b active; deleting b leaves [a, c], and a becomes
                // active. Deleting the only workspace sets the active id to null. Deleting a
                // workspace that is not active keeps the current active id.
                activeId = updatedOrder.Count > 0 ? updatedOrder[0] : null;
            }

            var updatedSession = session with
            {
                Version = session.Version + 1,
                ActiveWorkspaceId = activeId,
                WorkspaceOrder = updatedOrder,
                Workspaces = updatedWorkspaces
            };

            await _sessionService.SaveAsync(updatedSession, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sessionLock.Release();
        }
    }
}
