namespace PelriZa.Domain.Projects;

/// <summary>
/// Lifecycle states of a project; the zero-valued default is Stopped.
/// </summary>
public enum ProjectStatus
{
    Stopped,
    Building,
    Running,
    Failed,
    Cancelled
}
