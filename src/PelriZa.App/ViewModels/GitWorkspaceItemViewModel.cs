/*
 * Backs one workspace's git panel: it asks IGitService for the repository status, groups the
 * changed files into one flat list of section headers and file entries, and when an entry is
 * selected it fetches that file's unified diff and turns it into side-by-side rows. Refreshes and
 * diff loads each own a CancellationTokenSource, and starting a new one cancels the one before it.
 * Results are written to bound properties through the Avalonia UI dispatcher. A refresh keeps the
 * selected file selected by matching its path and staged flag, and Dispose cancels both kinds of
 * work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelriZa.Application.Git;
using PelriZa.Application.Logging;
using PelriZa.Domain.Git;

namespace PelriZa.App.ViewModels;

public sealed partial class GitWorkspaceItemViewModel : ObservableObject, IDisposable
{
    private readonly IGitService _gitService;
    /// <summary>
    /// Replaced on every refresh, so that an older refresh sees its token cancelled and returns
    /// before applying stale status.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Belongs to the latest diff load; LoadDiffAsync compares its token with its own to tell
    /// whether a newer load cancelled it.
    /// </summary>
    private CancellationTokenSource? _diffCts;

    [ObservableProperty] private string _workspaceName;
    [ObservableProperty] private string? _currentBranch;
    [ObservableProperty] private bool _isGitRepo;
    /// <summary>
    /// Starts true because the constructor begins a refresh at once.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private bool _isDiffLoading;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private GitFileChangeViewModel? _selectedChange;
    [ObservableProperty] private string _changesSummary = "";
    [ObservableProperty] private string? _aheadBehindText;
    [ObservableProperty] private string? _totalStatsText;
    [ObservableProperty] private string? _totalInsertionsText;
    [ObservableProperty] private string? _totalDeletionsText;
    [ObservableProperty] private IReadOnlyList<SideBySideDiffLine> _diffLines = [];

    public string WorkspaceId { get; }
    public string RootPath { get; }

    /// <summary>
    /// Headers are only added for non-empty groups, so this count is above zero exactly when at
    /// least one file entry exists.
    /// </summary>
    public bool HasChanges => FileListItems.Count > 0;

    /// <summary>
    /// Computed from FileListItems rather than stored, so RefreshAsync raises its change
    /// notification by hand; the first color means file entries exist, the second a clean
    /// repository, the third no repository.
    /// </summary>
    public string StatusDotColor => IsGitRepo
        ? FileListItems.OfType<GitFileChangeViewModel>().Any() ? "#EAB308" : "#22C55E"
        : "#888888";

    /// <summary>
    /// Flat list of items: GitFileSectionHeader entries and GitFileChangeViewModel entries.
    /// Headers are only added for groups that have items.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<object> FileListItems { get; } = [];

    public GitWorkspaceItemViewModel(string workspaceId, string workspaceName, string rootPath, IGitService gitService)
    {
        WorkspaceId = workspaceId;
        _workspaceName = workspaceName;
        RootPath = rootPath;
        _gitService = gitService;
        // Started without awaiting; RefreshAsync catches its own failures, so nothing is lost by
        // discarding the task.
        RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Cancelling the previous refresh first makes its later IsCancellationRequested checks
        // stop it from overwriting newer results.
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = new CancellationTokenSource();
        var ct = _refreshCts.Token;

        await Dispatcher.UIThread.InvokeAsync(() => IsLoading = true);
        // A newer refresh may have started while waiting for the UI thread.
        if (ct.IsCancellationRequested) return;

        try
        {
            var info = await _gitService.GetStatusAsync(RootPath, ct);
            // Checked again in case the service returned normally after cancellation instead of
            // throwing.
            if (ct.IsCancellationRequested) return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A null status is treated as "not a repository", and every displayed value is
                // reset.
                if (info is null)
                {
                    IsGitRepo = false;
                    CurrentBranch = null;
                    FileListItems.Clear();
                    DiffLines = [];
                    ChangesSummary = "Not a git repository";
                    AheadBehindText = null;
                    TotalStatsText = null;
                    TotalInsertionsText = null;
                    TotalDeletionsText = null;
                }
                else
                {
                    IsGitRepo = true;
                    // A detached head shows the Branch value wrapped in parentheses.
                    CurrentBranch = info.IsDetached ? $"({info.Branch})" : info.Branch;
                    AheadBehindText = FormatAheadBehind(info.AheadBy, info.BehindBy);

                    // Preserve the currently-selected entry by (path, staged)
                    var selectedPath = SelectedChange?.FilePath;
                    // The list is rebuilt with new entry objects, so the old selection can only be
                    // found again by these values, not by reference.
                    var selectedStaged = SelectedChange?.IsStaged;

                    // Build flat list: only add headers for non-empty groups
                    FileListItems.Clear();

                    var staged = info.Changes.Where(c => c.IsStaged).ToList();
                    // Untracked files are excluded here so they appear only under their own
                    // heading.
                    var unstaged = info.Changes.Where(c => !c.IsStaged && c.Status != GitFileStatus.Untracked).ToList();
                    var untracked = info.Changes.Where(c => c.Status == GitFileStatus.Untracked).ToList();

                    if (staged.Count > 0)
                    {
                        // Resulting order is staged, then changes, then untracked, each group
                        // preceded by a header carrying its count.
                        FileListItems.Add(new GitFileSectionHeader("Staged Changes", staged.Count));
                        foreach (var c in staged)
                            FileListItems.Add(new GitFileChangeViewModel(c));
                    }

                    if (unstaged.Count > 0)
                    {
                        FileListItems.Add(new GitFileSectionHeader("Changes", unstaged.Count));
                        foreach (var c in unstaged)
                            FileListItems.Add(new GitFileChangeViewModel(c));
                    }

                    if (untracked.Count > 0)
                    {
                        FileListItems.Add(new GitFileSectionHeader("Untracked Files", untracked.Count));
                        foreach (var c in untracked)
                            FileListItems.Add(new GitFileChangeViewModel(c));
                    }

                    ChangesSummary = BuildChangesSummary(info.Changes);
                    TotalStatsText = BuildTotalStats(info.Changes);

                    var totalIns = info.Changes.Sum(c => c.Insertions);
                    var totalDel = info.Changes.Sum(c => c.Deletions);
                    // Null instead of "+0" or "-0" when a total is zero.
                    TotalInsertionsText = totalIns > 0 ? $"+{totalIns}" : null;
                    TotalDeletionsText = totalDel > 0 ? $"-{totalDel}" : null;

                    // Re-select the previously-selected change if it still exists
                    if (selectedPath is not null)
                    {
                        // If the file is gone this sets null, which clears the diff; if found, the
                        // new instance triggers OnSelectedChangeChanged and the diff is reloaded.
                        SelectedChange = FileListItems.OfType<GitFileChangeViewModel>()
                            .FirstOrDefault(c => c.FilePath == selectedPath && c.IsStaged == selectedStaged);
                    }
                }

                IsLoading = false;
                OnPropertyChanged(nameof(HasChanges));
                OnPropertyChanged(nameof(StatusDotColor));
            });
        }
        catch (OperationCanceledException)
        {
            // Refresh cancelled by a newer refresh - no UI update, do not clear IsLoading
        }
        catch (Exception ex)
        {
            // Only IsLoading and the summary change below, so the previous file list stays visible
            // with the error text.
            AppLog.Error(ex, $"Git refresh failed for {RootPath}");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsLoading = false;
                ChangesSummary = $"Error: {ex.Message}";
            });
        }
    }

    /// <summary>
    /// Runs before the new value is stored, keeping each entry's own IsSelected flag in step with
    /// SelectedChange.
    /// </summary>
    partial void OnSelectedChangeChanging(GitFileChangeViewModel? oldValue, GitFileChangeViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }

    partial void OnSelectedChangeChanged(GitFileChangeViewModel? value)
    {
        if (value is null)
        {
            // A load still under way for the old file must not fill in its diff.
            _diffCts?.Cancel();
            DiffLines = [];
            return;
        }
        // Not awaited; LoadDiffAsync handles its own exceptions.
        _ = LoadDiffAsync(value);
    }

    private async Task LoadDiffAsync(GitFileChangeViewModel change)
    {
        // Cancel any previous diff load
        _diffCts?.Cancel();
        _diffCts?.Dispose();
        _diffCts = new CancellationTokenSource();
        var ct = _diffCts.Token;

        // The old diff is cleared at once so the previous file's rows are not shown while the new
        // one loads.
        IsDiffLoading = true;
        DiffLines = [];

        try
        {
            var rawDiff = await _gitService.GetDiffAsync(RootPath, change.FilePath, change.IsStaged, ct);
            // Parsed before dispatching, so the UI thread only assigns the finished list.
            var sideBySide = ParseSideBySide(rawDiff);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DiffLines = sideBySide;
                IsDiffLoading = false;
            });
        }
        catch (OperationCanceledException)
        {
            // A newer load that cancelled this one keeps the spinner until it ends itself.
            if (_diffCts is null || _diffCts.Token == ct)
                await Dispatcher.UIThread.InvokeAsync(() => IsDiffLoading = false);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, $"Diff load failed for {change.FilePath}");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The error message is shown as one header row in the left column.
                DiffLines =
                [
                    new SideBySideDiffLine(null, $"(Error: {ex.Message})", null, "", DiffLineType.Header, DiffLineType.Header)
                ];
                IsDiffLoading = false;
            });
        }
    }

    /// <summary>
    /// Walks the unified diff line by line, tracking old and new line numbers from hunk headers,
    /// and buffers each run of removed and added lines so FlushPending can pair them row by row.
    /// </summary>
    private static List<SideBySideDiffLine> ParseSideBySide(string unifiedDiff)
    {
        var result = new List<SideBySideDiffLine>();
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF output.
        var lines = unifiedDiff.Split('\n');
        // Each holds the last number used on its side; every row increments before use.
        int leftNum = 0, rightNum = 0;
        var inHunk = false;
        var removedBuffer = new List<string>();
        var addedBuffer = new List<string>();

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');

            // File headers / diff metadata — always show as a full-width header. "--- " and "+++ "
            // are headers only before a file's first hunk; inside one they are a removed "-- " or
            // added "++ " line.
            if (line.StartsWith("diff ") || line.StartsWith("index ")
                || (!inHunk && (line.StartsWith("--- ") || line.StartsWith("+++ ")))
                || line.StartsWith("new file") || line.StartsWith("deleted file")
                || line.StartsWith("rename"))
            {
                FlushPending();
                // A new file section resets the flag so that file's "--- " and "+++ " lines are
                // headers again.
                if (line.StartsWith("diff ")) inHunk = false;
                result.Add(new SideBySideDiffLine(null, line, null, "",
                    DiffLineType.Header, DiffLineType.Header));
                continue;
            }

            // Hunk header
            if (line.StartsWith("@@"))
            {
                FlushPending();
                inHunk = true;
                // For "@@ -10,3 +12,4 @@" this sets leftNum 9 and rightNum 11, so the first
                // following context row is numbered 10 and 12; if the pattern fails, numbering
                // simply continues.
                var m = Regex.Match(line, @"@@ -(\d+)(?:,\d+)? \+(\d+)(?:,\d+)? @@");
                if (m.Success)
                {
                    leftNum = int.Parse(m.Groups[1].Value) - 1;
                    rightNum = int.Parse(m.Groups[2].Value) - 1;
                }
                result.Add(new SideBySideDiffLine(null, line, null, "",
                    DiffLineType.Hunk, DiffLineType.Hunk));
                continue;
            }

            // Removed line — buffer for pairing
            if (line.StartsWith('-'))
            {
                // Only the marker character is stripped; the rest of the line is kept as is.
                removedBuffer.Add(line[1..]);
                continue;
            }

            // Added line — buffer for pairing
            if (line.StartsWith('+'))
            {
                addedBuffer.Add(line[1..]);
                continue;
            }

            // Context / unchanged line
            FlushPending();
            // Any other line ("\ No newline at end of file", "Binary files … differ", mode and
            // similarity lines) is shown as an unnumbered header; the empty tail after the last
            // newline is dropped.
            if (!line.StartsWith(' '))
            {
                if (line.Length > 0)
                    result.Add(new SideBySideDiffLine(null, line, null, "", DiffLineType.Header, DiffLineType.Header));
                continue;
            }
            // Context lines advance both sides, since they exist in the old and new file alike.
            var content = line[1..];
            leftNum++; rightNum++;
            result.Add(new SideBySideDiffLine(leftNum, content, rightNum, content,
                DiffLineType.Normal, DiffLineType.Normal));
        }

        FlushPending();
        return result;

        // Pairs the i-th removed line with the i-th added line; with 2 removed and 3 added it
        // emits 3 rows, and the third has an empty, unnumbered left side of type Normal.
        void FlushPending()
        {
            int max = Math.Max(removedBuffer.Count, addedBuffer.Count);
            for (int i = 0; i < max; i++)
            {
                int? leftNo = null;
                int? rightNo = null;
                string leftText = "";
                string rightText = "";
                var leftType = DiffLineType.Normal;
                var rightType = DiffLineType.Normal;

                if (i < removedBuffer.Count) { leftNo = ++leftNum; leftText = removedBuffer[i]; leftType = DiffLineType.Removed; }
                if (i < addedBuffer.Count) { rightNo = ++rightNum; rightText = addedBuffer[i]; rightType = DiffLineType.Added; }

                result.Add(new SideBySideDiffLine(leftNo, leftText, rightNo, rightText, leftType, rightType));
            }
            // Cleared so the next flush does not emit the same lines again.
            removedBuffer.Clear();
            addedBuffer.Clear();
        }
    }

    private static string BuildChangesSummary(IReadOnlyList<GitFileChange> changes)
    {
        if (changes.Count == 0) return "Clean";
        var modified = changes.Count(c => c.Status == GitFileStatus.Modified);
        // Untracked files count as added; for example 2 Modified and 1 Untracked give "2 modified,
        // 1 added".
        var added = changes.Count(c => c.Status is GitFileStatus.Added or GitFileStatus.Untracked);
        var deleted = changes.Count(c => c.Status == GitFileStatus.Deleted);

        var parts = new List<string>();
        if (modified > 0) parts.Add($"{modified} modified");
        if (added > 0) parts.Add($"{added} added");
        if (deleted > 0) parts.Add($"{deleted} deleted");

        // Statuses outside these three are not named, so only a list with none of them falls back
        // to a plain count such as "3 changes".
        return parts.Count > 0 ? string.Join(", ", parts) : $"{changes.Count} changes";
    }

    private static string? BuildTotalStats(IReadOnlyList<GitFileChange> changes)
    {
        var ins = changes.Sum(c => c.Insertions);
        var del = changes.Sum(c => c.Deletions);
        // Null lets the view hide the stats when nothing was inserted or deleted; 5 and 3 give "+5
        // / -3", 5 and 0 give "+5".
        if (ins == 0 && del == 0) return null;

        var parts = new List<string>();
        if (ins > 0) parts.Add($"+{ins}");
        if (del > 0) parts.Add($"-{del}");
        return string.Join(" / ", parts);
    }

    private static string? FormatAheadBehind(int ahead, int behind)
    {
        // For example 2 ahead and 1 behind give "+2 -1"; up to date gives null.
        if (ahead == 0 && behind == 0) return null;
        var parts = new List<string>();
        if (ahead > 0) parts.Add($"+{ahead}");
        if (behind > 0) parts.Add($"-{behind}");
        return string.Join(" ", parts);
    }

    public void Dispose()
    {
        // Cancelling stops in-flight work from writing to properties after disposal.
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = null;
        _diffCts?.Cancel();
        _diffCts?.Dispose();
        // Setting the field to null lets a cancelled diff load still clear its spinner, since its
        // check accepts a null source.
        _diffCts = null;
    }
}
