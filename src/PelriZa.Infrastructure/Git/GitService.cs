/*
 * Answers repository questions by running git as a child process through RunAsync, which runs it
 * in the given folder with path quoting and terminal prompts turned off and returns the exit code
 * and both output streams. GetStatusAsync parses NUL-separated porcelain v2 status and joins it
 * with two numstat runs, unstaged and staged, to give line counts per change; untracked files are
 * counted from disk. GetDiffAsync runs from the repository's top folder and, for an untracked
 * file, diffs it against /dev/null. IsGitRepository blocks on the asynchronous run.
 */
using System.Diagnostics;
using System.Text;
using PelriZa.Application.Git;
using PelriZa.Domain.Git;

namespace PelriZa.Infrastructure.Git;

/// <summary>
/// Reads repository status and file diffs by running the git command line. File paths are relative
/// to the repository's top folder, as status returns them.
/// </summary>
public sealed class GitService : IGitService
{
    public bool IsGitRepository(string path) =>
        RunAsync(path, ["rev-parse", "--is-inside-work-tree"], CancellationToken.None).GetAwaiter().GetResult().ExitCode == 0;

    public async Task<GitRepoInfo?> GetStatusAsync(string repoPath, CancellationToken ct = default)
    {
        var status = await RunAsync(repoPath,
            ["--no-optional-locks", "status", "--porcelain=v2", "--branch", "-z", "--untracked-files=all"], ct);
        // 128 is git's exit code for fatal errors such as a folder that is not in a repository.
        if (status.ExitCode == 128) return null;
        status.ThrowIfFailed();

        // The numstat exit codes are not checked; empty output just yields no counts. --no-renames
        // keeps each record to one path so it can be looked up by path.
        var unstagedCounts = ParseNumstat((await RunAsync(repoPath, ["--no-optional-locks", "diff", "--numstat", "-z", "--no-renames"], ct)).Output);
        var stagedCounts = ParseNumstat((await RunAsync(repoPath, ["--no-optional-locks", "diff", "--cached", "--numstat", "-z", "--no-renames"], ct)).Output);
        var top = (await RunAsync(repoPath, ["rev-parse", "--show-toplevel"], ct)).Output.Trim();

        string head = "", oid = "";
        int ahead = 0, behind = 0;
        var changes = new List<GitFileChange>();
        var records = status.Output.Split('\0');
        for (var i = 0; i < records.Length; i++)
        {
            var r = records[i];
            // Each slice offset equals its prefix length, e.g. "# branch.head " is 14 characters.
            if (r.StartsWith("# branch.head ")) head = r[14..];
            else if (r.StartsWith("# branch.oid ")) oid = r[13..];
            else if (r.StartsWith("# branch.ab "))
            {
                // "# branch.ab +3 -1" gives ahead 3 and behind 1.
                var ab = r[12..].Split(' ');
                ahead = int.Parse(ab[0].TrimStart('+'));
                behind = int.Parse(ab[1].TrimStart('-'));
            }
            else if (r.StartsWith("1 ") || r.StartsWith("2 ") || r.StartsWith("u "))
            {
                // "1 XY sub mH mI mW hH hI path", "2 ... Xscore path" then the original path as the
                // next record, "u XY sub m1 m2 m3 mW h1 h2 h3 path".
                var fields = r[0] switch { '1' => 9, '2' => 10, _ => 11 };
                // The split limit keeps spaces inside the path: a "1" record has 8 fields before
                // its path, so 9 parts leave the whole path in the last.
                var path = r.Split(' ', fields)[fields - 1];
                // Skips the original-path record that follows a rename or copy.
                if (r[0] == '2') i++;
                // Unmerged entries appear once, as an unstaged modification.
                if (r[0] == 'u')
                {
                    changes.Add(Change(path, GitFileStatus.Modified, false, unstagedCounts));
                    continue;
                }
                // X is the index column and Y the worktree column; '.' maps to null and skips that
                // side, so a file changed in both appears twice.
                if (ToStatus(r[2]) is { } x) changes.Add(Change(path, x, true, stagedCounts));
                if (ToStatus(r[3]) is { } y) changes.Add(Change(path, y, false, unstagedCounts));
            }
            else if (r.StartsWith("? "))
            {
                var path = r[2..];
                // Untracked files have no numstat entry, so their lines are counted from the file
                // itself.
                changes.Add(new GitFileChange(path, GitFileStatus.Untracked, false, CountLines(Path.Combine(top, path))));
            }
        }

        var detached = head == "(detached)";
        // Math.Min keeps an oid shorter than 7 characters from throwing.
        return new GitRepoInfo(detached ? oid[..Math.Min(7, oid.Length)] : head, detached, ahead, behind, changes);
    }

