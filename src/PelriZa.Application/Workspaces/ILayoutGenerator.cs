/*
 * Builds a layout tree from panel ids, three columns by default.
 */
using PelriZa.Domain.Workspaces;

namespace PelriZa.Application.Workspaces;

public interface ILayoutGenerator
{
    LayoutNode Generate(IReadOnlyList<string> panelIds, int columns = 3);
}
