using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using PelriZa.App.ViewModels;

namespace PelriZa.App.Views;

/// <summary>
/// Value converters shared by several views.
/// </summary>
public static class CommonConverters
{
    /// <summary>Hex colour string to a brush; null, empty or invalid gives UnsetValue so FallbackValue applies.</summary>
    public static readonly IValueConverter ColorStringToBrush = new FuncValueConverter<string?, object>(hex =>
        !string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex, out var color)
            ? new SolidColorBrush(color)
            : AvaloniaProperty.UnsetValue);

    /// <summary>An empty name shows as a placeholder.</summary>
    public static readonly IValueConverter StringOrDefault = new FuncValueConverter<string?, string>(text =>
        string.IsNullOrWhiteSpace(text) ? "New workspace" : text);

    public static readonly IValueConverter ConsoleLineTypeToBrush = new FuncValueConverter<ConsoleLineType, IBrush>(type => type switch
    {
        ConsoleLineType.Error => new SolidColorBrush(Color.Parse("#EF4444")),
        ConsoleLineType.Info => new SolidColorBrush(Color.Parse("#60A5FA")),
        _ => ThemeBrush("PrimaryText", "#D4D4D4"),
    });

    /// <summary>Expanded shows a down chevron, collapsed a right one.</summary>
    public static readonly IValueConverter ChevronConverter = new FuncValueConverter<bool, string>(expanded => expanded ? "▾" : "▸");

    public static readonly IValueConverter FractionToGridLength = new FuncValueConverter<double, GridLength>(fraction =>
        new GridLength(Math.Clamp(fraction, 0, 1), GridUnitType.Star));

    public static readonly IValueConverter InverseFractionToGridLength = new FuncValueConverter<double, GridLength>(fraction =>
        new GridLength(1 - Math.Clamp(fraction, 0, 1), GridUnitType.Star));

    /// <summary>Looks a brush up for the current theme variant at call time.</summary>
    internal static IBrush ThemeBrush(string key, string fallback)
    {
        var app = Avalonia.Application.Current;
        if (app?.TryGetResource(key, app.ActualThemeVariant, out var value) == true && value is IBrush brush)
            return brush;
        return new SolidColorBrush(Color.Parse(fallback));
    }
}

/// <summary>
/// Converters for the workspace tabs and pin marks; brushes follow the current theme.
/// </summary>
public static class TabConverters
{
    public static readonly IValueConverter TabBackground = new FuncValueConverter<bool, IBrush>(active =>
        active ? CommonConverters.ThemeBrush("SidebarSelectedBackground", "#2A2D2E") : Brushes.Transparent);

    public static readonly IValueConverter TabForeground = new FuncValueConverter<bool, IBrush>(active =>
        active ? CommonConverters.ThemeBrush("PrimaryText", "#E5E5E5") : CommonConverters.ThemeBrush("SecondaryText", "#A3A3A3"));

    public static readonly IValueConverter PinForeground = new FuncValueConverter<bool, IBrush>(pinned =>
        pinned ? CommonConverters.ThemeBrush("AccentBrush", "#3B82F6") : CommonConverters.ThemeBrush("FaintText", "#6B7280"));
}
