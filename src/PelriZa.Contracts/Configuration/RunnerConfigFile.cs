/*
 * Data shapes for a runner configuration document: a list of runner entries, each requiring an id,
 * name and command.
 */
namespace PelriZa.Contracts.Configuration;

public sealed class RunnerConfigFile
{
    public List<RunnerConfigItem> Runners { get; init; } = [];
}

public sealed class RunnerConfigItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Command { get; init; }
    /// <summary>
    /// Empty by default, never null.
    /// </summary>
    public List<string> Args { get; init; } = [];
    public string? Color { get; init; }
    public string? Icon { get; init; }
    public string? Type { get; init; }
}
