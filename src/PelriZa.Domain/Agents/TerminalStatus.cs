/*
 * Maps agent states onto terminal statuses and combines many statuses into one by taking the
 * member declared last.
 */
using System.Collections.Generic;

namespace PelriZa.Domain.Agents;

/// <summary>
/// Member order matters, because Aggregate compares the underlying values, so reordering changes
/// its results.
/// </summary>
public enum TerminalStatus
{
    NotStarted,
    Idle,
    Working,
    Waiting,
    Error
}

public static class TerminalStatusExtensions
{
    public static TerminalStatus FromAgentState(AgentState state)
    {
        return state switch
        {
            AgentState.Active => TerminalStatus.Working,
            AgentState.Idle => TerminalStatus.Idle,
            AgentState.WaitingForInput => TerminalStatus.Waiting,
            AgentState.Error => TerminalStatus.Error,
            _ => TerminalStatus.NotStarted
        };
    }

    public static TerminalStatus Aggregate(this IEnumerable<TerminalStatus> statuses)
    {
        var result = TerminalStatus.NotStarted;
        foreach (var status in statuses)
        {
            // For example, {Idle, Working} yields Working, any Error wins, and an empty sequence
            // stays NotStarted.
            if (status > result)
            {
                result = status;
            }
        }

        return result;
    }
}
