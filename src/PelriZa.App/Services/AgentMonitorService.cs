using System.Collections.Concurrent;
using PelriZa.Application.Agents;
using PelriZa.Application.Agents.Patterns;
using PelriZa.Domain.Agents;
using PelriZa.Infrastructure.Terminals;

namespace PelriZa.App.Services;

public sealed class AgentMonitorService : IDisposable
{
    private readonly ConcurrentDictionary<string, AgentTracker> _trackers = new();
    private readonly IReadOnlyList<IAgentOutputPattern> _patterns;
    private readonly Timer _silenceTimer;
    private int _disposedFlag;

    // Throttled global event — fires at most 1x/sec while state changes are flowing.
    // Consumers still see state changes promptly but not one event per token.
    private long _anyStateChangedPending; // 0/1
    private readonly Timer _throttleTimer;

    public event Action<string, AgentState, AgentState>? StateChanged;
    public event Action? AnyStateChanged;

    public AgentMonitorService()
    {
        _patterns =
        [
            new ClaudeOutputPattern(),
            new CopilotOutputPattern()
        ];
        // Both timers fire on thread-pool threads, first after one second and then every second.
        _silenceTimer = new Timer(CheckAllSilence, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        _throttleTimer = new Timer(FlushThrottledEvent, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void RegisterPanel(
        string panelId,
        string workspaceId,
        string workspaceName,
        string runnerName,
        string runnerColor,
        string workspaceColor,
        string agentId)
    {
        // The agent id is matched case-insensitively. When no known pattern matches, the generic
        // pattern is used.
        var pattern = _patterns.FirstOrDefault(p => string.Equals(p.AgentId, agentId, StringComparison.OrdinalIgnoreCase))
                      ?? new GenericAgentOutputPattern();

        var analyzer = new AgentOutputAnalyzer(pattern);

        // Compute panel index: count of existing panels in same workspace with same runner
        int panelIndex = 1 + _trackers.Values.Count(t =>
            t.WorkspaceId == workspaceId && string.Equals(t.RunnerName, runnerName, StringComparison.OrdinalIgnoreCase) && t.PanelId != panelId);

        var tracker = new AgentTracker(panelId, workspaceId, workspaceName, runnerName, runnerColor, workspaceColor, analyzer, panelIndex);

        Action<AgentState, AgentState> handler = (oldState, newState) =>
        {
            // Runs on whatever thread fed the analyzer or ran the timer, so StateChanged
            // subscribers must marshal to the UI thread themselves.
            tracker.StateChangedAt = DateTimeOffset.UtcNow;
            StateChanged?.Invoke(panelId, oldState, newState);
            // Defer AnyStateChanged via throttle — collapses bursts
            SignalStateChanged();
        };
        analyzer.StateChanged += handler;
        tracker.StateChangedHandler = handler;

        // When re-registering an existing panel, detach the old analyzer's handler so it
        // can no longer mutate state after the analyzer has been replaced.
        if (_trackers.TryGetValue(panelId, out var oldTracker) && oldTracker.StateChangedHandler is not null)
        {
            oldTracker.Analyzer.StateChanged -= oldTracker.StateChangedHandler;
        }

        // Replaces any earlier tracker for this panel id. The new analyzer starts fresh, so the
        // previous state is not carried over.
        _trackers[panelId] = tracker;
        // Registration and removal raise AnyStateChanged right away on the caller's thread instead
        // of through the throttle.
        AnyStateChanged?.Invoke();
    }

    /// <summary>Updates the shell PID for an already-registered panel (set after terminal starts).</summary>
    public void SetShellPid(string panelId, int? shellPid)
    {
        if (_trackers.TryGetValue(panelId, out var tracker))
            tracker.ShellPid = shellPid;
    }

    public void UnregisterPanel(string panelId)
    {
        if (_trackers.TryRemove(panelId, out _))
            AnyStateChanged?.Invoke();
    }

    public void ProcessOutput(string panelId, string data)
    {
        if (_trackers.TryGetValue(panelId, out var tracker))
            tracker.Analyzer.ProcessChunk(data);
    }

    /// <summary>Returns a snapshot of all tracked activities, safe to call from any thread.</summary>
    public IReadOnlyList<AgentActivity> GetAllActivities()
    {
        var list = new List<AgentActivity>();
        foreach (var t in _trackers.Values)
        {
            list.Add(new AgentActivity(
                t.PanelId,
                t.WorkspaceId,
                t.WorkspaceName,
                t.RunnerName,
                t.RunnerColor,
                t.WorkspaceColor,
                t.Analyzer.CurrentState,
                t.StartedAt,
                t.StateChangedAt,
                t.PanelIndex));
        }

        return list;
    }

    public bool HasAnyAttentionNeeded()
    {
        foreach (var tracker in _trackers.Values)
        {
            var state = tracker.Analyzer.CurrentState;
            // Only a pending prompt counts as needing attention. An empty monitor returns false.
            if (state is AgentState.WaitingForInput)
                return true;
        }

        return false;
    }

    private void SignalStateChanged()
    {
        // Sets a flag instead of raising the event, so many analyzer transitions between ticks
        // collapse into a single AnyStateChanged.
        Interlocked.Exchange(ref _anyStateChangedPending, 1);
    }

    private void FlushThrottledEvent(object? state)
    {
        // Timer callbacks can still be in flight after Dispose returns. The flag keeps those late
        // ticks from raising events.
        if (Volatile.Read(ref _disposedFlag) != 0) return;
        // Reading and clearing the flag in one step means a signal that arrives during the flush
        // is kept for the next tick and never lost. A burst of any size results in one event per
        // second.
        if (Interlocked.Exchange(ref _anyStateChangedPending, 0) != 0)
        {
            AnyStateChanged?.Invoke();
        }
    }

    private void CheckAllSilence(object? state)
    {
        if (Volatile.Read(ref _disposedFlag) != 0) return;

        // Collect panels that have a known shell PID
        var pidPanels = new List<(int Pid, AgentTracker Tracker)>();
        foreach (var tracker in _trackers.Values)
        {
            if (tracker.ShellPid is { } pid)
                pidPanels.Add((pid, tracker));
        }

        // Batch-query all shell PIDs in a single call
        if (pidPanels.Count > 0)
        {
            try
            {
                // One scan per tick covers every known shell PID. A PID missing from the result is
                // reported as Unknown rather than skipped.
                var states = ProcessTreeScanner.HasChildProcessesBatch(pidPanels.Select(p => p.Pid).ToList());
                foreach (var (pid, tracker) in pidPanels)
                {
                    var processState = states.TryGetValue(pid, out var s) ? s : ProcessTreeState.Unknown;
                    tracker.Analyzer.NotifyProcessState(processState);
                }
            }
            catch
            {
                // Any failure → report an unknown process state for every panel
                foreach (var (_, tracker) in pidPanels)
                    tracker.Analyzer.NotifyProcessState(ProcessTreeState.Unknown);
            }
        }

        // Runs after the process states are pushed, so silence checks see this tick's process
        // information. Panels without a shell PID are still checked.
        foreach (var tracker in _trackers.Values)
            tracker.Analyzer.CheckSilence();
    }

    public void Dispose()
    {
        // Only the first call disposes. Later calls return at once.
        if (Interlocked.Exchange(ref _disposedFlag, 1) != 0) return;
        _silenceTimer.Dispose();
        _throttleTimer.Dispose();
        _trackers.Clear();
    }

    private sealed record AgentTracker(
        string PanelId,
        string WorkspaceId,
        string WorkspaceName,
        string RunnerName,
        string RunnerColor,
        string WorkspaceColor,
        AgentOutputAnalyzer Analyzer,
        int PanelIndex)
    {
        public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset StateChangedAt { get; set; } = DateTimeOffset.UtcNow;
        public Action<AgentState, AgentState>? StateChangedHandler { get; set; }
        public int? ShellPid { get; set; }
    }
}
