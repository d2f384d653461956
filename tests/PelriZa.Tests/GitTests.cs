/*
 * Covers the Git sidebar. GitService reads a real repository built by NewRepo, GitViewModel keeps
 * one item per workspace, and the diff parser turns unified diff text into side-by-side rows. It
 * also covers GitView's theme colours and SyntaxHighlightService under concurrent use. Tests that
 * need no real git use FakeGit, which reports one modified file and returns a fixed diff text. The
 * Git helper runs the git command line and fails on a non-zero exit, so set-up errors surface at
 * once.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;
using PelriZa.App.Views;
using PelriZa.Application.Git;
using PelriZa.Domain.Git;
using PelriZa.Domain.Workspaces;
using PelriZa.Infrastructure.Git;
using Xunit;

namespace PelriZa.Tests;

public class GitTests
{
    [AvaloniaFact]
    public async Task Lists_a_repository_by_section_and_says_a_plain_folder_is_not_one()
    {
        var repo = NewRepo();
        var plain = TestAppData.NewFolder();
        using var vm = new GitViewModel(new GitService(), [Workspace("w1", repo), Workspace("w2", plain)]);
        var (git, folder) = (vm.WorkspaceItems[0], vm.WorkspaceItems[1]);
        await Until(() => !git.IsLoading && !folder.IsLoading);

        Assert.Equal("main", git.CurrentBranch);
        // main has one commit that its upstream "base" lacks, and base has one main lacks, giving
        // "+1 -1".
        Assert.Equal("+1 -1", git.AheadBehindText);
        // b.txt appears twice: staged as b1 to b2 and changed again as b2 to b3. new.cs is staged
        // with 2 lines, and the untracked u.txt counts 3 added lines and shows as U.
        Assert.Equal(
            ["Staged Changes (2)", "M b.txt +1 -1", "A new.cs +2", "Changes (2)", "M a.cs +1 -1", "M b.txt +1 -1", "Untracked Files (1)", "U dir/u.txt +3"],
            git.FileListItems.Select(Describe));
        // The file's directory part is kept apart, here "dir" for dir/u.txt.
        Assert.Equal("dir", git.FileListItems.OfType<GitFileChangeViewModel>().Last().Directory);
        Assert.False(folder.IsGitRepo);
        Assert.Equal("Not a git repository", folder.ChangesSummary);
    }

    [AvaloniaFact]
    public async Task Staged_unstaged_and_untracked_entries_each_show_their_own_diff()
    {
        var repo = NewRepo();
        // The item is built directly, without a GitViewModel, and loads on its own.
        var item = new GitWorkspaceItemViewModel("w", "w", repo, new GitService());
        await Until(() => !item.IsLoading);
        // In list order, b[0] is the staged entry and b[1] the unstaged one.
        var b = item.FileListItems.OfType<GitFileChangeViewModel>().Where(c => c.FilePath == "b.txt").ToList();

        item.SelectedChange = b[0];
        await Until(() => item.DiffLines.Count > 0);
        // The staged diff compares HEAD (b1) with the index (b2) on row 1.
        Assert.Contains(item.DiffLines, l => l is { LeftText: "b1", LeftType: DiffLineType.Removed, LeftLineNumber: 1, RightText: "b2", RightType: DiffLineType.Added, RightLineNumber: 1 });
        item.SelectedChange = b[1];
        // IsDiffLoading must also clear, or rows from the previous diff could be read.
        await Until(() => item.DiffLines.Count > 0 && !item.IsDiffLoading);
        // The unstaged diff compares the index (b2) with the working file (b3).
        Assert.Contains(item.DiffLines, l => l is { LeftText: "b2", RightText: "b3" });
        Assert.True(b[1].IsSelected && !b[0].IsSelected);

        item.SelectedChange = item.FileListItems.OfType<GitFileChangeViewModel>().Single(c => c.FilePath == "dir/u.txt");
        await Until(() => item.DiffLines.Count > 0 && !item.IsDiffLoading);
        Assert.Equal([1, 2, 3], item.DiffLines.Where(l => l.RightType == DiffLineType.Added).Select(l => l.RightLineNumber));
        item.Dispose();
    }

    [Fact]
    public async Task Detached_head_gives_the_short_commit()
    {
        var repo = NewRepo();
        Git(repo, "checkout", "-q", "--detach");
        var info = await new GitService().GetStatusAsync(repo);
        Assert.True(info!.IsDetached);
        // On a detached HEAD the branch text is the 7-character short commit.
        Assert.Equal(Git(repo, "rev-parse", "--short=7", "HEAD"), info.Branch);
    }

    [AvaloniaFact]
    public void Items_follow_the_workspaces_and_selection_marks_one()
    {
        ObservableCollection<WorkspaceHostViewModel> list = [Workspace("a", TestAppData.NewFolder()), Workspace("b", TestAppData.NewFolder())];
        // FakeGit with an empty diff, since only item membership and selection are checked here.
        using var vm = new GitViewModel(new FakeGit(""), list);
        string Ids() => string.Join(",", vm.WorkspaceItems.Select(i => i.WorkspaceId));
        vm.SelectedItem = vm.WorkspaceItems[0];
        vm.SelectedItem = vm.WorkspaceItems[1];
        Assert.Equal([false, true], vm.WorkspaceItems.Select(i => i.IsSelected));

        list.Add(Workspace("c", TestAppData.NewFolder()));
        // Move(2, 0) brings the new workspace to the front, so the order becomes c,a,b.
        list.Move(2, 0);
        Assert.Equal("c,a,b", Ids());
        // Removing b, the selected item, also clears the selection.
        list.RemoveAt(2);
        Assert.Equal("c,a", Ids());
        Assert.Null(vm.SelectedItem);
        list.Clear();
        Assert.Empty(vm.WorkspaceItems);
    }

    [AvaloniaFact]
    public async Task Diff_parser_numbers_new_deleted_renamed_files_and_several_hunks()
    {
        // Covers a renamed file with two hunks, a new file, and a deleted file ending in the
        // no-newline marker. The "--- old note" and "+++ new note" lines sit inside a hunk, so
        // they are content, not file headers.
        const string diff = """
            diff --git a/old.txt b/new.txt
            similarity index 90%
            rename from old.txt
            rename to new.txt
            index 1..2 100644
            --- a/old.txt
            +++ b/new.txt
            @@ -2,3 +2,3 @@
             keep
            -was
            --- old note
            +is
            +++ new note
            @@ -10 +10,2 @@
             ten
            +eleven
            diff --git a/n.txt b/n.txt
            new file mode 100644
            --- /dev/null
            +++ b/n.txt
            @@ -0,0 +1,2 @@
            +one
            +two
            diff --git a/d.txt b/d.txt
            deleted file mode 100644
            --- a/d.txt
            +++ /dev/null
            @@ -1 +0,0 @@
            -gone
            \ No newline at end of file

            """;
        var item = new GitWorkspaceItemViewModel("w", "w", "/x", new FakeGit(diff));
        await Until(() => !item.IsLoading);
        // Index 0 is the section header, so index 1 is FakeGit's single file.
        item.SelectedChange = (GitFileChangeViewModel)item.FileListItems[1];
        await Until(() => item.DiffLines.Count > 0);

        // Content rows render as "leftNumber:text|rightNumber:text", and info rows render in
        // brackets.
        var rows = item.DiffLines.Select(l => l.IsInfoLine ? $"[{l.InfoText}]" : $"{l.LeftLineNumber}:{l.LeftText}|{l.RightLineNumber}:{l.RightText}").ToList();
        // The hunk at -2 starts both sides at 2. Removed "was" and added "is" share row 3, and the
        // prefixed content lines lose only their first character. The hunk at -10 adds 11 with an
        // empty left side. New-file rows have no left side and the deleted row has no right side.
        Assert.Equal(
        [
            "2:keep|2:keep", "3:was|3:is", "4:-- old note|4:++ new note", "10:ten|10:ten", ":|11:eleven",
            ":|1:one", ":|2:two", "1:gone|:", "[\\ No newline at end of file]"
        ], rows.Where(r => !r.StartsWith('[') || r.StartsWith("[\\")));
        Assert.Contains("[similarity index 90%]", rows);
        // The hunk header row is typed Hunk on its left side.
        Assert.Equal(DiffLineType.Hunk, item.DiffLines.Single(l => l.InfoText == "@@ -10 +10,2 @@").LeftType);
    }

    [AvaloniaFact]
    public async Task View_shows_numbered_coloured_side_by_side_diff_and_clears_it_for_a_folder_without_one()
    {
        // The view's brushes come from the app theme, which the headless host lacks until loaded.
        LoadTheme();
        var repo = NewRepo();
        using var vm = new GitViewModel(new GitService(), [Workspace("w1", repo), Workspace("w2", TestAppData.NewFolder())]);
        var view = new GitView { DataContext = vm };
        var window = new Window { Content = view, RequestedThemeVariant = ThemeVariant.Light };
        window.Show();
        var item = vm.WorkspaceItems[0];
        vm.SelectedItem = item;
        await Until(() => !item.IsLoading);
        item.SelectedChange = item.FileListItems.OfType<GitFileChangeViewModel>().Single(c => c.FilePath == "a.cs");
        var leftNums = view.FindControl<ItemsControl>("LeftLineNums")!;
        await Until(() => leftNums.ItemCount > 0);

        // The sixth entry of the left gutter reads "1".
        Assert.Equal("1", ((TextBlock)((Border)leftNums.Items[5]!).Child!).Text);
        var right = view.FindControl<SelectableTextBlock>("RightDiffContent")!;
        // Finds the first run whose text is exactly the given word and reads its brush colour.
        Color Colour(string text) => ((ISolidColorBrush)right.Inlines!.OfType<Run>().First(r => r.Text == text).Foreground!).Color;
        // Each theme gives the keyword its own colour, and the light one keeps no dark-theme grey.
        Assert.Equal(Color.Parse("#0000FF"), Colour("public"));
        Assert.DoesNotContain(right.Inlines!.OfType<Run>(), r => ((ISolidColorBrush)r.Foreground!).Color == Color.Parse("#D4D4D4"));

        vm.SelectedItem = vm.WorkspaceItems[1];
        // Choosing the plain folder clears the diff rows.
        await Until(() => leftNums.ItemCount == 0);

        // After switching to the dark theme, reselecting the item renders the diff again with the
        // dark keyword colour.
        window.RequestedThemeVariant = ThemeVariant.Dark;
        vm.SelectedItem = item;
        await Until(() => leftNums.ItemCount > 0);
        Assert.Equal(Color.Parse("#569CD6"), Colour("public"));
    }

    [Fact]
    public async Task Two_diffs_tokenized_at_once_both_colour_their_js()
    {
        // Five rounds of four concurrent calls on one service instance; each line must split into
        // more than one span.
        for (var round = 0; round < 5; round++)
        {
            var service = new SyntaxHighlightService();
            var results = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(() => service.Tokenize("a.js", ["const x = 1;"]))));
            Assert.All(results, lines => Assert.True(lines[0].Count > 1));
        }

        // A line too long for the time budget keeps all its text.
        var longLine = string.Concat(Enumerable.Repeat("const x = 1; ", 50000));
        // Joining the span texts must give back the whole input, with nothing dropped.
        Assert.Equal(longLine, string.Concat(new SyntaxHighlightService().Tokenize("a.js", [longLine])[0].Select(s => s.Text)));
    }

    private static void LoadTheme()
    {
        var app = Avalonia.Application.Current!;
        // Themes are added only once per application; later calls return at once.
        if (app.Styles.Count > 0) return;
        app.Styles.Add(new FluentTheme());
        app.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://PelriZa.App/"))
        {
            Source = new Uri("avares://PelriZa.App/Themes/Brushes.axaml")
        });
    }

    /// <summary>
    /// A header reads "Title (count)". A change reads "label path insertions deletions", with empty
    /// parts trimmed at the end, for example "A new.cs +2".
    /// </summary>
    private static string Describe(object row) => row switch
    {
        GitFileSectionHeader h => $"{h.Title} ({h.CountText})",
        GitFileChangeViewModel c => $"{c.StatusLabel} {c.FilePath} {c.InsertionsText} {c.DeletionsText}".TrimEnd(),
        _ => "?",
    };

    /// <summary>
    /// main one ahead and one behind its upstream "base"; a.cs modified, b.txt staged then changed
    /// again, new.cs added, dir/u.txt untracked.
    /// </summary>
    private static string NewRepo()
    {
        var dir = TestAppData.NewFolder();
        Git(dir, "init", "-q", "-b", "main");
        Git(dir, "config", "user.name", "Test");
        Git(dir, "config", "user.email", "test@example.com");
        File.WriteAllText(Path.Combine(dir, "a.cs"), "namespace N;\npublic class A { }\n");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "b1\n");
        Git(dir, "add", ".");
        Git(dir, "commit", "-qm", "one");
        // An empty commit on base and another on main, after which main tracks base, give one
        // commit ahead and one behind.
        Git(dir, "checkout", "-qb", "base");
        Git(dir, "commit", "-q", "--allow-empty", "-m", "base");
        Git(dir, "checkout", "-q", "main");
        Git(dir, "commit", "-q", "--allow-empty", "-m", "two");
        Git(dir, "branch", "-q", "-u", "base");
        File.WriteAllText(Path.Combine(dir, "a.cs"), "namespace N;\npublic class B { }\n");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "b2\n");
        File.WriteAllText(Path.Combine(dir, "new.cs"), "class C\n{ }\n");
        // b.txt is staged at b2 and then changed to b3, so it has both a staged and an unstaged
        // change.
        Git(dir, "add", "b.txt", "new.cs");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "b3\n");
        Directory.CreateDirectory(Path.Combine(dir, "dir"));
        // No final newline on purpose.
        File.WriteAllText(Path.Combine(dir, "dir", "u.txt"), "1\n2\n3");
        return dir;
    }

    private static string Git(string dir, params string[] args)
    {
        // Only standard output is captured, and the trimmed text is returned, for example the
        // short hash.
        var psi = new ProcessStartInfo("git") { RedirectStandardOutput = true, WorkingDirectory = dir };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output is read to the end before waiting, so a full pipe cannot hold the process.
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    private static WorkspaceHostViewModel Workspace(string id, string root) =>
        new(new WorkspaceDefinition(id, id, root, new Dictionary<string, string>(), [], new LeafLayoutNode("p"), null, 1),
            new Dictionary<string, TerminalPanelViewModel>());

    private static async Task Until(Func<bool> done)
    {
        // Up to 500 checks 20 ms apart, about ten seconds, then one final assertion.
        for (var i = 0; i < 500 && !done(); i++)
            await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>Status with one modified file, and the given text as every diff.</summary>
    private sealed class FakeGit(string diff) : IGitService
    {
        /// <summary>
        /// Every path counts as a repository, so even "/x" loads.
        /// </summary>
        public bool IsGitRepository(string path) => true;

        /// <summary>
        /// Always branch main with one modified f.txt.
        /// </summary>
        public Task<GitRepoInfo?> GetStatusAsync(string repoPath, CancellationToken ct = default) =>
            Task.FromResult<GitRepoInfo?>(new GitRepoInfo("main", false, 0, 0, [new GitFileChange("f.txt", GitFileStatus.Modified, false)]));

        /// <summary>
        /// The same text is returned for every file, staged or not.
        /// </summary>
        public Task<string> GetDiffAsync(string repoPath, string filePath, bool staged, CancellationToken ct = default) =>
            Task.FromResult(diff);
    }
}
