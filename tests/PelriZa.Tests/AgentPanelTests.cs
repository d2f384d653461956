/*
 * Checks that the agent monitor and the agent panel view model follow live terminal panels started
 * through the terminal runtime. StartAsync builds a one-panel workspace and registers that panel
 * with the monitor. It then starts the panel with its output piped into ProcessOutput, and passes
 * the shell PID on so the monitor can read both the output and the process tree. WaitUntil polls
 * conditions that change as background output arrives. The last test instead drives the whole
 * signed-in main window, using helpers from the other test classes.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;
using PelriZa.Application.Workspaces;
using PelriZa.Domain.Agents;
using PelriZa.Domain.Runners;
using PelriZa.Domain.Workspaces;
using PelriZa.Infrastructure.Terminals;
using Xunit;

namespace PelriZa.Tests;

public class AgentPanelTests
{
    /// <summary>
    /// Plain bash with rc and profile files skipped. It is the runner of the shell test and is also
    /// passed to WorkspaceFactory.Create as its separate runner argument.
    /// </summary>
    private static readonly RunnerDefinition Bash = new("shell-bash", "Bash", "bash", ["--norc", "--noprofile"], "#888888", null, RunnerType.System);

    // Starts the workspace's panel as the main window does: register, start with output fed to the
    // monitor, then hand over the shell PID.
    private static async Task<PanelDefinition> StartAsync(TerminalRuntimeService runtime, AgentMonitorService monitor, RunnerDefinition runner, string dir)
    {
        // The request asks for one panel of the given runner, so ws.Panels[0] below is that
        // runner's panel.
        var ws = new WorkspaceFactory(new LayoutGenerator()).Create(
            new CreateWorkspaceRequest("Demo", dir, [new RequestedRunnerCount(runner.Id, 1)], new Dictionary<string, string>(), "#3B82F6"),
            [runner, Bash], Bash);
        var panel = ws.Panels[0];
        // The null-forgiving colours hold here because both runner definitions give a colour and
        // the request gives the workspace one.
        monitor.RegisterPanel(panel.Id, ws.Id, ws.Name, runner.Name, runner.Color!, ws.Color!, runner.Id);
        await runtime.StartPanelAsync(panel, ws, data => monitor.ProcessOutput(panel.Id, data), _ => { });
        // The shell PID can only be read once StartPanelAsync has returned.
        monitor.SetShellPid(panel.Id, runtime.GetShellPid(panel.Id));
        return panel;
    }

    /// <summary>
    /// Checks every 100 ms until done or the time runs out, then asserts done once more, so a
    /// timeout fails the test. With 5 seconds that is about 50 checks.
    /// </summary>
    private static async Task WaitUntil(Func<bool> done, int seconds)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.Elapsed < TimeSpan.FromSeconds(seconds))
            await Task.Delay(100);
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task Agent_is_listed_under_its_workspace_working_then_waiting()
    {
        var dir = TestAppData.NewFolder();
        var script = Path.Combine(dir, "agent.sh");
        File.WriteAllText(script, """
            for i in 1 2 3; do echo "Reading the project files and planning the requested change, step $i"; sleep 0.3; done
            echo "Do you want to apply these edits? (y/n)"
            read answer
            """);
        var agent = new RunnerDefinition("my-agent", "Agent", "bash", [script], "#22C55E", null, RunnerType.AiAgent);
        using var monitor = new AgentMonitorService();
        var statuses = new List<TerminalStatus>();
        // The list is locked on both the writes here and the final read, since state events come
        // as output is processed.
        monitor.StateChanged += (_, _, state) => { lock (statuses) statuses.Add(TerminalStatusExtensions.FromAgentState(state)); };
        // The two delegates return nothing and do nothing; this test reads only the items and
        // groups.
        using var vm = new AgentPanelViewModel(monitor, () => [], (_, _) => { });
        await using var runtime = new TerminalRuntimeService(new ConPtyTerminalHostFactory());

        await StartAsync(runtime, monitor, agent, dir);

        // Working shows while the three step lines are still arriving.
        await WaitUntil(() => vm.Items.Count == 1 && vm.Items[0].StatusText == "Working", 5);
        Assert.True(vm.HasItems);
        Assert.Equal("Demo", vm.Groups.Single().WorkspaceName);
        Assert.Same(vm.Items[0], vm.Groups[0].Items.Single());
        // After the question line no output follows, and the item turns to Waiting within 10
        // seconds.
        await WaitUntil(() => vm.Items[0].StatusText == "Waiting", 10);
        Assert.True(vm.HasAnyAttentionNeeded);
        // Elapsed time shows as whole seconds, for example "2s".
        Assert.Matches(@"^\d+s$", vm.Items[0].ElapsedText);
        // Exactly two changes are recorded, so the three output lines raised Working only once.
        lock (statuses) Assert.Equal([TerminalStatus.Working, TerminalStatus.Waiting], statuses);
    }

    [AvaloniaFact]
    public async Task Shell_with_a_running_child_is_working_then_idle_when_it_ends()
    {
        using var monitor = new AgentMonitorService();
        await using var runtime = new TerminalRuntimeService(new ConPtyTerminalHostFactory());
        var panel = await StartAsync(runtime, monitor, Bash, TestAppData.NewFolder());
        // Re-reads the single activity on each call, so each WaitUntil sees the current state.
        AgentState State() => monitor.GetAllActivities().Single().State;

        // The fresh shell has no child process, so it settles on Idle.
        await WaitUntil(() => State() == AgentState.Idle, 5);
        // The sleep child makes the shell busy for about 3 seconds: Active must appear within 3
        // seconds, and Idle within 6 more.
        await runtime.WriteAsync(panel.Id, "sleep 3\n");
        await WaitUntil(() => State() == AgentState.Active, 3);
        await WaitUntil(() => State() == AgentState.Idle, 6);

        // A PID that no longer runs is left out, which the monitor reads as Unknown.
        using var ended = Process.Start("true")!;
        // Waiting for exit makes sure this PID no longer names a running process when the scan
        // runs.
        ended.WaitForExit();
        var pid = runtime.GetShellPid(panel.Id)!.Value;
        // The batch scan returns a dictionary keyed by PID, holding only the PIDs it found.
        var states = ProcessTreeScanner.HasChildProcessesBatch([pid, ended.Id]);
        Assert.Equal(ProcessTreeState.NoChildren, states[pid]);
        Assert.False(states.ContainsKey(ended.Id));
    }

    [AvaloniaFact]
    public async Task Clicking_an_agent_switches_to_its_workspace_and_focuses_its_panel()
    {
        TestAppData.Reset();
        using var provider = SignInTests.StartProvider("curl -s -L -o /dev/null");
        var (window, vm) = WorkspaceFlowTests.SignedIn();
        var (api, _) = await WorkspaceFlowTests.CreateAsync(vm, "Api", 1);
        await WorkspaceFlowTests.CreateAsync(vm, "Web", 1);
        string? focused = null;
        vm.FocusPanelRequested += id => focused = id;
        // Starts from another mode so the assertion can see NavigateToAgent switch back to
        // Workspaces.
        vm.CurrentMode = SidebarMode.Git;
        var panelId = api.PanelsById.Keys.Single();
        // Items come from the monitor in the background; WaitFor pumps UI jobs until the Api panel
        // is listed.
        AppStartTests.WaitFor(() => vm.AgentPanelViewModel.Items.Any(i => i.PanelId == panelId));

        var item = vm.AgentPanelViewModel.Items.Single(i => i.PanelId == panelId);
        vm.AgentPanelViewModel.NavigateToAgent(item.WorkspaceId, item.PanelId);
        // One tuple assertion checks the active workspace, the sidebar mode and the focused panel
        // id together.
        Assert.Equal((api, SidebarMode.Workspaces, panelId), (vm.ActiveWorkspace, vm.CurrentMode, focused));
        window.Close();
        // Closing is asynchronous on the UI thread, so the test waits until the window is hidden.
        AppStartTests.WaitFor(() => !window.IsVisible);
    }
}
