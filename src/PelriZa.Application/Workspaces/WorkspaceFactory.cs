/*
 * Builds a workspace definition from a create request. Each requested runner is looked up in the
 * supplied catalog and expanded into Count panels with fresh ids, all using the request's root
 * path as working directory. The panel ids then go to the layout generator with the request's
 * column count. AI-agent runners may have their command wrapped through a default shell.
 */
using PelriZa.Domain.Runners;
using PelriZa.Domain.Workspaces;

namespace PelriZa.Application.Workspaces;

public sealed class WorkspaceFactory(ILayoutGenerator layoutGenerator)
{
    public LayoutNode GenerateLayout(IReadOnlyList<string> panelIds, int columns = 3) =>
        layoutGenerator.Generate(panelIds, columns);

    /// <summary>
    /// The generated id is "ws-" followed by a GUID in N format, which is 32 hex digits without
    /// hyphens.
    /// </summary>
    public WorkspaceDefinition Create(
        CreateWorkspaceRequest request,
        IReadOnlyList<RunnerDefinition> runners,
        RunnerDefinition? defaultShell = null)
            => Create($"ws-{Guid.NewGuid():N}", request, runners, defaultShell);

    public WorkspaceDefinition Create(
        string workspaceId,
        CreateWorkspaceRequest request,
        IReadOnlyList<RunnerDefinition> runners,
        RunnerDefinition? defaultShell = null)
    {
        var panels = new List<PanelDefinition>();

        foreach (var requested in request.RequestedRunners)
        {
            // The lookup matches Id exactly and takes the first catalog entry on duplicates. An
            // unknown id throws before any workspace is returned.
            var runner = runners.FirstOrDefault(a => a.Id == requested.RunnerId)
                ?? throw new InvalidOperationException($"Runner '{requested.RunnerId}' not found in catalog.");

            // A Count of zero or less adds no panels for that runner.
            for (var i = 0; i < requested.Count; i++)
            {
                var (command, args) = ResolveCommandAndArgs(runner, defaultShell);
                panels.Add(new PanelDefinition(
                    Id: $"panel-{Guid.NewGuid():N}",
                    RunnerId: runner.Id,
                    Command: command,
                    Args: args,
                    WorkingDirectory: request.RootPath));
            }
        }

        var ids = panels.Select(p => p.Id).ToList();
        var layout = layoutGenerator.Generate(ids, request.Columns);
        // Columns is stored as requested, even when the layout was built with a clamped value.
        return new WorkspaceDefinition(workspaceId, request.Name, request.RootPath, request.EnvironmentVariables, panels, layout, request.Color, request.Columns);
    }

    /// <summary>
    /// When a default shell is supplied and the runner is an AiAgent, the resulting command line is wrapped through the shell
    /// (<see cref="ShellInvocation.WrapToolCommand"/>) so inline environment-variable syntax in the user's command resolves.
    /// Shell runners (the user picked cmd/powershell/zsh/... explicitly) are launched as-is.
    /// </summary>
    public static (string Command, IReadOnlyList<string> Args) ResolveCommandAndArgs(RunnerDefinition runner, RunnerDefinition? defaultShell)
    {
        // Wrapping needs both an AI-agent runner and a default shell; without a shell, agents also
        // launch with their catalog command and args.
        if (runner.Type != RunnerType.AiAgent || defaultShell is null)
        {
            return (runner.Command, runner.Args);
        }

        var wrapped = ShellInvocation.WrapToolCommand(defaultShell.Id, defaultShell.Command, runner.Command, runner.Args);
        return (wrapped.Command, wrapped.Args);
    }
}
