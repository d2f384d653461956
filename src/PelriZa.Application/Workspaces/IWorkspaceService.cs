namespace PelriZa.Application.Workspaces;

using PelriZa.Domain.Workspaces;

/// <summary>
/// Workspace operations keyed by id. The operations throw InvalidOperationException when the
/// workspace or the panel is not found. The orientation value is passed through as a plain string, with no
/// validation visible in this contract. DefaultShellId is the shell used for new panels.
/// </summary>
public interface IWorkspaceService
{
    string? DefaultShellId { get; set; }

    Task<WorkspaceDefinition> CreateAsync(CreateWorkspaceRequest request, CancellationToken cancellationToken = default);
    Task<WorkspaceDefinition> UpdateAsync(string workspaceId, CreateWorkspaceRequest request, CancellationToken cancellationToken = default);
    Task<WorkspaceDefinition> UpdateMetadataAsync(string workspaceId, string name, string? color, int columns, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkspaceDefinition>> GetAllAsync(CancellationToken cancellationToken = default);
    Task DeleteAsync(string workspaceId, CancellationToken cancellationToken = default);
    Task<WorkspaceDefinition> AddPanelAsync(string workspaceId, string runnerId, CancellationToken cancellationToken = default);
    Task<WorkspaceDefinition> RemovePanelAsync(string workspaceId, string panelId, CancellationToken cancellationToken = default);
    Task<WorkspaceDefinition> SplitPanelAsync(string workspaceId, string sourcePanelId, string orientation, CancellationToken cancellationToken = default);
}
