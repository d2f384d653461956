/*
 * Kinds of change a file can show in Git; the default is Modified.
 */
namespace PelriZa.Domain.Git;

public enum GitFileStatus
{
    Modified,
    Added,
    Deleted,
    Renamed,
    Untracked
}
