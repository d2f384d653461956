/*
 * Builds and edits a nested Grid tree of terminal panels from the view model's layout tree, and
 * lets the user rearrange panels by dragging. On a DataContext change or after a move,
 * BuildLayoutControl turns each split node into a Grid of star-sized cells with GridSplitters
 * between them. AddPanel and RemovePanel instead edit the existing Grids in place, and after a
 * removal the row or column definitions are rebuilt from the children's order. Splitter drags are
 * written back to the view model as proportions through PersistLayoutSizes. A left press on a
 * panel's DragHandle captures the pointer to this host, moves past a threshold draw overlays on
 * DragOverlayCanvas, and the release either swaps two panels or has the view model move one and
 * then rebuilds the tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PelriZa.App.ViewModels;
using PelriZa.Application.Logging;
using PelriZa.Domain.Workspaces;

namespace PelriZa.App.Views;

/// <summary>
/// 工作区面板宿主视图，负责用 Grid 分割线布局管理多个终端面板。
/// 设计说明：
/// - 布局完全由 LayoutNode 树驱动，分割线由用户拖拽 GridSplitter 控制。
/// - DataContextChanged 时重新构建整棵布局树。
/// - 添加/移除面板时仅做增量插入或删除，避免整棵树重建。
/// - 拖拽时指针被宿主视图捕获，预览绘制在全屏 overlay 上，已隐藏的 WebView 不接收指针。
/// - 放置区域检测基于各面板 UI 元素的边界。
/// - 拖拽时隐藏所有 WebView 避免遮挡，松手后恢复。
/// - 支持 swap（交换两个面板）和 move/split（修改布局树后重建）两种拖放行为。
/// </summary>
public partial class WorkspaceHostView : UserControl
{
    /// <summary>
    /// Pixels the pointer must travel on either axis after the press before the press becomes a
    /// panel drag. Smaller movements leave it a plain press with no overlays and no drop.
    /// </summary>
    private const double DragThreshold = 8;
    /// <summary>
    /// Side length of each compass button and the spacing between buttons. CreatePanelDropTarget
    /// lays the five buttons out around each target panel's centre using these two values.
    /// </summary>
    private const double DockButtonSize = 28;
    private const double DockButtonGap = 3;

    // Tracks drag state
    private string? _dragSourcePanelId;
    /// <summary>
    /// Pointer position at the press, in this host's coordinates. OnViewPointerMoved measures the
    /// threshold distance from it.
    /// </summary>
    private Point _dragStartPosition;
    /// <summary>
    /// False between the press and the threshold crossing, and true once the overlays have been
    /// shown. On release, a drop is only attempted when this was true.
    /// </summary>
    private bool _isDraggingPanel;
    /// <summary>
    /// References to the overlays on DragOverlayCanvas, kept so the Remove methods can take them
    /// off the canvas and reset the fields to null.
    /// </summary>
    private Border? _dragGhost;
    private Border? _sourceDimOverlay;
    /// <summary>
    /// One entry for each eligible panel, filled by ShowDockTargets when a drag starts and emptied
    /// by RemoveDockTargets on release.
    /// </summary>
    private readonly List<PanelDropTarget> _panelTargets = [];
    /// <summary>
    /// Target and direction currently under the pointer. UpdateDockHighlight compares new values
    /// with these to skip restyling when nothing changed, and the release reads them to choose the
    /// drop.
    /// </summary>
    private PanelDropTarget? _hoveredPanel;
    private DropPosition? _hoveredPosition;
    /// <summary>
    /// Maps each drag handle to the handler attached to it, so AttachDragHandlers can detach an old
    /// handler before adding a new one. It is emptied whenever the container's children are
    /// cleared.
    /// </summary>
    private readonly Dictionary<Border, EventHandler<Avalonia.Input.PointerPressedEventArgs>> _dragHandlers = [];

    public WorkspaceHostView()
    {
        InitializeComponent();
        // The layout is built when a DataContext is assigned, not in the constructor.
        DataContextChanged += OnDataContextChanged;
        // A drag captures the pointer to this host, so moves and the release arrive here.
        PointerMoved += OnViewPointerMoved;
        PointerReleased += OnViewPointerReleased;
    }

    /// <summary>
    /// Full rebuild of the visual tree. When the new DataContext is not a WorkspaceHostViewModel,
    /// the container is left empty.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // 清空容器（否则重复 DataContextChanged 会使面板叠加）
        var container = this.FindControl<Grid>("LayoutContainer")!;
        container.Children.Clear();
        container.ColumnDefinitions.Clear();
        container.RowDefinitions.Clear();
        // The cleared panels' drag handles are dropped with them.
        _dragHandlers.Clear();

        // The rebuild is only done when the new DataContext is a WorkspaceHostViewModel.
        if (DataContext is WorkspaceHostViewModel vm)
        {
            // The whole layout becomes the single child of LayoutContainer, so Children[0] is the
            // root control that PersistLayoutSizes pairs with vm.Layout.
            container.Children.Add(BuildLayoutControl(vm.Layout, vm.PanelsById));
            // Runs after the tree is in the container, because it finds the panels by walking the
            // container's nested Grids.
            AttachAllDragHandlers();
        }
    }

    /// <summary>
    /// 将当前视图的 GridSplitter 拖拽大小持久化到 ViewModel。
    /// 遍历 UI 树，将每个 split 容器的 Grid 像素尺寸转换为比例值。
    /// </summary>
    public void PersistLayoutSizes()
    {
        // Does nothing when there is no workspace view model or nothing has been built yet.
        if (DataContext is not WorkspaceHostViewModel vm) return;

        var container = this.FindControl<Grid>("LayoutContainer")!;
        if (container.Children.Count == 0) return;

        // Walks the layout tree and the root control side by side. It gets back a tree whose split
        // nodes carry the proportions currently shown on screen, while leaf nodes are returned as
        // they are.
        var updated = ExtractLayoutSizes(vm.Layout, container.Children[0]);
        if (updated is not null)
        {
            vm.UpdateLayoutSizes(updated);
        }
    }

    /// <summary>
    /// 递归遍历 UI 树提取实际的 GridSplitter 比例。
    /// 比例 = 各列/行 GridLength.Star 值 / 总 Star 值。
    /// </summary>
    private static LayoutNode? ExtractLayoutSizes(LayoutNode node, Control control)
    {
        // A leaf node, or a control that is not a Grid (for example a placeholder Border or a
        // missing child), ends the walk for that branch and keeps the sizes stored in the node.
        if (node is LeafLayoutNode || control is not Grid grid)
            return node;

        // Any other node type is also returned unchanged.
        if (node is not SplitLayoutNode split)
            return node;

        // A horizontal split lays its children out in columns, so its proportions are read from
        // ColumnDefinitions. Any other orientation is read from RowDefinitions.
        bool isHorizontal = split.Orientation == "horizontal";

        // Only star definitions are collected. Splitter cells are Auto and hold no panel. Example:
        // columns 2*, Auto, 1* give star values [2, 1].
        var starValues = new List<double>();
        if (isHorizontal)
        {
            foreach (var col in grid.ColumnDefinitions)
            {
                if (col.Width.IsStar)
                    starValues.Add(col.Width.Value);
            }
        }
        else
        {
            foreach (var row in grid.RowDefinitions)
            {
                if (row.Height.IsStar)
                    starValues.Add(row.Height.Value);
            }
        }

        // The star values are turned into fractions of their sum. Example: [2, 1] gives a total of
        // 3 and sizes [0.667, 0.333].
        var total = starValues.Sum();
        // When there are no star definitions and the total is 0, the node's stored sizes are kept.
        // The sizes list has one entry per star definition found.
        var sizes = total > 0
            ? starValues.Select(v => v / total).ToList()
            : split.Sizes.ToList();

        // 子节点列表（排除 GridSplitter）
        var children = grid.Children.Where(c => c is not GridSplitter).ToList();

        var updatedChildren = new List<LayoutNode>();
        // The recursion is driven by the layout children. Each child is paired with the control at
        // the same position, and its own subtree is rebuilt.
        for (int i = 0; i < split.Children.Count; i++)
        {
            // When the Grid has fewer cells than the node has children, the extra children are
            // paired with null. Null is not a Grid, so they come back unchanged.
            var child = i < children.Count ? children[i] : null;
            var updatedChild = ExtractLayoutSizes(split.Children[i], child!);
            updatedChildren.Add(updatedChild ?? split.Children[i]);
        }

        // A new node is built rather than the old one changed. It keeps the orientation and
        // replaces the children and the sizes.
        return new SplitLayoutNode(split.Orientation, updatedChildren, sizes);
    }

    /// <summary>
    /// 直接在前端布局容器中添加一个新面板，不重建整棵树。
    /// - 容器为空时：新面板作为唯一子元素
    /// - 子元素为单个 view 时：进入 view 内层 Grid，添加 splitter + 新面板
    /// - 子元素已有内层 Grid 时：向内层 Grid 追加
    /// </summary>
    public void AddPanel(PelriZa.App.ViewModels.TerminalPanelViewModel newPanelVm, int columns)
    {
        // Adds a panel by editing the existing Grids directly. Which branch runs depends on
        // whether the root already has row definitions, column definitions, or neither, and what
        // its first child is.
        var container = this.FindControl<Grid>("LayoutContainer")!;

        // The new view is wired for dragging here because it is not added through
        // AttachAllDragHandlers.
        var newView = new TerminalPanelView { DataContext = newPanelVm };
        AttachDragHandlers(newView);

        // An empty container takes the new panel as its only child.
        if (container.Children.Count == 0)
        {
            // An empty container takes the new view as its only child, with no definitions. The
            // next call then sees one non-Grid child.
            container.Children.Add(newView);
            return;
        }

        // 检查垂直容器状态（末行由 horizontal 容器组成）
        if (container.RowDefinitions.Count > 0)
        {
            // Row definitions on the root mean it already holds stacked rows. The panel goes into
            // the last row if that row has room, otherwise into a new row.
            AddToVerticalContainer(container, newView, columns);
            return;
        }

        // Columns without rows mean the root is a single row of panels placed directly in it.
        if (container.ColumnDefinitions.Count > 0
            && container.ColumnDefinitions.Count > 0)
        {
            // 水平模式：检查是否还有空间
            if (GetPanelChildCount(container) < columns)
            {
                // 即时模式：直接追加到最后一行
                var colCount = container.ColumnDefinitions.Count;
                // Each added panel appends an Auto column for its splitter and a star column for
                // itself, keeping the pattern panel, splitter, panel. Example: three columns give
                // colCount 3, so the splitter goes to column 3 and the panel to column 4.
                container.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                container.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

                var splitter = CreateGridSplitter(isVerticalBar: true);
                Grid.SetColumn(splitter, colCount);
                container.Children.Add(splitter);

                Grid.SetColumn(newView, colCount + 1);
                container.Children.Add(newView);
            }
            else
            {
                // 行满：将当前单行容器转为垂直模式（type 2）
                // 1. 扩展行定义为 [旧行, auto, 新行]
                container.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                // The root gains three rows: the existing panels stay in row 0, the Auto row 1
                // holds a horizontal splitter, and row 2 holds the new row grid. Example: with
                // columns = 2 and two panels already side by side, a third panel starts the second
                // row.
                container.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                container.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

                // 2. 水平 splitter 放在第 1 行，并跨满现有列数
                var hSplitter = CreateGridSplitter(isVerticalBar: false);
                Grid.SetRow(hSplitter, 1);
                // Spanning every existing column stretches the splitter, and the row grid below,
                // across the full width instead of only column 0.
                Grid.SetColumnSpan(hSplitter, container.ColumnDefinitions.Count);
                container.Children.Add(hSplitter);

                // 3. 将新面板包装在行内 Grid（1 列），并跨满现有列数
                var rowGrid = CreateRowGrid(newView);
                // The new row grid goes into row 2, under the splitter.
                Grid.SetRow(rowGrid, 2);
                Grid.SetColumnSpan(rowGrid, container.ColumnDefinitions.Count);
                container.Children.Add(rowGrid);
            }
        }
        else
        {
            // 容器无任何定义，检查是否是单个面板
            var existingChild = container.Children[0];
            // No definitions and a first child that is not a Grid means the root holds one panel,
            // or a placeholder, directly.
            if (existingChild is not Grid)
            {
                // 单个面板 → 包装进子 Grid + 新面板
                container.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                // The root becomes three columns: the existing child in column 0, a splitter in
                // column 1 and the new view in column 2, each panel column at 1*.
                container.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                container.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

                Grid.SetColumn(existingChild, 0);

                var splitter = CreateGridSplitter(isVerticalBar: true);
                Grid.SetColumn(splitter, 1);
                container.Children.Add(splitter);

                Grid.SetColumn(newView, 2);
                container.Children.Add(newView);
            }
            else
            {
                // 已有子 Grid
                var innerGrid = existingChild as Grid;
                // An inner Grid with columns and no rows is a side-by-side split, as
                // BuildSplitControl builds for "horizontal". Each of its non-splitter children,
                // nested Grids included, counts as one slot toward the columns limit.
                if (innerGrid is not null
                    && innerGrid.ColumnDefinitions.Count > 0
                    && innerGrid.RowDefinitions.Count == 0)
                {
                    // 水平模式：内层 Grid 有列定义，面板并排
                    if (GetPanelChildCount(innerGrid) < columns)
                    {
                        // Same column pattern as the root case, applied to the inner Grid.
                        var innerColCount = innerGrid.ColumnDefinitions.Count;
                        innerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                        innerGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

                        var innerSplitter = CreateGridSplitter(isVerticalBar: true);
                        Grid.SetColumn(innerSplitter, innerColCount);
                        innerGrid.Children.Add(innerSplitter);

                        Grid.SetColumn(newView, innerColCount + 1);
                        innerGrid.Children.Add(newView);
                    }
                    else
                    {
                        // 行满 → 将内层 Grid 作为行也放入主容器
                        container.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                        // The root takes three rows. The inner Grid moves to row 0, the splitter
                        // goes to row 1 and the new row grid to row 2. The root has no column
                        // definitions here, so nothing needs spanning.
                        container.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                        container.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
                        Grid.SetRow(innerGrid, 0);

                        var colSplitter = CreateGridSplitter(isVerticalBar: false);
                        Grid.SetRow(colSplitter, 1);
                        container.Children.Add(colSplitter);

                        var newRowGrid = CreateRowGrid(newView);
                        Grid.SetRow(newRowGrid, 2);
                        container.Children.Add(newRowGrid);
                    }
                }
                else if (innerGrid is not null && innerGrid.RowDefinitions.Count > 0)
                {
                    // 垂直模式：内层 Grid 有行定义
                    AddToVerticalContainer(innerGrid, newView, columns);
                }
                else
                {
                    // 内层 Grid 无明确标记 → 作为容器追加（旧兼容）
                    container.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                    // This branch runs when the inner Grid has neither columns nor rows. The root
                    // then gets star columns, and the new view is placed in the column whose index
                    // equals the current child count. Example: on the first call the root gets two
                    // star columns, the existing child stays in column 0 and the new view goes to
                    // column 1.
                    if (container.ColumnDefinitions.Count == 1)
                    {
                        container.ColumnDefinitions.Insert(0, new ColumnDefinition(1, GridUnitType.Star));
                    }
                    Grid.SetColumn(newView, container.Children.Count);
                    container.Children.Add(newView);
                }
            }
        }
    }

    /// <summary>
    /// 将面板添加到垂直容器（每行由 horizontal 组成的多行模式）。
    /// 优先尝试最后一行插入，行满则新建行。
    /// </summary>
    private static void AddToVerticalContainer(Grid vertContainer, Control newView, int columns)
    {
        // 1. 尝试查找最后一行（非 splitter），添加到其中
        var lastRow = vertContainer.Children
            .LastOrDefault(c => c is not GridSplitter) as Grid;

        // The last non-splitter child must be a row Grid with column definitions and fewer panel
        // slots than columns. If it is a panel, another kind of control, or a full row, a new row
        // is started instead.
        if (lastRow is not null && lastRow.ColumnDefinitions.Count > 0
            && GetPanelChildCount(lastRow) < columns)
        {
            // The same Auto-then-star column pair is appended inside the last row.
            var lastRowColCount = lastRow.ColumnDefinitions.Count;
            lastRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            lastRow.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

            var rSplitter = CreateGridSplitter(isVerticalBar: true);
            Grid.SetColumn(rSplitter, lastRowColCount);
            lastRow.Children.Add(rSplitter);

            Grid.SetColumn(newView, lastRowColCount + 1);
            lastRow.Children.Add(newView);
            return;
        }

        // 2. 最后一行已满 → 新建行
        var rowIndex = vertContainer.RowDefinitions.Count;
        vertContainer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        vertContainer.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

        var hSplitter = CreateGridSplitter(isVerticalBar: false);
        Grid.SetRow(hSplitter, rowIndex);
        // Column spans are only set when the container has columns to span. A purely stacked
        // container has none.
        if (vertContainer.ColumnDefinitions.Count > 0)
        {
            Grid.SetColumnSpan(hSplitter, vertContainer.ColumnDefinitions.Count);
        }
        vertContainer.Children.Add(hSplitter);

        // The row grid starts with one star column, so later panels for this row can be added
        // through the column path above.
        var rowGrid = CreateRowGrid(newView);
        Grid.SetRow(rowGrid, rowIndex + 1);
        if (vertContainer.ColumnDefinitions.Count > 0)
        {
            Grid.SetColumnSpan(rowGrid, vertContainer.ColumnDefinitions.Count);
        }
        vertContainer.Children.Add(rowGrid);
    }

    /// <summary>
    /// 直接从布局容器中移除指定的面板，不重建整棵树。
    /// GridSplitter 通过递归遍历定位目标面板后，直接操作定义和子元素。
    /// </summary>
    public void RemovePanel(string panelId)
    {
        // Removes one panel from the Grid that directly holds it, without rebuilding the whole
        // tree.
        var container = this.FindControl<Grid>("LayoutContainer")!;
        AppLog.Debug($"[Layout] RemovePanel panelId={panelId} containerChildren={container.Children.Count}");
        if (container.Children.Count == 0) return;

        // Found by comparing each panel view's view-model PanelId. A panel that cannot be found
        // only logs a warning.
        var panelView = FindPanelView(container, panelId);
        if (panelView is null)
        {
            AppLog.Warning($"[Layout] RemovePanel: panelView not found for panelId={panelId}");
            return;
        }

        RemoveFromParent(container, panelView);
        AppLog.Debug($"[Layout] RemovePanel done panelId={panelId}");
    }

    /// <summary>
    /// 递归遍历容器树，查找包含指定 panelId 的 TerminalPanelView。
    /// </summary>
    private static TerminalPanelView? FindPanelView(Grid parent, string panelId)
    {
        // Depth-first search through Grid children that returns the first match. Controls that are
        // neither panel views nor Grids, such as placeholder Borders, are not searched.
        foreach (var child in parent.Children)
        {
            if (child is TerminalPanelView pv
                && pv.DataContext is TerminalPanelViewModel vm
                && vm.PanelId == panelId)
            {
                return pv;
            }

            if (child is Grid innerGrid)
            {
                var found = FindPanelView(innerGrid, panelId);
                if (found is not null) return found;
            }
        }

        return null;
    }

    /// <summary>
    /// 从其直接父 Grid 中移除面板和相邻的 GridSplitter，并重建定义。
    /// </summary>
    private static void RemoveFromParent(Grid container, TerminalPanelView panelView)
    {
        // The Grid whose Children list actually contains the view, searched from the root.
        var directParent = FindDirectParent(container, panelView);
        if (directParent is null)
        {
            AppLog.Warning("[Layout] RemoveFromParent: direct parent not found");
            return;
        }

        // Only used in the log line. A Grid with columns is logged as horizontal even if it also
        // has rows.
        var mode = directParent.ColumnDefinitions.Count > 0 ? "horizontal" : "vertical";
        AppLog.Debug($"[Layout] RemoveFromParent parent={mode} cols={directParent.ColumnDefinitions.Count} rows={directParent.RowDefinitions.Count} children={directParent.Children.Count}");

        // Prefers the splitter just before the panel and falls back to the one just after it.
        // Example: for children [A, S1, B, S2, C], removing B also removes S1 and leaves [A, S2,
        // C], while removing A removes S1 and leaves [B, S2, C].
        var panelIndex = directParent.Children.IndexOf(panelView);
        GridSplitter? adjacentSplitter = null;
        if (panelIndex > 0 && directParent.Children[panelIndex - 1] is GridSplitter prevS)
            adjacentSplitter = prevS;
        else if (panelIndex + 1 < directParent.Children.Count && directParent.Children[panelIndex + 1] is GridSplitter nextS)
            adjacentSplitter = nextS;

        AppLog.Debug($"[Layout] removing panel at index={panelIndex} adjacentSplitter={adjacentSplitter is not null}");

        directParent.Children.Remove(panelView);
        if (adjacentSplitter is not null)
            directParent.Children.Remove(adjacentSplitter);

        // 重建水平容器的列定义（去掉连续的 GridSplitter）
        if (directParent.ColumnDefinitions.Count > 0 && directParent.RowDefinitions.Count == 0)
        {
            AppLog.Debug($"[Layout] RebuildColumnDefinitions on parent, remaining children={directParent.Children.Count}");
            // The definitions are only rebuilt for a Grid with columns and no rows, or rows and no
            // columns. A Grid with both, as the root becomes after a full row turns it into rows,
            // keeps its definitions as they were.
            RebuildColumnDefinitions(directParent);
        }
        // 重建垂直容器的行定义（去掉连续的 GridSplitter）
        else if (directParent.RowDefinitions.Count > 0 && directParent.ColumnDefinitions.Count == 0)
        {
            AppLog.Debug($"[Layout] RebuildRowDefinitions on parent, remaining children={directParent.Children.Count}");
            // Rows are renumbered in the same way for a Grid with rows and no columns.
            RebuildRowDefinitions(directParent);
        }

        // 如果直接父容器变空了，从祖父容器中移除自己
        if (directParent.Children.Count == 0)
        {
            // An emptied Grid is taken out of its own parent together with an adjacent splitter,
            // using the same before-then-after rule. The cleanup only goes up one level.
            AppLog.Debug("[Layout] parent became empty, removing from grandparent");
            // Searches from the root. When the emptied Grid is the root itself, no parent is found
            // and only a warning is logged.
            var grandparent = FindDirectParentGrid(container, directParent);
            if (grandparent is not null)
            {
                var gpMode = grandparent.ColumnDefinitions.Count > 0 ? "horizontal" : "vertical";
                AppLog.Debug($"[Layout] grandparent={gpMode} cols={grandparent.ColumnDefinitions.Count} rows={grandparent.RowDefinitions.Count} children={grandparent.Children.Count}");
                var gpIndex = grandparent.Children.IndexOf(directParent);
                GridSplitter? gpSplitter = null;
                if (gpIndex > 0 && grandparent.Children[gpIndex - 1] is GridSplitter s1) gpSplitter = s1;
                else if (gpIndex + 1 < grandparent.Children.Count && grandparent.Children[gpIndex + 1] is GridSplitter s2) gpSplitter = s2;

                grandparent.Children.Remove(directParent);
                if (gpSplitter is not null) grandparent.Children.Remove(gpSplitter);

                // The parent of the removed Grid gets the same definition rebuild, under the same
                // columns-only or rows-only condition.
                if (grandparent.ColumnDefinitions.Count > 0 && grandparent.RowDefinitions.Count == 0)
                {
                    AppLog.Debug($"[Layout] RebuildColumnDefinitions on grandparent, remaining children={grandparent.Children.Count}");
                    RebuildColumnDefinitions(grandparent);
                }
                else if (grandparent.RowDefinitions.Count > 0 && grandparent.ColumnDefinitions.Count == 0)
                {
                    AppLog.Debug($"[Layout] RebuildRowDefinitions on grandparent, remaining children={grandparent.Children.Count}");
                    RebuildRowDefinitions(grandparent);
                }
            }
            else
            {
                AppLog.Warning("[Layout] parent became empty but has no grandparent");
            }
        }
    }

    /// <summary>
    /// Renumbers the columns by child order, with Auto for splitters and 1* for everything else.
    /// Example: [A, S, C] gives 1*, Auto, 1* with A, S and C in columns 0, 1 and 2. Any earlier
    /// splitter-adjusted widths in this Grid are reset to equal shares.
    /// </summary>
    private static void RebuildColumnDefinitions(Grid grid)
    {
        grid.ColumnDefinitions.Clear();
        int idx = 0;
        foreach (var child in grid.Children)
        {
            if (child is GridSplitter)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            }
            else
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            }
            Grid.SetColumn(child, idx++);
        }
    }

    /// <summary>
    /// The row version of the same renumbering. It also resets every non-splitter row to 1*.
    /// </summary>
    private static void RebuildRowDefinitions(Grid grid)
    {
        grid.RowDefinitions.Clear();
        int idx = 0;
        foreach (var child in grid.Children)
        {
            if (child is GridSplitter)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            else
            {
                grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            }
            Grid.SetRow(child, idx++);
        }
    }

    /// <summary>
    /// Depth-first search that returns the Grid whose Children contain the target. It returns null
    /// when the target cannot be reached through nested Grids.
    /// </summary>
    private static Grid? FindDirectParent(Grid root, Control target)
    {
        foreach (var child in root.Children)
        {
            if (child == target) return root;
            if (child is Grid childGrid)
            {
                var result = FindDirectParent(childGrid, target);
                if (result is not null) return result;
            }
        }

        return null;
    }

    /// <summary>
    /// 查找包含指定子 Grid 的直接父 Grid（与 FindDirectParent 类似，但只搜索 Grid 类型子元素）。
    /// </summary>
    private static Grid? FindDirectParentGrid(Grid root, Grid target)
    {
        // The root has no parent Grid within this tree, so looking for it returns null.
        if (root == target) return null; // root 是 target 时，没有父 Grid

        // Otherwise the same depth-first search as FindDirectParent, but for a Grid target.
        foreach (var child in root.Children)
        {
            if (child == target) return root;
            if (child is Grid childGrid)
            {
                var result = FindDirectParentGrid(childGrid, target);
                if (result is not null) return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Every non-splitter child counts as one slot, including nested Grids and placeholders.
    /// </summary>
    private static int GetPanelChildCount(Grid grid) =>
        grid.Children.Count(c => c is not GridSplitter);

    /// <summary>
    /// 将单个控件包裹进一个新的水平 Grid（用于列满后的垂直模式）。
    /// </summary>
    private static Grid CreateRowGrid(Control firstChild)
    {
        // A one-column row whose star column lets later panels be appended next to the first one.
        var rowGrid = new Grid();
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        Grid.SetColumn(firstChild, 0);
        rowGrid.Children.Add(firstChild);
        return rowGrid;
    }

    // ── 布局树构建 ──
    // 布局树节点直接映射为 Avalonia Grid，分割线由 GridSplitter 实现可拖拽。
    // - LeafLayoutNode → 终端面板实例的 TerminalPanelView
    // - SplitLayoutNode(horizontal) → 垂直排列（左右分栏）
    // - SplitLayoutNode(vertical) → 水平排列（上下分栏）

    /// <summary>
    /// 根据布局树节点构建对应的 Avalonia Control。
    /// </summary>
    private static Control BuildLayoutControl(
        LayoutNode node,
        IReadOnlyDictionary<string, TerminalPanelViewModel> panelsById)
    {
        // 叶子节点 → 直接创建 TerminalPanelView
        if (node is LeafLayoutNode leaf)
        {
            // A leaf becomes a panel view only when it has a PanelId that the dictionary knows.
            if (leaf.PanelId is not null && panelsById.TryGetValue(leaf.PanelId, out var vm))
            {
                // A new view is created for the existing view model, so a rebuild replaces every
                // panel view.
                return new TerminalPanelView { DataContext = vm };
            }

            // PanelId 为 null 或找不到 ViewModel，降级为黑色占位
            return new Border { Background = Brushes.Black };
        }

        // 分割节点 → 创建 Grid + 各子节点 + GridSplitter
        if (node is SplitLayoutNode split)
        {
            // Split nodes recurse through BuildSplitControl, which calls back here for each child.
            return BuildSplitControl(split, panelsById);
        }

        // Any other node type becomes an empty Border, which ExtractLayoutSizes and
        // CollectPanelViews both pass over.
        return new Border();
    }

    /// <summary>
    /// 构建分割容器。
    /// - 每个子节点放在一个列/行中
    /// - 相邻子节点之间插入 GridSplitter 用于拖拽调整比例
    /// - Horizontal → 列分割（左右）；Vertical → 行分割（上下）
    /// </summary>
    private static Grid BuildSplitControl(
        SplitLayoutNode split,
        IReadOnlyDictionary<string, TerminalPanelViewModel> panelsById)
    {
        // Only the exact string "horizontal" gives columns. Any other orientation value is built
        // as rows.
        bool isHorizontal = split.Orientation == "horizontal";
        var grid = new Grid();

        // n children produce 2n − 1 cells: star, Auto, star, and so on. Example: three children
        // with sizes [0.5, 0.25, 0.25] give columns 0.5*, Auto, 0.25*, Auto, 0.25*, with children
        // in cells 0, 2 and 4 and splitters in 1 and 3.
        for (int i = 0; i < split.Children.Count; i++)
        {
            // 两个子节点之间插入 GridSplitter
            if (i > 0)
            {
                if (isHorizontal)
                    grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                else
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                // A horizontal split needs a vertical bar that resizes columns, so the orientation
                // flag is passed straight through as isVerticalBar.
                var splitter = CreateGridSplitter(isHorizontal);
                int splitterIndex = isHorizontal
                    ? grid.ColumnDefinitions.Count - 1
                    : grid.RowDefinitions.Count - 1;
                if (isHorizontal)
                    Grid.SetColumn(splitter, splitterIndex);
                else
                    Grid.SetRow(splitter, splitterIndex);
                grid.Children.Add(splitter);
            }

            // Children without a stored size get an equal share. Example: four children with two
            // sizes give children 2 and 3 a size of 0.25 each. Star values are relative, so the
            // sizes need not add up to 1.
            var size = i < split.Sizes.Count
                ? split.Sizes[i]
                : 1.0 / split.Children.Count;

            if (isHorizontal)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(size, GridUnitType.Star));
            }
            else
            {
                grid.RowDefinitions.Add(new RowDefinition(size, GridUnitType.Star));
            }

            // Nested splits are built recursively before being placed in their cell.
            var child = BuildLayoutControl(split.Children[i], panelsById);
            int index = isHorizontal
                ? grid.ColumnDefinitions.Count - 1
                : grid.RowDefinitions.Count - 1;
            if (isHorizontal)
                Grid.SetColumn(child, index);
            else
                Grid.SetRow(child, index);
            // Children are added in layout order, interleaved with splitters. ExtractLayoutSizes
            // and RemoveFromParent depend on this order.
            grid.Children.Add(child);
        }

        return grid;
    }

    /// <summary>
    /// 创建 GridSplitter。
    /// - isVerticalBar=true → 垂直细条，可水平拖拽（调整左右列宽）
    /// - isVerticalBar=false → 水平细条，可垂直拖拽（调整上下行高）
    /// 拖拽完成后延迟刷新所有面板的 bridge。
    /// </summary>
    private static GridSplitter CreateGridSplitter(bool isVerticalBar)
    {
        // A vertical bar resizes columns and a horizontal bar resizes rows.
        var splitter = new GridSplitter
        {
            ResizeDirection = isVerticalBar ? GridResizeDirection.Columns : GridResizeDirection.Rows,
        };

        if (isVerticalBar)
        {
            // Each bar is 4 pixels thick, with a resize cursor that matches its direction.
            splitter.Width = 4;
            splitter.Cursor = new Cursor(StandardCursorType.SizeWestEast);
        }
        else
        {
            splitter.Height = 4;
            splitter.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
        }

        var app = Avalonia.Application.Current!;
        // The background is bound to the SplitterBrush application resource, so it follows theme
        // changes.
        splitter.Bind(TemplatedControl.BackgroundProperty,
            app.GetResourceObservable("SplitterBrush").ToBinding());

        // On hover, the background is set directly to the SplitterHoverBrush value for the current
        // theme variant, which replaces the binding. The binding is restored when the pointer
        // leaves.
        splitter.PointerEntered += (s, _) =>
        {
            var a = Avalonia.Application.Current!;
            if (s is GridSplitter gs && a.TryGetResource("SplitterHoverBrush", a.ActualThemeVariant, out var hover))
            {
                gs.Background = (IBrush?)hover;
            }
        };
        splitter.PointerExited += (s, _) =>
        {
            if (s is GridSplitter gs)
            {
                gs.Bind(TemplatedControl.BackgroundProperty,
                    Avalonia.Application.Current!.GetResourceObservable("SplitterBrush").ToBinding());
            }
        };

        // The handler is created in a static method, so the host is found by walking up the
        // logical parents from the splitter.
        splitter.DragCompleted += (s, args) =>
        {
            var gs = s as GridSplitter;
            if (gs is null) return;

            // Walk up the logical tree to find the containing WorkspaceHostView
            StyledElement? parent = gs.Parent;
            // Stops at the first WorkspaceHostView ancestor. If there is none, nothing is saved or
            // refreshed.
            while (parent is not null && parent is not WorkspaceHostView)
            {
                parent = parent.Parent;
            }

            // Saving and refreshing only happen when the host has a workspace view model.
            if (parent is WorkspaceHostView hostView)
            {
                var vm = hostView.DataContext as WorkspaceHostViewModel;
                if (vm is not null)
                {
                    // The new proportions go to the view model, and with them to the session.
                    hostView.PersistLayoutSizes();
                    // 异步延迟确保 Grid 布局已完全更新后再刷新面板
                    _ = Task.Run(async () =>
                    {
                        // Waits 100 ms off the UI thread. Then, on the UI thread, it awaits
                        // RefreshAsync on each panel's bridge one after another.
                        await Task.Delay(100);
                        // 在 UI 线程刷新各面板的 bridge
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            foreach (var panelVm in vm.PanelsById.Values)
                            {
                                await panelVm.Bridge.RefreshAsync(false);
                            }
                        });
                    });
                }
            }
        };

        return splitter;
    }

    // ── 拖拽偏移 ──

    /// <summary>
    /// 绑定面板拖拽事件，在拖拽手柄上监听按下事件。
    /// </summary>
    private void AttachDragHandlers(TerminalPanelView panelView)
    {
        // A panel whose view has no element named DragHandle cannot be dragged.
        var dragHandle = panelView.FindControl<Border>("DragHandle");
        if (dragHandle is null) return;

        // 先移除可能已存在的旧 handler
        if (_dragHandlers.TryGetValue(dragHandle, out var existing))
        {
            // Detaching the previous handler means a handle that is wired twice still starts only
            // one drag per press.
            dragHandle.PointerPressed -= existing;
            _dragHandlers.Remove(dragHandle);
        }

        EventHandler<Avalonia.Input.PointerPressedEventArgs> handler = (s, e) =>
        {
            // Only a left-button press starts tracking. It records the source panel and the start
            // point, and does not yet count as a drag.
            if (e.GetCurrentPoint(dragHandle).Properties.IsLeftButtonPressed)
            {
                var vm = panelView.DataContext as TerminalPanelViewModel;
                if (vm is null) return;
                _dragSourcePanelId = vm.PanelId;
                _dragStartPosition = e.GetPosition(this);
                _isDraggingPanel = false;
                // Capturing the pointer to the host sends every later move and the release to this
                // view's handlers, even when the pointer is over another panel. Marking the event
                // handled stops it from going further.
                e.Pointer.Capture(this);
                e.Handled = true;
            }
        };
        dragHandle.PointerPressed += handler;
        _dragHandlers[dragHandle] = handler;
    }

    /// <summary>
    /// 附加所有面板的拖拽事件处理器。
    /// </summary>
    private void AttachAllDragHandlers()
    {
        // Walks the nested Grids under LayoutContainer and wires every panel view found.
        var container = this.FindControl<Grid>("LayoutContainer")!;
        var allPanelViews = new List<TerminalPanelView>();
        CollectPanelViews(container, allPanelViews);
        foreach (var pv in allPanelViews)
        {
            AttachDragHandlers(pv);
        }
    }

    // ── 拖拽事件处理 ──

    /// <summary>
    /// 处理指针移动，更新面板拖拽状态。
    /// </summary>
    private void OnViewPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        // Nothing happens unless a press on a drag handle is being tracked.
        if (_dragSourcePanelId == null) return;

        var pos = e.GetPosition(this);
        var delta = pos - _dragStartPosition;

        // 开始拖拽前检测阈值
        if (!_isDraggingPanel)
        {
            // A drag starts when either axis reaches the threshold. Example: a start at (100, 100)
            // and a pointer at (105, 109) give |ΔY| = 9 ≥ 8, so the drag begins.
            if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
                return;
            // Setting the flag here means the overlays below are created once per drag, on the
            // first move past the threshold.
            _isDraggingPanel = true;

            // 隐藏所有 WebView 避免遮挡拖拽
            HideAllWebViews();

            // 显示所有面板的放置目标
            ShowDockTargets();

            // 源面板暗化覆盖层
            ShowSourceDimOverlay();

            // 显示拖拽 Ghost
            ShowDragGhost(pos);
        }

        // 更新 Ghost 位置
        if (_dragGhost is not null)
        {
            // The ghost follows 12 px right of and below the pointer. It is not hit-testable, so
            // it does not take the pointer events.
            Canvas.SetLeft(_dragGhost, pos.X + 12);
            Canvas.SetTop(_dragGhost, pos.Y + 12);
        }

        // 更新高亮
        UpdateDockHighlight(pos);
    }

    /// <summary>
    /// 处理指针释放，执行放置逻辑。
    /// </summary>
    private void OnViewPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        // Releases that are not part of a tracked press are ignored.
        if (_dragSourcePanelId == null) return;

        // The drag state is copied to locals and cleared, and the capture is released, before any
        // overlay or layout work.
        var sourceId = _dragSourcePanelId;
        var wasDragging = _isDraggingPanel;

        _dragSourcePanelId = null;
        _isDraggingPanel = false;
        e.Pointer.Capture(null);

        // A press and release that never crossed the threshold ends here, with no overlays to
        // remove and no drop.
        if (wasDragging)
        {
            // The hovered target is copied before RemoveDockTargets, which resets these same
            // fields to null.
            var hovered = _hoveredPanel;
            var position = _hoveredPosition;
            _hoveredPanel = null;
            _hoveredPosition = null;

            RemoveDragGhost();
            RemoveSourceDimOverlay();
            RemoveDockTargets();
            // The web views are shown again before the drop, so a swap or a rebuild starts from
            // visible panels.
            ShowAllWebViews();

            // A drop needs a target and a direction, and dropping a panel on itself is ignored.
            if (hovered is not null && position is not null && hovered.PanelId != sourceId)
            {
                ExecuteDrop(sourceId, hovered.PanelId, position.Value);
            }
        }
    }

    // ── 拖拽预览 Ghost ──

    /// <summary>
    /// 创建并显示拖拽 Ghost。
    /// </summary>
    private void ShowDragGhost(Point position)
    {
        // The ghost is placed on DragOverlayCanvas, using the same host-relative coordinates as
        // the pointer.
        var canvas = this.FindControl<Canvas>("DragOverlayCanvas")!;

        // 查找源面板 ViewModel 获取显示名
        var container = this.FindControl<Grid>("LayoutContainer")!;
        var sourceView = FindPanelView(container, _dragSourcePanelId);
        var sourcePanel = sourceView?.DataContext as TerminalPanelViewModel;
        // The label is the source panel's RootPath, or "Panel" when the view or the path cannot be
        // found.
        var displayName = sourcePanel?.RootPath ?? "Panel";

        var ghostIndicator = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(1),
            Margin = new Thickness(0, 0, 8, 0)
        };
        BindThemeBrush(ghostIndicator, Border.BackgroundProperty, "GhostBorder");

        var ghostLabel = new TextBlock
        {
            Text = displayName,
            FontSize = 11,
            MaxWidth = 180,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindThemeBrush(ghostLabel, TextBlock.ForegroundProperty, "PrimaryText");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { ghostIndicator, ghostLabel }
        };

        // The ghost itself is not hit-testable. Its background and border come from theme
        // resources.
        _dragGhost = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Child = content,
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 4 12 0 #40000000")
        };
        BindThemeBrush(_dragGhost, Border.BackgroundProperty, "GhostBackground");
        BindThemeBrush(_dragGhost, Border.BorderBrushProperty, "GhostBorder");
        // The start position gets the same 12 px offset as the moves, so the ghost does not jump
        // on the first move.
        Canvas.SetLeft(_dragGhost, position.X + 12);
        Canvas.SetTop(_dragGhost, position.Y + 12);
        canvas.Children.Add(_dragGhost);
    }

    private void RemoveDragGhost()
    {
        if (_dragGhost is null) return;
        var canvas = this.FindControl<Canvas>("DragOverlayCanvas")!;
        canvas.Children.Remove(_dragGhost);
        _dragGhost = null;
    }

    /// <summary>
    /// 显示源面板暗化覆盖层。
    /// </summary>
    private void ShowSourceDimOverlay()
    {
        var container = this.FindControl<Grid>("LayoutContainer")!;
        var canvas = this.FindControl<Canvas>("DragOverlayCanvas")!;
        // If the source view cannot be found, no dim overlay is drawn.
        var sourceView = FindPanelView(container, _dragSourcePanelId);
        if (sourceView is null) return;

        // The transform is null when the view cannot be related to this host visually. In that
        // case there is no overlay.
        var transformOpt = sourceView.TransformToVisual(this);
        if (transformOpt is null) return;

        // Host-relative positions are used directly as Canvas coordinates. They line up only while
        // DragOverlayCanvas starts at the host's origin.
        var topLeft = transformOpt.Value.Transform(new Point(0, 0));
        // The overlay has the panel's current size and is not hit-testable.
        _sourceDimOverlay = new Border
        {
            Width = sourceView.Bounds.Width,
            Height = sourceView.Bounds.Height,
            CornerRadius = new CornerRadius(4),
            IsHitTestVisible = false
        };
        BindThemeBrush(_sourceDimOverlay, Border.BackgroundProperty, "DragDimOverlay");
        Canvas.SetLeft(_sourceDimOverlay, topLeft.X);
        Canvas.SetTop(_sourceDimOverlay, topLeft.Y);
        canvas.Children.Add(_sourceDimOverlay);
    }

    private void RemoveSourceDimOverlay()
    {
        if (_sourceDimOverlay is null) return;
        var canvas = this.FindControl<Canvas>("DragOverlayCanvas")!;
        canvas.Children.Remove(_sourceDimOverlay);
        _sourceDimOverlay = null;
    }

    // ── Dock Targets ──

    /// <summary>
    /// 显示所有面板的 Dock 目标（背景 + 预览 + 指南针按钮）。
    /// 遍历所有 TerminalPanelView，将其 UI 碰撞区域映射到 Canvas 覆盖层坐标系。
    /// </summary>
    private void ShowDockTargets()
    {
        var container = this.FindControl<Grid>("LayoutContainer")!;
        var canvas = this.FindControl<Canvas>("DragOverlayCanvas")!;
        var allPanelViews = new List<TerminalPanelView>();
        CollectPanelViews(container, allPanelViews);

        // Every panel except the source gets a drop target.
        foreach (var pv in allPanelViews)
        {
            var vm = pv.DataContext as TerminalPanelViewModel;
            if (vm is null || vm.PanelId == _dragSourcePanelId)
                continue;

            var transformOpt = pv.TransformToVisual(this);
            if (transformOpt is null) continue;

            var topLeft = transformOpt.Value.Transform(new Point(0, 0));
            var panelBounds = new Rect(topLeft, pv.Bounds.Size);
            // Panels smaller than 60 px in either dimension get no target and cannot receive a
            // drop.
            if (panelBounds.Width < 60 || panelBounds.Height < 60)
                continue;

            // The target's overlays are added to the canvas now, and the target is remembered for
            // hit testing and removal.
            var target = CreatePanelDropTarget(vm.PanelId, panelBounds, canvas);
            _panelTargets.Add(target);
        }
    }

    private PanelDropTarget CreatePanelDropTarget(string panelId, Rect bounds, Canvas canvas)
    {
        // Backdrop
        var backdrop = new Border
        {
            Width = bounds.Width,
            Height = bounds.Height,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false
        };
        BindThemeBrush(backdrop, Border.BorderBrushProperty, "SubtleBorder");
        Canvas.SetLeft(backdrop, bounds.X);
        Canvas.SetTop(backdrop, bounds.Y);
        // The backdrop outlines the whole panel.
        canvas.Children.Add(backdrop);

        // Preview
        var preview = new Border
        {
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
            IsVisible = false
        };
        BindThemeBrush(preview, Border.BackgroundProperty, "DropZonePreview");
        BindThemeBrush(preview, Border.BorderBrushProperty, "DropZoneBorder");
        // One preview Border is created per target and kept hidden. ShowPreview resizes and moves
        // it as the direction changes.
        canvas.Children.Add(preview);

        // 创建指南针按钮：上/下/左/右 围绕面板中心，交换居中
        var centerX = bounds.X + bounds.Width / 2;
        // Example: bounds (0, 0, 200, 100) give a centre of (100, 50) and halfSize 14. The buttons
        // then sit at Top (86, 5), Bottom (86, 67), Left (55, 36), Right (117, 36) and Center (86,
        // 36).
        var centerY = bounds.Y + bounds.Height / 2;
        var buttonSize = DockButtonSize;
        var gap = DockButtonGap;
        var halfSize = buttonSize / 2;

        // Each tuple holds a direction, the button's top-left corner and the glyph shown on it.
        var buttons = new[]
        {
            (DropPosition.Top,    centerX - halfSize,    centerY - halfSize - gap - buttonSize, "↑"),
            (DropPosition.Bottom, centerX - halfSize,    centerY + halfSize + gap,              "↓"),
            (DropPosition.Left,   centerX - halfSize - gap - buttonSize, centerY - halfSize, "←"),
            (DropPosition.Right,  centerX + halfSize + gap,              centerY - halfSize, "→"),
            (DropPosition.Center, centerX - halfSize,    centerY - halfSize,                   "⇄"),
        };

        var compassButtons = new Dictionary<DropPosition, Border>();
        var hitRects = new Dictionary<DropPosition, Rect>();

        foreach (var (pos, x, y, icon) in buttons)
        {
            var btn = new Border
            {
                Width = buttonSize,
                Height = buttonSize,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = icon,
                    FontSize = 14,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                }
            };
            BindThemeBrush(btn, Border.BackgroundProperty, "DockButtonBackground");
            BindThemeBrush(btn, Border.BorderBrushProperty, "DockButtonBorder");
            BindThemeBrush((TextBlock)btn.Child, TextBlock.ForegroundProperty, "MutedText");
            Canvas.SetLeft(btn, x);
            Canvas.SetTop(btn, y);
            canvas.Children.Add(btn);

            compassButtons[pos] = btn;
            // Each hit area is 4 px larger on every side than its button, so 36×36 with the
            // default size. With a 3 px gap, neighbouring hit areas overlap.
            hitRects[pos] = new Rect(x - 4, y - 4, buttonSize + 8, buttonSize + 8);
        }

        // The panel bounds and hit rectangles are in host coordinates, the same space as the
        // pointer positions used in UpdateDockHighlight.
        return new PanelDropTarget
        {
            PanelId = panelId,
            PanelBounds = bounds,
            BackdropOverlay = backdrop,
            PreviewOverlay = preview,
            CompassButtons = compassButtons,
            ButtonHitRects = hitRects
        };
    }

    /// <summary>
    /// 已放置面板的边界和覆盖层信息。
    /// </summary>
    private sealed class PanelDropTarget
    {
        /// <summary>
        /// Bounds and hit rectangles are kept in host coordinates, together with the overlay
        /// elements, so they can be restyled and later removed.
        /// </summary>
        public required string PanelId { get; init; }
        public required Rect PanelBounds { get; init; }
        public required Border BackdropOverlay { get; init; }
        public required Border PreviewOverlay { get; init; }
        public required Dictionary<DropPosition, Border> CompassButtons { get; init; }
        public required Dictionary<DropPosition, Rect> ButtonHitRects { get; init; }
    }

    /// <summary>
    /// 更新拖拽时的指南针按钮高亮和预览区域。
    /// </summary>
    private void UpdateDockHighlight(Point mousePos)
    {
        PanelDropTarget? newHovered = null;
        DropPosition? newPosition = null;

        // The first target whose bounds contain the pointer wins. A pointer outside every target
        // leaves both values null, which clears the highlight.
        foreach (var target in _panelTargets)
        {
            if (target.PanelBounds.Contains(mousePos))
            {
                // 优先检测指南针按钮 hit rect
                foreach (var (pos, hitRect) in target.ButtonHitRects)
                {
                    // A compass button's hit area decides the direction when the pointer is over
                    // it.
                    if (hitRect.Contains(mousePos))
                    {
                        newHovered = target;
                        newPosition = pos;
                        break;
                    }
                }

                if (newPosition is not null) break;

                // 未命中按钮时，根据像素位置推断投放方向
                newHovered = target;
                // Otherwise the direction comes from where the pointer sits inside the panel.
                newPosition = InferDropPosition(target.PanelBounds, mousePos);
                break;
            }
        }

        // Unchanged hover skips all restyling. Enum and reference comparisons make this cheap on
        // every move.
        if (newHovered == _hoveredPanel && newPosition == _hoveredPosition)
            return;

        // 清除上一个目标的高亮
        if (_hoveredPanel is not null)
        {
            // The previous target's preview is hidden and its buttons go back to their theme
            // bindings.
            _hoveredPanel.PreviewOverlay.IsVisible = false;
            foreach (var (_, btn) in _hoveredPanel.CompassButtons)
            {
                BindThemeBrush(btn, Border.BackgroundProperty, "DockButtonBackground");
                BindThemeBrush(btn, Border.BorderBrushProperty, "DockButtonBorder");
                if (btn.Child is TextBlock tb)
                    BindThemeBrush(tb, TextBlock.ForegroundProperty, "MutedText");
            }
        }

        _hoveredPanel = newHovered;
        _hoveredPosition = newPosition;

        // 高亮当前方向
        if (newHovered is not null && newPosition is not null)
        {
            if (newHovered.CompassButtons.TryGetValue(newPosition.Value, out var hoveredBtn))
            {
                BindThemeBrush(hoveredBtn, Border.BackgroundProperty, "DockButtonHover");
                // The hovered button gets a fixed transparent border and white text, set directly,
                // until the restore above binds them again.
                hoveredBtn.BorderBrush = Brushes.Transparent;
                if (hoveredBtn.Child is TextBlock tb)
                    tb.Foreground = Brushes.White;
            }
            // The preview area is shown for the hovered direction.
            ShowPreview(newHovered, newPosition.Value);
        }
    }

    /// <summary>
    /// 根据鼠标在面板内的相对位置推断投放方向：
    /// - 上区域 → Top
    /// - 下区域 → Bottom
    /// - 左区域 → Left
    /// - 右区域 → Right
    /// - 中心区域 → Center（交换）
    /// </summary>
    private static DropPosition InferDropPosition(Rect panelBounds, Point mouse)
    {
        // The pointer position is expressed as fractions of the panel's width and height. Example:
        // bounds (0, 0, 200, 100) and a pointer at (30, 50) give relX 0.15 and relY 0.5, which is
        // Left.
        var relX = (mouse.X - panelBounds.X) / panelBounds.Width;
        var relY = (mouse.Y - panelBounds.Y) / panelBounds.Height;

        // The Top/Bottom bands are tested first, so corners resolve to Top or Bottom. Example:
        // relX 0.1 and relY 0.1 give Top. Only the middle 50% × 50% region gives Center, a swap.
        if (relY < 0.25) return DropPosition.Top;
        if (relY > 0.75) return DropPosition.Bottom;
        if (relX < 0.25) return DropPosition.Left;
        if (relX > 0.75) return DropPosition.Right;
        return DropPosition.Center;
    }

    /// <summary>
    /// 根据投放方向显示对应的预览区域。
    /// </summary>
    private static void ShowPreview(PanelDropTarget target, DropPosition position)
    {
        var bounds = target.PanelBounds;
        var preview = target.PreviewOverlay;

        // Edge drops preview the half of the target the panel would take. Center (a swap), and any
        // other value, previews the whole panel.
        var previewRect = position switch
        {
            DropPosition.Left   => new Rect(bounds.X, bounds.Y, bounds.Width * 0.5, bounds.Height),
            DropPosition.Right  => new Rect(bounds.X + bounds.Width * 0.5, bounds.Y, bounds.Width * 0.5, bounds.Height),
            DropPosition.Top    => new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height * 0.5),
            DropPosition.Bottom => new Rect(bounds.X, bounds.Y + bounds.Height * 0.5, bounds.Width, bounds.Height * 0.5),
            _                   => bounds,
        };

        // The same preview Border is moved and resized instead of a new one being created.
        preview.Width = previewRect.Width;
        preview.Height = previewRect.Height;
        Canvas.SetLeft(preview, previewRect.X);
        Canvas.SetTop(preview, previewRect.Y);
        preview.IsVisible = true;
    }

    private void RemoveDockTargets()
    {
        var canvas = this.FindControl<Canvas>("DragOverlayCanvas")!;
        // Every overlay element of every target is taken off the canvas.
        foreach (var target in _panelTargets)
        {
            canvas.Children.Remove(target.BackdropOverlay);
            canvas.Children.Remove(target.PreviewOverlay);
            foreach (var btn in target.CompassButtons.Values)
                canvas.Children.Remove(btn);
        }
        // The hover fields are reset here too, so a later drag starts with no highlight.
        _panelTargets.Clear();
        _hoveredPanel = null;
        _hoveredPosition = null;
    }

    // ── 拖放执行 ──

    /// <summary>
    /// 执行拖放操作。
    /// - swap: 交换两个面板
    /// - left/right/top/bottom: 在 ViewModel 中移动面板到目标旁边，然后重建视图
    /// </summary>
    private void ExecuteDrop(string sourcePanelId, string targetPanelId, DropPosition position)
    {
        var vm = DataContext as WorkspaceHostViewModel;
        if (vm is null) return;

        // Center swaps the two panels. The four edge directions ask the view model to move the
        // source next to the target, then rebuild the whole tree with new panel views.
        if (position == DropPosition.Center)
        {
            ExecuteSwap(sourcePanelId, targetPanelId);
        }
        else
        {
            // 左右上下 = move + split：从原位置移除，在目标面板旁边插入
            vm.MovePanelToPosition(sourcePanelId, targetPanelId, position);

            // 重建 UI
            RebuildView();
        }
    }

    /// <summary>
    /// 执行面板间交换。
    /// 同一父容器时交换 Grid.Column/Row；跨父容器时交换两个面板的 DataContext，期间设置 IsBeingMoved。
    /// </summary>
    private void ExecuteSwap(string panelIdA, string panelIdB)
    {
        var vm = DataContext as WorkspaceHostViewModel;
        if (vm is null) return;

        // Both panels must still be found under LayoutContainer, otherwise nothing changes.
        var container = this.FindControl<Grid>("LayoutContainer");
        var panelViewA = FindPanelView(container!, panelIdA);
        var panelViewB = FindPanelView(container!, panelIdB);
        if (panelViewA is null || panelViewB is null) return;

        var parentA = FindDirectParent(container!, panelViewA);
        var parentB = FindDirectParent(container!, panelViewB);
        if (parentA is null || parentB is null) return;

        // With the same parent, only the Grid.Column and Grid.Row values are exchanged, and the
        // views keep their places in Children. In both branches the view model's tree positions
        // are swapped afterwards.
        if (parentA == parentB)
        {
            // ── 同一父容器：只需交换 Grid.Column/Row 附加属性 ──
            var colA = Grid.GetColumn(panelViewA);
            var rowA = Grid.GetRow(panelViewA);
            var colB = Grid.GetColumn(panelViewB);
            var rowB = Grid.GetRow(panelViewB);
            Grid.SetColumn(panelViewA, colB);
            Grid.SetRow(panelViewA, rowB);
            Grid.SetColumn(panelViewB, colA);
            Grid.SetRow(panelViewB, rowA);
        }
        else
        {
            // With different parents, the views stay where they are and their view models are
            // exchanged. Each view passes through a null DataContext first, and IsBeingMoved is
            // reset in finally even if the assignment throws.
            panelViewA.IsBeingMoved = true;
            panelViewB.IsBeingMoved = true;
            try
            {
                var dcA = panelViewA.DataContext;
                var dcB = panelViewB.DataContext;
                panelViewA.DataContext = null;
                panelViewB.DataContext = null;
                panelViewA.DataContext = dcB;
                panelViewB.DataContext = dcA;
            }
            finally
            {
                panelViewA.IsBeingMoved = false;
                panelViewB.IsBeingMoved = false;
            }
        }

        // 交换 ViewModel 内的树位置
        vm.SwapPanelPositions(panelIdA, panelIdB);
    }

    /// <summary>
    /// 重建整个工作区的可视层级。
    /// </summary>
    private void RebuildView()
    {
        // Used after a move or split, when the view model's layout tree has changed shape.
        var vm = DataContext as WorkspaceHostViewModel;
        if (vm is null) return;

        // 显式清空容器，确保 Avalonia 移除所有旧面板
        var container = this.FindControl<Grid>("LayoutContainer")!;
        // The same clearing as OnDataContextChanged, so the old views and their drag handles are
        // gone before the new tree is added.
        container.Children.Clear();
        container.ColumnDefinitions.Clear();
        container.RowDefinitions.Clear();
        // The cleared panels' drag handles are dropped with them.
        _dragHandlers.Clear();

        // 直接构建新布局并添加，避免 DataContextChanged 重复构建
        container.Children.Add(BuildLayoutControl(vm.Layout, vm.PanelsById));

        // 重建树后必须重新绑定拖拽 handler
        AttachAllDragHandlers();

        // 布局完成后延迟刷新所有面板的 bridge
        _ = Task.Run(async () =>
        {
            // Waits 200 ms off the UI thread, then refreshes each panel's bridge in turn on the UI
            // thread.
            await Task.Delay(200);
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                foreach (var panelVm in vm.PanelsById.Values)
                {
                    await panelVm.Bridge.RefreshAsync(false);
                }
            });
        });
    }

    /// <summary>
    /// 在拖拽时隐藏所有面板的 WebView，避免 WebView2 原生窗口遮挡拖拽预览。
    /// </summary>
    private void HideAllWebViews()
    {
        // Called when a drag starts. It hides the WebViewContainer of every panel found under
        // LayoutContainer.
        var container = this.FindControl<Grid>("LayoutContainer")!;
        var allPanelViews = new List<TerminalPanelView>();
        CollectPanelViews(container, allPanelViews);

        foreach (var pv in allPanelViews)
        {
            // Panels without a WebViewContainer are skipped.
            var wvContainer = pv.FindControl<ContentControl>("WebViewContainer");
            if (wvContainer is not null)
            {
                wvContainer.IsVisible = false;
            }
        }
    }

    /// <summary>
    /// 恢复所有面板的 WebView 显示。
    /// </summary>
    private void ShowAllWebViews()
    {
        // Called on release. It makes every WebViewContainer found visible, whatever its state
        // before the drag.
        var container = this.FindControl<Grid>("LayoutContainer")!;
        var allPanelViews = new List<TerminalPanelView>();
        CollectPanelViews(container, allPanelViews);

        foreach (var pv in allPanelViews)
        {
            var wvContainer = pv.FindControl<ContentControl>("WebViewContainer");
            if (wvContainer is not null)
            {
                wvContainer.IsVisible = true;
            }
        }
    }

    // ── 工具方法 ──

    private static void CollectPanelViews(Control parent, List<TerminalPanelView> result)
    {
        // Panel views are collected and not searched further. Only Grids are searched, so panels
        // inside other kinds of container are not found.
        if (parent is TerminalPanelView pv)
        {
            result.Add(pv);
            return;
        }
        if (parent is Grid grid)
        {
            foreach (var child in grid.Children)
            {
                if (child is not null)
                    CollectPanelViews(child, result);
            }
        }
    }

    private static void BindThemeBrush(Control control, AvaloniaProperty property, string resourceKey)
    {
        // Binds to the application resource rather than reading it once, so the brush follows
        // theme changes. It needs Application.Current to be set.
        var app = Avalonia.Application.Current!;
        control.Bind(property, app.GetResourceObservable(resourceKey).ToBinding());
    }

    // Bindings via code-behind
    private static void BindThemeBrush(TextBlock textBlock, AvaloniaProperty property, string resourceKey)
    {
        // Same resource binding as the Control overload, applied to a TextBlock.
        var app = Avalonia.Application.Current!;
        textBlock.Bind(property, app.GetResourceObservable(resourceKey).ToBinding());
    }
}
