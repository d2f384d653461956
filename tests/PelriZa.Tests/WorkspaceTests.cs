/*
 * Tests drive WorkspaceService and SessionRepository against the session file at
 * AppPaths.SessionPath, which each test clears with TestAppData.Reset first. The service edits
 * workspaces and saves them there. Fresh service and repository instances then read the file back,
 * so every check on persisted state goes through disk and not through objects held in memory. The
 * tests cover a full edit and reload cycle, rejected edits that must leave the file
 * byte-identical, and recovery from a corrupt primary file through its ".bak" backup.
 */
using PelriZa.Application.Runners;
using PelriZa.Application.Workspaces;
using PelriZa.Domain.Workspaces;
using PelriZa.Infrastructure.Configuration;
using PelriZa.Infrastructure.Persistence;
using PelriZa.Infrastructure.Runners;
using Xunit;

namespace PelriZa.Tests;

public class WorkspaceTests
{
    /// <summary>
    /// Shared empty environment map for requests that need no variables.
    /// </summary>
    private static readonly Dictionary<string, string> NoEnv = [];

    /// <summary>
    /// One ShellDetectionService instance is handed to both the runner catalog and the workspace
    /// service.
    /// </summary>
    private static WorkspaceService NewService()
    {
        var shells = new ShellDetectionService();
        return new WorkspaceService(new RunnerCatalogCompositeService(new RunnerConfigRepository(), shells),
            new SessionRepository(), shells, new WorkspaceFactory(new LayoutGenerator()));
    }

    /// <summary>Layout as text, panels named by their index in <paramref name="ids"/>: "v(h(0,1),2)".</summary>
    private static string Shape(LayoutNode node, IList<string> ids) => node switch
    {
        LeafLayoutNode leaf => ids.IndexOf(leaf.PanelId).ToString(),
        SplitLayoutNode split => $"{split.Orientation[0]}({string.Join(",", split.Children.Select(c => Shape(c, ids)))})",
        _ => "?"
    };

    [Fact]
    public async Task Workspaces_are_edited_and_survive_save_load_and_deleting_the_last_one()
    {
        TestAppData.Reset();
        var root = TestAppData.NewFolder();
        var service = NewService();

        // Two runners of one panel each and two columns, with one environment variable that is
        // checked again after the reload.
        var a = await service.CreateAsync(new CreateWorkspaceRequest("A", root, [new("claude", 1), new("shell-bash", 1)],
            new Dictionary<string, string> { ["K"] = "V" }, "#111111", 2));
        var b = await service.CreateAsync(new CreateWorkspaceRequest("B", root, [new("shell-bash", 1)], NoEnv, null));
        Assert.Equal(["-c", "claude --dangerously-skip-permissions; exec bash"], a.Panels[0].Args); // the agent runs in the default shell
        a = await service.AddPanelAsync(a.Id, "shell-bash");
        var ids = a.Panels.Select(p => p.Id).ToList();
        // Shape writes the first letter of each split's Orientation, so the outer split is
        // vertical and holds a horizontal split of panels 0 and 1, followed by panel 2.
        Assert.Equal("v(h(0,1),2)", Shape(a.Layout, ids));

        // The split panel goes to the end of Panels, so it takes index 3 in ids, and leaf 0
        // becomes v(0,3).
        a = await service.SplitPanelAsync(a.Id, ids[0], "vertical");
        ids.Add(a.Panels[^1].Id);
        Assert.Equal("v(h(v(0,3),1),2)", Shape(a.Layout, ids));
        // Removing panel 1 leaves the h split with one child, which collapses into v(0,3). The
        // removed id stays in ids so the other indexes keep their meaning.
        a = await service.RemovePanelAsync(a.Id, ids[1]);
        Assert.Equal("v(v(0,3),2)", Shape(a.Layout, ids));
        a = await service.UpdateMetadataAsync(a.Id, "A2", "#222222", 2);
        Assert.Equal("v(v(0,3),2)", Shape(a.Layout, ids)); // same column count keeps the custom layout

        // The host view moves and swaps panels and the tab strip reorders; the window saves the session.
        var sessions = new SessionRepository();
        // The `!` relies on the service calls above having written a session.
        var session = (await sessions.LoadAsync())!;
        // Moving panel 2 next to panel 0 and then swapping panels 2 and 3 gives v(h(3,0),2), which
        // is checked after the reload.
        var layout = LayoutNodeOperations.SwapPanels(LayoutNodeOperations.MovePanel(a.Layout, ids[2], ids[0], DropPosition.Left), ids[2], ids[3]);
        // Saving here bypasses the service, so the reload below shows that the service reads
        // whatever the repository stored.
        await sessions.SaveAsync(session with
        {
            Version = session.Version + 1,
            WorkspaceOrder = [b.Id, a.Id],
            Workspaces = [.. session.Workspaces.Select(w => w.Id == a.Id ? w with { Layout = layout } : w)],
            ThemePreference = "Dark"
        });

        var all = await NewService().GetAllAsync();
        var loaded = (await new SessionRepository().LoadAsync())!;
        Assert.Equal([b.Id, a.Id], loaded.WorkspaceOrder);
        // The active workspace stays a, even though WorkspaceOrder now lists b first.
        Assert.Equal(a.Id, loaded.ActiveWorkspaceId);
        var a2 = all.Single(w => w.Id == a.Id);
        Assert.Equal(("A2", "#222222", 2, "V"), (a2.Name, a2.Color, a2.Columns, a2.EnvironmentVariables["K"]));
        // Panel order after the reload still follows creation order minus the removed panel, not
        // the moved layout.
        Assert.Equal([ids[0], ids[2], ids[3]], a2.Panels.Select(p => p.Id));
        Assert.Equal("v(h(3,0),2)", Shape(a2.Layout, ids));

        await service.DeleteAsync(a.Id);
        // Deleting the active workspace makes the remaining one active.
        Assert.Equal(b.Id, (await new SessionRepository().LoadAsync())!.ActiveWorkspaceId);
        await service.DeleteAsync(b.Id);

        // The deletion of the last workspace is stored, and the settings stay with it.
        var empty = (await new SessionRepository().LoadAsync())!;
        Assert.Empty(empty.Workspaces);
        Assert.Empty(empty.WorkspaceOrder);
        Assert.Null(empty.ActiveWorkspaceId);
        Assert.Equal("Dark", empty.ThemePreference);
        Assert.Empty(await NewService().GetAllAsync());
    }

