namespace PelriZa.Domain.Runners;

/// <summary>
/// A runner is whatever process the panel launches — an AI agent or a
/// plain interactive shell. The <see cref="Type"/> tells the two apart.
/// </summary>
public sealed record RunnerDefinition(
    string Id,
    string Name,
    string Command,
    IReadOnlyList<string> Args,
    string? Color,
    string? Icon,
    RunnerType Type = RunnerType.AiAgent);
