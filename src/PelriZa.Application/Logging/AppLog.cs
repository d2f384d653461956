/*
 * Static logging facade: the host installs its log and flush delegates through Initialize, and
 * every level method forwards to them. Until Initialize runs, calls are dropped by the
 * null-conditional invokes. SetDebugLogging records the flag and forwards it to whichever toggle
 * RegisterDebugLevelToggle installed.
 */
namespace PelriZa.Application.Logging;

using System;

public enum AppLogLevel
{
    Debug,
    Information,
    Warning,
    Error,
    Fatal
}

public static class AppLog
{
    private static Action<AppLogLevel, Exception?, string>? _logAction;
    private static Action? _flushAction;
    private static Action<bool>? _setDebugLevelAction;

    /// <summary>
    /// Set even when no toggle is registered; Debug does not read it, so any filtering is left to
    /// the installed delegate.
    /// </summary>
    public static bool IsDebugEnabled { get; private set; }
    public static string LogDirectory { get; private set; } = string.Empty;

    public static void Initialize(Action<AppLogLevel, Exception?, string> logAction, Action flushAction, string logDirectory)
    {
        // A later call replaces the delegates; there is a single slot for each.
        _logAction = logAction;
        _flushAction = flushAction;
        LogDirectory = logDirectory;
    }

    public static void RegisterDebugLevelToggle(Action<bool> setDebugEnabled)
    {
        _setDebugLevelAction = setDebugEnabled;
    }

    public static void SetDebugLogging(bool enable)
    {
        IsDebugEnabled = enable;
        // With no registered toggle only the flag changes.
        _setDebugLevelAction?.Invoke(enable);
    }

    public static void Debug(string message)
    {
        _logAction?.Invoke(AppLogLevel.Debug, null, message);
    }

    public static void Info(string message)
    {
        _logAction?.Invoke(AppLogLevel.Information, null, message);
    }

    public static void Warning(string message)
    {
        _logAction?.Invoke(AppLogLevel.Warning, null, message);
    }

    public static void Warning(Exception ex, string message)
    {
        _logAction?.Invoke(AppLogLevel.Warning, ex, message);
    }

    public static void Error(string message)
    {
        _logAction?.Invoke(AppLogLevel.Error, null, message);
    }

    public static void Error(Exception ex, string message)
    {
        _logAction?.Invoke(AppLogLevel.Error, ex, message);
    }

    public static void Fatal(Exception ex, string message)
    {
        _logAction?.Invoke(AppLogLevel.Fatal, ex, message);
    }

    public static void Flush()
    {
        _flushAction?.Invoke();
    }
}
