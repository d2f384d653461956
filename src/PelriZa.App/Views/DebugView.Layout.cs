/*
 * Builds the debug view's whole control tree in code instead of markup. InitializeLayout puts a
 * fixed-width workspace sidebar in column 0. Column 1 holds either a detail panel or an
 * empty-state message, depending on whether the view model's SelectedItem is null. The detail
 * panel stacks a toolbar, a collapsible configuration panel and a console area. Most values reach
 * the controls through path bindings resolved against the inherited DataContext, and colours come
 * from dynamic resource lookups. The console scroller and the copy button are kept in fields and
 * registered by name so that event handlers elsewhere in the partial class can reach them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using PelriZa.App.ViewModels;

namespace PelriZa.App.Views;

public partial class DebugView : UserControl
{
    /// <summary>
    /// A comma-separated family list: the font system takes the first listed font that is
    /// installed, so the monospace fallback applies when neither named font exists.
    /// </summary>
    private const string MonospaceFonts = "Consolas, 'Courier New', monospace";

    /// <summary>
    /// Stays null until CreateConsolePanel runs inside InitializeLayout. It is also registered by
    /// name in the view's name scope, so it can be reached by field or by name lookup.
    /// </summary>
    private ScrollViewer? ConsoleScrollViewer;
    private Button? CopyOutputBtn;

    /// <summary>
    /// Builds the view: the workspace sidebar, the detail panel for the selected workspace
    /// and the placeholder shown when nothing is selected.
    /// </summary>
    private void InitializeLayout()
    {
        // Named controls are registered into this scope while the panels are built. It is attached
        // to the view only after all of them exist.
        var nameScope = new NameScope();
        BindResource(this, BackgroundProperty, "AppBackground");

        // The sidebar is fixed at 240 pixels. The detail panel and the empty-state panel both sit
        // in the star column and overlap, with their visibility bound to opposite null tests so
        // that only one shows.
        var rootGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*") };
        Content = rootGrid;

        rootGrid.Children.Add(CreateSidebar());
        rootGrid.Children.Add(CreateDetailPanel(nameScope));
        rootGrid.Children.Add(CreateEmptyState());

        // Complete marks the scope finished, so every Register call must happen before this line.
        // The CreateDetailPanel call above is where the two names get registered.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Control CreateSidebar()
    {
        var sidebar = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(sidebar, 0);
        BindResource(sidebar, Border.BackgroundProperty, "SidebarBackground");
        BindResource(sidebar, Border.BorderBrushProperty, "SubtleBorder");

        var sidebarGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        sidebar.Child = sidebarGrid;

        var header = new Border
        {
            Padding = new Thickness(14, 0, 14, 0),
            Height = 48,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BorderBrushProperty, "SubtleBorder");

        var title = new TextBlock
        {
            Text = "Debug / Run",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(title, TextBlock.ForegroundProperty, "PrimaryText");
        header.Child = title;
        sidebarGrid.Children.Add(header);

        var workspaceList = new ItemsControl
        {
            Margin = new Thickness(0, 4, 0, 4),
            ItemTemplate = new FuncDataTemplate<WorkspaceDebugItemViewModel>((item, _) => BuildWorkspaceItem()),
        };
        // The path resolves against the view's DataContext, so that object must expose a
        // WorkspaceItems collection.
        BindPath(workspaceList, ItemsControl.ItemsSourceProperty, "WorkspaceItems");

        var workspaceScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = workspaceList,
        };
        Grid.SetRow(workspaceScroller, 1);
        sidebarGrid.Children.Add(workspaceScroller);

        return sidebar;
    }

    private Control CreateDetailPanel(NameScope nameScope)
    {
        // The toolbar and configuration rows size to content, and the console takes all remaining
        // height.
        var detailGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetColumn(detailGrid, 1);
        // The whole detail panel is hidden while nothing is selected. CreateEmptyState binds the
        // same path with IsNull, so the two panels swap.
        BindPath(detailGrid, IsVisibleProperty, "SelectedItem", ObjectConverters.IsNotNull);

        detailGrid.Children.Add(CreateToolbar());
        detailGrid.Children.Add(CreateConfigPanel());
        detailGrid.Children.Add(CreateConsolePanel(nameScope));

        return detailGrid;
    }

    private Control CreateToolbar()
    {
        var toolbar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Height = 48,
            Padding = new Thickness(16, 0, 16, 0),
        };
        Grid.SetRow(toolbar, 0);
        BindResource(toolbar, Border.BackgroundProperty, "SurfaceBackground");
        BindResource(toolbar, Border.BorderBrushProperty, "SubtleBorder");

        var toolbarGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        toolbar.Child = toolbarGrid;

        toolbarGrid.Children.Add(CreateWorkspaceInfo());
        toolbarGrid.Children.Add(CreateActions());

        return toolbar;
    }

    private Control CreateWorkspaceInfo()
    {
        var infoPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(infoPanel, 0);

        var workspaceName = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
        BindPath(workspaceName, TextBlock.TextProperty, "SelectedItem.WorkspaceName");
        BindResource(workspaceName, TextBlock.ForegroundProperty, "PrimaryText");
        infoPanel.Children.Add(workspaceName);

        var statusText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
        };
        // Like every SelectedItem.* path here, this yields no value while SelectedItem is null.
        // The hidden detail panel covers that case.
        BindPath(statusText, TextBlock.TextProperty, "SelectedItem.StatusText");

        var statusBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = statusText,
        };
        // The StatusColor value passes through CommonConverters.ColorStringToBrush before it
        // becomes the badge background. The white text above is fixed and does not follow the
        // theme.
        BindPath(statusBadge, Border.BackgroundProperty, "SelectedItem.StatusColor", CommonConverters.ColorStringToBrush);
        infoPanel.Children.Add(statusBadge);

        var elapsed = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily(MonospaceFonts),
        };
        BindPath(elapsed, TextBlock.TextProperty, "SelectedItem.ElapsedText");
        BindResource(elapsed, TextBlock.ForegroundProperty, "MutedText");
        // Hides the elapsed label when the text is null or empty, so no empty monospace block sits
        // in the row.
        BindPath(elapsed, IsVisibleProperty, "SelectedItem.ElapsedText", StringConverters.IsNotNullOrEmpty);
        infoPanel.Children.Add(elapsed);

        var projectType = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        BindPath(projectType, TextBlock.TextProperty, "SelectedItem.ProjectTypeName");
        BindResource(projectType, TextBlock.ForegroundProperty, "MutedText");
        // The leading "!" negates the boolean in an Avalonia binding path. The type name therefore
        // shows only for a single project, while the project picker bound below to the same flag
        // shows only for several.
        BindPath(projectType, IsVisibleProperty, "!SelectedItem.HasMultipleProjects");
        infoPanel.Children.Add(projectType);

        return infoPanel;
    }

    private Control CreateActions()
    {
        var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(actionsPanel, 1);
        // With no selected project, the whole action strip disappears, including the buttons and
        // the configuration toggle.
        BindPath(actionsPanel, IsVisibleProperty, "SelectedItem.SelectedProject", ObjectConverters.IsNotNull);

        var projectPicker = CreatePicker("SelectedItem.DetectedProjects", "SelectedItem.SelectedProject", 200);
        projectPicker.MaxWidth = 300;
        projectPicker.Margin = new Thickness(0, 0, 4, 0);
        projectPicker.VerticalAlignment = VerticalAlignment.Center;
        // The predicate accepts every item, so any project object in DetectedProjects is rendered
        // by BuildProjectItem. The template's project argument is unused.
        projectPicker.ItemTemplate = new FuncDataTemplate(_ => true, (project, _) => BuildProjectItem());
        BindPath(projectPicker, IsVisibleProperty, "SelectedItem.HasMultipleProjects");
        actionsPanel.Children.Add(projectPicker);

        var scopePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };
        BindPath(scopePanel, IsVisibleProperty, "SelectedItem.ShowBuildScope");

        var scopePicker = CreatePicker("SelectedItem.BuildScopes", "SelectedItem.BuildScope", 100);
        ToolTip.SetTip(scopePicker, "Build Scope");
        scopePanel.Children.Add(scopePicker);

        var solutionWarning = new TextBlock
        {
            Text = "!",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFEAB308),
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(solutionWarning, "Solution not detected - will fall back to project build");
        // The warning glyph appears only when CanBuildSolution is false. It sits inside
        // scopePanel, so it also needs ShowBuildScope to be true.
        BindPath(solutionWarning, IsVisibleProperty, "!SelectedItem.CanBuildSolution");
        scopePanel.Children.Add(solutionWarning);
        actionsPanel.Children.Add(scopePanel);

        var configurationPicker = CreatePicker("SelectedItem.BuildConfigurations", "SelectedItem.BuildConfiguration", 90);
        configurationPicker.Margin = new Thickness(0, 0, 4, 0);
        configurationPicker.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(configurationPicker, "Build Configuration");
        BindPath(configurationPicker, IsVisibleProperty, "SelectedItem.HasBuildStep");
        actionsPanel.Children.Add(configurationPicker);

        var profilePicker = CreatePicker("SelectedItem.AvailableLaunchProfiles", "SelectedItem.SelectedLaunchProfile", 110);
        profilePicker.Margin = new Thickness(0, 0, 4, 0);
        profilePicker.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(profilePicker, "Launch Profile");
        BindPath(profilePicker, IsVisibleProperty, "SelectedItem.ShowLaunchProfiles");
        actionsPanel.Children.Add(profilePicker);

        var separator = new Border { Width = 1, Height = 20, Margin = new Thickness(4, 0, 4, 0) };
        BindResource(separator, Border.BackgroundProperty, "SubtleBorder");
        actionsPanel.Children.Add(separator);

        var playIcon = CreateIcon(12, "PlayIcon");
        BindResource(playIcon, ForegroundProperty, "AccentText");
        // CreateActionButton binds its second path to visibility, not to IsEnabled. Build & Run
        // and Run are both hidden, rather than greyed out, whenever CanRun is false.
        var buildAndRunButton = CreateActionButton("SelectedItem.BuildAndRunCommand", "SelectedItem.CanRun", CreateIconLabel(playIcon, "Build & Run"));
        BindResource(buildAndRunButton, BackgroundProperty, "AccentBrush");
        BindResource(buildAndRunButton, ForegroundProperty, "AccentText");
        actionsPanel.Children.Add(buildAndRunButton);

        var runButton = CreateActionButton("SelectedItem.RunCommand", "SelectedItem.CanRun", "Run");
        BindResource(runButton, BackgroundProperty, "ButtonBackground");
        BindResource(runButton, ForegroundProperty, "SecondaryText");
        actionsPanel.Children.Add(runButton);

        var buildButton = CreateActionButton("SelectedItem.BuildCommand", "SelectedItem.CanBuild", "Build");
        BindResource(buildButton, BackgroundProperty, "ButtonBackground");
        BindResource(buildButton, ForegroundProperty, "SecondaryText");
        actionsPanel.Children.Add(buildButton);

        var stopIcon = CreateIcon(12, "StopIcon");
        // The stop icon and button use fixed brushes instead of resource keys, so they keep the
        // same colours when the theme resources change.
        stopIcon.Foreground = Brushes.White;
        var stopButton = CreateActionButton("SelectedItem.StopCommand", "SelectedItem.CanStop", CreateIconLabel(stopIcon, "Stop"));
        stopButton.Background = new ImmutableSolidColorBrush(0xFFEF4444);
        stopButton.Foreground = Brushes.White;
        actionsPanel.Children.Add(stopButton);

        var globeIcon = CreateIcon(12, "GlobeIcon");
        BindResource(globeIcon, ForegroundProperty, "AccentBrush");
        var browserButton = CreateActionButton("SelectedItem.OpenInBrowserCommand", "SelectedItem.CanOpenBrowser", CreateIconLabel(globeIcon, "Open in Browser"));
        browserButton.Classes.Add("toolbar-btn");
        browserButton.Background = Brushes.Transparent;
        browserButton.BorderThickness = new Thickness(1);
        BindResource(browserButton, ForegroundProperty, "AccentBrush");
        BindResource(browserButton, BorderBrushProperty, "AccentBrush");
        actionsPanel.Children.Add(browserButton);

        var gearIcon = CreateIcon(14, "GearIcon");
        BindResource(gearIcon, ForegroundProperty, "MutedText");
        var configButton = new Button
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 12,
            Cursor = new Cursor(StandardCursorType.Hand),
            CornerRadius = new CornerRadius(4),
            Content = gearIcon,
        };
        configButton.Classes.Add("toolbar-btn");
        // This button uses a Click handler instead of a bound command. Its visibility comes only
        // from the actionsPanel binding.
        configButton.Click += ToggleConfig_Click;
        BindResource(configButton, ForegroundProperty, "MutedText");
        ToolTip.SetTip(configButton, "Environment variables & custom commands");
        actionsPanel.Children.Add(configButton);

        return actionsPanel;
    }

    private Control CreateConfigPanel()
    {
        var configBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12),
        };
        Grid.SetRow(configBorder, 1);
        BindResource(configBorder, Border.BackgroundProperty, "SurfaceBackground");
        BindResource(configBorder, Border.BorderBrushProperty, "SubtleBorder");
        // The configuration panel is shown only while the selected item's IsConfigExpanded is
        // true.
        BindPath(configBorder, IsVisibleProperty, "SelectedItem.IsConfigExpanded");

        var configGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,24,*"),
        };
        configBorder.Child = configGrid;

        var envPanel = new StackPanel { Spacing = 4 };
        Grid.SetRow(envPanel, 0);
        Grid.SetColumn(envPanel, 0);

        var envTitle = new TextBlock { Text = "Environment Variables", FontSize = 11, FontWeight = FontWeight.SemiBold };
        BindResource(envTitle, TextBlock.ForegroundProperty, "MutedText");
        envPanel.Children.Add(envTitle);

        // AcceptsReturn lets the user enter one variable per line, and NoWrap keeps long values
        // from breaking across lines. MaxLength stops typing at 10240 characters.
        var envEditor = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            Watermark = "KEY=VALUE (one per line)",
            FontFamily = new FontFamily(MonospaceFonts),
            FontSize = 12,
            Height = 80,
            MaxLength = 10240,
            Padding = new Thickness(8, 6, 8, 6),
        };
        // TextBox.Text binds two-way by default, so edits are written back to CustomEnvVarsText
        // without an explicit mode.
        BindPath(envEditor, TextBox.TextProperty, "SelectedItem.CustomEnvVarsText");
        ApplyInputStyle(envEditor);
        envPanel.Children.Add(envEditor);

        var envHint = new TextBlock { Text = "Added on top of launchSettings.json variables", FontSize = 10 };
        BindResource(envHint, TextBlock.ForegroundProperty, "MutedText");
        envPanel.Children.Add(envHint);
        configGrid.Children.Add(envPanel);

        var commandsPanel = new StackPanel { Spacing = 8 };
        Grid.SetRow(commandsPanel, 0);
        Grid.SetColumn(commandsPanel, 2);
        commandsPanel.Children.Add(CreateCustomCommandEditor(
            "SelectedItem.UseCustomBuildCommand",
            "Custom build command",
            "SelectedItem.CustomBuildCommand",
            "dotnet build MySolution.sln --configuration Release"));
        commandsPanel.Children.Add(CreateCustomCommandEditor(
            "SelectedItem.UseCustomRunCommand",
            "Custom run command",
            "SelectedItem.CustomRunCommand",
            "dotnet run --project MyApp --urls http://localhost:5000"));
        configGrid.Children.Add(commandsPanel);

        return configBorder;
    }

    /// <summary>
    /// The same enabledPath drives both the check box and the text box's IsEnabled. Unchecking
    /// greys out the command box but leaves its text in the view model.
    /// </summary>
    private static Control CreateCustomCommandEditor(string enabledPath, string label, string commandPath, string watermark)
    {
        var editorPanel = new StackPanel { Spacing = 4 };

        var headerPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var enabledCheck = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // IsChecked binds two-way by default, so toggling the box writes back to the Use* flag
        // named by enabledPath.
        BindPath(enabledCheck, ToggleButton.IsCheckedProperty, enabledPath);
        headerPanel.Children.Add(enabledCheck);

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(labelText, TextBlock.ForegroundProperty, "MutedText");
        headerPanel.Children.Add(labelText);
        editorPanel.Children.Add(headerPanel);

        var commandBox = new TextBox
        {
            Watermark = watermark,
            FontFamily = new FontFamily(MonospaceFonts),
            FontSize = 12,
            MaxLength = 2048,
            Padding = new Thickness(8, 4, 8, 4),
        };
        BindPath(commandBox, TextBox.TextProperty, commandPath);
        // This is a one-way binding. The text box follows the flag but never changes it.
        BindPath(commandBox, IsEnabledProperty, enabledPath);
        ApplyInputStyle(commandBox);
        editorPanel.Children.Add(commandBox);

        return editorPanel;
    }

    private Control CreateConsolePanel(NameScope nameScope)
    {
        var consoleGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(consoleGrid, 2);

        var consoleLines = new ItemsControl
        {
            Padding = new Thickness(16, 12, 16, 12),
            ItemTemplate = new FuncDataTemplate<ConsoleLine>((line, _) => BuildConsoleLine()),
        };
        BindPath(consoleLines, ItemsControl.ItemsSourceProperty, "SelectedItem.ConsoleLines");

        // Both axes scroll because console lines are not wrapped by this panel. Long output lines
        // are reached by scrolling sideways.
        ConsoleScrollViewer = new ScrollViewer
        {
            Name = "ConsoleScrollViewer",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = consoleLines,
        };
        // Setting Name alone does not make the control findable. The explicit Register into the
        // view's scope is what enables name lookup, and it must come before Complete in
        // InitializeLayout.
        nameScope.Register("ConsoleScrollViewer", ConsoleScrollViewer);
        Grid.SetRow(ConsoleScrollViewer, 0);
        BindResource(ConsoleScrollViewer, BackgroundProperty, "AppBackground");
        consoleGrid.Children.Add(ConsoleScrollViewer);

        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
        };
        Grid.SetRow(footer, 1);
        BindResource(footer, Border.BackgroundProperty, "SurfaceBackground");
        BindResource(footer, Border.BorderBrushProperty, "SubtleBorder");
        // The footer, with Clear and Copy All, is hidden whenever ConsoleOutput is null or empty.
        BindPath(footer, IsVisibleProperty, "SelectedItem.ConsoleOutput", StringConverters.IsNotNullOrEmpty);

        var footerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        footer.Child = footerPanel;

        var clearButton = CreateFooterButton("Clear", "Clear console output");
        // Clear goes through the item's command, while Copy All below uses a Click handler on the
        // view itself.
        BindPath(clearButton, Button.CommandProperty, "SelectedItem.ClearConsoleCommand");
        footerPanel.Children.Add(clearButton);

        CopyOutputBtn = CreateFooterButton("Copy All", "Copy all output");
        CopyOutputBtn.Name = "CopyOutputBtn";
        nameScope.Register("CopyOutputBtn", CopyOutputBtn);
        // The field, the name and the handler are set up together, so the button can be reached
        // directly or through the name scope.
        CopyOutputBtn.Click += CopyOutput_Click;
        footerPanel.Children.Add(CopyOutputBtn);

        consoleGrid.Children.Add(footer);

        return consoleGrid;
    }

    private static Control CreateEmptyState()
    {
        var emptyPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Grid.SetColumn(emptyPanel, 1);
        // This is the complement of the detail panel's IsNotNull binding. Exactly one of the two
        // panels is visible for any SelectedItem value.
        BindPath(emptyPanel, IsVisibleProperty, "SelectedItem", ObjectConverters.IsNull);

        var message = new TextBlock { Text = "Select a workspace to view its debug output", FontSize = 14 };
        BindResource(message, TextBlock.ForegroundProperty, "MutedText");
        emptyPanel.Children.Add(message);

        return emptyPanel;
    }

    private static ComboBox CreatePicker(string itemsPath, string selectionPath, double minWidth)
    {
        var picker = new ComboBox
        {
            FontSize = 11,
            MinWidth = minWidth,
            Padding = new Thickness(6, 3, 6, 3),
        };
        // Both paths are relative to the view's DataContext. SelectedItem binds two-way by
        // default, so choosing an entry writes the selection back to the view model.
        BindPath(picker, ItemsControl.ItemsSourceProperty, itemsPath);
        BindPath(picker, SelectingItemsControl.SelectedItemProperty, selectionPath);
        ApplyInputStyle(picker);
        return picker;
    }

    /// <summary>
    /// content may be a plain string, as for Run and Build, or a panel built by CreateIconLabel,
    /// which is why the parameter is typed as object.
    /// </summary>
    private static Button CreateActionButton(string commandPath, string visibilityPath, object content)
    {
        var button = new Button
        {
            Padding = new Thickness(12, 6, 12, 6),
            FontSize = 12,
            Cursor = new Cursor(StandardCursorType.Hand),
            CornerRadius = new CornerRadius(4),
            Content = content,
        };
        BindPath(button, Button.CommandProperty, commandPath);
        BindPath(button, IsVisibleProperty, visibilityPath);
        return button;
    }

    private static Button CreateFooterButton(string text, string tip)
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 11,
            Cursor = new Cursor(StandardCursorType.Hand),
            CornerRadius = new CornerRadius(4),
            Content = new TextBlock { Text = text, FontSize = 11 },
        };
        // The shared toolbar-btn class lets a style elsewhere target footer buttons together with
        // the browser and configuration buttons.
        button.Classes.Add("toolbar-btn");
        BindResource(button, ForegroundProperty, "MutedText");
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// The geometry is looked up once, at creation, from the application resources. It does not
    /// follow later resource changes. A missing application, a missing key or a non-Geometry
    /// resource leaves Data null, which gives an empty icon.
    /// </summary>
    private static PathIcon CreateIcon(double size, string geometryKey)
    {
        return new PathIcon
        {
            Width = size,
            Height = size,
            Data = Avalonia.Application.Current?.FindResource(geometryKey) as Geometry,
        };
    }

    private static StackPanel CreateIconLabel(PathIcon icon, string text)
    {
        // The icon comes first and the text second, with five pixels between them. Callers pass an
        // icon already sized and coloured by CreateIcon.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// The unqualified properties are the static fields inherited from TemplatedControl, so they
    /// apply to any templated target such as a TextBox or ComboBox.
    /// </summary>
    private static void ApplyInputStyle(TemplatedControl control)
    {
        BindResource(control, BackgroundProperty, "InputBackground");
        BindResource(control, ForegroundProperty, "PrimaryText");
        BindResource(control, BorderBrushProperty, "SubtleBorder");
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        // A dynamic resource binding resolves the key from the target's resource scope once it is
        // attached, and it updates when that resource changes. Theme colours therefore switch
        // without rebuilding the layout.
        target.Bind(property, new DynamicResourceExtension(resourceKey));
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null)
    {
        // The path is resolved against the target's inherited DataContext. A null converter passes
        // values through unchanged, and the binding mode is each property's default.
        target.Bind(property, new Binding(path) { Converter = converter });
    }
}
