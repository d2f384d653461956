/*
 * Turns an agent's terminal status and active flag into brushes for the floating activity panel.
 * One single-value converter maps status alone, and two multi-value converters split an indicator
 * into fill and stroke. Fixed status colours are static brushes shared by all three converters,
 * while idle and outline colours are looked up in the current theme on every call.
 */
using System;
using System.Collections.Generic;
using Avalonia.Data.Converters;
using Avalonia.Media;
using PelriZa.Domain.Agents;

namespace PelriZa.App.Views;

/// <summary>
/// Value converters for the floating activity panel.
/// </summary>
public static class ActivityConverters
{
    /// <summary>
    /// Created once and shared by every binding that uses these converters.
    /// </summary>
    private static readonly IBrush WorkingBrush = new SolidColorBrush(Color.Parse("#22C55E")); // green — agent running
    private static readonly IBrush WaitingBrush = new SolidColorBrush(Color.Parse("#EAB308")); // yellow — user can say something
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#EF4444")); // red — tasks failed
    private static readonly IBrush NotStartedBrush = Brushes.Transparent; // transparent — agent not running

    private static IBrush ResolveThemeBrush(string key, string fallback)
    {
        // Theme brushes (AgentIdleFill, AgentNotStartedStroke) change per theme so they
        // must not be cached. The fallback path is used only at design-time or when the
        // lookup fails.
        if (Avalonia.Application.Current?.TryGetResource(key, Avalonia.Application.Current!.ActualThemeVariant, out var value) == true
            && value is IBrush brush)
            return brush;
        // A new brush is allocated on each fallback call rather than cached.
        return new SolidColorBrush(Color.Parse(fallback));
    }

    public static readonly IValueConverter BusyToBrush = new StatusToBrushConverter();
    public static readonly IMultiValueConverter ActivityFill = new ActivityFillConverter();
    public static readonly IMultiValueConverter ActivityStroke = new ActivityStrokeConverter();

    private sealed class StatusToBrushConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Null, any non-status value, and any status outside the four listed arms fall back to
            // the theme idle brush; NotStarted gives transparent here.
            return value is TerminalStatus status
                ? status switch
                {
                    TerminalStatus.Working => WorkingBrush,
                    TerminalStatus.Waiting => WaitingBrush,
                    TerminalStatus.Error => ErrorBrush,
                    TerminalStatus.NotStarted => NotStartedBrush,
                    _ => ResolveThemeBrush("AgentIdleFill", "#9CA3AF"),
                }
                : ResolveThemeBrush("AgentIdleFill", "#9CA3AF");
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    private sealed class ActivityFillConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // values[0] is the active flag and values[1] the status; a missing, null or non-bool
            // first value counts as inactive.
            bool active = values.Count > 0 && values[0] is bool b && b;
            var status = values.Count > 1 && values[1] is TerminalStatus s ? s : TerminalStatus.NotStarted;
            // Inactive always yields transparent, whatever the status. Active with NotStarted
            // reaches the default arm, so (true, NotStarted) gives the theme idle brush rather
            // than transparent.
            if (!active)
                return NotStartedBrush;
            return status switch
            {
                TerminalStatus.Working => WorkingBrush,
                TerminalStatus.Waiting => WaitingBrush,
                TerminalStatus.Error => ErrorBrush,
                _ => ResolveThemeBrush("AgentIdleFill", "#9CA3AF"),
            };
        }
    }

    private sealed class ActivityStrokeConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            bool active = values.Count > 0 && values[0] is bool b && b;
            // Complements the fill converter: an inactive indicator gets a theme outline over a
            // transparent fill, and an active one gets a fill with no outline.
            if (!active)
                return ResolveThemeBrush("AgentNotStartedStroke", "#555555");
            return Brushes.Transparent;
        }
    }
}
