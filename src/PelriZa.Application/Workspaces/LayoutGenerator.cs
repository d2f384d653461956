/*
 * Arranges panel ids into a grid-shaped layout tree: ids are cut into rows of up to the column
 * count, each row becomes a horizontal split with equal weights, and the rows stack in a vertical
 * split with equal weights; any group of one collapses to a bare node.
 */
using PelriZa.Domain.Workspaces;

namespace PelriZa.Application.Workspaces;

public sealed class LayoutGenerator : ILayoutGenerator
{
    public LayoutNode Generate(IReadOnlyList<string> panelIds, int columns = 3)
    {
        ArgumentNullException.ThrowIfNull(panelIds);
        if (panelIds.Count is < 1 or > WorkspaceLimits.MaxPanels)
        {
            throw new ArgumentOutOfRangeException(nameof(panelIds), $"Panel count must be between 1 and {WorkspaceLimits.MaxPanels}.");
        }

        // A column count of zero or less falls back to 1, so each panel gets its own row; a step
        // of 0 would never advance the loop.
        if (columns < 1)
        {
            columns = 1;
        }

        if (panelIds.Count == 1)
        {
            return new LeafLayoutNode(panelIds[0]);
        }

        var rows = new List<LayoutNode>();
        // For example, 5 ids with 3 columns give rows of 3 and 2, weighted 1/3 and 1/2 each, and
        // the two rows are weighted 0.5 each.
        for (var i = 0; i < panelIds.Count; i += columns)
        {
            var rowIds = panelIds.Skip(i).Take(columns).ToList();
            if (rowIds.Count == 1)
            {
                rows.Add(new LeafLayoutNode(rowIds[0]));
            }
            else
            {
                var children = rowIds.Select(id => (LayoutNode)new LeafLayoutNode(id)).ToList();
                var weights = children.Select(_ => 1d / children.Count).ToList();
                rows.Add(new SplitLayoutNode("horizontal", children, weights));
            }
        }

        if (rows.Count == 1)
        {
            return rows[0];
        }

        var rowWeights = rows.Select(_ => 1d / rows.Count).ToList();
        return new SplitLayoutNode("vertical", rows, rowWeights);
    }
}
