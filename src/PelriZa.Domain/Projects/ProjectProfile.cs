namespace PelriZa.Domain.Projects;

/// <summary>
/// Immutable representation of a detected .NET project and its associated configuration.
/// </summary>
public sealed record ProjectProfile(
    string ProjectPath,
    string ProjectName,
    ProjectType Type,
    ProjectLanguage Language,
    string? TargetFramework,
    string? SolutionPath,
    string? LaunchUrl,
    string? LaunchProfile,
    string WorkingDirectory,
    IReadOnlyDictionary<string, string> EnvironmentVariables,
    IReadOnlyList<string> AvailableLaunchProfiles,
    string? DefaultBuildCommand = null,
    string? DefaultRunCommand = null);
