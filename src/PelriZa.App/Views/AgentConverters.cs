/*
 * Supplies a converter that widens an agent element to a fixed width when expanded and lets it
 * size itself otherwise.
 */
using System;
using Avalonia;
using Avalonia.Data.Converters;

namespace PelriZa.App.Views;

public static class AgentConverters
{
    /// <summary>
    /// True → Width="180" (expanded). False → Width="Auto" (Avalonia NaN).
    /// ConvertBack throws NotSupportedException.
    /// </summary>
    public static readonly IValueConverter ExpandedToWidth = new ExpandedToWidthConverter();

    private sealed class ExpandedToWidthConverter : IValueConverter
    {
        /// <summary>
        /// The "is true" pattern matches only a boxed true, so null and non-bool values also give
        /// NaN.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is true ? 180d : double.NaN;

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
