/*
 * Builds in code the controls that the workspace creation view's XAML templates use: wrapping
 * panels and items for the two runner lists, and an editable key/value row for environment
 * variables. Each builder gets the XAML service provider and uses it to find the root
 * CreateWorkspaceView, which supplies the runner item template and the remove handler. Colours
 * come from resource bindings, so a resource that changes later updates controls that already
 * exist.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace PelriZa.App.Views;

public partial class CreateWorkspaceView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// BuildAiAgentRunnersPanel and BuildSystemRunnersPanel both make the same wrapping panel, so
        /// two runner lists share one layout.
        /// </summary>
        public static object BuildAiAgentRunnersPanel(IServiceProvider serviceProvider)
        {
            return BuildRunnerPanel();
        }

        /// <summary>
        /// The AI agent and system runner items are also built the same way, through
        /// BuildRunnerItem.
        /// </summary>
        public static object BuildAiAgentRunnerItem(IServiceProvider serviceProvider)
        {
            return BuildRunnerItem(serviceProvider);
        }

        public static object BuildSystemRunnersPanel(IServiceProvider serviceProvider)
        {
            return BuildRunnerPanel();
        }

        public static object BuildSystemRunnerItem(IServiceProvider serviceProvider)
        {
            return BuildRunnerItem(serviceProvider);
        }

        public static object BuildEnvironmentVariableRow(IServiceProvider serviceProvider)
        {
            var rootView = ResolveRootView(serviceProvider);

            // The two star columns split the width left after the 10-pixel gap and the Auto button
            // column. For example, a 400-pixel row minus 10 for the gap and 40 for the button (34
            // wide plus a 6 margin) leaves 175 pixels each for key and value.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,10,*,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var keyBox = new TextBox();
            grid.Children.Add(keyBox);
            Grid.SetColumn(keyBox, 0);
            // Key and Value are bound by path on the row's DataContext, so the field names must
            // match the bound item.
            keyBox.Bind(TextBox.TextProperty, new Binding("Key"));
            keyBox.Watermark = "KEY";
            BindResource(keyBox, TemplatedControl.BackgroundProperty, "InputBackground");
            BindResource(keyBox, TemplatedControl.ForegroundProperty, "PrimaryText");
            keyBox.FontSize = 14;
            keyBox.Padding = new Thickness(10, 8, 10, 8);
            keyBox.MinHeight = 38;

            var valueBox = new TextBox();
            grid.Children.Add(valueBox);
            Grid.SetColumn(valueBox, 2);
            valueBox.Bind(TextBox.TextProperty, new Binding("Value"));
            valueBox.Watermark = "value";
            BindResource(valueBox, TemplatedControl.BackgroundProperty, "InputBackground");
            BindResource(valueBox, TemplatedControl.ForegroundProperty, "PrimaryText");
            valueBox.FontSize = 14;
            valueBox.Padding = new Thickness(10, 8, 10, 8);
            valueBox.MinHeight = 38;

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 3);
            removeButton.Content = "x";
            removeButton.Width = 34;
            removeButton.Height = 34;
            removeButton.Margin = new Thickness(6, 0, 0, 0);
            BindResource(removeButton, TemplatedControl.BackgroundProperty, "BadgeBorder");
            BindResource(removeButton, TemplatedControl.ForegroundProperty, "PrimaryText");
            removeButton.FontSize = 14;
            // If the root view can't be resolved, the remove button is still shown but has no
            // click handler.
            if (rootView != null)
            {
                // Only direct and bubbling clicks go to the root view's handler, and clicks
                // already marked handled are ignored.
                removeButton.AddHandler(
                    Button.ClickEvent,
                    new EventHandler<RoutedEventArgs>(rootView.RemoveEnvVar_Click),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble,
                    false);
            }

            return grid;
        }

        private static WrapPanel BuildRunnerPanel()
        {
            var panel = new WrapPanel();
            // Setting the orientation at template priority lets a local value set on the panel
            // override it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        private static ContentControl BuildRunnerItem(IServiceProvider serviceProvider)
        {
            var rootView = ResolveRootView(serviceProvider);

            var item = new ContentControl();
            // A binding with no path binds Content to the whole DataContext, the runner item
            // itself.
            item.Bind(ContentControl.ContentProperty, new Binding());
            // If the root view or the resource is missing, ContentTemplate is left null.
            item.ContentTemplate = rootView?.FindResource("RunnerSelectionItemTemplate") as IDataTemplate;
            return item;
        }

        private static CreateWorkspaceView? ResolveRootView(IServiceProvider serviceProvider)
        {
            // A null provider, or one without a root object provider, gives null instead of an
            // exception.
            var rootProvider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            return rootProvider?.RootObject as CreateWorkspaceView;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // Binding to the resource observable re-reads the value whenever the resource resolves
            // differently, for example after a theme change.
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}
