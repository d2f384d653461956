/*
 * Builds the visual trees for the Git view's list entries in code: a selectable workspace row, a
 * left-aligned stack panel, and a section header. Each builder returns a new control whose
 * bindings resolve against the data context the hosting list gives it. The item objects therefore
 * need the bound names IsSelected, WorkspaceName, CurrentBranch, StatusDotColor, Title and
 * CountText. Colors come from dynamic resources, so rows that are already built follow later
 * resource changes. Only the workspace row links back to the owning view, by routing pointer
 * presses to its item handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PelriZa.App.ViewModels;
namespace PelriZa.App.Views
{
    public partial class GitView : UserControl
    {
        private partial class ListTemplates
        {
            /// <summary>
            /// Takes the owning view so that each row's presses go to that instance's
            /// GitItem_PointerPressed. The returned Border is the root element for one list item.
            /// </summary>
            public static object BuildWorkspaceRow(GitView rootView)
            {
                var workspaceRow = new Border()
                {
                    Padding = new Thickness(12, 8, 12, 8),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Margin = new Thickness(4, 1, 4, 1),
                    CornerRadius = new CornerRadius(4, 4, 4, 4),
                };
                // Adds or removes the "selected" style class as the item's IsSelected changes. The
                // selected style below keys on this class, and the hover style excludes it so a
                // selected row keeps its selected color under the pointer.
                workspaceRow.BindClass("selected", new Binding("IsSelected"), null);
                // Direct plus Bubble lets presses on the child text blocks and dot reach the
                // handler too; presses already marked handled by a child are skipped.
                workspaceRow.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(rootView.GitItem_PointerPressed), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                // The background is set to transparent rather than left empty so that the whole
                // padded area, not just the text, can be hit-tested and a press anywhere on the
                // row registers.
                var baseStyle = new Style(x => x.OfType<Border>());
                baseStyle.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)));
                workspaceRow.Styles.Add(baseStyle);

                var hoverStyle = new Style(x => x.OfType<Border>().Class(":pointerover").Not(y => y.Class("selected")));
                hoverStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ButtonBackground")));
                workspaceRow.Styles.Add(hoverStyle);

                var selectedStyle = new Style(x => x.OfType<Border>().Class("selected"));
                selectedStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SidebarSelectedBackground")));
                workspaceRow.Styles.Add(selectedStyle);

                var rowLayout = new Grid();
                {
                    // The star column takes the remaining width, so long workspace or branch names
                    // are cut with an ellipsis. The auto column keeps the 8-pixel status dot at
                    // the right edge.
                    rowLayout.ColumnDefinitions = new ColumnDefinitions()
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                    };
                }
                rowLayout.Children.Add(new StackPanel
                {
                    [Grid.ColumnProperty] = 0,
                    Spacing = 2,
                    Children =
        {
          new TextBlock()
          {

            [!TextBlock.TextProperty] = new Binding("WorkspaceName"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
            TextTrimming = TextTrimming.CharacterEllipsis,

          }
,
          new StackPanel
          {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
              new PathIcon()
              {

                Width = 10,
                Height = 10,
                [!PathIcon.DataProperty] = new DynamicResourceExtension("GitBranchIcon"),
                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("MutedText"),

              }
,
              new TextBlock()
              {

                [!TextBlock.TextProperty] = new Binding("CurrentBranch"),
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
                TextTrimming = TextTrimming.CharacterEllipsis,

              }

            }
          }
        }
                });
                // The dot's fill comes from StatusDotColor, a color string that
                // CommonConverters.ColorStringToBrush turns into a brush.
                rowLayout.Children.Add(new Ellipse()
                {
                    [Grid.ColumnProperty] = 1,
                    Width = 8,
                    Height = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Shape.FillProperty] = new Binding("StatusDotColor") { Converter = CommonConverters.ColorStringToBrush },

                }
);
                workspaceRow.Child = rowLayout;
                return workspaceRow;
            }

            /// <summary>
            /// Ignores the provider. HorizontalAlignment is set at Template priority, so a local
            /// value or a triggered style can still override it, but a plain style setter cannot.
            /// Left alignment makes the panel only as wide as its content instead of stretching.
            /// </summary>
            public static object BuildLeftAlignedPanel(IServiceProvider prov)
            {
                var panel = new StackPanel();
                panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
                return panel;
            }

            public static object BuildSectionHeader(IServiceProvider prov)
            {
                // The 4-pixel top margin separates each header from the group above it.
                var sectionHeader = new Border() { Padding = new Thickness(14, 6, 14, 4), Margin = new Thickness(0, 4, 0, 0) };
                sectionHeader.Child = new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
        {
          new TextBlock()
          {

            // Title and CountText sit side by side. The count uses the same muted color and size
            // but is dimmed further to 0.7 opacity so the title stands out.
            [!TextBlock.TextProperty] = new Binding("Title"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),

          }
,
          new TextBlock()
          {

            [!TextBlock.TextProperty] = new Binding("CountText"),
            FontSize = 11,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
            Opacity = 0.7,

          }

        }
                };
                return sectionHeader;
            }
        }
    }
}
