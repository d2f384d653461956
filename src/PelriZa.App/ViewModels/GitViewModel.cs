using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.App.Services;
using PelriZa.Application.Git;

namespace PelriZa.App.ViewModels;

/// <summary>
/// The git screen: one item per open workspace, in the workspaces' order, and the selected one.
/// </summary>
public sealed partial class GitViewModel : ObservableObject, IDisposable
{
    private readonly IGitService _gitService;
    private readonly ObservableCollection<WorkspaceHostViewModel> _workspaces;
    private readonly GitInfoCache _infoCache;
    private readonly IDisposable _infoSubscription;

    public ObservableCollection<GitWorkspaceItemViewModel> WorkspaceItems { get; } = [];

    [ObservableProperty]
    private GitWorkspaceItemViewModel? _selectedItem;

    partial void OnSelectedItemChanging(GitWorkspaceItemViewModel? oldValue, GitWorkspaceItemViewModel? newValue)
    {
        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
            newValue.IsSelected = true;
    }

    public GitViewModel(IGitService gitService, ObservableCollection<WorkspaceHostViewModel> workspaces)
    {
        _gitService = gitService;
        _workspaces = workspaces;
        SyncItems();
        _workspaces.CollectionChanged += OnWorkspacesChanged;

        // The cache re-reads the selected workspace's folder every 30 seconds.
        _infoCache = new GitInfoCache(gitService);
        _infoCache.SetActiveRootPathProvider(() => SelectedItem?.RootPath);
        _infoSubscription = _infoCache.Subscribe(OnGitInfoRefreshed);
        _infoCache.Start();
    }

    private void OnWorkspacesChanged(object? sender, NotifyCollectionChangedEventArgs e) => SyncItems();

    /// <summary>
    /// Matches items to workspaces by id, whatever the change was: items whose workspace is gone
    /// are removed and disposed, new workspaces get an item, and the order follows the workspaces.
    /// </summary>
    private void SyncItems()
    {
        for (var i = WorkspaceItems.Count - 1; i >= 0; i--)
        {
            var item = WorkspaceItems[i];
            if (_workspaces.Any(w => w.Id == item.WorkspaceId))
                continue;
            if (SelectedItem == item)
                SelectedItem = null;
            WorkspaceItems.RemoveAt(i);
            item.Dispose();
        }

        for (var i = 0; i < _workspaces.Count; i++)
        {
            var ws = _workspaces[i];
            var index = WorkspaceItems.Select(x => x.WorkspaceId).ToList().IndexOf(ws.Id);
            if (index < 0)
                WorkspaceItems.Insert(i, new GitWorkspaceItemViewModel(ws.Id, ws.Name, ws.Definition.RootPath, _gitService));
            else if (index != i)
                WorkspaceItems.Move(index, i);
        }
    }

    /// <summary>
    /// Reads a workspace again only when the cache's totals differ from what its item shows, so
    /// an unchanged diff stays on screen.
    /// </summary>
    private void OnGitInfoRefreshed(string rootPath, GitInfoSnapshot? snapshot)
    {
        if (snapshot is null)
            return;
        foreach (var item in WorkspaceItems.Where(x => !x.IsLoading && string.Equals(x.RootPath, rootPath, StringComparison.OrdinalIgnoreCase)))
        {
            var files = item.FileListItems.OfType<GitFileChangeViewModel>().ToList();
            if (snapshot.IsGitRepo != item.IsGitRepo || snapshot.Branch != item.CurrentBranch
                || snapshot.ChangeCount != files.Count
                || snapshot.TotalInsertions != files.Sum(f => f.Insertions)
                || snapshot.TotalDeletions != files.Sum(f => f.Deletions))
                item.RefreshCommand.Execute(null);
        }
    }

    public void Dispose()
    {
        _workspaces.CollectionChanged -= OnWorkspacesChanged;
        _infoSubscription.Dispose();
        _infoCache.Dispose();
        SelectedItem = null;
        foreach (var item in WorkspaceItems)
            item.Dispose();
        WorkspaceItems.Clear();
    }
}
