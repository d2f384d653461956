namespace PelriZa.Domain.Workspaces;

/// <summary>
/// Pure edits of a layout tree. Each returns a new tree; the input is never changed. A split left
/// with one child is replaced by that child, and the sizes of a split that lost a child are scaled
/// back to a sum of 1.
/// </summary>
public static class LayoutNodeOperations
{
    /// <summary>
    /// The tree without the leaf of <paramref name="panelId"/>; null when the id is not in the tree
    /// or when the leaf was the whole tree.
    /// </summary>
    public static LayoutNode? RemovePanelFromLayout(LayoutNode layout, string panelId)
    {
        if (!Contains(layout, panelId))
            return null;
        return Remove(layout, panelId);
    }

    /// <summary>
    /// Puts a new leaf beside the target leaf: Left and Right side by side, Top and Bottom stacked;
    /// Center counts as Right. An unknown target leaves the tree as it is.
    /// </summary>
    public static LayoutNode InsertNextTo(LayoutNode layout, string targetPanelId, string newPanelId, DropPosition position) =>
        Replace(layout, targetPanelId, leaf =>
        {
            var added = new LeafLayoutNode(newPanelId);
            var orientation = position is DropPosition.Top or DropPosition.Bottom ? "vertical" : "horizontal";
            LayoutNode[] children = position is DropPosition.Left or DropPosition.Top ? [added, leaf] : [leaf, added];
            return new SplitLayoutNode(orientation, children, [0.5, 0.5]);
        });

    /// <summary>
    /// Exchanges the places of two leaves; the tree's shape and sizes stay.
    /// </summary>
    public static LayoutNode SwapPanels(LayoutNode layout, string panelIdA, string panelIdB) => layout switch
    {
        LeafLayoutNode leaf when leaf.PanelId == panelIdA => new LeafLayoutNode(panelIdB),
        LeafLayoutNode leaf when leaf.PanelId == panelIdB => new LeafLayoutNode(panelIdA),
        SplitLayoutNode split => split with { Children = split.Children.Select(c => SwapPanels(c, panelIdA, panelIdB)).ToList() },
        _ => layout
    };

    /// <summary>
    /// Takes the source leaf out and puts it at the given edge of the target leaf. The same id for
    /// both, or an id not in the tree, leaves the tree as it is.
    /// </summary>
    public static LayoutNode MovePanel(LayoutNode layout, string sourcePanelId, string targetPanelId, DropPosition position)
    {
        if (sourcePanelId == targetPanelId || !Contains(layout, sourcePanelId) || !Contains(layout, targetPanelId))
            return layout;
        var without = Remove(layout, sourcePanelId);
        return without is null ? layout : InsertNextTo(without, targetPanelId, sourcePanelId, position);
    }

    private static bool Contains(LayoutNode node, string panelId) => node switch
    {
        LeafLayoutNode leaf => leaf.PanelId == panelId,
        SplitLayoutNode split => split.Children.Any(c => Contains(c, panelId)),
        _ => false
    };

    private static LayoutNode? Remove(LayoutNode node, string panelId)
    {
        if (node is LeafLayoutNode leaf)
            return leaf.PanelId == panelId ? null : leaf;
        if (node is not SplitLayoutNode split)
            return node;

        var children = new List<LayoutNode>();
        var sizes = new List<double>();
        for (var i = 0; i < split.Children.Count; i++)
        {
            var child = Remove(split.Children[i], panelId);
            if (child is null)
                continue;
            children.Add(child);
            sizes.Add(i < split.Sizes.Count ? split.Sizes[i] : 1.0 / split.Children.Count);
        }

        if (children.Count == 0)
            return null;
        if (children.Count == 1)
            return children[0];
        var total = sizes.Sum();
        return split with { Children = children, Sizes = sizes.Select(s => total > 0 ? s / total : 1.0 / sizes.Count).ToList() };
    }

    private static LayoutNode Replace(LayoutNode node, string panelId, Func<LeafLayoutNode, LayoutNode> replacement) => node switch
    {
        LeafLayoutNode leaf when leaf.PanelId == panelId => replacement(leaf),
        SplitLayoutNode split => split with { Children = split.Children.Select(c => Replace(c, panelId, replacement)).ToList() },
        _ => node
    };
}
