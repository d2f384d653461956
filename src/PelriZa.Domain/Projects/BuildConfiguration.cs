/*
 * Picks a Debug or Release build; the zero-valued default is Debug.
 */
namespace PelriZa.Domain.Projects;

public enum BuildConfiguration
{
    Debug,
    Release
}
