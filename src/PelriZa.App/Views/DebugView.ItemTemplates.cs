/*
 * Builds, in code, three per-item controls: a selectable workspace row, a project row and a
 * console line. Each method returns a new control tree whose text and colours come from bindings
 * to the item's DataContext, so one builder can serve any number of items. Theme colours are
 * dynamic resources, so a theme switch restyles rows that already exist. Only the workspace row
 * takes input, sending pointer presses to DebugItem_PointerPressed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace PelriZa.App.Views
{
    public partial class DebugView : UserControl
    {
        /// <summary>
        /// Lays out the workspace name and project type stacked in a stretching left column, with a
        /// status dot in an auto-sized right column; the background shows selection and hover.
        /// </summary>
        private Control BuildWorkspaceItem()
        {
            var border = new Border
            {
                Padding = new Thickness(12.0, 8.0, 12.0, 8.0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Thickness(4.0, 1.0, 4.0, 1.0),
                CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0)
            };
            // The "selected" class tracks the item's IsSelected value, and the styles below key on
            // that class.
            border.BindClass("selected", new Binding("IsSelected"), null);
            // Direct plus Bubble makes the handler run for presses on the border itself and for
            // presses that bubble up from the text or the dot inside it.
            border.AddHandler<PointerPressedEventArgs>(
                InputElement.PointerPressedEvent,
                new EventHandler<PointerPressedEventArgs>(DebugItem_PointerPressed),
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // A transparent brush, unlike no background, lets the empty parts of the row still
            // receive pointer presses.
            border.Styles.Add(new Style(x => x.OfType<Border>())
            {
                Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)) }
            });
            // Selected rows are excluded here so hovering never replaces the selected colour with
            // the hover colour.
            border.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover").Not(y => y.Class("selected")))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ButtonBackground")) }
            });
            border.Styles.Add(new Style(x => x.OfType<Border>().Class("selected"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SidebarSelectedBackground")) }
            });

            // The star column takes all width the dot leaves over, which is what lets long names
            // trim with an ellipsis instead of pushing the dot out.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                }
            };
            border.Child = grid;

            var stackPanel = new StackPanel { Spacing = 2.0 };
            Grid.SetColumn(stackPanel, 0);
            grid.Children.Add(stackPanel);

            var nameText = new TextBlock
            {
                FontSize = 13.0,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("WorkspaceName"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            stackPanel.Children.Add(nameText);

            var typeText = new TextBlock
            {
                FontSize = 11.0,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            typeText.Bind(TextBlock.TextProperty, new Binding("ProjectTypeName"));
            typeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
            stackPanel.Children.Add(typeText);

            var statusDot = new Ellipse
            {
                Width = 8.0,
                Height = 8.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusDot, 1);
            // StatusColor holds a colour string, which the shared converter turns into the brush
            // used for Fill.
            statusDot.Bind(Shape.FillProperty, new Binding("StatusColor") { Converter = CommonConverters.ColorStringToBrush });
            grid.Children.Add(statusDot);

            return border;
        }

        /// <summary>
        /// Uses no instance state, so it is static; it shows the project name and its muted,
        /// smaller type side by side.
        /// </summary>
        private static Control BuildProjectItem()
        {
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6.0
            };

            var nameText = new TextBlock { FontWeight = FontWeight.SemiBold };
            nameText.Bind(TextBlock.TextProperty, new Binding("ProjectName"));
            stackPanel.Children.Add(nameText);

            var typeText = new TextBlock();
            typeText.Bind(TextBlock.TextProperty, new Binding("Type"));
            typeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
            typeText.FontSize = 11.0;
            stackPanel.Children.Add(typeText);

            return stackPanel;
        }

        /// <summary>
        /// Selectable so console text can be copied; NoWrap keeps each entry on one row, and the
        /// line's Type picks its colour through the converter.
        /// </summary>
        private static Control BuildConsoleLine()
        {
            var lineText = new SelectableTextBlock();
            lineText.Bind(TextBlock.TextProperty, new Binding("Text"));
            lineText.FontFamily = new FontFamily(MonospaceFonts);
            lineText.FontSize = 13.0;
            lineText.Bind(TextBlock.ForegroundProperty, new Binding("Type") { Converter = CommonConverters.ConsoleLineTypeToBrush });
            lineText.TextWrapping = TextWrapping.NoWrap;
            lineText.Padding = new Thickness(0.0, 1.0, 0.0, 1.0);
            return lineText;
        }
    }
}
