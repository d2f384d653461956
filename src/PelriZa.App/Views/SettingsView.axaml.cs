/*
 * Code-behind for the settings view that forwards pointer presses on runner cards and colour
 * swatches to the SettingsViewModel held in DataContext, and builds the Whisper model list's item
 * template in code. Each handler does nothing when DataContext is not a SettingsViewModel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Platform;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;

namespace PelriZa.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // This must follow InitializeComponent, which loads the markup that defines
        // WhisperModelList; both template arguments are ignored, so each item gets a new control.
        WhisperModelList.ItemTemplate = new FuncDataTemplate<WhisperModelItemViewModel>((_, _) => CreateWhisperModelItem());
    }

    /// <summary>A click on a runner card opens or closes its editor.</summary>
    private void RunnerRow_Click(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: RunnerProfileViewModel runner } && DataContext is SettingsViewModel vm)
            vm.ToggleEditing(runner);
    }

    /// <summary>
    /// Passes null rather than a hex string, for the no-colour choice.
    /// </summary>
    private void RunnerColorNone_Click(object? sender, PointerPressedEventArgs e)
    {
        (DataContext as SettingsViewModel)?.SetEditedRunnerColor(null);
    }

    /// <summary>The swatch's DataContext is a <see cref="ColorSwatch"/> (markup) or a colour string.</summary>
    private void RunnerColorSwatch_Click(object? sender, PointerPressedEventArgs e)
    {
        var hex = (sender as Control)?.DataContext switch
        {
            ColorSwatch swatch => swatch.Hex,
            string color => color,
            _ => null
        };
        // A sender whose DataContext is neither type gives null here, so the click is ignored.
        if (hex is not null)
            (DataContext as SettingsViewModel)?.SetEditedRunnerColor(hex);
    }
}
