/*
 * Runs one terminal host per panel id, each created by the injected factory and kept in a
 * concurrent map. Starting a panel first stops and disposes any host already held under that id.
 * It then wires the host's output and exit events to the caller's callbacks and launches the
 * command at 120×40 with a 30-second limit. Write, resize and pid lookups act on the panel's host
 * and do nothing, or return null, when there is none. Stopping a panel, a workspace or the whole
 * service removes the hosts and logs stop or dispose failures instead of throwing.
 */
using System.Collections.Concurrent;
using PelriZa.Application.Logging;
using PelriZa.Domain.Workspaces;
using PelriZa.Domain.Terminals;
using PelriZa.Infrastructure.Terminals;

namespace PelriZa.App.Services;

public sealed class TerminalRuntimeService(ITerminalHostFactory factory) : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, ITerminalHost> _hosts = new();

    public async Task StartPanelAsync(PanelDefinition panel, WorkspaceDefinition workspace, Action<string> onOutput, Action<int> onExited, CancellationToken ct = default)
    {
        AppLog.Debug($"[Runtime] StartPanel panelId={panel.Id} cmd={panel.Command} cwd={panel.WorkingDirectory}");

        // Restarting a panel replaces its host; errors while stopping or disposing the old host
        // are logged, so the new start still goes ahead.
        if (_hosts.TryRemove(panel.Id, out var existingHost))
        {
            AppLog.Debug($"[Runtime] Stopping existing host for panelId=" + panel.Id);
            try { await existingHost.StopAsync(ct); }
            catch (Exception ex) { AppLog.Warning(ex, "Failed to stop existing terminal " + panel.Id); }
            try { await existingHost.DisposeAsync(); }
            catch (Exception ex) { AppLog.Warning(ex, "Failed to dispose existing terminal " + panel.Id); }
        }

        var host = factory.Create();
        // Registered before StartAsync, so writes, resizes and StopPanelAsync can reach the host
        // while it is still starting.
        _hosts[panel.Id] = host;
        // Handlers are attached before the start, so output and exit events from launch onward
        // reach the callbacks.
        host.OutputReceived += (_, data) => onOutput(data);
        host.Exited += (_, code) =>
        {
            AppLog.Debug($"[Runtime] Process exited panelId={panel.Id} code={code}");
            onExited(code);
        };
        var request = new TerminalLaunchRequest(
            workspace.Id,
            panel.Id,
            panel.Command,
            panel.Args,
            panel.WorkingDirectory,
            workspace.EnvironmentVariables,
            Columns: 120,
            Rows: 40);
        // The linked source cancels the start when the caller cancels or after 30 seconds,
        // whichever comes first; exceptions from StartAsync are not caught here.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));
        await host.StartAsync(request, timeoutCts.Token);
        AppLog.Debug($"[Runtime] StartPanel done panelId={panel.Id} shellPid={host.ShellProcessId}");
    }

    /// <summary>
    /// Input for a panel id with no host is dropped without notice.
    /// </summary>
    public async Task WriteAsync(string panelId, string input, CancellationToken ct = default)
    {
        if (_hosts.TryGetValue(panelId, out var host))
            await host.WriteAsync(input, ct);
    }

    public async Task ResizeAsync(string panelId, int columns, int rows, CancellationToken ct = default)
    {
        if (_hosts.TryGetValue(panelId, out var host))
            await host.ResizeAsync(columns, rows, ct);
    }

    /// <summary>
    /// Null when the panel has no host; otherwise the value the host reports.
    /// </summary>
    public int? GetShellPid(string panelId)
    {
        return _hosts.TryGetValue(panelId, out var host) ? host.ShellProcessId : null;
    }

    public async Task StopPanelAsync(string panelId, CancellationToken ct = default)
    {
        AppLog.Debug($"[Runtime] StopPanel panelId={panelId}");
        // TryRemove takes the host out of the map before it is stopped, so a second call for the
        // same id finds nothing and only logs.
        if (_hosts.TryRemove(panelId, out var host))
        {
            try { await host.StopAsync(ct); }
            catch (Exception ex) { AppLog.Warning(ex, "Failed to stop terminal " + panelId); }
            try { await host.DisposeAsync(); }
            catch (Exception ex) { AppLog.Warning(ex, "Failed to dispose terminal " + panelId); }
        }
        else
        {
            AppLog.Debug($"[Runtime] StopPanel panelId={panelId} — no host found (already stopped?)");
        }
    }

    public async Task StopWorkspaceAsync(WorkspaceDefinition workspace, CancellationToken ct = default)
    {
        AppLog.Debug($"[Runtime] StopWorkspace wsId={workspace.Id} panels={workspace.Panels.Count}");
        // Panels stop one at a time in the workspace's order; a panel with no host only logs.
        foreach (var panel in workspace.Panels)
            await StopPanelAsync(panel.Id, ct);
    }

    /// <summary>
    /// Stops and disposes each host in turn without a cancellation token, logging any failure, and
    /// then empties the map.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        AppLog.Debug($"[Runtime] DisposeAsync hosts={_hosts.Count}");
        foreach (var kvp in _hosts)
        {
            try { await kvp.Value.StopAsync(); }
            catch (Exception ex) { AppLog.Warning(ex, "Failed to stop terminal " + kvp.Key + " during dispose"); }
            try { await kvp.Value.DisposeAsync(); }
            catch (Exception ex) { AppLog.Warning(ex, "Failed to dispose terminal " + kvp.Key + " during dispose"); }
        }
        _hosts.Clear();
    }
}
