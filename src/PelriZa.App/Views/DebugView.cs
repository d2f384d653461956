/*
 * Keeps the console of the selected debug item scrolled to the bottom as output arrives, and
 * passes card clicks, config toggling and copy-to-clipboard on to the view model. When the
 * DataContext is a DebugViewModel, the view watches SelectedItem and moves its single
 * OutputAppended subscription to each newly selected item. A new DataContext or detaching from the
 * visual tree drops both subscriptions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelriZa.App.ViewModels;
using System;
using System.ComponentModel;

namespace PelriZa.App.Views;

public partial class DebugView : UserControl
{
    // Store subscribed references so we can unsubscribe on
    // DataContext change or detach — prevents ghost event handlers hanging
    // on, re-scrolling stale consoles after the user has switched away.
    private WorkspaceDebugItemViewModel? _subscribedItem;
    private DebugViewModel? _subscribedVm;
    /// <summary>
    /// The handler delegate is stored because a lambda can only be removed with the same delegate
    /// instance that was added.
    /// </summary>
    private PropertyChangedEventHandler? _vmHandler;

    // Cache ScrollViewer reference
    private ScrollViewer? _consoleScrollViewer;

    public DebugView()
    {
        InitializeLayout();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe from previous DataContext
        UnsubscribeAll();

        if (DataContext is DebugViewModel vm)
        {
            // Subscribe to SelectedItem changes so we auto-scroll whichever card is active
            _vmHandler = (_, args) =>
            {
                if (args.PropertyName == nameof(DebugViewModel.SelectedItem))
                {
                    // This uses the captured vm rather than re-reading DataContext, so the handler
                    // stays tied to the view model it was registered on.
                    SubscribeAutoScroll(vm.SelectedItem);
                }
            };
            vm.PropertyChanged += _vmHandler;
            _subscribedVm = vm;

            // Subscribe to current selected item on load
            SubscribeAutoScroll(vm.SelectedItem);
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        UnsubscribeAll();
        // Cleared so that after re-attaching the control is looked up again in the new visual tree
        // instead of reusing a detached one.
        _consoleScrollViewer = null;
    }

    private void UnsubscribeAll()
    {
        if (_subscribedItem is not null)
            _subscribedItem.OutputAppended -= OnOutputAppended;
        _subscribedItem = null;

        if (_subscribedVm is not null && _vmHandler is not null)
            _subscribedVm.PropertyChanged -= _vmHandler;
        _subscribedVm = null;
        _vmHandler = null;
    }

    private void SubscribeAutoScroll(WorkspaceDebugItemViewModel? item)
    {
        // Unsubscribe from previous first
        if (_subscribedItem is not null)
            _subscribedItem.OutputAppended -= OnOutputAppended;

        // At most one item is subscribed at a time; a null selection leaves no OutputAppended
        // subscription.
        _subscribedItem = item;

        if (_subscribedItem is not null)
            _subscribedItem.OutputAppended += OnOutputAppended;
    }

    private void OnOutputAppended()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The posted call re-enters this method on the UI thread, where the check passes and
            // scrolling proceeds.
            Dispatcher.UIThread.Post(OnOutputAppended);
            return;
        }

        // Cache ScrollViewer reference once
        _consoleScrollViewer ??= this.FindControl<ScrollViewer>("ConsoleScrollViewer");

        if (_consoleScrollViewer is not null)
        {
            // Auto-scroll only if user is near the bottom (within 50px) or already at end
            var isNearBottom = _consoleScrollViewer.Offset.Y >=
                (_consoleScrollViewer.Extent.Height - _consoleScrollViewer.Viewport.Height - 50);

            if (isNearBottom)
                _consoleScrollViewer.ScrollToEnd();
        }
    }

    // ---------------------------------------------------------------------------
    // Event handlers
    // ---------------------------------------------------------------------------

    private void DebugItem_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only clicks whose sender is a Border bound to a WorkspaceDebugItemViewModel select an
        // item.
        if (sender is Border border && border.DataContext is WorkspaceDebugItemViewModel item)
        {
            if (DataContext is DebugViewModel vm)
                vm.SelectedItem = item;
        }
    }

    private void ToggleConfig_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DebugViewModel vm && vm.SelectedItem is not null)
            vm.SelectedItem.IsConfigExpanded = !vm.SelectedItem.IsConfigExpanded;
    }

    private async void CopyOutput_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DebugViewModel vm && vm.SelectedItem is not null)
        {
            var textToCopy = vm.SelectedItem.GetConsoleOutputForCopy();
            // Null or empty output is not copied, and nothing happens when the control has no
            // TopLevel or clipboard.
            if (!string.IsNullOrEmpty(textToCopy))
            {
                var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is not null)
                {
                    await clipboard.SetTextAsync(textToCopy);
                }
            }
        }
    }
}
