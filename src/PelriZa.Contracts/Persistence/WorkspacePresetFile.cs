/*
 * Data shapes for saved workspace presets: each holds a required id, name and root path, plus
 * runner references with counts and environment variables.
 */
namespace PelriZa.Contracts.Persistence;

public sealed class WorkspacePresetFile
{
    public List<WorkspacePresetItem> Presets { get; init; } = [];
}

public sealed class WorkspacePresetItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string RootPath { get; init; }
    public string? Color { get; init; }
    public bool IsPinned { get; init; }
    /// <summary>
    /// Holds the default DateTime value unless it is assigned.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public List<WorkspacePresetRunner> Runners { get; init; } = [];
    public Dictionary<string, string> EnvironmentVariables { get; init; } = [];
}

public sealed class WorkspacePresetRunner
{
    public required string RunnerId { get; init; }
    /// <summary>
    /// Defaults to 1 when not set.
    /// </summary>
    public int Count { get; init; } = 1;
}
