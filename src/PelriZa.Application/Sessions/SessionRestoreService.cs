using PelriZa.Domain.Workspaces;

namespace PelriZa.Application.Sessions;

/// <summary>
/// Loads the last-saved session for restore on welcome shell entry. Same storage as
/// <see cref="ISessionService.LoadAsync"/>; alias exists for callers that need a restore-specific entry point.
/// </summary>
public sealed class SessionRestoreService
{
    private readonly ISessionService _sessionService;

    /// <summary>
    /// Holds no state of its own beyond the session service, so restore and normal load always read
    /// the same storage.
    /// </summary>
    public SessionRestoreService(ISessionService sessionService) => _sessionService = sessionService;

    /// <summary>
    /// Passes straight through to the session service, so the result is whatever it loaded; callers
    /// must handle a null session.
    /// </summary>
    public Task<WorkspaceSession?> LoadForRestoreAsync(CancellationToken cancellationToken = default) =>
        _sessionService.LoadAsync(cancellationToken);
}
