/*
 * Code-behind for the main window, keeping one WorkspaceHostView per workspace id in a cache and
 * showing only the active one while the others stay hidden. View-model property changes and
 * events, wired in AttachViewModel, drive the sidebar and settings highlights, the visible
 * workspace, the deferred start of its terminals and the voice level bars. Theme colours, font
 * size and voice shortcuts are pushed asynchronously to every panel bridge of started workspaces,
 * and failures are logged. The tab bar scrolls sideways with the wheel and reorders by dragging: a
 * press records the drag fields, moves animate the neighbouring tabs, and a release commits
 * through MoveWorkspace and clears the fields.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PelriZa.App.ViewModels;

namespace PelriZa.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Length in milliseconds of the slide animation that SetTranslateX attaches to neighbouring
    /// tabs while one is dragged.
    /// </summary>
    private const int DragAnimDurationMs = 150;
    /// <summary>
    /// Base heights of VoiceBar1 to VoiceBar5. UpdateVoiceBars scales each by (1 + level * 3),
    /// capped at 16: at level 0.5 the middle bar gives 10 * 2.5 = 25, which is cut to 16.
    /// </summary>
    private static readonly double[] VoiceBarHeights = { 4, 7, 10, 7, 4 };

    /// <summary>
    /// Keyed by workspace Id. Views are hidden rather than rebuilt when another workspace becomes
    /// active, so each keeps its state; only RemoveCachedView takes entries out.
    /// </summary>
    private readonly Dictionary<string, WorkspaceHostView> _viewCache = new();
    private readonly DispatcherTimer _voiceBarTimer;
    private WorkspaceHostView? _currentView;
    private MainWindowViewModel? _viewModel;
    /// <summary>
    /// Drag fields are filled in Tab_PointerPressed and cleared in Tab_PointerReleased. A non-null
    /// _draggedTab means a press is being tracked, and _isDragging turns true only once the pointer
    /// has moved 8 pixels.
    /// </summary>
    private WorkspaceHostViewModel? _draggedTab;
    private int _dragSourceIndex;
    private int _dragTargetIndex;
    private Point _dragStartPosition;
    private bool _isDragging;
    private Border? _draggedBorder;
    /// <summary>
    /// Horizontal midpoint of each tab in window coordinates, measured at press time and indexed
    /// like the list from GetTabBorders.
    /// </summary>
    private double[]? _tabOriginalMidpoints;
    /// <summary>
    /// Level read by UpdateVoiceBars on each tick; it is set to 0 when recording stops so the bars
    /// fall back to their base heights.
    /// </summary>
    private float _currentMicLevel;

    public MainWindow()
    {
        InitializeComponent();
        ActualThemeVariantChanged += OnThemeVariantChanged;
        // Registered on the tunnel route so this handler runs before the ScrollViewer's own wheel
        // handling, and turns vertical wheel motion into horizontal scrolling of the tab strip.
        this.FindControl<ScrollViewer>("WorkspaceTabScrollViewer")!
            .AddHandler(PointerWheelChangedEvent, TabBar_PointerWheelChanged, RoutingStrategies.Tunnel);
        _voiceBarTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(80), DispatcherPriority.Background, (_, _) => UpdateVoiceBars());
        // Every DataContext change re-attaches. A change to something that is not a
        // MainWindowViewModel only detaches the previous view model.
        DataContextChanged += (_, _) => AttachViewModel(DataContext as MainWindowViewModel);
        // The event is reached through the type, so it is static and holds this handler. It is
        // removed on Closed so a closed window no longer receives voice hotkeys.
        TerminalPanelView.VoiceHotkeyPressed += OnVoiceHotkeyPressed;
        Closed += (_, _) => TerminalPanelView.VoiceHotkeyPressed -= OnVoiceHotkeyPressed;
        // Sizes dragged in the layouts are written into the workspaces before the session is saved;
        // once, since the window is closed a second time after the shutdown steps.
        EventHandler<WindowClosingEventArgs>? persistSizes = null;
        persistSizes = (_, _) =>
        {
            Closing -= persistSizes;
            PersistAllLayoutSizes();
        };
        Closing += persistSizes;
    }

    /// <summary>
    /// Unsubscribes from the previous view model before subscribing to the new one, so a replaced
    /// view model stops driving this window. It ends by refreshing the highlights and the workspace
    /// view to match the new state.
    /// </summary>
    private void AttachViewModel(MainWindowViewModel? vm)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.PanelRemoved -= RemovePanelFromCurrentView;
            _viewModel.WorkspaceViewRemoved -= OnWorkspaceViewRemoved;
            _viewModel.FocusPanelRequested -= OnFocusPanelRequested;
            _viewModel.SettingsViewModel.FontSizeChanged -= OnFontSizeChanged;
            _viewModel.SettingsViewModel.VoiceShortcutsChanged -= OnVoiceShortcutsChanged;
            _viewModel.VoiceInputService.AudioLevelChanged -= OnMicLevelUpdated;
        }

        _viewModel = vm;
        if (vm is null) return;

        vm.PropertyChanged += OnViewModelPropertyChanged;
        vm.PanelRemoved += RemovePanelFromCurrentView;
        vm.WorkspaceViewRemoved += OnWorkspaceViewRemoved;
        vm.FocusPanelRequested += OnFocusPanelRequested;
        // A plain delegate property, not an event, so detaching never clears it; the view model
        // calls it to ask the window for a close dialog.
        vm.ShowCloseDialog = ShowWorkspaceCloseDialogAsync;
        vm.SettingsViewModel.FontSizeChanged += OnFontSizeChanged;
        vm.SettingsViewModel.VoiceShortcutsChanged += OnVoiceShortcutsChanged;
        vm.VoiceInputService.AudioLevelChanged += OnMicLevelUpdated;

        UpdateSidebarHighlight();
        UpdateSettingsButtonHighlight();
        ShowActiveWorkspace();
    }

    /// <summary>
    /// Maps each watched property to the refresh it needs; other property names are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_viewModel is not { } vm) return;
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.CurrentMode):
            case nameof(MainWindowViewModel.IsSettingsOpen):
                UpdateSidebarHighlight();
                UpdateSettingsButtonHighlight();
                break;
            case nameof(MainWindowViewModel.ActiveWorkspace):
            case nameof(MainWindowViewModel.IsAuthenticated):
                ShowActiveWorkspace();
                break;
            case nameof(MainWindowViewModel.IsCreatingWorkspace):
            case nameof(MainWindowViewModel.IsEditingWorkspace):
                // Both properties lead here because either can change the result: the preview tab
                // shows only while creating and not editing.
                this.FindControl<Border>("NewWorkspacePreviewTab")!.IsVisible = vm.IsCreatingWorkspace && !vm.IsEditingWorkspace;
                break;
            case nameof(MainWindowViewModel.IsVoiceRecording):
                // The timer runs only while recording. On stop the level is zeroed and the bars
                // are redrawn once, because the stopped timer would not reset them.
                if (vm.IsVoiceRecording) _voiceBarTimer.Start();
                else
                {
                    _voiceBarTimer.Stop();
                    _currentMicLevel = 0;
                    UpdateVoiceBars();
                }
                break;
        }
    }

    /// <summary>
    /// Shows the active workspace's view and the toolbar, and starts its terminals the first time it
    /// is shown after sign-in.
    /// </summary>
    private void ShowActiveWorkspace()
    {
        if (_viewModel is not { } vm) return;
        SwitchActiveWorkspaceView();
        this.FindControl<Border>("WorkspaceToolbar")!.IsVisible = vm.ActiveWorkspace is not null;
        if (vm.IsAuthenticated && vm.ActiveWorkspace is { IsStarted: false } workspace)
            DeferTerminalStart(workspace);
    }

    /// <summary>
    /// Posted to the UI dispatcher so HandleVoiceHotkey runs on the UI thread, whatever thread
    /// raised the event.
    /// </summary>
    private void OnVoiceHotkeyPressed(object? sender, string action) =>
        Dispatcher.UIThread.Post(() => HandleVoiceHotkey(action));

    /// <summary>A workspace's view is dropped and, if it is the active one, built again.</summary>
    private void OnWorkspaceViewRemoved(string workspaceId)
    {
        // The cache entry goes first, so if the removed workspace is still active,
        // SwitchActiveWorkspaceView finds no entry and builds a fresh view.
        RemoveCachedView(workspaceId);
        ShowActiveWorkspace();
    }

    private void OnFontSizeChanged(object? sender, int fontSize) => PushFontSizeToAllTerminals(fontSize);

    /// <summary>The five level bars grow with the microphone level while recording.</summary>
    private void UpdateVoiceBars()
    {
        for (var i = 0; i < VoiceBarHeights.Length; i++)
        {
            // Bars are looked up by name; a missing bar is skipped.
            if (this.FindControl<Rectangle>($"VoiceBar{i + 1}") is { } bar)
                bar.Height = Math.Min(16, VoiceBarHeights[i] * (1 + _currentMicLevel * 3));
        }
    }

    private Panel? CreateWorkspaceTabsPanel() => new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };

    private Control CreateWorkspaceTab(WorkspaceHostViewModel workspace) => BuildTabItem();

    /// <summary>
    /// Binds resource observables rather than fixed brushes, so the colours follow later theme
    /// changes without running this method again. While settings are open no sidebar entry is
    /// selected.
    /// </summary>
    private void UpdateSidebarHighlight()
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var workspacesBtn = this.FindControl<Button>("SidebarWorkspacesBtn");
        var debugBtn = this.FindControl<Button>("SidebarDebugBtn");
        var gitBtn = this.FindControl<Button>("SidebarGitBtn");

        var workspacesBg = this.FindControl<Border>("SidebarWorkspacesBg");
        var debugBg = this.FindControl<Border>("SidebarDebugBg");
        var gitBg = this.FindControl<Border>("SidebarGitBg");

        if (workspacesBtn is null || debugBtn is null || gitBtn is null) return;

        var workspacesIcon = workspacesBtn.Content as PathIcon;
        var debugIcon = debugBtn.Content as PathIcon;
        var gitIcon = gitBtn.Content as PathIcon;

        var activeKey = "PrimaryText";
        var mutedKey = "MutedText";
        var selectedBg = "SidebarSelectedBackground";

        var isSettings = vm.IsSettingsOpen;
        var workspacesSelected = !isSettings && vm.CurrentMode == SidebarMode.Workspaces;
        var debugSelected = !isSettings && vm.CurrentMode == SidebarMode.Debug;
        var gitSelected = !isSettings && vm.CurrentMode == SidebarMode.Git;

        if (workspacesIcon is not null)
            workspacesIcon.Bind(PathIcon.ForegroundProperty,
                this.GetResourceObservable(workspacesSelected ? activeKey : mutedKey));

        if (debugIcon is not null)
            debugIcon.Bind(PathIcon.ForegroundProperty,
                this.GetResourceObservable(debugSelected ? activeKey : mutedKey));

        if (gitIcon is not null)
            gitIcon.Bind(PathIcon.ForegroundProperty,
                this.GetResourceObservable(gitSelected ? activeKey : mutedKey));

        // A selected entry binds its background to the theme resource; an unselected one binds to
        // Transparent, replacing the earlier binding.
        if (workspacesBg is not null)
            workspacesBg[!Border.BackgroundProperty] =
                workspacesSelected
                    ? this.GetResourceObservable(selectedBg).ToBinding()
                    : new Avalonia.Data.Binding { Source = Avalonia.Media.Brushes.Transparent };

        if (debugBg is not null)
            debugBg[!Border.BackgroundProperty] =
                debugSelected
                    ? this.GetResourceObservable(selectedBg).ToBinding()
                    : new Avalonia.Data.Binding { Source = Avalonia.Media.Brushes.Transparent };

        if (gitBg is not null)
            gitBg[!Border.BackgroundProperty] =
                gitSelected
                    ? this.GetResourceObservable(selectedBg).ToBinding()
                    : new Avalonia.Data.Binding { Source = Avalonia.Media.Brushes.Transparent };
    }

    /// <summary>
    /// Each workspace view model is notified first. The terminal colour push then runs
    /// fire-and-forget, so this handler returns before the terminals are updated.
    /// </summary>
    private void OnThemeVariantChanged(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        foreach (var wsVm in vm.Workspaces)
            wsVm.NotifyThemeChanged();

        PushTerminalThemeSafe(vm);
    }

    /// <summary>
    /// An async void wrapper whose try/catch logs failures instead of letting them escape to the
    /// dispatcher. An exception from one panel ends the push for the panels after it.
    /// </summary>
    private static async void PushTerminalThemeSafe(MainWindowViewModel vm)
    {
        try { await PushTerminalThemeAsync(vm); }
        catch (Exception ex) { PelriZa.Application.Logging.AppLog.Warning(ex, "Theme push failed"); }
    }

    private static async System.Threading.Tasks.Task PushTerminalThemeAsync(MainWindowViewModel vm)
    {
        // Colours are resolved once and the same pair goes to every panel.
        var (bg, fg) = ResolveTerminalColors();
        foreach (var wsVm in vm.Workspaces)
        {
            // Unstarted workspaces are skipped; panels are updated one at a time, each call
            // awaited before the next.
            if (!wsVm.IsStarted) continue;
            foreach (var panelVm in wsVm.PanelsById.Values)
                await panelVm.Bridge.SetThemeAsync(bg, fg);
        }
    }

    private void PushFontSizeToAllTerminals(int fontSize)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        PushFontSizeSafe(vm, fontSize);
    }

    /// <summary>
    /// Same pattern as the theme push: sequential awaits over the panels of started workspaces, and
    /// the first failure is logged and ends the loop.
    /// </summary>
    private static async void PushFontSizeSafe(MainWindowViewModel vm, int fontSize)
    {
        try
        {
            foreach (var wsVm in vm.Workspaces)
            {
                if (!wsVm.IsStarted) continue;
                foreach (var panelVm in wsVm.PanelsById.Values)
                    await panelVm.Bridge.SetFontSizeAsync(fontSize);
            }
        }
        catch (Exception ex) { PelriZa.Application.Logging.AppLog.Warning(ex, "Font size push failed"); }
    }

    internal void PushVoiceShortcutsToAllTerminals()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        PushVoiceShortcutsSafe(vm);
    }

    private static async void PushVoiceShortcutsSafe(MainWindowViewModel vm)
    {
        try
        {
            // Both shortcuts are read before the loop, so every panel gets the same pair even if
            // settings change during the awaits.
            var toggle = vm.SettingsViewModel.ToggleShortcut;
            var ptt = vm.SettingsViewModel.PttShortcut;
            foreach (var wsVm in vm.Workspaces)
            {
                if (!wsVm.IsStarted) continue;
                foreach (var panelVm in wsVm.PanelsById.Values)
                    await panelVm.Bridge.SetVoiceShortcutsAsync(toggle, ptt);
            }
        }
        catch (Exception ex) { PelriZa.Application.Logging.AppLog.Warning(ex, "Voice shortcuts push failed"); }
    }

    /// <summary>
    /// Gives the light pair only when the application theme is Light; any other variant, or no
    /// current Application, gets the dark pair.
    /// </summary>
    internal static (string bg, string fg) ResolveTerminalColors()
    {
        var isLight = Avalonia.Application.Current?.ActualThemeVariant ==
                      Avalonia.Styling.ThemeVariant.Light;
        return isLight ? ("#ffffff", "#1e1e1e") : ("#1e1e1e", "#d4d4d4");
    }

    /// <summary>
    /// The button foreground and its icon share one resource key, so both switch together with
    /// IsSettingsOpen.
    /// </summary>
    private void UpdateSettingsButtonHighlight()
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var settingsBtn = this.FindControl<Button>("SettingsTabButton");
        var settingsBg = this.FindControl<Border>("SidebarSettingsBg");

        if (settingsBtn is null) return;

        var isSettings = vm.IsSettingsOpen;
        var key = isSettings ? "PrimaryText" : "MutedText";
        settingsBtn.Bind(Button.ForegroundProperty, this.GetResourceObservable(key));

        var icon = settingsBtn.Content as PathIcon;
        if (icon is not null)
            icon.Bind(PathIcon.ForegroundProperty, this.GetResourceObservable(key));

        if (settingsBg is not null)
            settingsBg[!Border.BackgroundProperty] =
                isSettings
                    ? this.GetResourceObservable("SidebarSelectedBackground").ToBinding()
                    : new Avalonia.Data.Binding { Source = Avalonia.Media.Brushes.Transparent };
    }

    /// <summary>
    /// Posted at Render priority, so terminals start after the current dispatcher work rather than
    /// inside the property-change handler. DataContext is checked again when the callback runs
    /// because it may have changed in between.
    /// </summary>
    private void DeferTerminalStart(WorkspaceHostViewModel wsVm)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MainWindowViewModel vm)
                vm.StartWorkspaceTerminals(wsVm);
        }, Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Hides the current view, then shows the cached view for the active workspace or creates one.
    /// A new view is added to WorkspaceHostArea once and is only shown or hidden afterwards; with
    /// no active workspace nothing is shown.
    /// </summary>
    private void SwitchActiveWorkspaceView()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var container = this.FindControl<Grid>("WorkspaceHostArea")!;

        if (_currentView is not null)
            _currentView.IsVisible = false;

        if (vm.ActiveWorkspace is null)
        {
            _currentView = null;
            return;
        }

        if (!_viewCache.TryGetValue(vm.ActiveWorkspace.Id, out var view))
        {
            view = new WorkspaceHostView { DataContext = vm.ActiveWorkspace };
            _viewCache[vm.ActiveWorkspace.Id] = view;
            container.Children.Add(view);
        }

        view.IsVisible = true;
        _currentView = view;
    }

    /// <summary>
    /// The pending focus id is recorded on TerminalPanelView before polling starts, and the
    /// returned task is discarded.
    /// </summary>
    private void OnFocusPanelRequested(string panelId)
    {
        TerminalPanelView.SetPendingFocusPanel(panelId);
        _ = FocusPanelWithRetryAsync(panelId);
    }

    /// <summary>
    /// Polls up to 10 times, 200 ms apart (about 2 seconds in all), for a panel view with a
    /// matching PanelId inside the current view's LayoutContainer. The finally block clears the
    /// pending id whether the panel was found, the attempts ran out or an exception was thrown.
    /// </summary>
    private async System.Threading.Tasks.Task FocusPanelWithRetryAsync(string panelId)
    {
        try
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                await System.Threading.Tasks.Task.Delay(200);

                if (_currentView is not null)
                {
                    var layoutContainer = _currentView.FindControl<Grid>("LayoutContainer");
                    if (layoutContainer is not null)
                    {
                        var panelView = FindPanelViewRecursive(layoutContainer, panelId);
                        if (panelView is not null)
                        {
                            await panelView.ActivateAndFocusAsync();
                            return;
                        }
                    }
                }
            }
        }
        finally
        {
            TerminalPanelView.ClearPendingFocusPanel();
        }
    }

    /// <summary>
    /// A depth-first search that descends only into nested Grids, so panel views held by other
    /// container types are not found.
    /// </summary>
    private static TerminalPanelView? FindPanelViewRecursive(Grid parent, string panelId)
    {
        foreach (var child in parent.Children)
        {
            if (child is TerminalPanelView pv && pv.DataContext is TerminalPanelViewModel pvm
                                              && pvm.PanelId == panelId)
                return pv;

            if (child is Grid grid)
            {
                var found = FindPanelViewRecursive(grid, panelId);
                if (found is not null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Covers every cached view, hidden ones included, so each workspace's dragged sizes are kept.
    /// </summary>
    private void PersistAllLayoutSizes()
    {
        foreach (var view in _viewCache.Values)
            view.PersistLayoutSizes();
    }

    private void AddPanelToCurrentView(TerminalPanelViewModel panelVm, int columns)
    {
        _currentView?.AddPanel(panelVm, columns);
    }

    /// <summary>
    /// Removal applies only to the currently shown view; with none shown the call does nothing.
    /// </summary>
    private void RemovePanelFromCurrentView(string panelId)
    {
        _currentView?.RemovePanel(panelId);
    }

    /// <summary>
    /// An unknown id does nothing. The view also leaves the container, and _currentView is cleared
    /// if it was this view, so no stale reference remains.
    /// </summary>
    public void RemoveCachedView(string workspaceId)
    {
        if (_viewCache.Remove(workspaceId, out var view))
        {
            var container = this.FindControl<Grid>("WorkspaceHostArea")!;
            container.Children.Remove(view);
            if (_currentView == view)
                _currentView = null;
        }
    }

    private void SidebarWorkspaces_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // Settings close first, then the mode changes; each assignment can raise its own property
        // change and refresh the highlights.
        vm.IsSettingsOpen = false;
        vm.CurrentMode = SidebarMode.Workspaces;
    }

    private void SidebarDebug_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        vm.IsSettingsOpen = false;
        vm.CurrentMode = SidebarMode.Debug;
    }

    private void SidebarGit_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        vm.IsSettingsOpen = false;
        vm.CurrentMode = SidebarMode.Git;
    }

    /// <summary>
    /// Acts as a toggle. Opening settings also leaves Debug or Git mode for Workspaces and discards
    /// any create or edit form.
    /// </summary>
    private void SettingsTab_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        if (vm.IsSettingsOpen)
        {
            vm.IsSettingsOpen = false;
            return;
        }

        if (vm.IsDebugMode || vm.IsGitMode)
            vm.CurrentMode = SidebarMode.Workspaces;

        if (vm.IsCreatingWorkspace)
        {
            vm.IsCreatingWorkspace = false;
            vm.IsEditingWorkspace = false;
            vm.CreateFormViewModel = null;
        }

        vm.IsSettingsOpen = true;
    }

    private void TabBar_PointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        var scrollViewer = this.FindControl<ScrollViewer>("WorkspaceTabScrollViewer");
        if (scrollViewer is null) return;
        // 80 units per wheel step, and a positive Delta.Y moves left: at offset 200, Delta.Y = 1
        // gives 120. Marking the event handled keeps the ScrollViewer from scrolling vertically as
        // well.
        scrollViewer.Offset = scrollViewer.Offset.WithX(scrollViewer.Offset.X - e.Delta.Y * 80);
        e.Handled = true;
    }

    /// <summary>
    /// Every press selects the tab and switches the sidebar to Workspaces; only a left-button press
    /// also starts drag tracking.
    /// </summary>
    private void Tab_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (sender is not Border border) return;
        if (border.DataContext is not WorkspaceHostViewModel wsVm) return;
        if (DataContext is not MainWindowViewModel vm) return;

        vm.IsSettingsOpen = false;
        vm.CurrentMode = SidebarMode.Workspaces;

        if (vm.IsEditingWorkspace)
        {
            // An open form is discarded only when the pressed tab belongs to another workspace;
            // pressing the active tab keeps the edit.
            if (wsVm.Id != vm.ActiveWorkspace?.Id)
            {
                vm.IsCreatingWorkspace = false;
                vm.IsEditingWorkspace = false;
                vm.CreateFormViewModel = null;
            }
        }

        vm.ActiveWorkspace = wsVm;
        // Pressing the tab of a sleeping workspace wakes it.
        ShowActiveWorkspace();

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _draggedTab = wsVm;
            _dragSourceIndex = vm.Workspaces.IndexOf(wsVm);
            _dragTargetIndex = _dragSourceIndex;
            _dragStartPosition = e.GetPosition(this);
            _isDragging = false;
            _draggedBorder = border;

            var tabBorders = GetTabBorders();
            // Each midpoint is the origin of the tab's parent container, or of the border itself
            // when there is no parent, plus half the tab width. A tab whose origin cannot be
            // translated keeps 0.
            _tabOriginalMidpoints = new double[tabBorders.Count];
            for (int i = 0; i < tabBorders.Count; i++)
            {
                var visualParent = tabBorders[i].Parent as Control;
                var origin = visualParent?.TranslatePoint(new Avalonia.Point(0, 0), this)
                             ?? tabBorders[i].TranslatePoint(new Avalonia.Point(0, 0), this);
                if (origin is { } o)
                    _tabOriginalMidpoints[i] = o.X + tabBorders[i].Bounds.Width / 2;
            }

            // Capturing the pointer keeps move and release events going to this border even after
            // the pointer leaves it.
            e.Pointer.Capture(border);
        }
    }

    private void Tab_PointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        // Moves with no tracked press are ignored.
        if (_draggedTab is null || _tabOriginalMidpoints is null || DataContext is not MainWindowViewModel vm)
            return;

        var pos = e.GetPosition(this);

        if (!_isDragging)
        {
            var movement = pos - _dragStartPosition;
            // An 8-pixel dead zone on both axes, so a click with slight jitter never becomes a
            // drag.
            if (Math.Abs(movement.X) < 8 && Math.Abs(movement.Y) < 8)
                return;

            _isDragging = true;
            if (_draggedBorder is not null)
            {
                _draggedBorder.Opacity = 0.7;
                _draggedBorder.ZIndex = 100;

                if (_draggedBorder.RenderTransform is not TranslateTransform)
                    _draggedBorder.RenderTransform = new TranslateTransform(0, 0);
            }
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.DragMove);
        }

        var transform = _draggedBorder?.RenderTransform as TranslateTransform;
        if (transform is not null)
        {
            // Transitions are removed so the dragged tab follows the pointer without lag; only X
            // follows, and the tab stays in its row.
            transform.Transitions = null;
            transform.X = pos.X - _dragStartPosition.X;
        }

        var tabBorders = GetTabBorders();
        if (tabBorders.Count == 0) return;

        // With no midpoint passed, the target stays the last index, so dropping beyond every tab
        // moves it to the end. Midpoints are measured once at press, so reordering during the drag
        // does not shift the thresholds. The dragged tab's own midpoint is not counted, so it
        // moves past a tab on its right only once the pointer is beyond that tab's midpoint.
        int targetIndex = _tabOriginalMidpoints.Length - 1;
        for (int i = 0; i < _tabOriginalMidpoints.Length; i++)
        {
            if (pos.X < _tabOriginalMidpoints[i])
            {
                // With midpoints 50, 150 and 250 and source 0, a pointer at 200 first falls below
                // index 2, which is past the source, so the target is 1. At 100 the target is 0,
                // so the tab stays put. With source 2, a pointer at 120 gives target 1.
                targetIndex = i > _dragSourceIndex ? i - 1 : i;
                break;
            }
        }

        _dragTargetIndex = targetIndex;
        // Neighbours slide to open the gap at the target index.
        ApplyDragTransforms(tabBorders, _dragSourceIndex, _dragTargetIndex);
    }

    private void Tab_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (_draggedTab is null) return;

        // Both values are saved first, because the resets below change the drag state.
        var wasDragging = _isDragging;
        var targetIndex = _dragTargetIndex;

        // All tabs, the dragged one included, snap to 0 without animation before the collection is
        // reordered.
        ResetDragTransforms();

        if (_draggedBorder is not null)
        {
            _draggedBorder.Opacity = 1;
            _draggedBorder.ZIndex = 0;
        }

        e.Pointer.Capture(null);
        Cursor = Avalonia.Input.Cursor.Default;

        // The move is committed only for a real drag that changed the index; a plain click only
        // clears the state.
        if (wasDragging && DataContext is MainWindowViewModel vm)
        {
            if (_dragSourceIndex != targetIndex)
                vm.MoveWorkspace(_dragSourceIndex, targetIndex);
        }

        _draggedTab = null;
        _isDragging = false;
        _draggedBorder = null;
        _tabOriginalMidpoints = null;
    }

    /// <summary>
    /// Unrealised containers are skipped, so the list can be shorter than the item count and its
    /// indexes can then differ from workspace indexes.
    /// </summary>
    private List<Border> GetTabBorders()
    {
        var tabBorders = new List<Border>();
        var tabButtons = this.FindControl<ItemsControl>("WorkspaceTabsControl");
        if (tabButtons is null) return tabBorders;

        for (int i = 0; i < tabButtons.ItemCount; i++)
        {
            var container = tabButtons.ContainerFromIndex(i);
            if (container is null) continue;

            var border = FindChildBorder(container);
            if (border is not null)
                tabBorders.Add(border);
        }

        return tabBorders;
    }

    /// <summary>
    /// Accepts the container itself or the direct child of a ContentPresenter, and only when its
    /// DataContext is a WorkspaceHostViewModel.
    /// </summary>
    private static Border? FindChildBorder(Control parent)
    {
        if (parent is Border directB && directB.DataContext is WorkspaceHostViewModel)
            return directB;

        if (parent is Avalonia.Controls.Presenters.ContentPresenter cp)
        {
            if (cp.Child is Border childB && childB.DataContext is WorkspaceHostViewModel)
                return childB;
        }

        return null;
    }

    private void ApplyDragTransforms(List<Border> tabBorders, int sourceIndex, int targetIndex)
    {
        // A source outside the list, such as -1 from IndexOf, leaves every tab where it is.
        if (sourceIndex < 0 || sourceIndex >= tabBorders.Count) return;
        // The shift is the dragged tab's width plus a 4-pixel gap. With width 100, source 1 and
        // target 3, tabs 2 and 3 move by -104; with source 3 and target 1, tabs 1 and 2 move by
        // +104.
        var tabWidth = tabBorders[sourceIndex].Bounds.Width + 4;

        for (int i = 0; i < tabBorders.Count; i++)
        {
            // The dragged tab is skipped because its X follows the pointer in Tab_PointerMoved.
            if (i == sourceIndex) continue;

            double targetX = 0;
            if (sourceIndex < targetIndex)
            {
                if (i > sourceIndex && i <= targetIndex)
                    targetX = -tabWidth;
            }
            else if (sourceIndex > targetIndex)
            {
                if (i >= targetIndex && i < sourceIndex)
                    targetX = tabWidth;
            }

            SetTranslateX(tabBorders[i], targetX);
        }
    }

    /// <summary>
    /// Sets every tab back to 0 and removes the transitions so nothing animates back.
    /// </summary>
    private void ResetDragTransforms()
    {
        foreach (var border in GetTabBorders())
        {
            if (border.RenderTransform is TranslateTransform t)
            {
                t.Transitions = null;
                t.X = 0;
            }
        }
    }

    /// <summary>
    /// Creates the transform when missing. The 150 ms transition on X is attached only when none is
    /// present, so repeated moves retarget one animation instead of adding new ones; after a reset
    /// has removed it, the next call attaches it again.
    /// </summary>
    private static void SetTranslateX(Border border, double targetX)
    {
        if (border.RenderTransform is not TranslateTransform tt)
        {
            tt = new TranslateTransform(0, 0);
            border.RenderTransform = tt;
        }

        if (tt.Transitions is null || tt.Transitions.Count == 0)
        {
            tt.Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = TranslateTransform.XProperty,
                    Duration = TimeSpan.FromMilliseconds(DragAnimDurationMs)
                }
            };
        }

        // With a transition attached, this assignment animates from the current X to the target.
        tt.X = targetX;
    }
}
