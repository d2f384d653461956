/*
 * Builds and runs a project profile per workspace id, streaming output through onOutput; RunAsync
 * also reports listening URLs. Stop and IsRunning use the same id.
 */
namespace PelriZa.Application.Projects;

using PelriZa.Domain.Projects;

public interface IAppRunnerService
{
    Task BuildAsync(string workspaceId, ProjectProfile profile, RunConfiguration config, Action<string> onOutput,
        CancellationToken ct = default);

    Task RunAsync(string workspaceId, ProjectProfile profile, RunConfiguration config, Action<string> onOutput,
        Action<string> onListeningUrl, CancellationToken ct = default);

    Task StopAsync(string workspaceId);
    Task StopAllAsync();
    bool IsRunning(string workspaceId);
}
