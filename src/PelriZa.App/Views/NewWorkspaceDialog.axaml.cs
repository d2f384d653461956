/*
 * Code-behind for a dialog that forwards UI events to its NewWorkspaceDialogViewModel data
 * context. When the dialog opens it runs the view model's loaded command and logs any failure. The
 * folder picker writes the chosen local path into RootPath. Row buttons find their item through
 * the clicked control's data context to change runner counts or remove environment variables.
 * Count changes call NotifyCanCreate so the view model can re-check whether creation is allowed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelriZa.App.ViewModels;
using PelriZa.Application.Logging;
using PelriZa.Domain.Workspaces;

namespace PelriZa.App.Views;

public partial class NewWorkspaceDialog : Window
{
    public NewWorkspaceDialog()
    {
        InitializeComponent();
    }

    protected override async void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is NewWorkspaceDialogViewModel vm)
        {
            // OnOpened is async void, so no caller could observe an exception; it is logged here
            // instead.
            try
            {
                await vm.LoadedCommand.ExecuteAsync(null);
            }
            catch (System.Exception ex)
            {
                AppLog.Error(ex, "Failed to load workspace dialog data");
            }
        }
    }

    private async void BrowseFolder_Click(object? sender, RoutedEventArgs e)
    {
        var path = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select root folder",
            AllowMultiple = false
        });
        // An empty picker result leaves RootPath unchanged.
        if (path.Count > 0 && DataContext is NewWorkspaceDialogViewModel vm)
            vm.RootPath = path[0].Path.LocalPath;
    }

    private void IncreaseRunner_Click(object? sender, RoutedEventArgs e)
    {
        // The check runs before the increment, so with MaxPanels 4 and 4 runners already selected,
        // the click does nothing.
        if (sender is Control { DataContext: RunnerSelectionItemViewModel item } &&
            DataContext is NewWorkspaceDialogViewModel vm &&
            vm.TotalSelectedRunners < WorkspaceLimits.MaxPanels)
        {
            item.Count++;
            vm.NotifyCanCreate();
        }
    }

    private void DecreaseRunner_Click(object? sender, RoutedEventArgs e)
    {
        // The Count > 0 guard stops a count from going below zero.
        if (sender is Control { DataContext: RunnerSelectionItemViewModel item } &&
            item.Count > 0)
        {
            item.Count--;
            if (DataContext is NewWorkspaceDialogViewModel vm)
                vm.NotifyCanCreate();
        }
    }

    private void RemoveEnvVar_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: EnvironmentVariableItemViewModel item } &&
            DataContext is NewWorkspaceDialogViewModel vm)
        {
            vm.EnvironmentVariables.Remove(item);
        }
    }

}
