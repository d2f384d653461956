namespace PelriZa.Domain.Projects;

/// <summary>
/// Captures the runtime configuration the user chose: what to build, which configuration,
/// and any extra environment variables or command overrides.
/// </summary>
public sealed record RunConfiguration(
    BuildScope BuildScope,
    BuildConfiguration Configuration,
    IReadOnlyDictionary<string, string> CustomEnvironmentVariables,
    string? CustomBuildCommand,
    string? CustomRunCommand)
{
    /// <summary>
    /// Builds a new record on every access, so no two callers share one dictionary. It builds the
    /// project alone in Debug with no overrides.
    /// </summary>
    public static RunConfiguration Default => new(
        BuildScope: BuildScope.Project,
        Configuration: BuildConfiguration.Debug,
        CustomEnvironmentVariables: new Dictionary<string, string>(),
        CustomBuildCommand: default,
        CustomRunCommand: default);
}
