/*
 * Data shape for recent paths, each carrying a pin flag that defaults to false.
 */
namespace PelriZa.Contracts.Persistence;

public sealed class RecentPathsFile
{
    public List<RecentPathItem> Paths { get; init; } = [];
}

public sealed class RecentPathItem
{
    public required string Path { get; init; }
    public bool IsPinned { get; init; }
}
