/*
 * Data shapes for a persisted layout: panel entries binding a runner id to a command and
 * directory, and a node tree.
 */
namespace PelriZa.Contracts.Persistence;

public sealed class PanelFileItem
{
    public required string Id { get; init; }
    public required string RunnerId { get; init; }
    public required string Command { get; init; }
    public required string WorkingDirectory { get; init; }
    public List<string> Args { get; init; } = [];
}

public sealed class LayoutFileNode
{
    public required string Type { get; init; }
    public string? Orientation { get; init; }
    public string? PanelId { get; init; }
    /// <summary>
    /// Nodes nest recursively through this list, which defaults to empty.
    /// </summary>
    public List<LayoutFileNode> Children { get; init; } = [];
    public List<double> Sizes { get; init; } = [];
}