    [Fact]
    public async Task Invalid_workspace_edits_throw_and_leave_the_session_untouched()
    {
        TestAppData.Reset();
        var root = TestAppData.NewFolder();
        var service = NewService();
        var ws = await service.CreateAsync(new CreateWorkspaceRequest("W", root, [new("shell-bash", 1)], NoEnv, null));
        // Raw file text is captured so that any write by a failed call shows up as a difference.
        var before = await File.ReadAllTextAsync(AppPaths.SessionPath);

        // An unknown runner id fails the whole request, including the valid shell runner before
        // it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateAsync(new("X", root, [new("shell-bash", 1), new("nope", 1)], NoEnv, null)));
        // Counts of 5 and 4 give nine panels in total, which is rejected as out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.CreateAsync(new("X", root, [new("shell-bash", 5), new("claude", 4)], NoEnv, null)));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAsync(new("X", Path.Combine(root, "missing"), [new("shell-bash", 1)], NoEnv, null)));
        // A workspace's only panel cannot be removed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RemovePanelAsync(ws.Id, ws.Panels[0].Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SplitPanelAsync(ws.Id, "panel-unknown", "horizontal"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddPanelAsync("ws-unknown", "shell-bash"));

        Assert.Equal(before, await File.ReadAllTextAsync(AppPaths.SessionPath));
    }

    [Fact]
    public async Task Session_file_falls_back_to_its_backup_and_an_unreadable_one_is_never_emptied()
    {
        TestAppData.Reset();
        var repo = new SessionRepository();
        var ws = new WorkspaceDefinition("ws-1", "W", "/tmp", NoEnv, [new("p1", "shell-bash", "bash", [], "/tmp")], new LeafLayoutNode("p1"), null, 3);
        // The second save leaves the version 2 session as the backup, which the corrupt-file case
        // below restores.
        await repo.SaveAsync(new WorkspaceSession(2, "ws-1", ["ws-1"], [ws], "Light"));
        await repo.SaveAsync(new WorkspaceSession(3, "ws-1", ["ws-1"], [ws], "Dark"));

        // A corrupt primary loads the previous save from the backup and is replaced by it.
        await File.WriteAllTextAsync(AppPaths.SessionPath, "{ not json");
        var restored = await new SessionRepository().LoadAsync();
        Assert.Equal((2, "Light"), (restored!.Version, restored.ThemePreference));
        // A second load still returns version 2, so the restored backup was written over the
        // corrupt primary.
        Assert.Equal(2, (await new SessionRepository().LoadAsync())!.Version);

        // An empty session is not written over a file that cannot be read.
        await File.WriteAllTextAsync(AppPaths.SessionPath, "{ not json");
        // With the backup gone, neither file can supply a session.
        File.Delete(AppPaths.SessionPath + ".bak");
        await repo.SaveAsync(new WorkspaceSession(9, null, [], [], null));
        // The empty save is refused, and the unreadable primary keeps its content.
        Assert.Equal("{ not json", await File.ReadAllTextAsync(AppPaths.SessionPath));
        Assert.Null(await repo.LoadAsync());
    }
}