    public async Task<string> GetDiffAsync(string repoPath, string filePath, bool staged, CancellationToken ct = default)
    {
        var top = await RunAsync(repoPath, ["rev-parse", "--show-toplevel"], ct);
        top.ThrowIfFailed();
        var root = top.Output.Trim();

        List<string> args = ["diff", "--no-color", "--no-ext-diff"];
        if (staged) args.Add("--cached");
        args.AddRange(["--", filePath]);
        var diff = await RunAsync(root, args, ct);
        diff.ThrowIfFailed();
        // A non-empty diff, or any staged diff, is returned as is.
        if (diff.Output.Length > 0 || staged) return diff.Output;

        // An untracked file has no diff against the index; show it whole as a new file.
        var untracked = await RunAsync(root, ["ls-files", "--others", "--exclude-standard", "--", filePath], ct);
        // ls-files prints the path only when it is untracked and not ignored.
        if (untracked.Output.Trim().Length == 0) return diff.Output;
        var noIndex = await RunAsync(root, ["diff", "--no-color", "--no-ext-diff", "--no-index", "--", "/dev/null", filePath], ct);
        // diff --no-index exits with 1 when the files differ, so only codes above 1 are failures.
        if (noIndex.ExitCode > 1) noIndex.ThrowIfFailed();
        return noIndex.Output;
    }

    private static GitFileStatus? ToStatus(char code) => code switch
    {
        'M' or 'T' => GitFileStatus.Modified,
        'A' or 'C' => GitFileStatus.Added,
        'D' => GitFileStatus.Deleted,
        'R' => GitFileStatus.Renamed,
        _ => null,
    };

    private static GitFileChange Change(string path, GitFileStatus status, bool staged, Dictionary<string, (int, int)> counts)
    {
        // A path without counts gets the default (0, 0).
        counts.TryGetValue(path, out var c);
        return new GitFileChange(path, status, staged, c.Item1, c.Item2);
    }

    /// <summary>
    /// "added\tdeleted\tpath" records; binary files give "-" and count as 0.
    /// </summary>
    private static Dictionary<string, (int, int)> ParseNumstat(string output)
    {
        var counts = new Dictionary<string, (int, int)>();
        foreach (var record in output.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = record.Split('\t', 3);
            if (parts.Length < 3) continue;
            // "-" for binary files fails to parse and leaves 0.
            int.TryParse(parts[0], out var added);
            int.TryParse(parts[1], out var deleted);
            counts[parts[2]] = (added, deleted);
        }
        return counts;
    }

    /// <summary>
    /// Lines of an untracked text file; a binary or unreadable file counts as 0.
    /// </summary>
    private static int CountLines(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length == 0 || Array.IndexOf(bytes, (byte)0) >= 0) return 0;
            // Counts newlines plus one for a last line without one: "a\nb" gives 2 and "a\n" gives
            // 1.
            return bytes.Count(b => b == '\n') + (bytes[^1] == '\n' ? 0 : 1);
        }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    private static async Task<GitResult> RunAsync(string directory, IEnumerable<string> args, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // -C makes git act as if it were started in that folder.
        startInfo.ArgumentList.Add("-C");
        startInfo.ArgumentList.Add(directory);
        startInfo.ArgumentList.Add("-c");
        // Leaves non-ASCII characters in paths unescaped, so they match the paths used elsewhere.
        startInfo.ArgumentList.Add("core.quotepath=off");
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        // Makes git fail instead of waiting for credentials no one can type.
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        using var kill = ct.Register(() =>
        {
            // Killing an already-exited process throws InvalidOperationException, which is
            // ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        });
        // Both streams are read while waiting, so a full pipe cannot stall git before it exits.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        return new GitResult(process.ExitCode, await output, await error);
    }

    private sealed record GitResult(int ExitCode, string Output, string Error)
    {
        public void ThrowIfFailed()
        {
            if (ExitCode != 0)
                throw new InvalidOperationException($"git exited with {ExitCode}: {Error.Trim()}");
        }
    }
}
