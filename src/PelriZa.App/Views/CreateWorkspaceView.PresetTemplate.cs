/*
 * Builds, in code, the visual card for one workspace preset in the view's item list, and returns
 * it to be used as a data template result. The root CreateWorkspaceView is taken from the service
 * provider so that pressing the card reaches that view's Preset_PointerPressed handler. The card's
 * bindings read Color, Name, IsPinned, FolderName and AgentsSummary from the item. The pin and
 * remove buttons bind their commands to the DataContext of the nearest UserControl ancestor, and
 * pass the item itself as the parameter.
 */
#pragma warning disable 1591
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PelriZa.App.Views
{
    public partial class CreateWorkspaceView : Avalonia.Controls.UserControl
    {
        private partial class ItemTemplates
        {
            public static object BuildPresetCard(IServiceProvider serviceProvider)
            {
                // If the provider has no IRootObjectProvider, the cast yields null and the next
                // line throws; a root that is not a CreateWorkspaceView throws
                // InvalidCastException.
                var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
                var view = (CreateWorkspaceView)rootProvider.RootObject;

                var card = new Border
                {
                    CornerRadius = new CornerRadius(8, 8, 8, 8),
                    Padding = new Thickness(14, 12, 14, 12),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Margin = new Thickness(0, 0, 0, 8),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                card.Classes.Add("hoverable");
                // DynamicResourceExtension bindings track resource changes, such as a theme
                // switch, instead of copying the brush once.
                card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
                card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SubtleBorder"));
                // With handledEventsToo set to false, the view's handler is skipped whenever a
                // child, such as one of the buttons, has already marked the press handled.
                card.AddHandler(InputElement.PointerPressedEvent, view.Preset_PointerPressed,
                    RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                var layout = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
                };
                card.Child = layout;

                // Columns hold, in order, the colour mark, the name (taking all remaining width),
                // the pin button and the remove button.
                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
                };
                Grid.SetRow(header, 0);
                layout.Children.Add(header);

                var colorMark = new Border
                {
                    Width = 4,
                    Height = 16,
                    CornerRadius = new CornerRadius(2, 2, 2, 2),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(colorMark, 0);
                // The same Color value drives both the brush and visibility, so a preset with a
                // null or empty Color shows no mark and its Auto column collapses to zero width.
                colorMark.Bind(Border.BackgroundProperty, new Binding("Color") { Converter = CommonConverters.ColorStringToBrush });
                colorMark.Bind(Visual.IsVisibleProperty, new Binding("Color") { Converter = StringConverters.IsNotNullOrEmpty });
                header.Children.Add(colorMark);

                var nameText = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The mark is 4 wide with an 8 right margin, so the name starts 12 from the left,
                // matching the 12 left margin on the folder and agents lines below.
                Grid.SetColumn(nameText, 1);
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
                header.Children.Add(nameText);

                var pinButton = new Button
                {
                    Width = 20,
                    Height = 20,
                    Padding = new Thickness(0, 0, 0, 0),
                    Background = new ImmutableSolidColorBrush(Colors.Transparent),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                Grid.SetColumn(pinButton, 2);
                // The command is looked up on the enclosing UserControl's DataContext, because the
                // card's own DataContext is the preset item, not the view model.
                pinButton.Bind(Button.CommandProperty, new Binding("DataContext.TogglePresetPinCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                // An empty Binding resolves to the card's DataContext, so the command receives the
                // preset item this card shows.
                pinButton.Bind(Button.CommandParameterProperty, new Binding());
                ToolTip.SetTip(pinButton, "Pin / Unpin");

                var pinIcon = new PathIcon
                {
                    Width = 10,
                    Height = 10
                };
                pinIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("IsPinned") { Converter = TabConverters.PinForeground });
                // ProvideValue can return either a binding that resolves later or the resource
                // value itself. Both cases are handled below; any other result leaves Data null,
                // and the icon draws nothing.
                var pinIconData = new StaticResourceExtension("PinIcon").ProvideValue(serviceProvider);
                if (pinIconData is IBinding pinIconBinding)
                    pinIcon.Bind(PathIcon.DataProperty, pinIconBinding);
                else
                    pinIcon.Data = pinIconData as Geometry;
                pinButton.Content = pinIcon;
                header.Children.Add(pinButton);

                var removeButton = new Button
                {
                    Content = "×",
                    FontSize = 12,
                    Padding = new Thickness(2, 0, 2, 0),
                    Width = 20,
                    Height = 20,
                    Background = new ImmutableSolidColorBrush(Colors.Transparent),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                // The remove button sits in the last Auto column, right of the pin button, and is
                // sized 20 by 20 like it.
                Grid.SetColumn(removeButton, 3);
                removeButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SubtleText"));
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.DeletePresetCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                ToolTip.SetTip(removeButton, "Remove preset");
                header.Children.Add(removeButton);

                var folderText = new TextBlock
                {
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(12, 4, 0, 0)
                };
                Grid.SetRow(folderText, 1);
                folderText.Bind(TextBlock.TextProperty, new Binding("FolderName"));
                folderText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
                layout.Children.Add(folderText);

                // Unlike the name and folder lines, which trim with an ellipsis, the agents
                // summary wraps onto extra lines, so the card grows in height with a long summary.
                var agentsText = new TextBlock
                {
                    FontSize = 10,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(12, 2, 0, 0)
                };
                Grid.SetRow(agentsText, 2);
                agentsText.Bind(TextBlock.TextProperty, new Binding("AgentsSummary"));
                agentsText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DimText"));
                layout.Children.Add(agentsText);

                // The Border is returned as an object, and each call builds a fresh card tree for
                // one item.
                return card;
            }
        }
    }
}
