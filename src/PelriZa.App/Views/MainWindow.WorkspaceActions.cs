/*
 * Handles the main window's workspace toolbar actions. Each click handler checks that the
 * DataContext is a MainWindowViewModel with an active workspace, then awaits a view-model call and
 * logs any exception through AppLog, so nothing escapes the async void handler. Adding a runner
 * loads the runner catalog and groups it by runner type into a context menu; each menu item asks
 * the view model to add a panel for that runner's id. Reset-all first asks for confirmation. The
 * confirmation dialog and the workspace close dialog are built in code as borderless, transparent
 * modal windows laid over this window by CreateOverlayWindow, and each returns the user's choice
 * as the ShowDialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using PelriZa.App.ViewModels;
using PelriZa.Application.Logging;
using PelriZa.Domain.Runners;
using PelriZa.Domain.Workspaces;

namespace PelriZa.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the runner menu above the clicked button. It returns without showing anything if the
    /// DataContext is not the main view model, if no workspace is active, or if the workspace's
    /// PanelCount has already reached WorkspaceLimits.MaxPanels. For example, a workspace whose
    /// PanelCount equals MaxPanels never gets the menu.
    /// </summary>
    private async void AddRunner_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel mainVm)
        {
            return;
        }

        if (mainVm.ActiveWorkspace is null)
        {
            return;
        }

        if (mainVm.ActiveWorkspace.PanelCount >= WorkspaceLimits.MaxPanels)
        {
            return;
        }

        IReadOnlyList<RunnerDefinition> runners;
        try
        {
            // The catalog is awaited before any menu item is built, so a failed load leaves no
            // half-filled menu behind.
            runners = await mainVm.GetRunnerCatalogAsync();
        }
        catch (Exception ex)
        {
            // A failed catalog load is logged and leaves the menu closed.
            AppLog.Error(ex, "Load runner catalog failed");
            return;
        }

        var menu = new ContextMenu();

        // Each runner lands in exactly one of these three lists by its Type. A runner whose
        // RunnerType is any other value appears in no section.
        var aiRunners = runners.Where(r => r.Type == RunnerType.AiAgent).ToList();
        var shellRunners = runners.Where(r => r.Type == RunnerType.System).ToList();
        var customRunners = runners.Where(r => r.Type == RunnerType.Custom).ToList();

        // AI agents go first, so this is the only section passed addSeparator: false, while the
        // two after it pass true. Check AddRunnerSection's use of this flag before reordering
        // these calls.
        AddRunnerSection(menu, "AI Agents", aiRunners, addSeparator: false);
        AddRunnerSection(menu, "System Shells", shellRunners, addSeparator: true);
        AddRunnerSection(menu, "Custom Runners", customRunners, addSeparator: true);

        // If the sender is not a Button, the menu is built but never opened.
        if (sender is Button button)
        {
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Top;
            menu.Open(button);
        }
    }

    /// <summary>
    /// Adds a titled group of runners to the menu; each item adds a panel of its runner to the active
    /// workspace. An empty group adds nothing; addSeparator true puts a separator above the title when
    /// the menu already has items.
    /// </summary>
    private void AddRunnerSection(ContextMenu menu, string header, List<RunnerDefinition> runners, bool addSeparator)
    {
        // The separator test looks at the menu's current item count, not at the section's
        // position. So if there are no AI agents and two shells, the menu starts directly with the
        // System Shells title and no separator above it.
        if (runners.Count == 0)
            return;
        if (addSeparator && menu.Items.Count > 0)
            menu.Items.Add(new Separator());
        // The title is added as a disabled MenuItem, so it reads as a label and cannot be clicked.
        menu.Items.Add(new MenuItem { Header = header, IsEnabled = false });
        foreach (var runner in runners)
        {
            var item = new MenuItem { Header = runner.Name };
            // The lambda captures the foreach variable, which C# gives a fresh copy on each
            // iteration, so each item adds its own runner. DataContext is read again at click time
            // instead of reusing the view model from AddRunner_Click.
            item.Click += async (_, _) =>
            {
                if (DataContext is not MainWindowViewModel mainVm)
                    return;
                try
                {
                    await mainVm.AddPanelAsync(runner.Id);
                }
                catch (Exception ex)
                {
                    AppLog.Error(ex, "Add panel failed");
                }
            };
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Passes the active workspace's Id to EditWorkspaceCommand. ExecuteAsync is awaited so that a
    /// failure reaches the catch block and is logged.
    /// </summary>
    private async void EditWorkspace_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel mainVm && mainVm.ActiveWorkspace is not null)
        {
            try
            {
                await mainVm.EditWorkspaceCommand.ExecuteAsync(mainVm.ActiveWorkspace.Id);
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Edit workspace command failed");
            }
        }
    }

    /// <summary>
    /// Reloads every panel of the active workspace through the view model. Any exception is logged
    /// rather than left to escape the async void handler.
    /// </summary>
    private async void ReloadAllPanels_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel mainVm && mainVm.ActiveWorkspace is not null)
        {
            try
            {
                await mainVm.ReloadAllPanelsAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Reload all panels failed");
            }
        }
    }

    /// <summary>
    /// Asks for confirmation before resetting, because a reset stops and restarts every terminal
    /// session in the workspace.
    /// </summary>
    private async void ResetAllPanels_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel mainVm && mainVm.ActiveWorkspace is not null)
        {
            // The dialog sits outside the try block. A false result, from Cancel, Escape or a
            // click outside the box, returns without calling ResetAllPanelsAsync.
            if (!await ShowConfirmationDialogAsync("Reset All Panels?", "All terminal sessions in this workspace will be stopped and restarted."))
            {
                return;
            }

            try
            {
                await mainVm.ResetAllPanelsAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Reset all panels failed");
            }
        }
    }

    /// <summary>
    /// Reloads the active workspace by its Id through ReloadWorkspaceCommand, logging any failure.
    /// </summary>
    private async void ReloadWorkspace_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel mainVm && mainVm.ActiveWorkspace is not null)
        {
            try
            {
                await mainVm.ReloadWorkspaceCommand.ExecuteAsync(mainVm.ActiveWorkspace.Id);
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Reload workspace command failed");
            }
        }
    }

    /// <summary>
    /// Builds an undecorated window that copies this window's Bounds size and places itself at the
    /// screen point of this window's top-left corner, so it covers the main window. It has no
    /// taskbar entry, a transparent background, and the main window's current theme variant, so the
    /// resource lookups made by the dialogs resolve for the same theme.
    /// </summary>
    private Window CreateOverlayWindow()
    {
        var screenPos = this.PointToScreen(new Avalonia.Point(0, 0));
        return new Window
        {
            Width = Bounds.Width,
            Height = Bounds.Height,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new Avalonia.PixelPoint(screenPos.X, screenPos.Y),
            CanResize = false,
            ShowInTaskbar = false,
            SystemDecorations = SystemDecorations.None,
            Background = Avalonia.Media.Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            RequestedThemeVariant = ActualThemeVariant
        };
    }

    private Task<bool> ShowConfirmationDialogAsync(string title, string message)
    {
        var dialog = CreateOverlayWindow();

        // This full-size Border is the dimmed backdrop. Its background is bound through
        // GetResourceObservable, so it follows the OverlayBackground resource rather than a fixed
        // colour.
        var overlay = new Border
        {
            [!Border.BackgroundProperty] = dialog.GetResourceObservable("OverlayBackground").ToBinding(),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch
        };

        // The visible dialog box is centred on the backdrop. It is between 400 and 480 units wide,
        // with rounded corners and a black drop shadow offset downward.
        var dialogBorder = new Border
        {
            [!Border.BackgroundProperty] = dialog.GetResourceObservable("DialogBackground").ToBinding(),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(28, 24),
            MinWidth = 400,
            MaxWidth = 480,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            BoxShadow = new Avalonia.Media.BoxShadows(new Avalonia.Media.BoxShadow
            {
                OffsetX = 0, OffsetY = 8, Blur = 32, Color = Avalonia.Media.Color.Parse("#000000")
            })
        };

        var titleBlock = new TextBlock
        {
            Text = title,
            [!TextBlock.ForegroundProperty] = dialog.GetResourceObservable("PrimaryText").ToBinding(),
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(0, 0, 0, 12)
        };

        var messageBlock = new TextBlock
        {
            Text = message,
            [!TextBlock.ForegroundProperty] = dialog.GetResourceObservable("SecondaryText").ToBinding(),
            FontSize = 14,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 24)
        };

        // In the button row, column 0 holds Cancel at the left edge, and the star column takes the
        // remaining width. This pushes Confirm in column 2 to the right edge.
        var buttonRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            [!Button.BackgroundProperty] = dialog.GetResourceObservable("ButtonBackground").ToBinding(),
            [!Button.ForegroundProperty] = dialog.GetResourceObservable("SecondaryText").ToBinding(),
            Padding = new Avalonia.Thickness(20, 8),
            FontSize = 14,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        var confirmButton = new Button
        {
            Content = "Confirm",
            [!Button.BackgroundProperty] = dialog.GetResourceObservable("AccentBrush").ToBinding(),
            [!Button.ForegroundProperty] = dialog.GetResourceObservable("AccentText").ToBinding(),
            Padding = new Avalonia.Thickness(20, 8),
            FontSize = 14,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        Grid.SetColumn(cancelButton, 0);
        Grid.SetColumn(confirmButton, 2);
        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(confirmButton);

        var layout = new StackPanel();
        layout.Children.Add(titleBlock);
        layout.Children.Add(messageBlock);
        layout.Children.Add(buttonRow);

        dialogBorder.Child = layout;
        overlay.Child = dialogBorder;
        dialog.Content = overlay;

        // Close receives the result value that completes the task returned by ShowDialog<bool>.
        cancelButton.Click += (_, _) => dialog.Close(false);
        confirmButton.Click += (_, _) => dialog.Close(true);
        // The Source check makes only presses on the backdrop itself cancel. Presses inside the
        // dialog box come from a child element, so they fail the check and leave the dialog open.
        overlay.PointerPressed += (_, args) =>
        {
            if (args.Source == overlay)
            {
                dialog.Close(false);
            }
        };
        // Escape gives the same false result as Cancel.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                dialog.Close(false);
            }
        };

        // Shows the dialog modally with this window as its owner. The returned task completes with
        // the value passed to Close.
        return dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Asks how to close a workspace and returns Cancel, Sleep or Delete. The workspace name is
    /// placed in quotes in the title. When canSleep is false, the Sleep button is hidden, which
    /// leaves only Cancel and Delete.
    /// </summary>
    private Task<WorkspaceCloseAction> ShowWorkspaceCloseDialogAsync(string workspaceName, bool canSleep)
    {
        var dialog = CreateOverlayWindow();

        var overlay = new Border
        {
            [!Border.BackgroundProperty] = dialog.GetResourceObservable("OverlayBackground").ToBinding(),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch
        };

        var dialogBorder = new Border
        {
            [!Border.BackgroundProperty] = dialog.GetResourceObservable("DialogBackground").ToBinding(),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(28, 24),
            MinWidth = 400,
            MaxWidth = 480,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            BoxShadow = new Avalonia.Media.BoxShadows(new Avalonia.Media.BoxShadow
            {
                OffsetX = 0, OffsetY = 8, Blur = 32, Color = Avalonia.Media.Color.Parse("#000000")
            })
        };

        var titleBlock = new TextBlock
        {
            Text = $"Close \"{workspaceName}\"?",
            [!TextBlock.ForegroundProperty] = dialog.GetResourceObservable("PrimaryText").ToBinding(),
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Margin = new Avalonia.Thickness(0, 0, 0, 12)
        };

        var messageBlock = new TextBlock
        {
            Text = "This will stop all running terminals in this workspace.",
            [!TextBlock.ForegroundProperty] = dialog.GetResourceObservable("SecondaryText").ToBinding(),
            FontSize = 14,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 24)
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            [!Button.BackgroundProperty] = dialog.GetResourceObservable("ButtonBackground").ToBinding(),
            [!Button.ForegroundProperty] = dialog.GetResourceObservable("SecondaryText").ToBinding(),
            Padding = new Avalonia.Thickness(20, 8),
            FontSize = 14,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // Unlike the theme-bound buttons, Sleep and Delete use fixed colours. Each is an outline
        // button: a transparent background with a 1-unit border and text in the same colour.
        var sleepButton = new Button
        {
            Content = "Sleep",
            Background = Avalonia.Media.Brushes.Transparent,
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#7C3AED"), 1),
            BorderThickness = new Avalonia.Thickness(1),
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#7C3AED"), 1),
            Padding = new Avalonia.Thickness(20, 8),
            FontSize = 14,
            Cursor = new Cursor(StandardCursorType.Hand),
            IsVisible = canSleep
        };

        var deleteButton = new Button
        {
            Content = "Delete",
            Background = Avalonia.Media.Brushes.Transparent,
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444"), 1),
            BorderThickness = new Avalonia.Thickness(1),
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444"), 1),
            Padding = new Avalonia.Thickness(20, 8),
            FontSize = 14,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // The action row is a right-aligned horizontal stack with 8 units between buttons. A Sleep
        // button hidden through IsVisible takes no space in the row, so Cancel and Delete sit next
        // to each other.
        var actionRow = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right
        };
        actionRow.Children.Add(cancelButton);
        actionRow.Children.Add(sleepButton);
        actionRow.Children.Add(deleteButton);

        var layout = new StackPanel();
        layout.Children.Add(titleBlock);
        layout.Children.Add(messageBlock);
        layout.Children.Add(actionRow);

        dialogBorder.Child = layout;
        overlay.Child = dialogBorder;
        dialog.Content = overlay;

        cancelButton.Click += (_, _) => dialog.Close(WorkspaceCloseAction.Cancel);
        sleepButton.Click += (_, _) => dialog.Close(WorkspaceCloseAction.Sleep);
        deleteButton.Click += (_, _) => dialog.Close(WorkspaceCloseAction.Delete);
        // Clicking the backdrop, like pressing Escape below, maps to Cancel, the same result as
        // the Cancel button.
        overlay.PointerPressed += (_, args) =>
        {
            if (args.Source == overlay)
            {
                dialog.Close(WorkspaceCloseAction.Cancel);
            }
        };
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                dialog.Close(WorkspaceCloseAction.Cancel);
            }
        };

        // The awaiting caller receives whichever WorkspaceCloseAction was passed to Close.
        return dialog.ShowDialog<WorkspaceCloseAction>(this);
    }
}
