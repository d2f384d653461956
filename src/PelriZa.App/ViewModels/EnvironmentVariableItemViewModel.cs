using CommunityToolkit.Mvvm.ComponentModel;

namespace PelriZa.App.ViewModels;

/// <summary>One editable environment variable row of the create form.</summary>
public sealed partial class EnvironmentVariableItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _key = "";

    [ObservableProperty]
    private string _value = "";
}
