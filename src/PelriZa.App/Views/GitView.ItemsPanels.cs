/*
 * Supplies three shared item-panel templates for the partial GitView class, each holding a factory
 * that builds a new StackPanel with zero spacing whenever the template is applied. Because the
 * fields are static, every GitView instance uses the same templates, while each list still gets
 * its own panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using CommunityToolkit.Mvvm.Messaging;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;
using System.Collections.Concurrent;
using Avalonia.Data;
using TextMateSharp.Grammars;
using TextMateSharp.Registry;

namespace PelriZa.App.Views
{
    public partial class GitView : UserControl
    {
        /// <summary>
        /// Spacing 0 stacks items with no gap between them.
        /// </summary>
        private static readonly FuncTemplate<Panel?> _firstListItemsPanel =
            new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 0 });

        private static readonly FuncTemplate<Panel?> _secondListItemsPanel =
            new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 0 });

        private static readonly FuncTemplate<Panel?> _thirdListItemsPanel =
            new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 0 });
    }
}
