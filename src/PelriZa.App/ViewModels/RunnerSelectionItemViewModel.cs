using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.Domain.Runners;

namespace PelriZa.App.ViewModels;

/// <summary>
/// One runner of the catalog in the create form, with how many panels of it the workspace gets.
/// A runner is selected while its count is above zero; selecting it gives one panel.
/// </summary>
public sealed partial class RunnerSelectionItemViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelected), nameof(Header))]
    private int _count;

    public string RunnerId { get; }
    public string Name { get; }

    /// <summary>The name, followed by the count once more than one panel is asked for.</summary>
    public string Header => Count > 1 ? $"{Name} ×{Count}" : Name;

    public bool IsSelected
    {
        get => Count > 0;
        set => Count = value ? System.Math.Max(Count, 1) : 0;
    }

    public RunnerSelectionItemViewModel(RunnerDefinition runner)
    {
        RunnerId = runner.Id;
        Name = runner.Name;
    }
}
