/*
 * Builds, in code rather than XAML, the row that shows one changed file in the Git view's list: a
 * colored status badge, the path split into a muted directory, a slash and a bold file name, and
 * optional insertion and deletion counts. CreateFileChangeTemplate gives each item a freshly built
 * row, and CreateFileChangesPanelTemplate stacks those rows with no gap between them. Each
 * changing value reaches the row through a binding to the item's DataContext, named by property,
 * so the row holds no data of its own. Selection shows through a "selected" class bound to
 * IsSelected, and presses on the row go to FileChange_PointerPressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PelriZa.App.ViewModels;
using System;

namespace PelriZa.App.Views;

public partial class GitView : UserControl
{
    private const string MonospaceFont = "Consolas, 'Courier New', monospace";

    /// <summary>
    /// Both template arguments are ignored, so each call builds a new row. Its bindings resolve
    /// against whatever DataContext the host assigns, and the object type parameter lets the
    /// template match any item.
    /// </summary>
    private IDataTemplate CreateFileChangeTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildFileChangeRow());

    /// <summary>
    /// With spacing 0, the only gap between rows is each row's own vertical padding.
    /// </summary>
    private static ITemplate<Panel?> CreateFileChangesPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 0 });

    private Control BuildFileChangeRow()
    {
        var row = new Border
        {
            Padding = new Thickness(14, 6, 14, 6),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The "selected" class follows IsSelected as it changes, and the style selectors below key
        // off that class.
        row.BindClass("selected", new Binding("IsSelected"), null!);
        row.PointerPressed += FileChange_PointerPressed;

        // The base style is transparent. The hover style excludes selected rows, so moving the
        // pointer over a selected row keeps its selection background instead of replacing it with
        // the hover color.
        row.Styles.Add(new Style(x => x.OfType<Border>())
        {
            Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) }
        });
        row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover").Not(y => y.Class("selected")))
        {
            // A dynamic resource is used so the brush follows the current theme's resource rather
            // than a fixed value.
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ButtonBackground")) }
        });
        row.Styles.Add(new Style(x => x.OfType<Border>().Class("selected"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SidebarSelectedBackground")) }
        });

        // The badge gets a fixed 24-pixel column, the path takes all remaining width, and the
        // stats column is sized to its content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("24,*,Auto,Auto") };
        row.Child = grid;

        var badge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Width = 20,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 0);
        // StatusBgColor is a color string, so it goes through a converter to become the badge's
        // brush.
        badge.Bind(Border.BackgroundProperty, new Binding("StatusBgColor") { Converter = CommonConverters.ColorStringToBrush });
        var statusLabel = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusLabel.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        badge.Child = statusLabel;
        grid.Children.Add(badge);

        var pathPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(pathPanel, 1);

        var directoryText = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily(MonospaceFont)
        };
        directoryText.Bind(TextBlock.TextProperty, new Binding("Directory"));
        directoryText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        // The directory and the slash are hidden by the same null-or-empty test on Directory. A
        // file at the repository root therefore shows only its name, for example "README.md"
        // rather than "/README.md".
        directoryText.Bind(Visual.IsVisibleProperty, new Binding("Directory") { Converter = StringConverters.IsNotNullOrEmpty });
        pathPanel.Children.Add(directoryText);

        var separatorText = new TextBlock
        {
            Text = "/",
            FontSize = 12,
            FontFamily = new FontFamily(MonospaceFont)
        };
        separatorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        separatorText.Bind(Visual.IsVisibleProperty, new Binding("Directory") { Converter = StringConverters.IsNotNullOrEmpty });
        pathPanel.Children.Add(separatorText);

        var fileNameText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily(MonospaceFont)
        };
        fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileNameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        pathPanel.Children.Add(fileNameText);

        grid.Children.Add(pathPanel);

        var statsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(statsPanel, 2);
        // The whole stats column is hidden unless HasStats is true. Inside it, each count also
        // hides itself when its text is empty, so a file with insertions but no deletions shows a
        // single number.
        statsPanel.Bind(Visual.IsVisibleProperty, new Binding("HasStats"));

        var insertionsText = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily(MonospaceFont),
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF22C55E))
        };
        insertionsText.Bind(TextBlock.TextProperty, new Binding("InsertionsText"));
        insertionsText.Bind(Visual.IsVisibleProperty, new Binding("InsertionsText") { Converter = StringConverters.IsNotNullOrEmpty });
        statsPanel.Children.Add(insertionsText);

        var deletionsText = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily(MonospaceFont),
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFEF4444))
        };
        deletionsText.Bind(TextBlock.TextProperty, new Binding("DeletionsText"));
        deletionsText.Bind(Visual.IsVisibleProperty, new Binding("DeletionsText") { Converter = StringConverters.IsNotNullOrEmpty });
        statsPanel.Children.Add(deletionsText);

        grid.Children.Add(statsPanel);

        return row;
    }
}
