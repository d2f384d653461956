/*
 * Holds the display state of one monitored agent panel and fills it from the agent activity
 * records passed to it. UpdateFrom copies the state, workspace name, panel label and state-change
 * time, then turns the state into a status label, a colour and an attention flag. RefreshElapsed
 * rebuilds the "time in this state" text from the stored timestamp, so a caller can call it on a
 * timer between updates.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.Domain.Agents;

namespace PelriZa.App.ViewModels;

public sealed partial class AgentItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _workspaceName;

    [ObservableProperty]
    private string _runnerName;

    [ObservableProperty]
    private string _runnerColor;

    [ObservableProperty]
    private string _workspaceColor;

    [ObservableProperty]
    private string _panelLabel = "";

    [ObservableProperty]
    private AgentState _state;

    [ObservableProperty]
    private string _statusText = "Unknown";

    [ObservableProperty]
    private string _statusColor = "#9CA3AF";

    [ObservableProperty]
    private bool _needsAttention;

    [ObservableProperty]
    private string _elapsedText = "";

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Time the current state began. It starts at construction time and is replaced by each
    /// UpdateFrom, and RefreshElapsed measures from it.
    /// </summary>
    private DateTimeOffset _stateChangedAt = DateTimeOffset.UtcNow;

    public string PanelId { get; }
    public string WorkspaceId { get; }

    public AgentItemViewModel(string panelId, string workspaceId, string workspaceName,
        string runnerName, string runnerColor, string workspaceColor)
    {
        PanelId = panelId;
        WorkspaceId = workspaceId;
        _workspaceName = workspaceName;
        _runnerName = runnerName;
        _runnerColor = runnerColor;
        _workspaceColor = workspaceColor;
    }

    /// <summary>
    /// The switch below gives WaitingForInput and Error the attention flag. Any state it does not
    /// list shows as "Starting" in grey.
    /// </summary>
    public void UpdateFrom(AgentActivity activity)
    {
        State = activity.State;
        WorkspaceName = activity.WorkspaceName;
        _stateChangedAt = activity.StateChangedAt;
        PanelLabel = $"#{activity.PanelIndex}";

        // This runs after _stateChangedAt is replaced, so the elapsed text counts from the new
        // state's start.
        RefreshElapsed();

        (StatusText, StatusColor, NeedsAttention) = activity.State switch
        {
            AgentState.Active => ("Working", "#22C55E", false),
            AgentState.Idle => ("Idle", "#9CA3AF", false),
            AgentState.WaitingForInput => ("Waiting", "#EAB308", true),
            AgentState.Error => ("Error", "#EF4444", true),
            _ => ("Starting", "#9CA3AF", false),
        };
    }

    public void RefreshElapsed()
    {
        ElapsedText = FormatDuration(DateTimeOffset.UtcNow - _stateChangedAt);
    }

    private static string FormatDuration(TimeSpan ts)
    {
        // For 3,900 seconds this gives "1h 5m" and for 90 seconds it gives "1m". A zero or
        // negative span, such as a timestamp slightly in the future, still shows "1s" because of
        // the Math.Max.
        if (ts.TotalHours >= 1)
            return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1)
            return $"{(int)ts.TotalMinutes}m";
        return $"{Math.Max(ts.Seconds, 1)}s";
    }
}
