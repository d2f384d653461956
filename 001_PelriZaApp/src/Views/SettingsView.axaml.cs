using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;

namespace PelriZa.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Loads the layout from the paired AXAML file, so it must run first.
        InitializeComponent();
    }
}
