namespace PelriZa.Domain.Workspaces;

/// <summary>
/// Holds the workspace panel cap as a compile-time constant, eight.
/// </summary>
public static class WorkspaceLimits
{
    public const int MaxPanels = 8;
}
