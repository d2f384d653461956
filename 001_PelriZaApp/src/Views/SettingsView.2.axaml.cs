using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using PelriZa.App.ViewModels;

namespace PelriZa.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Loads the markup, which hooks PointerPressed handlers by their names.
        InitializeComponent();
    }
}
