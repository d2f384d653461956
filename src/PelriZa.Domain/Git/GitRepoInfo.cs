/*
 * Bundles the branch name, detached flag, ahead and behind counts, and file changes.
 */
namespace PelriZa.Domain.Git;

public sealed record GitRepoInfo(
    string Branch,
    bool IsDetached,
    int AheadBy,
    int BehindBy,
    IReadOnlyList<GitFileChange> Changes);
