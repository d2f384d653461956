namespace PelriZa.Application.Sessions;

using PelriZa.Domain.Workspaces;

public interface ISessionService
{
    /// <summary>
    /// LoadAsync returns null when no usable session is stored.
    /// </summary>
    Task<WorkspaceSession?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(WorkspaceSession session, CancellationToken cancellationToken = default);
}
