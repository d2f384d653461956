/*
 * Returns every project profile detected for a working directory.
 */
using PelriZa.Domain.Projects;

namespace PelriZa.Application.Projects;

public interface IProjectDetectionService
{
    Task<IReadOnlyList<ProjectProfile>> DetectAllAsync(string workingDirectory);
}
