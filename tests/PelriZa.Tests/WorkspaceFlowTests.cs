/*
 * Drives workspace tabs through the real main window and view model. Each test resets app data,
 * signs in against SignInTests.StartProvider, and creates workspaces of bash panels in fresh
 * folders. It then checks the view model, the visual tree, the saved repositories and the live
 * shell processes. ShellsIn counts shells by reading /proc for direct children of the test process
 * whose current directory is a workspace folder. Every test ends by closing its window and waiting
 * for it to hide, and most also wait for the folder's shells to exit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using PelriZa.App.ViewModels;
using PelriZa.App.Views;
using PelriZa.Domain.Workspaces;
using PelriZa.Infrastructure.Persistence;
using Xunit;
using static PelriZa.Tests.AppStartTests;

namespace PelriZa.Tests;

/// <summary>
/// Workspace tabs through the App's own composition, signed in at the stand-in provider, with bash
/// panels whose running shells are found by their working folder.
/// </summary>
public class WorkspaceFlowTests
{
    /// <summary>
    /// Starts the app and waits for loading and the auth check. Login runs only when no saved
    /// sign-in was restored, as when a test opens a second window after the first signed in.
    /// </summary>
    internal static (MainWindow, MainWindowViewModel) SignedIn()
    {
        var (window, vm) = StartApp();
        WaitFor(() => !vm.IsAppLoading && !vm.IsCheckingAuth);
        if (!vm.IsAuthenticated)
        {
            vm.LoginCommand.Execute(null);
            WaitFor(() => vm.IsAuthenticated);
        }
        return (window, vm);
    }

    /// <summary>The program's own shells (not what they run while starting) working in a folder.</summary>
    private static int[] ShellsIn(string folder) => Directory.GetDirectories("/proc").Select(p =>
    {
        // In /proc/<pid>/stat the command name sits in parentheses and may itself contain spaces
        // or parentheses, so parsing starts two characters after the last ')'. The fields that
        // follow are state and then parent pid, so index 1 is the parent. For example, '4321
        // (bash) S 1000 ...' gives 'S 1000 ...' and parent 1000.
        try
        {
            var stat = File.ReadAllText(p + "/stat");
            var parent = int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
            // A process counts only if its parent is this test process and its cwd link points at
            // the folder. That leaves out whatever the shells start; the pid comes from the
            // directory name.
            return parent == Environment.ProcessId && new DirectoryInfo(p + "/cwd").LinkTarget == folder ? int.Parse(Path.GetFileName(p)) : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }).Where(pid => pid > 0).Order().ToArray();

    /// <summary>Fills the form the window has open (create or edit) and submits it.</summary>
    private static async Task SubmitAsync(MainWindowViewModel vm, string name, int bashPanels, int columns, string? folder = null)
    {
        // Works on whichever form is open, create or edit, and waits for the runners to load
        // before touching them.
        var form = vm.CreateFormViewModel!;
        WaitFor(() => form.Runners.Count > 0);
        form.Name = name;
        // A null folder keeps the form's current path, which is how edits leave the root folder
        // alone.
        form.RootPath = folder ?? form.RootPath;
        form.Columns = columns;
        // Only the bash runner's count is set; other runners keep the counts the form already had.
        form.Runners.Single(r => r.RunnerId == "shell-bash").Count = bashPanels;
        await form.CreateCommand.ExecuteAsync(null);
    }

    internal static async Task<(WorkspaceHostViewModel, string)> CreateAsync(MainWindowViewModel vm, string name, int bashPanels)
    {
        var folder = TestAppData.NewFolder();
        vm.CreateWorkspaceCommand.Execute(null);
        await SubmitAsync(vm, name, bashPanels, 2, folder);
        // Returns only once the expected number of shells run in the new folder, so callers can
        // take ShellsIn as the starting set.
        WaitFor(() => ShellsIn(folder).Length == bashPanels);
        return (vm.Workspaces.Single(w => w.Name == name), folder);
    }

    /// <summary>Presses the tab's close button and answers the close dialog.</summary>
    private static void CloseTab(MainWindow window, MainWindowViewModel vm, WorkspaceHostViewModel workspace, string answer)
    {
        // The close button is the one bound to this workspace whose content is '×'. Single fails
        // if that button is missing or doubled.
        var close = window.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext == workspace && "×".Equals(b.Content));
        close.Command!.Execute(close.CommandParameter);
        // The command opens an owned dialog. The answer button is matched by its text, 'Sleep' or
        // 'Delete' here, and clicked as a routed event.
        WaitFor(() => window.OwnedWindows.Count > 0);
        window.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().Single(b => answer.Equals(b.Content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waiting until the delete command is no longer running lets a Delete answer finish before
        // the caller checks.
        WaitFor(() => !vm.DeleteWorkspaceCommand.IsRunning);
    }

    /// <summary>
    /// The host area can hold several host views; the one shown is the only visible one.
    /// </summary>
    private static WorkspaceHostView ShownView(MainWindow window) =>
        window.FindControl<Grid>("WorkspaceHostArea")!.Children.OfType<WorkspaceHostView>().Single(v => v.IsVisible);

    [AvaloniaFact]
    public async Task Create_opens_a_running_tab_and_edit_keeps_panels_unless_runners_change()
    {
        TestAppData.Reset();
        using var provider = SignInTests.StartProvider("curl -s -L -o /dev/null");
        var (window, vm) = SignedIn();
        var preview = window.FindControl<Border>("NewWorkspacePreviewTab")!;

        vm.CreateWorkspaceCommand.Execute(null);
        Assert.True(preview.IsVisible);
        // A folder that does not exist is refused: the form stays open, and neither remembers it.
        await SubmitAsync(vm, "Api", 2, 2, "/no-such-folder-" + Guid.NewGuid());
        Assert.True(vm.IsCreatingWorkspace && vm.Workspaces.Count == 0);
        Assert.Empty(await new RecentPathsRepository().GetAsync());
        Assert.Empty(await new WorkspacePresetRepository().GetAllAsync());
        // A real folder succeeds: one workspace becomes active, and both the preview tab and
        // create mode end.
        await SubmitAsync(vm, "Api", 2, 2, TestAppData.NewFolder());
        var ws = Assert.Single(vm.Workspaces);
        var folder = ws.Definition.RootPath;
        Assert.Same(ws, vm.ActiveWorkspace);
        Assert.False(preview.IsVisible || vm.IsCreatingWorkspace);
        // Waits for two shells before recording their pids, so the edits below can be checked
        // against these same processes.
        WaitFor(() => ws.IsStarted && ShellsIn(folder).Length == 2);
        var shells = ShellsIn(folder);
        var panels = ws.PanelsById.Values.ToList();

        // Name, colour and columns: same panels and shells, a view built for the new layout.
        var view = ShownView(window);
        await vm.EditWorkspaceCommand.ExecuteAsync(ws.Id);
        Assert.False(preview.IsVisible);
        await SubmitAsync(vm, "Web", 2, 1);
        // With one column, the two panels are split vertically.
        Assert.Equal(("Web", "vertical"), (ws.Name, ((SplitLayoutNode)ws.Layout).Orientation));
        Assert.Equal(panels, ws.PanelsById.Values);
        Assert.NotSame(view, ShownView(window));
        Assert.Equal(shells, ShellsIn(folder));

        // Other runners: new panels and shells.
        await vm.EditWorkspaceCommand.ExecuteAsync(ws.Id);
        await SubmitAsync(vm, "Web", 3, 1);
        // Three bash panels instead of two changes the runners, so every panel object is new and
        // none of the old shells survives.
        Assert.Empty(ws.PanelsById.Values.Intersect(panels));
        WaitFor(() => ShellsIn(folder).Length == 3 && !ShellsIn(folder).Intersect(shells).Any());

        // Reload restarts the same panels.
        shells = ShellsIn(folder);
        var ids = ws.PanelsById.Keys.Order().ToList();
        // Reload keeps the panel ids but starts new shells, so the ids stay equal while the pids
        // change.
        await vm.ReloadWorkspaceCommand.ExecuteAsync(ws.Id);
        Assert.Equal(ids, ws.PanelsById.Keys.Order());
        WaitFor(() => ShellsIn(folder).Length == 3 && !ShellsIn(folder).Intersect(shells).Any());

        window.Close();
        // Closing the window must stop every shell in the folder.
        WaitFor(() => !window.IsVisible && ShellsIn(folder).Length == 0);
    }

    [AvaloniaFact]
    public async Task The_last_panel_keeps_its_shell_and_added_panels_show_the_saved_layout()
    {
        TestAppData.Reset();
        using var provider = SignInTests.StartProvider("curl -s -L -o /dev/null");
        var (window, vm) = SignedIn();
        var (ws, folder) = await CreateAsync(vm, "Api", 1);
        var shells = ShellsIn(folder);

        // Removing the only panel throws, and its shell keeps running with the same pid.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vm.RemovePanelAsync(ws.PanelsById.Keys.Single()));
        Assert.Equal(shells, ShellsIn(folder));

        // Three more in two columns: the view is the saved two-by-two grid, so sizes dragged in
        // its rows are saved into that grid.
        for (var i = 0; i < 3; i++)
            await vm.AddPanelAsync("shell-bash");
        WaitFor(() => ShellsIn(folder).Length == 4);
        var view = ShownView(window);
        // The first child of LayoutContainer is the root grid. Its rows 0 and 2 are given star
        // heights 3 and 1.
        var root = (Grid)view.FindControl<Grid>("LayoutContainer")!.Children[0];
        root.RowDefinitions[0].Height = new GridLength(3, GridUnitType.Star);
        root.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
        // The stars are saved as fractions on the root split: 3 / (3 + 1) = 0.75 and 1 / 4 = 0.25.
        view.PersistLayoutSizes();
        Assert.Equal([0.75, 0.25], ((SplitLayoutNode)ws.Definition.Layout).Sizes);
        window.Close();
        WaitFor(() => !window.IsVisible && ShellsIn(folder).Length == 0);
    }

    [AvaloniaFact]
    public async Task Sleep_stops_and_keeps_a_tab_and_delete_removes_it_down_to_the_last()
    {
        TestAppData.Reset();
        using var provider = SignInTests.StartProvider("curl -s -L -o /dev/null");
        var (window, vm) = SignedIn();
        var (api, apiFolder) = await CreateAsync(vm, "Api", 1);
        var (web, webFolder) = await CreateAsync(vm, "Web", 1);

        // Sleep keeps the tab in its place and stops its shell.
        CloseTab(window, vm, api, "Sleep");
        Assert.Equal([api, web], vm.Workspaces);
        Assert.False(api.IsStarted);
        WaitFor(() => ShellsIn(apiFolder).Length == 0);

        // Deleting the active tab moves to the sleeping one, which wakes; the deleted one stays stopped.
        CloseTab(window, vm, web, "Delete");
        Assert.Equal([api], vm.Workspaces);
        Assert.Same(api, vm.ActiveWorkspace);
        // The woken tab gets a new shell, and the deleted Web folder has none.
        WaitFor(() => ShellsIn(apiFolder).Length == 1);
        Assert.Empty(ShellsIn(webFolder));

        CloseTab(window, vm, api, "Delete");
        Assert.Empty(vm.Workspaces);
        WaitFor(() => ShellsIn(apiFolder).Length == 0);
        // Deleting the last tab also saves a session with no workspaces.
        Assert.Empty((await new SessionRepository().LoadAsync())!.Workspaces);
        window.Close();
        WaitFor(() => !window.IsVisible);
    }

    [AvaloniaFact]
    public async Task Order_active_tab_and_layouts_return_after_a_restart()
    {
        TestAppData.Reset();
        using var provider = SignInTests.StartProvider("curl -s -L -o /dev/null");
        var (window, vm) = SignedIn();
        var (api, _) = await CreateAsync(vm, "Api", 2);
        var (web, _) = await CreateAsync(vm, "Web", 1);

        // A tab dragged right past its own middle, short of its neighbour's, keeps its place.
        var tabs = window.FindControl<ItemsControl>("WorkspaceTabsControl")!;
        var apiTab = ((ContentPresenter)tabs.ContainerFromIndex(0)!).Child!;
        var webTab = ((ContentPresenter)tabs.ContainerFromIndex(1)!).Child!;
        // The drag starts at (12, 18) in the Api tab and ends a quarter of the way into the Web
        // tab. Mouse down, move and up are raised on the window, so this is a real drag that ends
        // short of Web's middle.
        var from = apiTab.TranslatePoint(new Point(12, 18), window)!.Value;
        var to = webTab.TranslatePoint(new Point(webTab.Bounds.Width / 4, 18), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        Assert.Equal([api, web], vm.Workspaces);

        // The order is then set directly: Web first, Api active, and Api's first two panels
        // swapped.
        vm.MoveWorkspace(1, 0);
        vm.ActiveWorkspace = api;
        var ids = api.PanelsById.Keys.ToList();
        api.SwapPanelPositions(ids[0], ids[1]);
        window.Close();
        WaitFor(() => !window.IsVisible);

        // A second SignedIn starts a new app from the saved session, which must restore the order,
        // the active tab and the swapped layout.
        var (secondWindow, second) = SignedIn();
        Assert.Equal(["Web", "Api"], second.Workspaces.Select(w => w.Name));
        Assert.Equal("Api", second.ActiveWorkspace?.Name);
        var layout = (SplitLayoutNode)second.ActiveWorkspace!.Layout;
        Assert.Equal([ids[1], ids[0]], layout.Children.Cast<LeafLayoutNode>().Select(l => l.PanelId));
        // The restored active workspace must start its panels.
        WaitFor(() => second.ActiveWorkspace.IsStarted);
        secondWindow.Close();
        WaitFor(() => !secondWindow.IsVisible);
    }
}
