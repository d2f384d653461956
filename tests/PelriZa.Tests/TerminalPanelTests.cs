/*
 * Checks terminal panels and workspace layout in headless Avalonia. The first test types into
 * panel views over live bash shells and decodes the scripts queued for each page. The other tests
 * show a WorkspaceHostView, drag panel handles with simulated mouse input, and compare the layout
 * tree as the compact string built by Describe. Describe also confirms that sizes survive a save
 * and reload through SessionRepository. All tests share one terminal runtime.
 */
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;
using PelriZa.App.Views;
using PelriZa.Domain.Workspaces;
using PelriZa.Infrastructure.Persistence;
using PelriZa.Infrastructure.Terminals;
using Xunit;

namespace PelriZa.Tests;

public class TerminalPanelTests
{
    /// <summary>
    /// Shared by every test in the class; each started panel is stopped at the end of its loop
    /// pass.
    /// </summary>
    private static readonly TerminalRuntimeService Runtime = new(new ConPtyTerminalHostFactory());

    [AvaloniaFact]
    public async Task Keys_typed_in_two_panels_run_in_bash_in_the_workspace_folder_and_output_reaches_each_page()
    {
        var dir = TestAppData.NewFolder();
        // Both panels run in the same folder, so each writes its own file, named after its id.
        var panels = new[] { "p1", "p2" }.Select(id => new PanelDefinition(id, "shell-bash", "bash", ["--norc", "--noprofile"], dir)).ToList();
        var ws = new WorkspaceDefinition("ws", "Work", dir, new Dictionary<string, string> { ["FOO"] = "from-workspace" },
            panels, new LeafLayoutNode("p1"), null, 2);

        foreach (var panel in panels)
        {
            using var vm = new TerminalPanelViewModel(panel.Id, dir, Runtime);
            // Output is appended to the panel's view model, and the exit callback is ignored.
            await Runtime.StartPanelAsync(panel, ws, vm.AppendOutput, _ => { });
            // The view is not shown, so nothing drains the page queue the test reads.
            var view = new TerminalPanelView { DataContext = vm };
            // The typed text is the command line, and the Enter key that follows submits it.
            view.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = $"echo $FOO > {panel.Id}.txt; cat {panel.Id}.txt" });
            view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });

            var page = new StringBuilder();
            await WaitUntil(() =>
            {
                while (vm.TryDequeueScript(out var script))
                    page.Append(Encoding.UTF8.GetString(Convert.FromBase64String(JsonSerializer.Deserialize<string>(script["writeData(".Length..^1])!)));
                return page.ToString().Contains("from-workspace");
            });
            Assert.Equal("from-workspace", File.ReadAllText(Path.Combine(dir, panel.Id + ".txt")).Trim());
            // Stopping the panel keeps its shell from outliving the loop pass.
            await Runtime.StopPanelAsync(panel.Id);
        }
    }

    [AvaloniaFact]
    public async Task Dragging_panels_swaps_and_docks_them_and_layout_and_sizes_come_back_after_a_restart()
    {
        TestAppData.Reset();
        // p1 on the left; p2 above p3 on the right. Split gives every child an equal share.
        var (host, view, window) = Show(Split("horizontal", Leaf("p1"), Split("vertical", Leaf("p2"), Leaf("p3"))));
        var changes = 0;
        host.LayoutChanged += (_, _) => changes++;
        // Kept to prove that the swap moves the existing page rather than creating a new one.
        var pageOfP1 = PanelView(view, "p1").FindControl<ContentControl>("WebViewContainer")!.Content;

        // After the swap: horizontal(p3, vertical(p2, p1)).
        Drag(window, view, "p1", "p3", 0.5, 0.5); // the centre swaps panels in different grids
        Assert.Same(pageOfP1, PanelView(view, "p1").FindControl<ContentControl>("WebViewContainer")!.Content);
        // p2 leaves its split, which collapses to p1. p3 becomes vertical(p3, p2), giving
        // horizontal(vertical(p3, p2), p1).
        Drag(window, view, "p2", "p3", 0.5, 0.9); // the bottom edge docks p2 below p3
        var root = (Grid)view.FindControl<Grid>("LayoutContainer")!.Children[0];
        // The star widths 3 and 1 on the two child columns become the stored sizes 0.75 and 0.25
        // once persisted.
        root.ColumnDefinitions[0].Width = new GridLength(3, GridUnitType.Star);
        root.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
        view.PersistLayoutSizes();

        const string expected = "horizontal(0.75:vertical(0.5:p3,0.5:p2),0.25:p1)";
        // Three changes: the swap, the dock, and the persisted sizes.
        Assert.Equal(3, changes);
        Assert.Equal(expected, Describe(host.Definition.Layout));
        await new SessionRepository().SaveAsync(new WorkspaceSession(1, "ws", ["ws"], [host.Definition], null));
        var restored = (await new SessionRepository().LoadAsync())!.Workspaces.Single();
        // A host built from the reloaded definition reports the same tree and sizes.
        Assert.Equal(expected, Describe(new WorkspaceHostViewModel(restored, host.PanelsById).Layout));
        window.Close();
    }

    [AvaloniaFact]
    public void Short_presses_self_drops_and_same_grid_swaps_change_only_what_they_should()
    {
        var (host, view, window) = Show(Split("horizontal", Leaf("p1"), Leaf("p2")));
        var changes = 0;
        host.LayoutChanged += (_, _) => changes++;

        Drag(window, view, "p1", "p1", 0.5, 0.5); // onto itself: no target
        // A press, a 5-pixel move and a release stay under the drag threshold, so they count as a
        // click.
        var handle = PanelView(view, "p1").FindControl<Border>("DragHandle")!.TranslatePoint(new Point(10, 5), window)!.Value;
        window.MouseDown(handle, MouseButton.Left);
        window.MouseMove(handle + new Vector(5, 5)); // under the drag threshold: a click
        window.MouseUp(handle + new Vector(5, 5), MouseButton.Left);
        Assert.Equal(0, changes);

        Drag(window, view, "p1", "p2", 0.5, 0.5);
        // Swapping within one grid changes the layout once and puts p1 to the right of p2.
        Assert.Equal(1, changes);
        Assert.Equal("horizontal(0.5:p2,0.5:p1)", Describe(host.Definition.Layout));
        Assert.True(PanelView(view, "p1").Bounds.X > PanelView(view, "p2").Bounds.X);

        // Emptied of its panels, the view takes an added panel as its only child.
        view.RemovePanel("p1");
        view.RemovePanel("p2");
        // p3 is not in the layout but has a view model, because Show creates one for every id.
        view.AddPanel(host.PanelsById["p3"], 2);
        Assert.Same(host.PanelsById["p3"], Assert.Single(view.FindControl<Grid>("LayoutContainer")!.Children).DataContext);
        window.Close();
    }

    private static (WorkspaceHostViewModel, WorkspaceHostView, Window) Show(LayoutNode layout)
    {
        // None of these panels is started; only the views and the layout are exercised.
        var ids = new[] { "p1", "p2", "p3" };
        var panels = ids.Select(id => new PanelDefinition(id, "shell-bash", "bash", [], "/tmp")).ToList();
        var def = new WorkspaceDefinition("ws", "Work", "/tmp", new Dictionary<string, string>(), panels, layout, null, 2);
        var host = new WorkspaceHostViewModel(def, ids.ToDictionary(id => id, id => new TerminalPanelViewModel(id, "/tmp", Runtime)));
        var view = new WorkspaceHostView { DataContext = host };
        var window = new Window { Width = 900, Height = 600, Content = view };
        window.Show();
        // Lets layout run so that the panel bounds used by Drag are valid.
        Dispatcher.UIThread.RunJobs();
        return (host, view, window);
    }

    /// <summary>
    /// Presses the source's drag handle, moves to a point of the target given as fractions of its
    /// size, and releases there.
    /// </summary>
    private static void Drag(Window window, WorkspaceHostView view, string source, string target, double x, double y)
    {
        // The point (10, 5) lies inside the drag handle.
        var from = PanelView(view, source).FindControl<Border>("DragHandle")!.TranslatePoint(new Point(10, 5), window)!.Value;
        var targetView = PanelView(view, target);
        // The drop point is taken as fractions of the target's size. For example, (0.5, 0.9) lands
        // near the bottom edge, and (0.5, 0.5) lands at the centre.
        var to = targetView.TranslatePoint(new Point(targetView.Bounds.Width * x, targetView.Bounds.Height * y), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        // Processes the layout change queued by the drop before the test checks it.
        Dispatcher.UIThread.RunJobs();
    }

    private static TerminalPanelView PanelView(Control root, string panelId) =>
        root.GetVisualDescendants().OfType<TerminalPanelView>().Single(v => ((TerminalPanelViewModel)v.DataContext!).PanelId == panelId);

    private static LeafLayoutNode Leaf(string id) => new(id);

    private static SplitLayoutNode Split(string orientation, params LayoutNode[] children) =>
        new(orientation, children, children.Select(_ => 1.0 / children.Length).ToList());

    /// <summary>
    /// Renders a layout tree with sizes rounded to at most two decimals, such as
    /// "horizontal(0.75:vertical(0.5:p3,0.5:p2),0.25:p1)".
    /// </summary>
    private static string Describe(LayoutNode node) => node switch
    {
        SplitLayoutNode split => $"{split.Orientation}({string.Join(",", split.Children.Select((c, i) => $"{split.Sizes[i]:0.##}:{Describe(c)}"))})",
        LeafLayoutNode leaf => leaf.PanelId,
        _ => "?",
    };

    /// <summary>
    /// Polls every 50 ms and fails with "timed out" after 20 seconds.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 20000, "timed out");
            await Task.Delay(50);
        }
    }
}
