namespace PelriZa.Domain.Runners;

/// <summary>
/// Kinds of runner; the zero-valued default is AiAgent.
/// </summary>
public enum RunnerType
{
    AiAgent,
    System,
    Custom
}
