namespace PelriZa.Application.Sessions;

using PelriZa.Domain.Workspaces;

public interface ISessionService
{
    /// <summary>
    /// LoadAsync returns a session object and never returns null.
    /// </summary>
    Task<WorkspaceSession> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(WorkspaceSession session, CancellationToken cancellationToken = default);
}
