/*
 * Code-behind for a form whose DataContext is a NewWorkspaceDialogViewModel. Each handler reads
 * the item bound to the pressed or clicked control from that control's DataContext and passes it
 * to the view model, for colours, column counts, recent paths, runner counts, environment
 * variables and presets. The colour and column highlights are not bound: they are applied by
 * walking the visual tree and setting border brushes. The walk runs after a DataContext change,
 * after a relevant property change, and after a direct pick.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelriZa.App.ViewModels;
using PelriZa.Domain.Workspaces;
using System.Linq;

namespace PelriZa.App.Views;

public partial class CreateWorkspaceView : UserControl
{
    public CreateWorkspaceView()
    {
        InitializeComponent();
        // The post is deferred to Loaded priority so that the borders built for the new
        // DataContext are present when the walk runs.
        DataContextChanged += (_, _) => Dispatcher.UIThread.Post(() => { UpdateSwatchSelection(); UpdateColumnSelection(); }, DispatcherPriority.Loaded);
        // The one view serves every form in turn, so each new form starts at its top.
        DataContextChanged += (_, _) => Dispatcher.UIThread.Post(() => this.FindDescendantOfType<ScrollViewer>()?.ScrollToHome(), DispatcherPriority.Loaded);
        // A colour or column count set by the form itself (a preset, edit mode, Clear) restyles too.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is NewWorkspaceDialogViewModel vm)
                vm.PropertyChanged += (s, e) =>
                {
                    // Comparing the sender with the current DataContext means a handler attached
                    // to a view model that is no longer shown does nothing.
                    if (s == DataContext && e.PropertyName is nameof(vm.SelectedColor) or nameof(vm.Columns))
                    {
                        UpdateSwatchSelection();
                        UpdateColumnSelection();
                    }
                };
        };
    }

    private void ColorSwatch_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not string color) return;
        if (DataContext is NewWorkspaceDialogViewModel vm)
        {
            // Pressing the swatch that is already selected clears the colour, so one swatch both
            // selects and deselects.
            vm.SelectedColor = vm.SelectedColor == color ? null : color;
            UpdateSwatchSelection();
        }
    }

    private void UpdateSwatchSelection()
    {
        if (DataContext is not NewWorkspaceDialogViewModel vm) return;
        var selected = vm.SelectedColor;
        foreach (var border in this.GetVisualDescendants().OfType<Border>())
        {
            // Only borders bound to a palette colour are restyled, so other borders that carry a
            // string DataContext keep their own brush.
            if (border.DataContext is not string color || !NewWorkspaceDialogViewModel.ColorPalette.Contains(color)) continue;
            // If the PrimaryText resource is missing or is not a brush, the selected swatch falls
            // back to a white border.
            border.BorderBrush = color == selected
                ? (this.TryFindResource("PrimaryText", ActualThemeVariant, out var primary) && primary is IBrush b ? b : Brushes.White)
                : Brushes.Transparent;
        }
    }

    private void ClearColor_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is NewWorkspaceDialogViewModel vm)
            vm.SelectedColor = null;
    }

    private void RecentPath_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Border border && border.DataContext is RecentPathItemViewModel item)
        {
            if (DataContext is NewWorkspaceDialogViewModel vm)
                vm.SelectRecentPath(item.Path);
        }
    }

    private async void TogglePin_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not RecentPathItemViewModel item)
            return;

        if (DataContext is NewWorkspaceDialogViewModel vm)
            await vm.TogglePinAsync(item.Path);
    }

    private bool _isBrowsing;

    private async void BrowseFolder_Click(object? sender, RoutedEventArgs e)
    {
        // This flag stops a second picker from opening while one is still awaited. The finally
        // block clears it on every path, including the early return when no TopLevel is found.
        if (_isBrowsing) return;
        _isBrowsing = true;
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var options = new FolderPickerOpenOptions
            {
                Title = "Select root folder",
                AllowMultiple = false
            };

            var result = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
            if (result.Count > 0)
            {
                if (DataContext is NewWorkspaceDialogViewModel vm)
                    vm.RootPath = result[0].Path.LocalPath;
            }
        }
        finally
        {
            _isBrowsing = false;
        }
    }

    private void IncreaseRunner_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not RunnerSelectionItemViewModel item)
            return;
        // The cap applies to the total across all runners, so no single runner can be raised once
        // the sum reaches WorkspaceLimits.MaxPanels.
        if (DataContext is NewWorkspaceDialogViewModel vm && vm.TotalSelectedRunners < WorkspaceLimits.MaxPanels)
        {
            item.Count++;
            // The counts are changed in place, so the view model is told to re-check whether the
            // form can be created.
            vm.NotifyCanCreate();
        }
    }

    private void DecreaseRunner_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not RunnerSelectionItemViewModel item)
            return;
        // Counts never drop below zero.
        if (item.Count > 0)
        {
            item.Count--;
            if (DataContext is NewWorkspaceDialogViewModel vm)
                vm.NotifyCanCreate();
        }
    }

    // A tap on a button inside a runner tile is left to that button, so it does not also add a
    // panel through the tile's tap command.
    private void RunnerButton_Tapped(object? sender, TappedEventArgs e) => e.Handled = true;

    private void ColumnOption_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not int cols) return;
        if (DataContext is NewWorkspaceDialogViewModel vm)
        {
            vm.Columns = cols;
            UpdateColumnSelection();
        }
    }

    private void UpdateColumnSelection()
    {
        if (DataContext is not NewWorkspaceDialogViewModel vm) return;
        var selected = vm.Columns;
        foreach (var border in this.GetVisualDescendants().OfType<Border>())
        {
            // Only borders bound to one of the listed column options are restyled.
            if (border.DataContext is not int cols || !NewWorkspaceDialogViewModel.ColumnOptions.Contains(cols)) continue;
            // If AccentBrush is not found, the selected option falls back to a white border.
            border.BorderBrush = cols == selected
                ? (this.TryFindResource("AccentBrush", ActualThemeVariant, out var a) && a is IBrush b ? b : Brushes.White)
                : Brushes.Transparent;
        }
    }

    private void RemoveEnvVar_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not EnvironmentVariableItemViewModel item)
            return;
        if (DataContext is NewWorkspaceDialogViewModel vm)
            vm.EnvironmentVariables.Remove(item);
    }

    private void Preset_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press that starts inside a button within the preset tile is left to that button and
        // does not open the preset.
        if (e.Source is Control source && source.FindAncestorOfType<Button>() is not null)
            return;

        if (sender is Border border && border.DataContext is WorkspacePresetItemViewModel preset)
        {
            if (DataContext is NewWorkspaceDialogViewModel vm)
                vm.OpenPresetCommand.Execute(preset);
        }
    }
}
