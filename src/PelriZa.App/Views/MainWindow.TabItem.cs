/*
 * Builds one workspace tab entirely in code: a bordered box with a horizontal row holding an
 * activity dot, the name, a panel-count badge and a close button. All shown values come from
 * bindings against the data context that the tab inherits (Name, Color, IsActive, IsStarted,
 * WorkspaceStatus, PanelCount and Id), so the returned Border shows nothing useful until it has
 * one. Theme colours come from dynamic resources. Closing a tab goes through the window's data
 * context, not the tab's own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace PelriZa.App.Views;

public partial class MainWindow : Window
{
    // Workspace tab: activity dot, name, panel count badge and close button.
    // Pointer handlers drive drag-to-reorder.
    private Border BuildTabItem()
    {
        var tab = new Border
        {
            Height = 36,
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderThickness = new Thickness(1.5)
        };
        // The pointer handlers sit on the outer Border, so a press anywhere on the tab reaches
        // them unless a child control handles the event first.
        tab.PointerPressed += Tab_PointerPressed;
        tab.PointerMoved += Tab_PointerMoved;
        tab.PointerReleased += Tab_PointerReleased;
        // The border colour follows the item's Color string through a converter. The background
        // and, further down, the title foreground both switch on IsActive.
        tab.Bind(Border.BorderBrushProperty,
            new Binding("Color") { Converter = CommonConverters.ColorStringToBrush });
        tab.Bind(Border.BackgroundProperty,
            new Binding("IsActive") { Converter = TabConverters.TabBackground });
        // The tooltip repeats the name so it can still be read in full if the title is cut off.
        tab.Bind(ToolTip.TipProperty, new Binding("Name"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 6, 0)
        };
        tab.Child = content;

        var activityDot = new Ellipse
        {
            Width = 8,
            Height = 8,
            StrokeThickness = 1.5
        };
        // Fill and stroke each combine IsStarted and WorkspaceStatus, so a change to either
        // property re-evaluates both brushes.
        activityDot.Bind(Shape.FillProperty, new MultiBinding
        {
            Converter = ActivityConverters.ActivityFill,
            Bindings = { new Binding("IsStarted"), new Binding("WorkspaceStatus") }
        });
        activityDot.Bind(Shape.StrokeProperty, new MultiBinding
        {
            Converter = ActivityConverters.ActivityStroke,
            Bindings = { new Binding("IsStarted"), new Binding("WorkspaceStatus") }
        });
        content.Children.Add(activityDot);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(TextBlock.ForegroundProperty,
            new Binding("IsActive") { Converter = TabConverters.TabForeground });
        content.Children.Add(title);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(5, 1, 5, 1),
            MinWidth = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A dynamic resource rather than a fixed brush keeps the badge in step when theme
        // resources are swapped at runtime.
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BadgeBorder"));
        var badgeText = new TextBlock
        {
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The text is bound straight to PanelCount, so the badge shows whatever the item reports,
        // including zero.
        badgeText.Bind(TextBlock.TextProperty, new Binding("PanelCount"));
        badgeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryText"));
        badge.Child = badgeText;
        content.Children.Add(badge);

        var closeHost = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        var closeButton = new Button
        {
            Content = "×",
            FontSize = 12,
            Padding = new Thickness(0),
            Width = 18,
            Height = 18,
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        closeButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        // The command is read from the DataContext of the nearest ancestor Window, because the
        // tab's own data context is the per-tab item and does not carry the command.
        closeButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteWorkspaceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        // Id travels as the command parameter, so one shared command can tell which tab was
        // closed.
        closeButton.Bind(Button.CommandParameterProperty, new Binding("Id"));
        closeHost.Child = closeButton;
        content.Children.Add(closeHost);

        // Only the outer Border is returned, and the caller must give it a data context for the
        // bindings above to resolve.
        return tab;
    }
}
