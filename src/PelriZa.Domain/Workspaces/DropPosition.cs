namespace PelriZa.Domain.Workspaces;

/// <summary>
/// Where a dropped item lands relative to its target: the center or one edge.
/// </summary>
public enum DropPosition
{
    Center,
    Left,
    Right,
    Top,
    Bottom
}
