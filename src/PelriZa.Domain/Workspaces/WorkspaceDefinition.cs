namespace PelriZa.Domain.Workspaces;

/// <summary>
/// A workspace: a folder, its environment variables, its panels and how they are laid out.
/// </summary>
public sealed record WorkspaceDefinition(
    string Id,
    string Name,
    string RootPath,
    IReadOnlyDictionary<string, string> EnvironmentVariables,
    IReadOnlyList<PanelDefinition> Panels,
    LayoutNode Layout,
    string? Color,
    int Columns);
