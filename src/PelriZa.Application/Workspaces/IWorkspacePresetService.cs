/*
 * Saved workspace presets: create one from a workspace creation request, list all, pin or unpin
 * one by id, or delete one by id.
 */
namespace PelriZa.Application.Workspaces;

using System.Collections.Generic;
using System.Threading.Tasks;

public interface IWorkspacePresetService
{
    Task<IReadOnlyList<WorkspacePreset>> GetAllAsync(CancellationToken cancellationToken = default);
    Task SaveFromRequestAsync(CreateWorkspaceRequest request, CancellationToken cancellationToken = default);
    Task TogglePinAsync(string presetId, CancellationToken cancellationToken = default);
    Task DeleteAsync(string presetId, CancellationToken cancellationToken = default);
}
