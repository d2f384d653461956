/*
 * Keeps a list of debug items that mirrors a workspace collection shared with the main window,
 * matching them once at construction and again after every change to that collection. Each new
 * item is built with the detection, runner and session services and watched for Status changes,
 * from which one flag tells whether any item is Running. Selection is tracked by flipping
 * IsSelected on the outgoing and incoming item. Dispose detaches from the shared collection and
 * disposes every item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.Application.Projects;
using PelriZa.Application.Sessions;
using PelriZa.Domain.Projects;

namespace PelriZa.App.ViewModels;

/// <summary>
/// The Debug screen: one item per open workspace, kept in the workspaces' order, and the item
/// shown on the right.
/// </summary>
public sealed partial class DebugViewModel : ObservableObject, IDisposable
{
    private readonly IProjectDetectionService _projectDetection;
    private readonly IAppRunnerService _appRunner;
    private readonly ObservableCollection<WorkspaceHostViewModel> _workspaces;
    private readonly ISessionService _sessionService;

    [ObservableProperty] private WorkspaceDebugItemViewModel? _selectedItem;
    [ObservableProperty] private bool _hasAnyRunningApp;

    public DebugViewModel(IProjectDetectionService projectDetection, IAppRunnerService appRunner,
        ObservableCollection<WorkspaceHostViewModel> workspaces, ISessionService sessionService)
    {
        _projectDetection = projectDetection;
        _appRunner = appRunner;
        _workspaces = workspaces;
        _sessionService = sessionService;
        // The collection belongs to the main window's state, so this handler stays attached until
        // Dispose removes it.
        _workspaces.CollectionChanged += OnWorkspacesChanged;
        SyncItems();
    }

    public ObservableCollection<WorkspaceDebugItemViewModel> WorkspaceItems { get; } = [];

    /// <summary>
    /// The toolkit calls this only when the value really changes, so setting the same item again
    /// does not clear its flag.
    /// </summary>
    partial void OnSelectedItemChanging(WorkspaceDebugItemViewModel? oldValue, WorkspaceDebugItemViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }

    private void OnWorkspacesChanged(object? sender, NotifyCollectionChangedEventArgs e) => SyncItems();

    /// <summary>
    /// Brings the items in line with the workspaces for every kind of change: items of removed
    /// workspaces stop their app and are disposed, new workspaces get an item, the order follows.
    /// </summary>
    private void SyncItems()
    {
        // The gone items are copied with ToList first, because removing from WorkspaceItems while
        // enumerating the Where over it would throw.
        foreach (var gone in WorkspaceItems.Where(i => !_workspaces.Contains(i.Workspace)).ToList())
        {
            WorkspaceItems.Remove(gone);
            // Setting the selection to null also clears the item's IsSelected through
            // OnSelectedItemChanging, so the right pane is not left on a disposed item.
            if (SelectedItem == gone) SelectedItem = null;
            // Unsubscribed before disposal so a status change raised during disposal does not
            // recompute the running flag.
            gone.PropertyChanged -= OnItemPropertyChanged;
            gone.Dispose();
        }

        // After step i the first i+1 items match the first i+1 workspaces. For example, with
        // workspaces [A, B] and items [B, A], at i=0 A is found at 1 and moved to 0, giving [A,
        // B], and at i=1 B is already at 1.
        for (var i = 0; i < _workspaces.Count; i++)
        {
            var index = IndexOfItem(_workspaces[i]);
            if (index < 0)
            {
                // Inserting at i is right because every position before i already matches its
                // workspace.
                var item = new WorkspaceDebugItemViewModel(_workspaces[i], _projectDetection, _appRunner, _sessionService);
                item.PropertyChanged += OnItemPropertyChanged;
                WorkspaceItems.Insert(i, item);
            }
            else if (index != i)
            {
                WorkspaceItems.Move(index, i);
            }
        }

        // Recomputed after every sync, since a removed item may have been the only running one.
        UpdateHasAnyRunningApp();
    }

    /// <summary>
    /// A linear search comparing items by their Workspace reference; -1 means the workspace has no
    /// item yet.
    /// </summary>
    private int IndexOfItem(WorkspaceHostViewModel workspace)
    {
        for (var i = 0; i < WorkspaceItems.Count; i++)
            if (WorkspaceItems[i].Workspace == workspace) return i;
        return -1;
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Status affects the running flag, so other property changes are ignored.
        if (e.PropertyName == nameof(WorkspaceDebugItemViewModel.Status))
            UpdateHasAnyRunningApp();
    }

    private void UpdateHasAnyRunningApp() =>
        HasAnyRunningApp = WorkspaceItems.Any(i => i.Status == ProjectStatus.Running);

    public void Dispose()
    {
        // Detached first so later workspace changes cannot create items after disposal.
        _workspaces.CollectionChanged -= OnWorkspacesChanged;
        foreach (var item in WorkspaceItems)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
            item.Dispose();
        }
    }
}
