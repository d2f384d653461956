/*
 * Checks that recent paths and workspace presets persist through the app-data folder. Every read
 * after a write uses a new repository instance, so each value checked must come from storage and
 * not from an earlier instance's memory. Both tests start from a reset app-data folder.
 */
using PelriZa.Application.Workspaces;
using PelriZa.Infrastructure.Persistence;
using Xunit;

namespace PelriZa.Tests;

public class RecentAndPresetTests
{
    [Fact]
    public async Task Recent_paths_keep_pins_and_the_five_newest_across_instances()
    {
        TestAppData.Reset();
        var repo = new RecentPathsRepository();
        await repo.AddAsync("/p/pinned");
        await repo.TogglePinAsync("/p/pinned");
        // Six unpinned adds leave only the five newest (b to f) beside the pin, so "/p/a" falls
        // off.
        foreach (var name in new[] { "a", "b", "c", "d", "e", "f" })
            await repo.AddAsync("/p/" + name);
        // "/P/B" matches "/p/b" despite the case, replaces it and moves to the top. That gives
        // pinned, B, f, e, d, c.
        await repo.AddAsync("/P/B"); // a reopened path moves to the top, whatever its case

        var read = await new RecentPathsRepository().GetAsync();
        Assert.Equal([new("/p/pinned", true), new("/P/B", false), new("/p/f", false), new("/p/e", false), new("/p/d", false), new("/p/c", false)], read);

        // Clearing keeps pinned paths.
        await new RecentPathsRepository().ClearUnpinnedAsync();
        Assert.Equal([new RecentPath("/p/pinned", true)], await new RecentPathsRepository().GetAsync());
    }

    [Fact]
    public async Task Presets_are_saved_from_requests_pinned_and_deleted_across_instances()
    {
        TestAppData.Reset();
        var repo = new WorkspacePresetRepository();
        await repo.SaveFromRequestAsync(new("Api", "/src/api", [new("claude", 2)], new Dictionary<string, string> { ["K"] = "1" }, "#111111"));
        await repo.SaveFromRequestAsync(new("Web", "/src/web", [new("shell-bash", 1)], new Dictionary<string, string>(), null));
        // "API" in "/SRC/api" matches the first preset by name and folder, ignoring case. It
        // replaces that preset with its own runners, variables and color.
        await repo.SaveFromRequestAsync(new("API", "/SRC/api", [new("codex", 1), new("claude", 1)], new Dictionary<string, string> { ["K"] = "2" }, "#222222"));

        var saved = await new WorkspacePresetRepository().GetAllAsync();
        Assert.Equal(["API", "Web"], saved.Select(p => p.Name)); // the same name and folder replaced the older one
        // Index 1 is the Web preset, as the name assertion just above shows.
        var web = saved[1];
        await new WorkspacePresetRepository().TogglePinAsync(web.Id);

        var pinned = await new WorkspacePresetRepository().GetAllAsync();
        Assert.Equal(web.Id, pinned.Single(p => p.IsPinned).Id);
        var api = pinned.Single(p => !p.IsPinned);
        Assert.Equal(("#222222", "2"), (api.Color, api.EnvironmentVariables["K"]));
        // The runners keep the order of the request that saved them.
        Assert.Equal([new RequestedRunnerCount("codex", 1), new("claude", 1)], api.Runners);

        await new WorkspacePresetRepository().DeleteAsync(api.Id);
        Assert.Equal([web.Id], (await new WorkspacePresetRepository().GetAllAsync()).Select(p => p.Id));
    }
}
