using PelriZa.Domain.Runners;

namespace PelriZa.Application.Runners;

public interface IShellDetectionService
{
    Task<IReadOnlyList<RunnerDefinition>> DetectAvailableShellsAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns null when no shell matches the given id; a null id picks the platform's default shell.
    /// </summary>
    Task<RunnerDefinition?> GetDefaultShellAsync(string? shellId, CancellationToken ct = default);
}
