namespace PelriZa.Contracts.Persistence;

/// <summary>
/// Saved workspace: its folder, environment, panels and layout tree.
/// </summary>
public sealed class WorkspaceFileItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string RootPath { get; init; }
    public string? Color { get; init; }
    public int Columns { get; init; } = 3;
    public Dictionary<string, string> EnvironmentVariables { get; init; } = [];
    public List<PanelFileItem> Panels { get; init; } = [];
    public required LayoutFileNode Layout { get; init; }
}
