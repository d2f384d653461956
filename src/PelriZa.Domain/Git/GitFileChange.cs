/*
 * One changed file's status and staging, with line counts defaulting to zero.
 */
namespace PelriZa.Domain.Git;

public sealed record GitFileChange(
    string FilePath,
    GitFileStatus Status,
    bool IsStaged,
    int Insertions = 0,
    int Deletions = 0);
