/*
 * Recent paths list with pinning: add a path, toggle its pin, and clear only the unpinned entries,
 * so pinned paths survive ClearUnpinnedAsync.
 */
namespace PelriZa.Application.Workspaces;

using System.Collections.Generic;
using System.Threading.Tasks;

public interface IRecentPathsService
{
    Task<IReadOnlyList<RecentPath>> GetAsync(CancellationToken cancellationToken = default);
    Task AddAsync(string path, CancellationToken cancellationToken = default);
    Task TogglePinAsync(string path, CancellationToken cancellationToken = default);
    Task ClearUnpinnedAsync(CancellationToken cancellationToken = default);
}
