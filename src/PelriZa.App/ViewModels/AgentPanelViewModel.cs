/*
 * Keeps a list of agent panel view models in step with AgentMonitorService and groups them by
 * workspace for display. Each AnyStateChanged event posts Refresh to the UI thread. Refresh
 * removes, updates and adds items by PanelId, recomputes the summary flags, picks a default
 * selection and then calls RebuildGroups. RebuildGroups orders workspaces by the optional order
 * callback and reconciles the group collections in place, so existing view model objects are
 * reused. A five-second DispatcherTimer refreshes elapsed text between events, and Dispose stops
 * it and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.App.Services;
using PelriZa.Domain.Agents;

namespace PelriZa.App.ViewModels;

public sealed partial class AgentPanelViewModel : ObservableObject, IDisposable
{
    private readonly AgentMonitorService _monitor;
    private readonly Action<string, string>? _navigateToWorkspace;
    private readonly Func<IReadOnlyList<string>>? _getWorkspaceOrder;
    private readonly DispatcherTimer _elapsedTimer;

    [ObservableProperty]
    private bool _hasAnyAttentionNeeded;

    [ObservableProperty]
    private bool _hasItems;

    [ObservableProperty]
    private bool _isExpanded = true;

    public ObservableCollection<AgentItemViewModel> Items { get; } = [];
    public ObservableCollection<AgentWorkspaceGroupViewModel> Groups { get; } = [];

    [ObservableProperty]
    private AgentItemViewModel? _selectedItem;

    /// <summary>
    /// Moves the IsSelected flag from the old selection to the new one, so item views can highlight
    /// themselves without comparing against SelectedItem.
    /// </summary>
    partial void OnSelectedItemChanging(AgentItemViewModel? oldValue, AgentItemViewModel? newValue)
    {
        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
            newValue.IsSelected = true;
    }

    public AgentPanelViewModel(AgentMonitorService monitor, Func<IReadOnlyList<string>>? getWorkspaceOrder = null, Action<string, string>? navigateToWorkspace = null)
    {
        _monitor = monitor;
        _getWorkspaceOrder = getWorkspaceOrder;
        _navigateToWorkspace = navigateToWorkspace;
        _monitor.AnyStateChanged += OnAnyStateChanged;

        _elapsedTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5),
        };
        _elapsedTimer.Tick += (_, _) => RefreshElapsedTimes();
        _elapsedTimer.Start();
    }

    private void OnAnyStateChanged()
    {
        // Refresh changes collections that are bound to the UI, so it is queued on the Avalonia UI
        // thread rather than run inside the event handler.
        Dispatcher.UIThread.Post(Refresh);
    }

    public void Refresh()
    {
        var activities = _monitor.GetAllActivities();
        // If two activities share a PanelId, the later one wins here.
        var activeMap = new Dictionary<string, AgentActivity>();
        foreach (var a in activities)
            activeMap[a.PanelId] = a;

        // Remove items no longer present
        var removedSelected = false;
        // The loop runs backwards so that RemoveAt does not shift the positions of items still to
        // be checked.
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            if (!activeMap.ContainsKey(Items[i].PanelId))
            {
                if (ReferenceEquals(Items[i], SelectedItem))
                    removedSelected = true;
                Items.RemoveAt(i);
            }
        }

        // The selection is cleared so it never points at a removed item. The check further down
        // then falls back to the first remaining item.
        if (removedSelected)
            SelectedItem = null;

        // Update existing / add new
        var existing = new HashSet<string>();
        foreach (var item in Items)
        {
            existing.Add(item.PanelId);
            if (activeMap.TryGetValue(item.PanelId, out var activity))
                item.UpdateFrom(activity);
        }

        foreach (var activity in activities)
        {
            if (!existing.Contains(activity.PanelId))
            {
                var vm = new AgentItemViewModel(
                    activity.PanelId, activity.WorkspaceId, activity.WorkspaceName,
                    activity.RunnerName, activity.RunnerColor, activity.WorkspaceColor);
                vm.UpdateFrom(activity);
                Items.Add(vm);
            }
        }

        HasAnyAttentionNeeded = _monitor.HasAnyAttentionNeeded();
        HasItems = Items.Count > 0;

        // Select the first item when nothing is selected
        if (SelectedItem is null && Items.Count > 0)
            SelectedItem = Items[0];

        RebuildGroups();
    }

    private void RebuildGroups()
    {
        // Workspaces missing from the order get int.MaxValue and sort last. OrderBy is stable, so
        // among themselves they keep the order in which they first appear in Items.
        var order = _getWorkspaceOrder?.Invoke();
        var orderIndex = new Dictionary<string, int>();
        if (order is not null)
        {
            for (var i = 0; i < order.Count; i++)
                orderIndex[order[i]] = i;
        }

        var sorted = Items
            .GroupBy(item => item.WorkspaceId)
            .OrderBy(g => orderIndex.TryGetValue(g.Key, out var idx) ? idx : int.MaxValue)
            .ToList();

        var existingGroups = new Dictionary<string, AgentWorkspaceGroupViewModel>();
        foreach (var g in Groups)
            existingGroups[g.WorkspaceId] = g;

        var desired = new List<AgentWorkspaceGroupViewModel>();
        foreach (var group in sorted)
        {
            // Group view models are reused by WorkspaceId so that SyncCollection can match them by
            // reference and move them instead of replacing them.
            if (!existingGroups.TryGetValue(group.Key, out var groupVm))
            {
                var first = group.First();
                groupVm = new AgentWorkspaceGroupViewModel(group.Key, first.WorkspaceName, first.WorkspaceColor);
            }
            else
            {
                var first = group.First();
                groupVm.WorkspaceName = first.WorkspaceName;
                groupVm.WorkspaceColor = first.WorkspaceColor;
            }

            var sortedItems = group.OrderBy(item => item.PanelLabel).ToList();
            SyncCollection(groupVm.Items, sortedItems);
            desired.Add(groupVm);
        }

        SyncCollection(Groups, desired);
    }

    /// <summary>
    /// Makes target hold the same references as source, in the same order, by removing, moving and
    /// inserting. Example: with target [A,B,C] and source [C,A], B is removed to give [A,C]. At
    /// index 0, C is found at index 1 and moved, giving [C,A]. Index 1 then already matches.
    /// </summary>
    private static void SyncCollection<T>(ObservableCollection<T> target, IList<T> source) where T : class
    {
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!source.Contains(target[i]))
                target.RemoveAt(i);
        }

        for (var i = 0; i < source.Count; i++)
        {
            if (i < target.Count && ReferenceEquals(target[i], source[i]))
                continue;

            var existingIdx = -1;
            // The search starts at i because the positions before i already match source.
            for (var j = i; j < target.Count; j++)
            {
                if (ReferenceEquals(target[j], source[i]))
                {
                    existingIdx = j;
                    break;
                }
            }

            if (existingIdx >= 0)
                target.Move(existingIdx, i);
            else
                target.Insert(i, source[i]);
        }

        // This trims whatever remains past the length of source.
        while (target.Count > source.Count)
            target.RemoveAt(target.Count - 1);
    }

    /// <summary>
    /// Called by the five-second timer, so elapsed text can lag by up to one interval.
    /// </summary>
    private void RefreshElapsedTimes()
    {
        foreach (var item in Items)
            item.RefreshElapsed();
    }

    public void ToggleExpanded()
    {
        IsExpanded = !IsExpanded;
    }

    public void NavigateToAgent(string workspaceId, string panelId)
    {
        // Does nothing when no navigation callback was supplied.
        _navigateToWorkspace?.Invoke(workspaceId, panelId);
    }

    /// <summary>
    /// Unsubscribing here lets the monitor stop calling into this instance. Stopping the timer ends
    /// the periodic refreshes.
    /// </summary>
    public void Dispose()
    {
        _elapsedTimer.Stop();
        _monitor.AnyStateChanged -= OnAnyStateChanged;
    }
}

public sealed partial class AgentWorkspaceGroupViewModel : ObservableObject
{
    [ObservableProperty]
    private string _workspaceName;

    [ObservableProperty]
    private string _workspaceColor;

    /// <summary>
    /// Key used by RebuildGroups to find and reuse this group across refreshes.
    /// </summary>
    public string WorkspaceId { get; }
    public ObservableCollection<AgentItemViewModel> Items { get; } = [];

    public AgentWorkspaceGroupViewModel(string workspaceId, string workspaceName, string workspaceColor)
    {
        WorkspaceId = workspaceId;
        _workspaceName = workspaceName;
        _workspaceColor = workspaceColor;
    }
}
