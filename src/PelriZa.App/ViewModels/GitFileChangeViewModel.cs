using CommunityToolkit.Mvvm.ComponentModel;
using PelriZa.Domain.Git;

namespace PelriZa.App.ViewModels;

/// <summary>A group header in the changed-files list, e.g. "Staged Changes" with its file count.</summary>
public sealed record GitFileSectionHeader(string Title, int Count)
{
    public string CountText => Count.ToString();
}

/// <summary>
/// One changed file on one side (staged or not); a file changed on both sides has two entries.
/// </summary>
public sealed partial class GitFileChangeViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public GitFileChangeViewModel(GitFileChange change)
    {
        FilePath = change.FilePath;
        IsStaged = change.IsStaged;
        Status = change.Status;
        Insertions = change.Insertions;
        Deletions = change.Deletions;
    }

    /// <summary>Relative to the repository's top folder, with '/' separators, as git gives it.</summary>
    public string FilePath { get; }
    public bool IsStaged { get; }
    public GitFileStatus Status { get; }
    public int Insertions { get; }
    public int Deletions { get; }

    public string StatusLabel => Status switch
    {
        GitFileStatus.Modified => "M",
        GitFileStatus.Added => "A",
        GitFileStatus.Deleted => "D",
        GitFileStatus.Renamed => "R",
        _ => "U",
    };

    public string StatusBgColor => Status switch
    {
        GitFileStatus.Modified => "#EAB308",
        GitFileStatus.Added => "#22C55E",
        GitFileStatus.Deleted => "#EF4444",
        GitFileStatus.Renamed => "#3B82F6",
        _ => "#6B7280",
    };

    /// <summary>The folder part of the path, or null for a file at the top.</summary>
    public string? Directory => FilePath.LastIndexOf('/') is var i and > 0 ? FilePath[..i] : null;

    public string FileName => FilePath[(FilePath.LastIndexOf('/') + 1)..];

    public bool HasStats => Insertions > 0 || Deletions > 0;

    public string? InsertionsText => Insertions > 0 ? $"+{Insertions}" : null;

    public string? DeletionsText => Deletions > 0 ? $"-{Deletions}" : null;
}
