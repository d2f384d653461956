/*
 * Builds Avalonia controls in code for the runner part of the settings view: a wrapping panel for
 * colour swatches, a clickable swatch, a host that renders an item through the
 * "RunnerEditItemTemplate" resource, and a list card showing a colour bar, name and command line.
 * None of these controls store data. They bind to the DataContext they receive, and swatch presses
 * go to RunnerColorSwatch_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PelriZa.App.ViewModels;
using System;

namespace PelriZa.App.Views
{
    public partial class SettingsView : UserControl
    {
        private static Panel CreateRunnerColorsPanel()
        {
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }

        private Control CreateRunnerColorSwatch()
        {
            var swatch = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // A Border has no Click event, so the pointer-pressed routed event is handled
            // directly. Listening for both Direct and Bubble catches presses on the Border and on
            // anything inside it.
            swatch.AddHandler(
                InputElement.PointerPressedEvent,
                new EventHandler<PointerPressedEventArgs>(RunnerColorSwatch_Click),
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // A Binding with no path binds the whole DataContext, so each swatch's data context
            // must be the colour string itself.
            swatch.Bind(Border.BackgroundProperty, new Binding { Converter = CommonConverters.ColorStringToBrush });
            swatch.BorderThickness = new Thickness(2);
            // The 2-pixel border already takes up layout space while transparent, so giving it a
            // visible brush later does not change the swatch's size.
            swatch.BorderBrush = new ImmutableSolidColorBrush(Colors.Transparent);
            return swatch;
        }

        private Control CreateRunnerEditHost()
        {
            var host = new ContentControl();
            // An empty binding passes the DataContext through as Content, so the template receives
            // the same item.
            host.Bind(ContentControl.ContentProperty, new Binding());
            // The resource is looked up once, from this view, when the host is created. If it is
            // not found, `as` leaves ContentTemplate null.
            host.ContentTemplate = this.FindResource("RunnerEditItemTemplate") as IDataTemplate;
            return host;
        }

        private static Control CreateRunnerListItem()
        {
            var root = new StackPanel { Margin = new Thickness(0, 1, 0, 1) };

            var card = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(4)
            };
            // A resource observable makes the card's background follow later changes to the
            // "SurfaceBackground" resource.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceBackground"));
            root.Children.Add(card);

            // The first column is a fixed 4 pixels for the colour bar, and the rest goes to the
            // text.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("4,*") };
            card.Child = grid;

            var colorBar = new Border
            {
                CornerRadius = new CornerRadius(2),
                Width = 4
            };
            Grid.SetColumn(colorBar, 0);
            colorBar.Bind(Border.BackgroundProperty, new Binding("Color") { Converter = CommonConverters.ColorStringToBrush });
            // The bar is hidden when Color is null or empty. The 4-pixel column remains either
            // way.
            colorBar.Bind(Visual.IsVisibleProperty, new Binding("Color") { Converter = StringConverters.IsNotNullOrEmpty });
            colorBar.VerticalAlignment = VerticalAlignment.Stretch;
            grid.Children.Add(colorBar);

            var details = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                Spacing = 2
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("PrimaryText"));
            details.Children.Add(nameText);

            var commandText = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            commandText.Bind(TextBlock.ForegroundProperty, commandText.GetResourceObservable("MutedText"));
            // Command and ArgsText are joined with one space. For example, "dotnet" and "run" show
            // as "dotnet run", with trailing characters ellipsised when space runs out.
            commandText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} {1}",
                Bindings =
                {
                    new Binding("Command"),
                    new Binding("ArgsText")
                }
            });
            details.Children.Add(commandText);

            return root;
        }
    }
}
