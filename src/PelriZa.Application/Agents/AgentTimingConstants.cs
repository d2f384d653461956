/*
 * Thresholds for the output analyzer: silence times before Idle or WaitingForInput, and character
 * counts for Active, ending a wait and clearing stale prompts.
 */
namespace PelriZa.Application.Agents;

public static class AgentTimingConstants
{
    public static readonly TimeSpan IdleThreshold = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan WaitingThreshold = TimeSpan.FromSeconds(5);
    public const int MinActiveChars = 50;
    public const int MinExitWaitingChars = 300;
    public const int MinClearPromptChars = 500;
    public static readonly TimeSpan PromptGracePeriod = TimeSpan.FromSeconds(3);
}
