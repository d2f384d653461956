using System.Collections.Generic;

namespace PelriZa.Domain.Workspaces;

/// <summary>Base layout tree node.</summary>
public abstract record LayoutNode(
    string Type); // Валидные: split, leaf

/// <summary>Split container node.</summary>
public sealed record SplitLayoutNode(
    string Orientation,
    IReadOnlyList<LayoutNode> Children,
    IReadOnlyList<double> Sizes) : LayoutNode("split");

/// <summary>Leaf node that references panel.</summary>
public sealed record LeafLayoutNode(string PanelId) : LayoutNode("leaf");
