/*
 * Tests the create/edit workspace form's view model against real repositories in the reset
 * app-data folder. LoadedFormAsync builds the form with the runner catalog and with callbacks that
 * record each submitted request and any cancel. It then runs the load command, which has to finish
 * before runners, recent paths or presets are used. Most tests drive commands and properties
 * directly; the last renders CreateWorkspaceView in a headless window and clicks its controls.
 * xUnit creates a new instance for each test, so the submitted list and the cancel flag start
 * empty every time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelriZa.App.Controls;
using PelriZa.App.ViewModels;
using PelriZa.App.Views;
using PelriZa.Application.Runners;
using PelriZa.Application.Workspaces;
using PelriZa.Domain.Workspaces;
using PelriZa.Infrastructure.Configuration;
using PelriZa.Infrastructure.Persistence;
using PelriZa.Infrastructure.Runners;
using Xunit;

namespace PelriZa.Tests;

public class WorkspaceFormTests
{
    /// <summary>
    /// The test and its form share these repositories: entries seeded here appear in the form, and
    /// entries the form saves can be read back here.
    /// </summary>
    private readonly RecentPathsRepository _recent = new();
    private readonly WorkspacePresetRepository _presets = new();
    private readonly List<CreateWorkspaceRequest> _submitted = [];
    private bool _cancelled;

    private async Task<NewWorkspaceDialogViewModel> LoadedFormAsync(WorkspaceDefinition? editing = null)
    {
        var vm = new NewWorkspaceDialogViewModel(
            new RunnerCatalogCompositeService(new RunnerConfigRepository(), new ShellDetectionService()),
            _recent, _presets,
            request => { _submitted.Add(request); return Task.FromResult(true); },
            () => _cancelled = true,
            editing);
        await vm.LoadedCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>
    /// Single fails the test if the catalog lacks this id or lists it twice.
    /// </summary>
    private static RunnerSelectionItemViewModel Runner(NewWorkspaceDialogViewModel vm, string id) =>
        vm.Runners.Single(r => r.RunnerId == id);

    [Fact]
    public async Task Filled_form_submits_the_request_and_keeps_folder_and_preset()
    {
        TestAppData.Reset();
        var folder = TestAppData.NewFolder();
        var vm = await LoadedFormAsync();
        Assert.Contains(vm.SystemRunners, r => r.RunnerId == "shell-bash");

        vm.RootPath = folder;
        // A padded name and two adds of claude: the request must carry the trimmed name, claude
        // with 2 panels and bash with 1.
        vm.Name = "  Api  ";
        vm.SelectColorCommand.Execute("#22C55E");
        vm.Columns = 2;
        vm.AddRunnerCommand.Execute(Runner(vm, "claude"));
        vm.AddRunnerCommand.Execute(Runner(vm, "claude"));
        Runner(vm, "shell-bash").IsSelected = true;
        vm.AddEnvVarCommand.Execute(null);
        vm.EnvironmentVariables[0].Key = "PORT";
        vm.EnvironmentVariables[0].Value = "8080";
        vm.AddEnvVarCommand.Execute(null); // a row left without a key is dropped
        // Capacity counts panels against the limit of eight: 2 claude + 1 bash = 3.
        Assert.Equal("3 / 8", vm.CapacityText);

        await vm.CreateCommand.ExecuteAsync(null);

        var request = Assert.Single(_submitted);
        Assert.Equal(("Api", folder, "#22C55E", 2), (request.Name, request.RootPath, request.Color, request.Columns));
        Assert.Equal([new("claude", 2), new("shell-bash", 1)], request.RequestedRunners);
        Assert.Equal(new Dictionary<string, string> { ["PORT"] = "8080" }, request.EnvironmentVariables);
        // Submitting also puts the folder first in recent paths and saves a preset named after the
        // workspace.
        Assert.Equal(folder, (await new RecentPathsRepository().GetAsync())[0].Path);
        Assert.Equal("Api", Assert.Single(await new WorkspacePresetRepository().GetAllAsync()).Name);
    }

    [Fact]
    public async Task Create_needs_a_name_a_folder_and_one_to_eight_panels()
    {
        TestAppData.Reset();
        var vm = await LoadedFormAsync();
        vm.Name = "Api";
        vm.RootPath = TestAppData.NewFolder();
        Assert.False(vm.CanCreate); // no runner yet

        Runner(vm, "claude").IsSelected = true;
        Assert.True(vm.CreateCommand.CanExecute(null));
        // A whitespace-only name disables Create just as an empty one does.
        vm.Name = " ";
        Assert.False(vm.CreateCommand.CanExecute(null));
        vm.Name = "Api";
        vm.RootPath = "";
        Assert.False(vm.CanCreate);
        vm.RootPath = "/tmp";

        // Adding stops at eight panels; asking for more by hand disables Create.
        for (var i = 0; i < 10; i++)
            vm.AddRunnerCommand.Execute(Runner(vm, "codex"));
        // Claude already counts 1, so the ten codex adds stop when the total reaches 8, with codex
        // at 7. The capacity fraction is then 8 / 8 = 1.0.
        Assert.Equal((8, 1.0), (vm.TotalSelectedRunners, vm.CapacityFraction));
        // Selecting gemini directly goes past the limit, to 9 panels. It is allowed, but Create
        // stays off until gemini is deselected.
        Runner(vm, "gemini").IsSelected = true;
        Assert.False(vm.CanCreate);
        Runner(vm, "gemini").IsSelected = false;
        Assert.True(vm.CanCreate);

        vm.SelectColorCommand.Execute("#EF4444");
        vm.SelectColorCommand.Execute("#EF4444");
        Assert.Null(vm.SelectedColor); // picking the selected colour again clears it

        // Cancel calls the cancel callback and submits nothing.
        vm.CancelCommand.Execute(null);
        Assert.True(_cancelled);
        Assert.Empty(_submitted);
    }

    [Fact]
    public async Task Recent_folders_pick_pin_and_clear_unpinned()
    {
        TestAppData.Reset();
        // drop is added after keep and is listed first, so the most recent path comes first. The
        // display names are the last folder names.
        await _recent.AddAsync("/work/keep");
        await _recent.AddAsync("/work/drop");
        var vm = await LoadedFormAsync();
        Assert.Equal(["drop", "keep"], vm.RecentPaths.Select(p => p.DisplayName));

        vm.SelectRecentPathCommand.Execute("/work/keep");
        Assert.Equal("/work/keep", vm.RootPath);

        // Once pinned, keep survives ClearUnpinned, which removes only drop.
        await vm.TogglePinAsync("/work/keep");
        Assert.True(vm.RecentPaths.Single(p => p.Path == "/work/keep").IsPinned);
        await vm.ClearUnpinnedCommand.ExecuteAsync(null);
        Assert.Equal(["/work/keep"], vm.RecentPaths.Select(p => p.Path));
    }

    [Fact]
    public async Task Preset_opens_into_the_form_and_can_be_pinned_and_deleted()
    {
        TestAppData.Reset();
        // The preset names a runner the catalog does not have.
        await _presets.SaveFromRequestAsync(new CreateWorkspaceRequest("Web", "/src/web",
            [new("codex", 3), new("gone-runner", 1)], new Dictionary<string, string> { ["A"] = "1" }, "#3B82F6"));
        var vm = await LoadedFormAsync();
        var preset = Assert.Single(vm.Presets);
        // The summary shows a known runner by its display name with ×3. The unknown id appears as
        // it stands, with no suffix for a single panel.
        Assert.Equal(("web", "Codex CLI ×3, gone-runner"), (preset.FolderName, preset.AgentsSummary));

        // claude is selected first to show that opening a preset replaces the whole selection.
        Runner(vm, "claude").IsSelected = true;
        vm.OpenPresetCommand.Execute(preset);
        Assert.Equal(("Web", "/src/web", "#3B82F6"), (vm.Name, vm.RootPath, vm.SelectedColor));
        Assert.Equal(3, vm.TotalSelectedRunners); // claude cleared, the unknown runner skipped
        Assert.Equal(3, Runner(vm, "codex").Count);
        Assert.Equal(("A", "1"), (vm.EnvironmentVariables[0].Key, vm.EnvironmentVariables[0].Value));

        // Pinning updates the one listed preset, and deleting it empties the list.
        await vm.TogglePresetPinCommand.ExecuteAsync(preset);
        Assert.True(Assert.Single(vm.Presets).IsPinned);
        await vm.DeletePresetCommand.ExecuteAsync(vm.Presets[0]);
        Assert.Empty(vm.Presets);
    }

    [Fact]
    public async Task Edit_mode_prefills_from_the_workspace_and_submits_the_change_without_a_preset()
    {
        TestAppData.Reset();
        var folder = TestAppData.NewFolder();
        // The edited workspace has two claude panels and one codex panel, all in the same folder.
        PanelDefinition Panel(string id, string runner) => new(id, runner, runner, [], folder);
        var definition = new WorkspaceDefinition("ws1", "Old", folder, new Dictionary<string, string> { ["K"] = "V" },
            [Panel("p1", "claude"), Panel("p2", "claude"), Panel("p3", "codex")], new LeafLayoutNode("p1"), "#A855F7", 4);

        var vm = await LoadedFormAsync(definition);
        Assert.Equal((true, "Edit Workspace", "Save"), (vm.IsEditMode, vm.FormTitle, vm.SubmitButtonText));
        Assert.Equal(("Old", folder, "#A855F7", 4), (vm.Name, vm.RootPath, vm.SelectedColor, vm.Columns));
        // Runner counts are rebuilt by counting the workspace's panels for each runner.
        Assert.Equal((2, 1), (Runner(vm, "claude").Count, Runner(vm, "codex").Count));
        Assert.Equal("K", Assert.Single(vm.EnvironmentVariables).Key);

        vm.Name = "New";
        Runner(vm, "codex").IsSelected = false;
        // In edit mode the request reflects the change, and no preset is saved.
        await vm.CreateCommand.ExecuteAsync(null);

        var request = Assert.Single(_submitted);
        Assert.Equal(("New", 4), (request.Name, request.Columns));
        Assert.Equal([new("claude", 2)], request.RequestedRunners);
        Assert.Empty(await _presets.GetAllAsync());
    }

    [AvaloniaFact]
    public async Task View_taps_runner_tiles_picks_columns_and_opens_presets()
    {
        TestAppData.Reset();
        // The Fluent theme and the app's brushes are added only when the running application has
        // no styles yet, so they are never added twice in one process.
        var app = Avalonia.Application.Current!;
        if (app.Styles.Count == 0)
        {
            app.Styles.Add(new FluentTheme());
            app.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://PelriZa.App/"))
            {
                Source = new Uri("avares://PelriZa.App/Themes/Brushes.axaml")
            });
        }
        await _presets.SaveFromRequestAsync(new CreateWorkspaceRequest("Web", "/src/web", [new("codex", 2)], new Dictionary<string, string>(), null));
        var vm = await LoadedFormAsync();
        var window = new Window { Width = 1400, Height = 1400, Content = new CreateWorkspaceView { DataContext = vm } };
        window.Show();
        // RunJobs lets layout and bindings settle before the visual tree is searched.
        Dispatcher.UIThread.RunJobs();

        void Click(Control control)
        {
            // Presses and releases at the control's centre in window coordinates, then runs
            // pending UI jobs so the view model has changed before the next assertion.
            var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }
        Control Find(Func<Control, bool> match) => window.GetVisualDescendants().OfType<Control>().First(match);

        // Controls are found by their data context: the claude tile is the Border bound to the
        // claude runner item.
        var claudeTile = Find(c => c is Border && c.DataContext == Runner(vm, "claude"));
        Click(claudeTile);
        Click(claudeTile);
        Assert.Equal(2, Runner(vm, "claude").Count);
        Click(Find(c => c is Button { Content: "-" } && c.DataContext == Runner(vm, "claude")));
        Assert.Equal(1, Runner(vm, "claude").Count); // the minus button does not also count as a tap on the tile

        // The option for two columns is the Border whose data context is the number 2.
        Click(Find(c => c is Border && c.DataContext is 2));
        Assert.Equal(2, vm.Columns);

        // Clicking the preset card opens it: the name and codex count come from the preset, and
        // claude goes back to 0.
        Click(Find(c => c is PresetCard));
        Assert.Equal(("Web", 2, 0), (vm.Name, Runner(vm, "codex").Count, Runner(vm, "claude").Count));
    }
}
