/*
 * Builds the main window's entire visual tree in code: a root grid stacks a splash layer, a
 * sign-in layer and the main application layout, and bindings against the window's data context
 * show or hide each one. Factory methods return detached controls, and their callers place them
 * into grid rows and columns. Every element that needs a name goes through Named, which sets its
 * Name and registers it in the single NameScope created by InitializeComponent. Brush and icon
 * resources are bound by key through BindResource and WithResource. Button clicks go either to
 * view model commands or to window event handlers attached here.
 */
namespace PelriZa.App.Views;

using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Input.Platform;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;
using global::Avalonia.Controls.ApplicationLifetimes;
using Serilog;
using Serilog.Context;
using NAudio.Wave;
using System.Diagnostics;
using System;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

public partial class MainWindow : Window
{
    /// <summary>
    /// The name scope is created first so every factory below can register into it. It is attached
    /// to the window and sealed with Complete only after all three layers exist, because NameScope
    /// refuses new registrations once it is completed.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://PelriZa.App/Assets/obvezo.ico")));
        Title = "PelriZa";
        Width = 1280;
        Height = 800;
        BindResource(this, TemplatedControl.BackgroundProperty, "AppBackground");

        var root = new Grid();
        root.Children.Add(CreateSplashScreen(names));
        root.Children.Add(CreateLoginScreen(names));
        root.Children.Add(CreateMainLayout(names));
        Content = root;

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Full-window cover shown while IsAppLoading is true. With ZIndex 100 it sits above the
    /// sign-in layer (50) and the main layout (default 0), so it hides both even when their own
    /// bindings make them visible at the same time.
    /// </summary>
    private static Control CreateSplashScreen(INameScope names)
    {
        var splash = Named(new Border { ZIndex = 100 }, "SplashScreen", names);
        BindResource(splash, Border.BackgroundProperty, "AppBackground");
        splash.Bind(Visual.IsVisibleProperty, new Binding("IsAppLoading"));

        var content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12,
        };
        // CreateTitle returns a new TextBlock on each call. Both the splash and the sign-in panel
        // show a title, and a control can belong to only one parent.
        content.Children.Add(CreateTitle());
        content.Children.Add(WithResource(
            new TextBlock { Text = "Loading...", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center },
            TextBlock.ForegroundProperty,
            "SubtleText"));

