namespace PelriZa.Infrastructure.Configuration;

/// <summary>
/// Where the program keeps its files: one folder under the user's application data, beside the
/// logs folder. The PELRIZA_APPDATA environment variable puts that folder elsewhere.
/// </summary>
public static class AppPaths
{
    public static string AppDataDirectory =>
        Environment.GetEnvironmentVariable("PELRIZA_APPDATA") is { Length: > 0 } overridden
            ? overridden
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelriZa");

    public static string SessionPath => Path.Combine(AppDataDirectory, "session.json");

    public static string AuthTokensPath => Path.Combine(AppDataDirectory, "auth.json");

    public static string AuthKeyPath => Path.Combine(AppDataDirectory, "auth.key");

    public static string RunnerConfigPath => Path.Combine(AppDataDirectory, "runners.json");

    public static string RecentPathsPath => Path.Combine(AppDataDirectory, "recent-paths.json");

    public static string WorkspacePresetsPath => Path.Combine(AppDataDirectory, "presets.json");

    public static string WhisperModelsDirectory => Path.Combine(AppDataDirectory, "models");
}
