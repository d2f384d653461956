/*
 * Builds either a single project or a whole solution; the default is Project.
 */
namespace PelriZa.Domain.Projects;

public enum BuildScope
{
    Project,
    Solution
}
