using PelriZa.Application.Runners;
using PelriZa.Domain.Runners;

namespace PelriZa.Infrastructure.Runners;

/// <summary>
/// Finds the shells that <see cref="ShellInvocation"/> knows on this machine by looking for their
/// programs on the PATH (and Git Bash in its usual install folders). The first shell found is the
/// platform's default: cmd on Windows, bash (then zsh, fish) elsewhere.
/// </summary>
public sealed class ShellDetectionService : IShellDetectionService
{
    /// <summary>
    /// Order matters because the first shell found becomes the default.
    /// </summary>
    private static readonly (string Id, string Name, string Program)[] WindowsShells =
    [
        ("shell-cmd", "Command Prompt", "cmd"),
        ("shell-powershell", "Windows PowerShell", "powershell"),
        ("shell-pwsh", "PowerShell", "pwsh"),
        ("shell-gitbash", "Git Bash", "bash"),
        ("shell-wsl", "WSL", "wsl"),
    ];

    private static readonly (string Id, string Name, string Program)[] UnixShells =
    [
        ("shell-bash", "Bash", "bash"),
        ("shell-zsh", "Zsh", "zsh"),
        ("shell-fish", "Fish", "fish"),
        ("shell-pwsh", "PowerShell", "pwsh"),
    ];

    private IReadOnlyList<RunnerDefinition>? _cache;

    public Task<IReadOnlyList<RunnerDefinition>> DetectAvailableShellsAsync(CancellationToken ct = default) =>
        Task.Run(() => _cache ??= Detect(), ct);

    public async Task<RunnerDefinition?> GetDefaultShellAsync(string? shellId, CancellationToken ct = default)
    {
        var shells = await DetectAvailableShellsAsync(ct).ConfigureAwait(false);
        // A null id gives the default shell. An unknown id gives null.
        return shellId is null ? shells.FirstOrDefault() : shells.FirstOrDefault(s => s.Id == shellId);
    }

    private static List<RunnerDefinition> Detect()
    {
        var found = new List<RunnerDefinition>();
        foreach (var (id, name, program) in OperatingSystem.IsWindows() ? WindowsShells : UnixShells)
        {
            // Git Bash is looked up only under the Program Files folders, never on PATH.
            var path = id == "shell-gitbash" ? FindGitBash() : FindOnPath(program);
            if (path is not null)
                found.Add(new RunnerDefinition(id, name, path, [], null, null, RunnerType.System));
        }

        return found;
    }

    private static string? FindGitBash()
    {
        string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)];
        // GetFolderPath returns "" for a folder that does not exist, and such entries are skipped.
        return roots.Where(r => r.Length > 0)
            .Select(r => Path.Combine(r, "Git", "bin", "bash.exe"))
            .FirstOrDefault(File.Exists);
    }

    private static string? FindOnPath(string program)
    {
        // Only ".exe" is tried on Windows. PATHEXT is not consulted.
        var name = OperatingSystem.IsWindows() ? program + ".exe" : program;
        // The first matching PATH directory wins.
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);
    }
}
