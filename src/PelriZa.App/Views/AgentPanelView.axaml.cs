/*
 * Code-behind for the agent panel: a header click toggles expansion, and an agent-row click
 * selects that row and navigates to its workspace and panel, both through the AgentPanelViewModel
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PelriZa.App.ViewModels;

namespace PelriZa.App.Views;

public partial class AgentPanelView : UserControl
{
    public AgentPanelView()
    {
        InitializeComponent();

        // Wire up header toggle
        var headerBorder = this.FindControl<Border>("HeaderBorder");
        // Without a control named HeaderBorder, no handler is attached and header clicks do
        // nothing.
        if (headerBorder != null)
        {
            headerBorder.PointerPressed += Header_PointerPressed;
        }
    }

    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is AgentPanelViewModel vm)
        {
            vm.ToggleExpanded();
        }
    }

    private void AgentItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The row's AgentItemViewModel comes from the clicked Border's DataContext; any other
        // sender is ignored.
        if (sender is Border border && border.DataContext is AgentItemViewModel item)
        {
            if (DataContext is AgentPanelViewModel vm)
            {
                vm.SelectedItem = item;
                vm.NavigateToAgent(item.WorkspaceId, item.PanelId);
            }
        }
    }
}
