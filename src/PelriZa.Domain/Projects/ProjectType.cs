namespace PelriZa.Domain.Projects;

/// <summary>
/// Kinds of project output; default(ProjectType) is WebApp.
/// </summary>
public enum ProjectType
{
    WebApp,
    ConsoleApp,
    DesktopApp,
    Library
}
