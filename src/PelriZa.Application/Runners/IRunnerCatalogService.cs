/*
 * Runner definitions handled as a whole list: get all, save all, or reset to defaults, where the
 * reset returns the resulting list.
 */
using PelriZa.Domain.Runners;

namespace PelriZa.Application.Runners;

public interface IRunnerCatalogService
{
    Task<IReadOnlyList<RunnerDefinition>> GetAllAsync(CancellationToken cancellationToken = default);
    Task SaveAllAsync(IReadOnlyList<RunnerDefinition> runners, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RunnerDefinition>> ResetToDefaultsAsync(CancellationToken cancellationToken = default);
}
