using PelriZa.Application.Workspaces;

namespace PelriZa.App.ViewModels;

/// <summary>A recently used root folder, shown by its folder name.</summary>
public sealed class RecentPathItemViewModel
{
    public string Path { get; }
    public bool IsPinned { get; }
    public string FolderName { get; }
    public string ParentPath { get; }
    public string DisplayName => FolderName;

    public RecentPathItemViewModel(RecentPath recent)
    {
        Path = recent.Path;
        IsPinned = recent.IsPinned;
        var trimmed = recent.Path.TrimEnd('/', '\\');
        var name = System.IO.Path.GetFileName(trimmed);
        FolderName = string.IsNullOrEmpty(name) ? recent.Path : name;
        // The parent keeps its trailing separator so it reads straight into the folder name.
        ParentPath = trimmed[..^name.Length];
    }
}
