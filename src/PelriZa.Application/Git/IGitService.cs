using PelriZa.Domain.Git;

namespace PelriZa.Application.Git;

/// <summary>
/// Git queries used by panels. The paths passed in are repository-relative or absolute, as the
/// implementation defines.
/// </summary>
public interface IGitService
{
    /// <summary>Kiểm tra thư mục có phải Git repository không.</summary>
    bool IsGitRepository(string path);

    /// <summary>Lấy trạng thái Git của repository.</summary>
    Task<GitRepoInfo?> GetStatusAsync(string repoPath, CancellationToken ct = default);

    /// <summary>Lấy diff của một file (unstaged hoặc staged).</summary>
    Task<string> GetDiffAsync(string repoPath, string filePath, bool staged, CancellationToken ct = default);
}
