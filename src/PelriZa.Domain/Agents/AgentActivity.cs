namespace PelriZa.Domain.Agents;

/// <summary>
/// A snapshot of one monitored panel: where it lives, which runner it shows, its state and when
/// tracking and the current state began. PanelIndex numbers panels of the same runner within a
/// workspace from 1.
/// </summary>
public sealed record AgentActivity(
    string PanelId,
    string WorkspaceId,
    string WorkspaceName,
    string RunnerName,
    string RunnerColor,
    string WorkspaceColor,
    AgentState State,
    DateTimeOffset StartedAt,
    DateTimeOffset StateChangedAt,
    int PanelIndex);