        splash.Child = content;
        return splash;
    }

    /// <summary>
    /// Sign-in layer shown while IsAuthenticated is false; the leading "!" in the binding path
    /// negates the boolean. The "*,Auto" rows centre the sign-in panel in the remaining height and
    /// pin the update banner to the bottom. The Auto row takes no space while the banner is hidden.
    /// </summary>
    private Control CreateLoginScreen(INameScope names)
    {
        var login = Named(new Border { ZIndex = 50 }, "LoginScreen", names);
        BindResource(login, Border.BackgroundProperty, "AppBackground");
        login.Bind(Visual.IsVisibleProperty, new Binding("!IsAuthenticated"));

        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };

        var signInPanel = CreateSignInPanel();
        Grid.SetRow(signInPanel, 0);
        layout.Children.Add(signInPanel);

        var updateBanner = CreateUpdateBanner();
        Grid.SetRow(updateBanner, 1);
        layout.Children.Add(updateBanner);

        login.Child = layout;
        return login;
    }

    /// <summary>
    /// The children switch between three states driven by IsCheckingAuth and IsLoggingIn. While the
    /// session check runs, only the status text shows. After it, the sign-in button shows. During a
    /// browser sign-in, the waiting row with its cancel button appears under a disabled sign-in
    /// button.
    /// </summary>
    private Control CreateSignInPanel()
    {
        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16,
            MaxWidth = 360,
        };

        panel.Children.Add(CreateTitle());

        panel.Children.Add(WithResource(
            new TextBlock
            {
                Text = "Sign in with your Obvezo account to continue",
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8),
            },
            TextBlock.ForegroundProperty,
            "MutedText"));

        var checkingSession = WithResource(
            new TextBlock { Text = "Checking session...", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center },
            TextBlock.ForegroundProperty,
            "SubtleText");
        checkingSession.Bind(Visual.IsVisibleProperty, new Binding("IsCheckingAuth"));
        panel.Children.Add(checkingSession);

        var signInContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        signInContent.Children.Add(CreateIcon("UserIcon", "AccentText", 16));
        signInContent.Children.Add(new TextBlock { Text = "Sign in with browser", VerticalAlignment = VerticalAlignment.Center });

        var signInButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Padding = new Thickness(24, 10),
            FontSize = 14,
            Content = signInContent,
        };
        signInButton.Bind(Button.CommandProperty, new Binding("LoginCommand"));
        signInButton.Bind(Visual.IsVisibleProperty, new Binding("!IsCheckingAuth"));
        // Disabling rather than hiding keeps the button in place while the waiting row is shown.
        // It also stops LoginCommand from being invoked again from this button during a sign-in.
        signInButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsLoggingIn"));
        BindResource(signInButton, TemplatedControl.BackgroundProperty, "AccentBrush");
        BindResource(signInButton, TemplatedControl.ForegroundProperty, "AccentText");
        panel.Children.Add(signInButton);

        var waiting = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
        };
        waiting.Bind(Visual.IsVisibleProperty, new Binding("IsLoggingIn"));
        waiting.Children.Add(WithResource(
            new TextBlock { Text = "Waiting for browser authentication...", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            TextBlock.ForegroundProperty,
            "SubtleText"));

        var cancelButton = new Button
        {
            Content = "Cancel",
            Cursor = new Cursor(StandardCursorType.Hand),
            FontSize = 12,
            Padding = new Thickness(8, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
        };
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelLoginCommand"));
        BindResource(cancelButton, TemplatedControl.ForegroundProperty, "AccentBrush");
        BindResource(cancelButton, TemplatedControl.BorderBrushProperty, "AccentBrush");
        waiting.Children.Add(cancelButton);
        panel.Children.Add(waiting);

        // The error colour is a fixed brush, not a resource, so unlike the other texts it does not
        // follow resource changes.
        var loginError = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFE06C75),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        loginError.Bind(TextBlock.TextProperty, new Binding("LoginError"));
        // The converter makes the text visible only for a non-null, non-empty LoginError, so a
        // cleared error takes no space in the panel.
        loginError.Bind(Visual.IsVisibleProperty, new Binding("LoginError") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(loginError);

        return panel;
    }

    /// <summary>
    /// Bottom banner shown while UpdateAvailable is true. Its two buttons exclude each other on
    /// UpdateReady: before the update is ready only the download button shows, and afterwards only
    /// the restart button.
    /// </summary>
    private static Control CreateUpdateBanner()
    {
        var banner = new Border { Padding = new Thickness(16, 10) };
        banner.Bind(Visual.IsVisibleProperty, new Binding("UpdateAvailable"));

        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 6 };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
        };

        row.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF22C55E),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "Update available",
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
            },
        });

        var version = WithResource(
            new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center },
            TextBlock.ForegroundProperty,
            "SecondaryText");
        // The format prefixes the version, so an UpdateVersion of "2.4.1" is shown as "v2.4.1".
        version.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "v{0}",
            Bindings = { new Binding("UpdateVersion") },
        });
        row.Children.Add(version);

        var downloadButton = new Button
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 3),
            FontSize = 12,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0),
            Content = "— Download",
        };
        downloadButton.Bind(Button.CommandProperty, new Binding("DownloadUpdateCommand"));
        downloadButton.Bind(Visual.IsVisibleProperty, new Binding("!UpdateReady"));
        // Disabled while IsDownloadingUpdate so the download cannot be started twice from here;
        // during that time the progress bar below is visible.
        downloadButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsDownloadingUpdate"));
        BindResource(downloadButton, TemplatedControl.ForegroundProperty, "AccentBrush");
        row.Children.Add(downloadButton);

        var restartButton = new Button
        {
            Background = Brushes.Transparent,
            Foreground = new ImmutableSolidColorBrush(0xFF22C55E),
            Padding = new Thickness(6, 3),
            FontSize = 12,
            Cursor = new Cursor(StandardCursorType.Hand),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0),
            Content = "— Restart & Update",
        };
        restartButton.Bind(Button.CommandProperty, new Binding("ApplyUpdateCommand"));
        restartButton.Bind(Visual.IsVisibleProperty, new Binding("UpdateReady"));
        row.Children.Add(restartButton);

        content.Children.Add(row);

        // With the 0–100 range, DownloadProgress is shown as a percentage: a value of 42 fills 42
        // percent of the bar. The range control coerces values outside the range to its nearest
        // end.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 3,
            CornerRadius = new CornerRadius(2),
            MaxWidth = 280,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        progress.Bind(RangeBase.ValueProperty, new Binding("DownloadProgress"));
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsDownloadingUpdate"));
        content.Children.Add(progress);

        banner.Child = content;
        return banner;
    }

    /// <summary>
    /// Visible only after sign-in. The "48,Auto,*" columns give the sidebar a fixed 48 pixels and
    /// size the agent panel to its content, so that column collapses when the panel is hidden. The
    /// workspace area gets the rest.
    /// </summary>
    private Control CreateMainLayout(INameScope names)
    {
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("48,Auto,*") };
        layout.Bind(Visual.IsVisibleProperty, new Binding("IsAuthenticated"));

        var sidebar = CreateSidebar(names);
        Grid.SetColumn(sidebar, 0);
        layout.Children.Add(sidebar);

        var agentPanel = Named(new AgentPanelView(), "AgentSidePanel", names);
        Grid.SetColumn(agentPanel, 1);
        agentPanel.Bind(StyledElement.DataContextProperty, new Binding("AgentPanelViewModel"));
        // This element's DataContext is bound to AgentPanelViewModel, so HasItems is looked up on
        // that child view model, not on the window's.
        agentPanel.Bind(Visual.IsVisibleProperty, new Binding("HasItems"));
        layout.Children.Add(agentPanel);

        var workspaceArea = CreateWorkspaceArea(names);
        Grid.SetColumn(workspaceArea, 2);
        layout.Children.Add(workspaceArea);

        return layout;
    }

    /// <summary>
    /// The "Auto,*,Auto" rows put the navigation buttons at the top and an empty stretching spacer
    /// in the middle. The update button, separator and settings button sit at the bottom.
    /// </summary>
    private Control CreateSidebar(INameScope names)
    {
        var sidebar = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        BindResource(sidebar, Border.BackgroundProperty, "SurfaceBackground");
        BindResource(sidebar, Border.BorderBrushProperty, "SubtleBorder");

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var top = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 2,
            Margin = new Thickness(0, 6, 0, 0),
        };
        Grid.SetRow(top, 0);

        // Each sidebar button sits in a named 36×36 rounded border that carries the highlight.
        // Only the workspaces border starts with the selected background and a PrimaryText icon;
        // the others start transparent with MutedText icons.
        var workspacesBackground = Named(
            new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(8) },
            "SidebarWorkspacesBg",
            names);
        BindResource(workspacesBackground, Border.BackgroundProperty, "SidebarSelectedBackground");
        workspacesBackground.Child = CreateSidebarButton("SidebarWorkspacesBtn", "Workspaces", "FolderIcon", "PrimaryText", SidebarWorkspaces_Click, names);
        top.Children.Add(workspacesBackground);

        var debugBackground = Named(
            new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent },
            "SidebarDebugBg",
            names);
        // The grid lets the running indicator overlay the debug button's top-right corner in the
        // same cell.
        var debugContent = new Grid();
        debugContent.Children.Add(CreateSidebarButton("SidebarDebugBtn", "Debug / Run", "BugIcon", "MutedText", SidebarDebug_Click, names));
        var runningIndicator = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new ImmutableSolidColorBrush(0xFF22C55E),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 3, 0),
        };
        // The path goes through DebugViewModel on the inherited data context. The dot follows
        // HasAnyRunningApp whether or not the debug panel is open.
        runningIndicator.Bind(Visual.IsVisibleProperty, new Binding("DebugViewModel.HasAnyRunningApp"));
        debugContent.Children.Add(runningIndicator);
        debugBackground.Child = debugContent;
        top.Children.Add(debugBackground);

        var gitBackground = Named(
            new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent },
            "SidebarGitBg",
            names);
        gitBackground.Child = CreateSidebarButton("SidebarGitBtn", "Git Status", "GitBranchIcon", "MutedText", SidebarGit_Click, names);
        top.Children.Add(gitBackground);

        layout.Children.Add(top);

        var spacer = new Border();
        Grid.SetRow(spacer, 1);
        layout.Children.Add(spacer);

        var bottom = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 2,
            Margin = new Thickness(0, 0, 0, 6),
        };
        Grid.SetRow(bottom, 2);

        // This border is unnamed and appears only while UpdateReady is true. It gives a second
        // entry point to ApplyUpdateCommand alongside the banner on the sign-in layer.
        var updateBackground = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(8) };
        updateBackground.Bind(Visual.IsVisibleProperty, new Binding("UpdateReady"));
        BindResource(updateBackground, Border.BackgroundProperty, "AccentBrush");
        var updateButton = new Button
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Padding = new Thickness(0),
            Width = 36,
            Height = 36,
            Content = CreateIcon("ReloadIcon", "AccentText", 16),
        };
        updateButton.Classes.Add("toolbar-btn");
        BindResource(updateButton, TemplatedControl.ForegroundProperty, "AccentText");
        updateButton.Bind(Button.CommandProperty, new Binding("ApplyUpdateCommand"));
        // A single binding with StringFormat: an UpdateVersion of "2.4.1" gives the tooltip
        // "Restart to update to 2.4.1".
        updateButton.Bind(ToolTip.TipProperty, new Binding("UpdateVersion") { StringFormat = "Restart to update to {0}" });
        updateBackground.Child = updateButton;
        bottom.Children.Add(updateBackground);

        var separator = new Border { Height = 1, Width = 28, Margin = new Thickness(0, 4) };
        BindResource(separator, Border.BackgroundProperty, "SubtleBorder");
        bottom.Children.Add(separator);

        var settingsBackground = Named(
            new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent },
            "SidebarSettingsBg",
            names);
        settingsBackground.Child = CreateSidebarButton("SettingsTabButton", "Settings", "GearIcon", "MutedText", SettingsTab_Click, names);
        bottom.Children.Add(settingsBackground);

        layout.Children.Add(bottom);

        sidebar.Child = layout;
        return sidebar;
    }

    /// <summary>
    /// Shared factory for the four sidebar buttons. It names and registers the button, builds its
    /// icon from the given resource keys, and wires onClick straight to the Click event instead of
    /// a command. It also sets a plain text tooltip.
    /// </summary>
    private Button CreateSidebarButton(string name, string tip, string iconKey, string iconBrushKey, EventHandler<RoutedEventArgs> onClick, INameScope names)
    {
        var button = Named(
            new Button
            {
                Width = 36,
                Height = 36,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = CreateIcon(iconKey, iconBrushKey, 16),
            },
            name,
            names);
        button.Classes.Add("toolbar-btn");
        button.Click += onClick;
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// The "Auto,*,Auto" rows let the tab bar and the toolbar keep their own heights (48 and 30).
    /// The workspace container fills everything between them.
    /// </summary>
    private Control CreateWorkspaceArea(INameScope names)
    {
        var area = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var tabBar = CreateWorkspaceTabBar(names);
        Grid.SetRow(tabBar, 0);
        area.Children.Add(tabBar);

        var container = CreateWorkspaceContainer(names);
        Grid.SetRow(container, 1);
        area.Children.Add(container);

        var toolbar = CreateWorkspaceToolbar(names);
        Grid.SetRow(toolbar, 2);
        area.Children.Add(toolbar);

        return area;
    }

    /// <summary>
    /// The scroll viewer hides its horizontal bar but still lets the tabs scroll sideways. Vertical
    /// scrolling is disabled, so the 48-pixel bar never scrolls up or down.
    /// </summary>
    private Control CreateWorkspaceTabBar(INameScope names)
    {
        var tabBar = Named(new Border { BorderThickness = new Thickness(2, 0, 0, 1), Height = 48 }, "WorkspaceTabBar", names);
        BindResource(tabBar, Border.BackgroundProperty, "SurfaceBackground");
        BindResource(tabBar, Border.BorderBrushProperty, "SubtleBorder");

        var scroller = Named(
            new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            },
            "WorkspaceTabScrollViewer",
            names);

        var tabs = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0),
        };

        // Each WorkspaceHostViewModel in Workspaces becomes one tab built by CreateWorkspaceTab,
        // laid out in the panel that CreateWorkspaceTabsPanel returns. The preview tab and the
        // new-workspace button follow after all bound tabs in the same horizontal row.
        var tabsControl = Named(
            new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(CreateWorkspaceTabsPanel),
                ItemTemplate = new FuncDataTemplate<WorkspaceHostViewModel>((workspace, _) => CreateWorkspaceTab(workspace)),
            },
            "WorkspaceTabsControl",
            names);
        tabsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Workspaces"));
        tabs.Children.Add(tabsControl);

        // The preview tab starts hidden and has no visibility binding here. Its border colour and
        // caption follow CreateFormViewModel.SelectedColor and Name through the two converters.
        var previewTab = Named(
            new Border
            {
                Height = 36,
                CornerRadius = new CornerRadius(6),
                IsVisible = false,
                BorderThickness = new Thickness(1.5),
            },
            "NewWorkspacePreviewTab",
            names);
        previewTab.Bind(Border.BorderBrushProperty, new Binding("CreateFormViewModel.SelectedColor") { Converter = CommonConverters.ColorStringToBrush });
        BindResource(previewTab, Border.BackgroundProperty, "AppBackground");
        var previewName = WithResource(
            new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 10, 0),
            },
            TextBlock.ForegroundProperty,
            "PrimaryText");
        previewName.Bind(TextBlock.TextProperty, new Binding("CreateFormViewModel.Name") { Converter = CommonConverters.StringOrDefault });
        previewTab.Child = previewName;
        tabs.Children.Add(previewTab);

        var newWorkspaceContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        newWorkspaceContent.Children.Add(WithResource(
            new TextBlock { Text = "+", FontSize = 16, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center },
            TextBlock.ForegroundProperty,
            "MutedText"));

        var newWorkspaceButton = new Button
        {
            Height = 36,
            Padding = new Thickness(12, 0),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Content = newWorkspaceContent,
        };
        newWorkspaceButton.Bind(Button.CommandProperty, new Binding("CreateWorkspaceCommand"));
        ToolTip.SetTip(newWorkspaceButton, "New Workspace");
        tabs.Children.Add(newWorkspaceButton);

        scroller.Content = tabs;
        tabBar.Child = scroller;
        return tabBar;
    }

    /// <summary>
    /// All panels share one grid cell. The overlays have ZIndex 10, so any visible one covers
    /// WorkspaceHostArea (default ZIndex 0), even though that area is added last.
    /// </summary>
    private static Control CreateWorkspaceContainer(INameScope names)
    {
        var container = Named(new Grid(), "WorkspaceContainer", names);

        var createPanel = Named(new CreateWorkspaceView { ZIndex = 10 }, "CreateWorkspacePanel", names);
        createPanel.Bind(StyledElement.DataContextProperty, new Binding("CreateFormViewModel"));
        // The panel's own DataContext is the create-form view model, so its visibility must come
        // from the window's DataContext through WindowBinding. A plain IsCreatingWorkspace path
        // would be looked up on the form view model instead.
        createPanel.Bind(Visual.IsVisibleProperty, WindowBinding("DataContext.IsCreatingWorkspace"));
        container.Children.Add(createPanel);

        var settingsPanel = Named(new SettingsView { ZIndex = 10 }, "SettingsPanel", names);
        // Both the data context and the visibility come from the window here. The settings view
        // gets SettingsViewModel from the window's DataContext, not from whatever its parent
        // inherits.
        settingsPanel.Bind(StyledElement.DataContextProperty, WindowBinding("DataContext.SettingsViewModel"));
        settingsPanel.Bind(Visual.IsVisibleProperty, WindowBinding("DataContext.IsSettingsOpen"));
        container.Children.Add(settingsPanel);

        var debugPanel = Named(new DebugView { ZIndex = 10 }, "DebugPanel", names);
        debugPanel.Bind(StyledElement.DataContextProperty, new Binding("DebugViewModel"));
        debugPanel.Bind(Visual.IsVisibleProperty, WindowBinding("DataContext.IsDebugMode"));
        container.Children.Add(debugPanel);

        var gitPanel = Named(new GitView { ZIndex = 10 }, "GitPanel", names);
        gitPanel.Bind(StyledElement.DataContextProperty, new Binding("GitViewModel"));
        gitPanel.Bind(Visual.IsVisibleProperty, WindowBinding("DataContext.IsGitMode"));
        container.Children.Add(gitPanel);

        // Empty named grid under the overlays. Its name lets it be found through the window's name
        // scope.
        container.Children.Add(Named(new Grid(), "WorkspaceHostArea", names));

        return container;
    }

    /// <summary>
    /// Starts hidden, with no IsVisible binding here. The "*,Auto,*" columns give the info and
    /// action groups equal shares of the leftover width. That keeps the voice group centred in the
    /// toolbar as long as neither side outgrows its share.
    /// </summary>
    private Control CreateWorkspaceToolbar(INameScope names)
    {
        var toolbar = Named(
            new Border { BorderThickness = new Thickness(2, 1, 0, 0), Height = 30, IsVisible = false },
            "WorkspaceToolbar",
            names);
        BindResource(toolbar, Border.BackgroundProperty, "SurfaceBackground");
        BindResource(toolbar, Border.BorderBrushProperty, "SubtleBorder");

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            Margin = new Thickness(8, 0, 12, 0),
        };

        var info = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Grid.SetColumn(info, 0);

        var workspaceName = WithResource(new TextBlock { FontSize = 11 }, TextBlock.ForegroundProperty, "MutedText");
        workspaceName.Bind(TextBlock.TextProperty, new Binding("ActiveWorkspace.Name"));
        info.Children.Add(workspaceName);

        var panelCount = WithResource(
            new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
            TextBlock.ForegroundProperty,
            "FaintText");
        // Example: a PanelCount of 3 shows "• 3 panels".
        panelCount.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "• {0} panels",
            Bindings = { new Binding("ActiveWorkspace.PanelCount") },
        });
        info.Children.Add(panelCount);
        layout.Children.Add(info);

        var voice = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Grid.SetColumn(voice, 1);
        // The voice button reaches its action through the view model's voice service, not a window
        // handler.
        voice.Children.Add(CreateVoiceInputButton(names));

        var voiceStatus = WithResource(
            new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) },
            TextBlock.ForegroundProperty,
            "MutedText");
        voiceStatus.Bind(TextBlock.TextProperty, new Binding("VoiceStatusMessage"));
        // The status text takes space only when VoiceStatusMessage is non-null and non-empty.
        voiceStatus.Bind(Visual.IsVisibleProperty, new Binding("VoiceStatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        voice.Children.Add(voiceStatus);
        layout.Children.Add(voice);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(actions, 2);

        var addRunnerContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        addRunnerContent.Children.Add(WithResource(
            new TextBlock { Text = "+", FontSize = 14, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center },
            TextBlock.ForegroundProperty,
            "MutedText"));
        addRunnerContent.Children.Add(CreateToolbarLabel("Add Runner"));
        // Named and wired straight to AddRunner_Click. The four actions after it go through
        // CreateToolbarAction, are unnamed, and three of them share the reload icon, so only their
        // labels tell them apart.
        var addRunnerButton = Named(CreateToolbarButton(addRunnerContent), "AddRunnerButton", names);
        addRunnerButton.Click += AddRunner_Click;
        actions.Children.Add(addRunnerButton);

        actions.Children.Add(CreateToolbarAction("ReloadIcon", "Reload All", ReloadAllPanels_Click));
        actions.Children.Add(CreateToolbarAction("ReloadIcon", "Reset All", ResetAllPanels_Click));
        actions.Children.Add(CreateToolbarAction("ReloadIcon", "Reload Workspace", ReloadWorkspace_Click));
        actions.Children.Add(CreateToolbarAction("SlidersIcon", "Edit", EditWorkspace_Click));
        layout.Children.Add(actions);

        toolbar.Child = layout;
        return toolbar;
    }

    /// <summary>
    /// Toolbar button showing a row of small bars, a "Voice" label, a recording timer and a
    /// transcribing marker. The timer and the marker each follow their own view model flag.
    /// </summary>
    private static Control CreateVoiceInputButton(INameScope names)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // One rectangle is made per entry of VoiceBarHeights, named with a 1-based suffix. Index 0
        // becomes "VoiceBar1" and index 1 "VoiceBar2", so each bar can be looked up through the
        // scope.
        for (var i = 0; i < VoiceBarHeights.Length; i++)
        {
            var bar = Named(
                new Rectangle
                {
                    Width = 3,
                    Height = VoiceBarHeights[i],
                    RadiusX = 1.5,
                    RadiusY = 1.5,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                $"VoiceBar{i + 1}",
                names);
            BindResource(bar, Shape.FillProperty, "MutedText");
            bars.Children.Add(bar);
        }

        // The 28×16 border clips the bars. A bar taller than 16 or a row wider than 28 is cut off
        // instead of enlarging the 30-pixel toolbar.
        content.Children.Add(new Border
        {
            Width = 28,
            Height = 16,
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            Child = bars,
        });

        content.Children.Add(CreateToolbarLabel("Voice"));

        var recordingTime = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFEF4444),
            VerticalAlignment = VerticalAlignment.Center,
        };
        recordingTime.Bind(TextBlock.TextProperty, new Binding("VoiceRecordingTime"));
        recordingTime.Bind(Visual.IsVisibleProperty, new Binding("IsVoiceRecording"));
        content.Children.Add(recordingTime);

        var transcribing = new TextBlock
        {
            Text = "…",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFF59E0B),
            VerticalAlignment = VerticalAlignment.Center,
        };
        transcribing.Bind(Visual.IsVisibleProperty, new Binding("IsVoiceTranscribing"));
        content.Children.Add(transcribing);

        var button = Named(CreateToolbarButton(content), "VoiceInputButton", names);
        // DataContext is read when the button is clicked. If it is not a MainWindowViewModel, the
        // null-conditional makes the click do nothing.
        button.Click += (_, _) => (button.DataContext as MainWindowViewModel)?.VoiceInputService.ToggleRecording();
        // The button is shown only while SettingsViewModel.VoiceInputEnabled is true. That path
        // resolves against the data context the button inherits.
        button.Bind(Visual.IsVisibleProperty, new Binding("SettingsViewModel.VoiceInputEnabled"));
        return button;
    }

    /// <summary>
    /// Builds an icon-plus-label toolbar button and attaches onClick. It is an instance method
    /// because CreateIcon looks up the geometry through this window.
    /// </summary>
    private Button CreateToolbarAction(string iconKey, string label, EventHandler<RoutedEventArgs> onClick)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(CreateIcon(iconKey, "MutedText", 13));
        content.Children.Add(CreateToolbarLabel(label));

        var button = CreateToolbarButton(content);
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Transparent button with the "toolbar-btn" style class. Callers supply the content and attach
    /// their own click handling.
    /// </summary>
    private static Button CreateToolbarButton(Control content)
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Padding = new Thickness(6, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Content = content,
        };
        button.Classes.Add("toolbar-btn");
        return button;
    }

    private static TextBlock CreateToolbarLabel(string text) =>
        WithResource(
            new TextBlock { Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
            TextBlock.ForegroundProperty,
            "MutedText");

    private static TextBlock CreateTitle() =>
        WithResource(
            new TextBlock
            {
                Text = "PelriZa",
                FontSize = 28,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
            TextBlock.ForegroundProperty,
            "PrimaryText");

    /// <summary>
    /// The geometry is looked up once with FindResource when the icon is built, so it does not
    /// follow later resource changes; the bound brush does. A missing key leaves Data null and the
    /// icon empty, and a resource that is not a Geometry makes the cast throw.
    /// </summary>
    private PathIcon CreateIcon(string iconKey, string brushKey, double size) =>
        WithResource(
            new PathIcon { Width = size, Height = size, Data = (Geometry?)this.FindResource(iconKey) },
            TemplatedControl.ForegroundProperty,
            brushKey);

    /// <summary>
    /// Binds against the nearest Window ancestor instead of the element's own DataContext, so
    /// callers prefix paths with "DataContext.". It is used where an element's DataContext has been
    /// switched to a child view model.
    /// </summary>
    private static Binding WindowBinding(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
    };

    /// <summary>
    /// Sets Name, registers the element in the shared scope, and returns it so creation and naming
    /// fit in one expression. Names must be unique within the scope, since Register rejects a
    /// second element under a name already taken.
    /// </summary>
    private static T Named<T>(T element, string name, INameScope names) where T : StyledElement
    {
        element.Name = name;
        names.Register(name, element);
        return element;
    }

    /// <summary>
    /// Fluent form of BindResource that returns the same control, so it can be used inline inside
    /// Children.Add calls.
    /// </summary>
    private static T WithResource<T>(T target, AvaloniaProperty property, string resourceKey) where T : Control
    {
        BindResource(target, property, resourceKey);
        return target;
    }

    /// <summary>
    /// Binding to GetResourceObservable makes the property track the resource under that key. The
    /// value is updated when the resource resolves or is replaced after the control joins the tree,
    /// unlike a one-time lookup.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey) =>
        target.Bind(property, target.GetResourceObservable(resourceKey));
}
