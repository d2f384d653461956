using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.Application.Workspaces;

namespace PelriZa.App.ViewModels;

/// <summary>A saved preset in the create form's preset list.</summary>
public sealed partial class WorkspacePresetItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isPinned;

    public WorkspacePreset Preset { get; }
    public string Name => Preset.Name;
    public string? Color => Preset.Color;
    public string FolderName { get; }

    /// <summary>The runners by name, with a count where a runner has more than one panel.</summary>
    public string AgentsSummary { get; }

    public WorkspacePresetItemViewModel(WorkspacePreset preset, Func<string, string> runnerName)
    {
        Preset = preset;
        _isPinned = preset.IsPinned;
        var name = System.IO.Path.GetFileName(preset.RootPath.TrimEnd('/', '\\'));
        FolderName = string.IsNullOrEmpty(name) ? preset.RootPath : name;
        AgentsSummary = string.Join(", ", preset.Runners.Select(r =>
            r.Count > 1 ? $"{runnerName(r.RunnerId)} ×{r.Count}" : runnerName(r.RunnerId)));
    }
}
