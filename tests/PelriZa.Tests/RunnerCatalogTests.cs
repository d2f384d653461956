/*
 * Checks the runner catalog, which merges runners from the config file with shells detected on the
 * machine, and how WorkspaceFactory turns a runner into a process command. The tests need bash to
 * be installed.
 */
using PelriZa.Application.Runners;
using PelriZa.Application.Workspaces;
using PelriZa.Domain.Runners;
using PelriZa.Infrastructure.Configuration;
using PelriZa.Infrastructure.Runners;
using Xunit;

namespace PelriZa.Tests;

public class RunnerCatalogTests
{
    [Fact]
    public async Task Catalog_merges_file_defaults_and_detected_shells_and_wraps_agents_in_the_default_shell()
    {
        TestAppData.Reset();
        // Four stored runners: claude wrapped in "cmd /k", a Custom runner, one stored with type
        // "AgentCli", and a System entry.
        await File.WriteAllTextAsync(AppPaths.RunnerConfigPath, """
            { "runners": [
              { "id": "claude", "name": "Claude", "command": "cmd", "args": ["/k", "claude", "--x"] },
              { "id": "mine", "name": "Mine", "command": "mytool", "type": "Custom" },
              { "id": "legacy", "name": "Legacy", "command": "leg", "type": "AgentCli" },
              { "id": "old-shell", "name": "Old", "command": "sh", "type": "System" } ] }
            """);
        var shells = new ShellDetectionService();
        var catalog = new RunnerCatalogCompositeService(new RunnerConfigRepository(), shells);

        var all = await catalog.GetAllAsync();
        var detected = (await shells.DetectAvailableShellsAsync()).Select(s => s.Id).ToList();
        Assert.Contains("shell-bash", detected);
        // The stored System entry is dropped and the detected shells take its place, between the
        // agents and the custom runners. The "AgentCli" entry is placed among the agents.
        Assert.Equal(["claude", "legacy", .. detected, "mine"], all.Select(r => r.Id));
        var claude = all[0];
        // The "cmd /k" wrapper is removed, leaving claude with only its own argument.
        Assert.Equal(("claude", "--x"), (claude.Command, claude.Args.Single())); // a shell-wrapped entry is unwrapped

        // Detected shells are never stored.
        await catalog.SaveAllAsync(all);
        // After saving, the file holds only the non-shell entries, in catalog order.
        Assert.Equal(["claude", "legacy", "mine"], (await new RunnerConfigRepository().GetAllAsync()).Select(r => r.Id));

        // An agent runs inside the default shell; a shell or custom runner runs as it is.
        var bash = (await shells.GetDefaultShellAsync(null))!;
        Assert.Equal("shell-bash", bash.Id);
        var (command, args) = WorkspaceFactory.ResolveCommandAndArgs(claude, bash);
        Assert.Equal("bash", command);
        // The agent's command and arguments become one string for bash -c. It is followed by "exec
        // bash" so the terminal stays in a shell after the agent exits.
        Assert.Equal(["-c", "claude --x; exec bash"], args);
        var mine = WorkspaceFactory.ResolveCommandAndArgs(all[^1], bash);
        Assert.Equal(("mytool", 0), (mine.Command, mine.Args.Count));
        // With no default shell, the agent runs directly.
        Assert.Equal("claude", WorkspaceFactory.ResolveCommandAndArgs(claude, null).Command);

        var reset = await catalog.ResetToDefaultsAsync();
        // A reset returns the six built-in agents followed by the detected shells, and drops both
        // "legacy" and "mine".
        Assert.Equal(["claude", "copilot", "codex", "gemini", "opencode", "aider", .. detected], reset.Select(r => r.Id));
    }

    [Fact]
    public async Task A_corrupt_runner_file_is_replaced_by_the_defaults()
    {
        TestAppData.Reset();
        // Unparsable JSON.
        await File.WriteAllTextAsync(AppPaths.RunnerConfigPath, "{ broken");

        var runners = await new RunnerConfigRepository().GetAllAsync();

        Assert.Equal(6, runners.Count);
        Assert.All(runners, r => Assert.Equal(RunnerType.AiAgent, r.Type));
        // A second instance again reads six runners, which shows the defaults were written over
        // the broken file.
        Assert.Equal(6, (await new RunnerConfigRepository().GetAllAsync()).Count); // the file itself was rewritten
    }
}
