/*
 * Shows Git workspaces, the changed files of the selected workspace, and a side-by-side diff of
 * the selected file. A change of DataContext subscribes to the view model's SelectedItem, then to
 * that item's DiffLines, and each change there rebuilds the diff. A rebuild copies the diff lines,
 * tokenizes both columns on background tasks, then fills two SelectableTextBlocks with colored
 * runs. Alongside them it fills four ItemsControls of fixed-height number and background Borders,
 * one per diff line, so row i lines up in every column. Pointer handlers set the selected
 * workspace and file on the view model, and handlers are removed on DataContext change and on
 * detach.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelriZa.App.Views;

public partial class GitView : UserControl
{
    /// <summary>
    /// One highlighter per theme, static so every GitView instance shares them; RebuildDiffView
    /// picks one by the view's current theme variant.
    /// </summary>
    private readonly static SyntaxHighlightService DarkSyntaxService = new();
    private static readonly SyntaxHighlightService LightSyntaxService = new(darkTheme: false);
    /// <summary>
    /// A fixed gray for line numbers, the same under both themes.
    /// </summary>
    private static readonly IBrush LineNumFg = new SolidColorBrush(Avalonia.Media.Color.Parse("#6E7681"));
    /// <summary>
    /// The view model whose PropertyChanged carries _vmHandler; both are kept so the same delegate
    /// instance can be removed later.
    /// </summary>
    private GitViewModel? _subscribedVm;
    private GitWorkspaceItemViewModel? _subscribedItem;
    private PropertyChangedEventHandler? _vmHandler;
    /// <summary>
    /// Belongs to the newest diff rebuild; starting another rebuild or clearing the selection
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _rebuildDiffCts;
    /// <summary>
    /// Height of one diff row, shared by the background Borders and the line-number Borders so the
    /// columns stay aligned.
    /// </summary>
    public const double LineHeight = 20;
    /// <summary>
    /// The handler attached to _subscribedItem, kept for removal in UnsubscribeDiffLines.
    /// </summary>
    private PropertyChangedEventHandler? _diffHandler;

    /// <summary>
    /// Resolves against the application's actual theme variant at call time; with no current
    /// Application the comparison is not true, so the fallback is parsed into a new brush.
    /// </summary>
    private static IBrush GetThemeBrush(string key, string fallback)
    {
        // Read theme-aware brushes, falling back to a fixed color.
        if (Avalonia.Application.Current?.TryGetResource(key, Avalonia.Application.Current.ActualThemeVariant, out var res) == true && res is IBrush b)
            return b;
        return new SolidColorBrush(Avalonia.Media.Color.Parse(fallback));
    }

    public GitView()
    {
        // Must run before FindControl, because the named controls come from the markup it loads.
        InitializeComponent();
        // The list rows are built in code (GitView.ListTemplates.cs, GitView.FileChangeTemplate.cs);
        // the header template comes first because the file-row template takes any item.
        this.FindControl<ItemsControl>("WorkspaceList")!.ItemTemplate =
            new FuncDataTemplate<GitWorkspaceItemViewModel>((_, _) => (Control)ListTemplates.BuildWorkspaceRow(this));
        var fileList = this.FindControl<ItemsControl>("FileList")!;
        fileList.DataTemplates.Add(new FuncDataTemplate<GitFileSectionHeader>((_, _) => (Control)ListTemplates.BuildSectionHeader(null!)));
        fileList.DataTemplates.Add(CreateFileChangeTemplate());
        // Rebuild diff view when file changes
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Old handlers go first, so a previous view model or item can no longer rebuild this view;
        // a DataContext that is not a GitViewModel leaves nothing subscribed.
        UnsubscribeAll();
        if (DataContext is GitViewModel vm)
        {
            // Captures vm and reacts only to SelectedItem, moving the DiffLines subscription to
            // the new item.
            _vmHandler = (_, args) =>
            {
                if (args.PropertyName == nameof(GitViewModel.SelectedItem))
                    SubscribeDiffLines(vm.SelectedItem);
            };
            vm.PropertyChanged += _vmHandler;
            _subscribedVm = vm;
            // An item already selected when the DataContext arrives gets its diff at once rather
            // than on its next change.
            SubscribeDiffLines(vm.SelectedItem);
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Removing the handlers means the view model's events no longer reference this control
        // once it leaves the tree.
        UnsubscribeAll();
    }

    private void UnsubscribeAll()
    {
        UnsubscribeDiffLines();
        if (_subscribedVm != null && _vmHandler != null)
            _subscribedVm.PropertyChanged -= _vmHandler;
        _subscribedVm = null;
        _vmHandler = null;
    }

    private void SubscribeDiffLines(GitWorkspaceItemViewModel? item)
    {
        // Only one item at a time can trigger rebuilds; the previous item's handler is detached
        // before the new one is attached.
        UnsubscribeDiffLines();
        _subscribedItem = item;
        if (item != null)
        {
            _diffHandler = (_, args) =>
            {
                // Other property changes on the item, such as SelectedChange, do not rebuild here.
                if (args.PropertyName == nameof(GitWorkspaceItemViewModel.DiffLines))
                    RebuildDiffView(item);
            };
            item.PropertyChanged += _diffHandler;

            // An empty diff rebuilds too, so the previous item's diff does not stay on screen.
            RebuildDiffView(item);
        }
        else
        {
            // A rebuild still under way for the old item must not render after the clear.
            _rebuildDiffCts?.Cancel();
            ClearDiffView();
        }
    }

    private void UnsubscribeDiffLines()
    {
        if (_subscribedItem != null && _diffHandler != null)
            _subscribedItem.PropertyChanged -= _diffHandler;
        _subscribedItem = null;
        _diffHandler = null;
    }

    /// <summary>
    /// async void because it is started from event handlers; after each await it continues on the
    /// UI thread, where the controls are touched.
    /// </summary>
    private async void RebuildDiffView(GitWorkspaceItemViewModel item)
    {
        // An earlier call still awaiting keeps its own local cts and sees the cancel at its
        // IsCancellationRequested check.
        _rebuildDiffCts?.Cancel();
        _rebuildDiffCts?.Dispose();
        var cts = new CancellationTokenSource();
        _rebuildDiffCts = cts;

        // A snapshot, so changes to DiffLines during the awaits cannot shift rows; index i then
        // matches the tokenized results.
        var diffLines = item.DiffLines.ToList();
        // Captured before the awaits both to choose the highlighting and to detect a file switch
        // afterwards.
        var filePath = item.SelectedChange?.FilePath ?? "";

        // Extract raw text and kick off background syntax tokenization
        var leftLines = new List<string>(diffLines.Count);
        var rightLines = new List<string>(diffLines.Count);
        foreach (var diffLine in diffLines)
        {
            // Info lines put their text on the left and an empty string on the right, so both
            // lists keep exactly one entry per diff line.
            leftLines.Add(diffLine.IsInfoLine ? diffLine.InfoText : diffLine.LeftText);
            rightLines.Add(diffLine.IsInfoLine ? "" : diffLine.RightText);
        }

        // Token colours follow the theme the view is drawn in, so the light theme's rows stay readable.
        var syntax = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Light ? LightSyntaxService : DarkSyntaxService;
        // The token is not passed to the tasks; both tokenizations finish, and the result is only
        // dropped by the check below.
        var leftHighlighted = await Task.Run(() => syntax.Tokenize(filePath, leftLines));
        var rightHighlighted = await Task.Run(() => syntax.Tokenize(filePath, rightLines));

        // Set when a newer rebuild started or the selection was cleared; this call's results are
        // then stale.
        if (cts.IsCancellationRequested) return;

        // Ensure the current file hasn't changed while we awaited
        if ((item.SelectedChange?.FilePath ?? "") != filePath)
            return;

        // Find controls
        var leftLineNums = this.FindControl<ItemsControl>("LeftLineNums");
        var rightLineNums = this.FindControl<ItemsControl>("RightLineNums");
        var leftContent = this.FindControl<SelectableTextBlock>("LeftDiffContent");
        var rightContent = this.FindControl<SelectableTextBlock>("RightDiffContent");
        var leftContentBg = this.FindControl<ItemsControl>("LeftContentBg");
        var rightContentBg = this.FindControl<ItemsControl>("RightContentBg");
        // The number and background columns are optional below, but without both text blocks there
        // is nothing to render.
        if (leftContent == null || rightContent == null) return;

        leftContent.Inlines?.Clear();
        rightContent.Inlines?.Clear();

        // Initialize inline collections
        leftContent.Inlines ??= [];
        rightContent.Inlines ??= [];

        var leftNumList = new List<Border>();
        var rightNumList = new List<Border>();
        var leftBgList = new List<Border>();
        var rightBgList = new List<Border>();

        // Breaks go between lines only: three diff lines give two LineBreaks, so each text block
        // has exactly as many rows as each Border list.
        var firstRun = true;
        for (var i = 0; i < diffLines.Count; i++)
        {
            var dl = diffLines[i];

            // Add line breaks between lines (except before the first)
            if (!firstRun)
            {
                leftContent.Inlines.Add(new LineBreak());
                rightContent.Inlines.Add(new LineBreak());
            }
            firstRun = false;

            // Determine background colors using theme resources
            IBrush leftBg = GetDiffBackground(dl.LeftType);
            IBrush rightBg = GetDiffBackground(dl.RightType);

            // Content background borders (invisible text, stretches to fill)
            leftBgList.Add(new Border { Height = LineHeight, Background = leftBg });
            rightBgList.Add(new Border { Height = LineHeight, Background = rightBg });

            // Line number borders
            leftNumList.Add(CreateLineNumBorder(dl.LeftLineNumber, leftBg));
            rightNumList.Add(CreateLineNumBorder(dl.RightLineNumber, rightBg));

            // Text spans for this line
            if (dl.IsInfoLine)
            {
                // The info color depends only on LeftType: Hunk gets the hunk foreground, any
                // other info line the header foreground.
                var infoColor = dl.LeftType == DiffLineType.Hunk
                    ? GetThemeBrush("DiffHunkForeground", "#60A5FA")
                    : GetThemeBrush("DiffHeaderForeground", "#888888");
                leftContent.Inlines.Add(new Avalonia.Controls.Documents.Run(dl.InfoText)
                {
                    Foreground = infoColor,
                });
                // Right side spacer so both columns have same height
                rightContent.Inlines.Add(new Avalonia.Controls.Documents.Run("")
                {
                    Foreground = infoColor,
                });
            }
            else
            {
                // The highlighted lists are indexed by i, the same index used to build leftLines
                // and rightLines.
                AddHighlightedRuns(leftContent.Inlines, leftHighlighted[i]);
                AddHighlightedRuns(rightContent.Inlines, rightHighlighted[i]);
            }
        }

        // Assign line-number and content-background item sources
        if (leftLineNums != null) leftLineNums.ItemsSource = leftNumList;
        if (rightLineNums != null) rightLineNums.ItemsSource = rightNumList;
        if (leftContentBg != null) leftContentBg.ItemsSource = leftBgList;
        if (rightContentBg != null) rightContentBg.ItemsSource = rightBgList;
    }

    /// <summary>
    /// Creates a line-number Border with theme-aware styling and a TextBlock child.
    /// </summary>
    private static Border CreateLineNumBorder(int? lineNumber, IBrush background)
    {
        // The view's LineHeight, so the number column lines up with the text rows.
        const double lineHeight = LineHeight;
        return new Border
        {
            Height = lineHeight,
            Background = background,
            Padding = new Thickness(4, 0, 6, 0),
            Child = new TextBlock
            {
                Text = lineNumber?.ToString() ?? "",
                FontFamily = new FontFamily(MonospaceFont),
                FontSize = 12,
                LineHeight = lineHeight,
                Foreground = LineNumFg,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            }
        };
    }

    /// <summary>
    /// Adds one Run per SyntaxSpan to the inline collection so each token
    /// gets its syntax highlight color.
    /// </summary>
    private static void AddHighlightedRuns(Avalonia.Controls.Documents.InlineCollection inlines, List<SyntaxSpan> spans)
    {
        // A blank line still gets one empty Run, so every row contributes at least one inline.
        if (spans.Count == 0)
        {
            inlines.Add(new Avalonia.Controls.Documents.Run(""));
            return;
        }
        foreach (var span in spans)
        {
            inlines.Add(new Avalonia.Controls.Documents.Run(span.Text) { Foreground = span.Foreground });
        }
    }

    /// <summary>
    /// Gets the appropriate background brush for a diff line type from theme resources.
    /// </summary>
    private static IBrush GetDiffBackground(DiffLineType type)
    {
        // Header and Hunk share the hunk background; any other type, such as an unchanged line, is
        // transparent.
        return type switch
        {
            DiffLineType.Added => GetThemeBrush("DiffAddedBackground", "#2D22C55E"),
            DiffLineType.Removed => GetThemeBrush("DiffRemovedBackground", "#2DEF4444"),
            DiffLineType.Header => GetThemeBrush("DiffHunkBackground", "#1E60A5FA"),
            DiffLineType.Hunk => GetThemeBrush("DiffHunkBackground", "#1E60A5FA"),
            _ => Brushes.Transparent,
        };
    }

    /// <summary>
    /// Empties all six diff columns; a missing control is skipped.
    /// </summary>
    private void ClearDiffView()
    {
        var leftLineNums = this.FindControl<ItemsControl>("LeftLineNums");
        var rightLineNums = this.FindControl<ItemsControl>("RightLineNums");
        var leftContent = this.FindControl<SelectableTextBlock>("LeftDiffContent");
        var rightContent = this.FindControl<SelectableTextBlock>("RightDiffContent");
        var leftContentBg = this.FindControl<ItemsControl>("LeftContentBg");
        var rightContentBg = this.FindControl<ItemsControl>("RightContentBg");

        if (leftLineNums != null) leftLineNums.ItemsSource = null;
        if (rightLineNums != null) rightLineNums.ItemsSource = null;
        leftContent?.Inlines?.Clear();
        rightContent?.Inlines?.Clear();
        if (leftContentBg != null) leftContentBg.ItemsSource = null;
        if (rightContentBg != null) rightContentBg.ItemsSource = null;
    }

    private void GitItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Border border && border.DataContext is GitWorkspaceItemViewModel item && DataContext is GitViewModel vm)
        {
            // Setting SelectedItem is what _vmHandler listens for, which moves the diff
            // subscription to this item.
            vm.SelectedItem = item;
        }
    }

    private void FileChange_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A file can only be chosen inside a selected workspace; the rebuild later compares its
        // path against this SelectedChange.
        if (sender is Border border && border.DataContext is GitFileChangeViewModel change && DataContext is GitViewModel vm && vm.SelectedItem != null)
        {
            vm.SelectedItem.SelectedChange = change;
        }
    }
}
