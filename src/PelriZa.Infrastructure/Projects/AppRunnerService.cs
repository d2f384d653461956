using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using PelriZa.Application.Logging;
using PelriZa.Application.Projects;
using PelriZa.Domain.Projects;

namespace PelriZa.Infrastructure.Projects;

/// <summary>
/// Manages build and run processes. Each workspace can have at most one running process at a time.
/// </summary>
public sealed class AppRunnerService : IAppRunnerService
{
    private static readonly Regex ListeningUrlRegex =
        new(@"Now listening on (https?://\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex LocalhostUrlRegex =
        new(@"(https?://localhost:\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // ── Per-language URL extraction patterns ───────────────────────────

    // Flask: "Running on http://0.0.0.0:5000"
    private static readonly Regex FlaskUrlRegex =
        new(@"Running on (https?://\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Django: "Starting development server at http://127.0.0.1:8000/"
    private static readonly Regex DjangoUrlRegex =
        new(@"Starting development server at (https?://\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Uvicorn: "Uvicorn running on http://0.0.0.0:8000"
    private static readonly Regex UvicornUrlRegex =
        new(@"Uvicorn running on (https?://\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Node / Express:
    // "Server listening on port 3000" / "Listening at http://localhost:3000"
    private static readonly Regex NodeListeningRegex =
        new(@"listening (?:on|at)\s*.*(https?://\S+|port\s*(\d+))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Go: "web: Listening and serving HTTP on :8080" / "Listening and serving on :8080"
    private static readonly Regex GoListeningRegex =
        new(@"[Ll]istening.*on\s*(:\d+|https?://\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Tomcat: "Tomcat started on port(s): 8080 (http)" / "Tomcat started on port 8080 (http)"
    private static readonly Regex TomcatPortRegex =
        new(@"Tomcat.*(?:port|ports|port\(s\))\s*[:\(]?\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Rust: "listening on http://127.0.0.1:8080"
    private static readonly Regex RustListeningRegex =
        new(@"listening on (https?://\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // ── Concurrent dictionary of workspaceId → running process ────────
    private readonly ConcurrentDictionary<string, Process> _processes = new();

    // ── Build ──────────────────────────────────────────────────────────

    public async Task BuildAsync(
        string workspaceId,
        ProjectProfile profile,
        RunConfiguration config,
        Action<string> onOutput,
        CancellationToken ct = default)
    {
        ProcessStartInfo startInfo;

        if (config.CustomBuildCommand is not null)
        {
            var (fileName, args) = ParseCustomCommand(config.CustomBuildCommand);
            startInfo = CreateProcessStartInfo(fileName, args, profile.WorkingDirectory);
        }
        else if (profile.Language == ProjectLanguage.CSharp)
        {
            // Determine what to build: solution takes precedence when scope is Solution
            var buildPath = config.BuildScope == BuildScope.Solution && profile.SolutionPath is not null
                ? profile.SolutionPath
                : profile.ProjectPath;

            if (config.BuildScope == BuildScope.Solution && profile.SolutionPath is null)
            {
                onOutput("[WARN] No solution file detected, falling back to project build.");
            }

            var args = $"build \"{buildPath}\" --configuration {config.Configuration}";
            startInfo = CreateProcessStartInfo("dotnet", args, profile.WorkingDirectory);
        }
        else if (profile.DefaultBuildCommand is not null)
        {
            // Execute the default build command from the profile
            var (fileName, args) = ParseCustomCommand(profile.DefaultBuildCommand);
            startInfo = CreateProcessStartInfo(fileName, args, profile.WorkingDirectory);
        }
        else
        {
            // No build step defined (e.g. Python scripts, Vue static) — skip silently
            onOutput("[No build step]");
            return;
        }

        ApplyEnvironmentVariables(startInfo, profile, config);

        AppLog.Info($"Starting build for '{profile.ProjectName}' ({profile.Language} / {config.Configuration})");

        using var process = new Process { StartInfo = startInfo };

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                SafeInvoke(onOutput, e.Data);
            }
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                SafeInvoke(onOutput, $"[ERR] {e.Data}");
            }
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            AppLog.Info($"Build cancelled for '{profile.ProjectName}'");
            // Builds are never added to _processes, so only cancellation of ct can stop a build;
            // StopAsync has no effect on it.
            KillProcess(process, workspaceId);
            throw;
        }

        AppLog.Info($"Build finished for '{profile.ProjectName}' (exit code {process.ExitCode})");

        // The exception is thrown after the failure line is written, so callers see the message in
        // the output stream before the task faults.
        if (process.ExitCode != 0)
        {
            onOutput($"[ERR] Build failed with exit code {process.ExitCode}.");
            throw new InvalidOperationException($"Build failed with exit code {process.ExitCode}.");
        }
    }

    // ── Run ────────────────────────────────────────────────────────────

    public Task RunAsync(
        string workspaceId,
        ProjectProfile profile,
        RunConfiguration config,
        Action<string> onOutput,
        Action<string> onListeningUrl,
        CancellationToken ct = default)
    {
        // Static HTML projects – open in browser instead of spawning a process.
        // Skip when a custom command is provided (e.g. live-server).
        if (profile.Language == ProjectLanguage.Html && config.CustomRunCommand is null)
        {
            var filePath = profile.LaunchUrl ?? profile.ProjectPath;
            onOutput($"[Opening {filePath} in browser]");

            try
            {
                using var _ = Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                onOutput($"[ERR] Failed to open browser: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        ProcessStartInfo startInfo;

        if (config.CustomRunCommand is not null)
        {
            var (fileName, args) = ParseCustomCommand(config.CustomRunCommand);
            startInfo = CreateProcessStartInfo(fileName, args, profile.WorkingDirectory);
        }
        else if (profile.Language == ProjectLanguage.CSharp)
        {
            var args = $"run --project \"{profile.ProjectPath}\" --configuration {config.Configuration}";
            if (profile.LaunchProfile is not null)
            {
                args += $" --launch-profile \"{profile.LaunchProfile}\"";
            }
            // dotnet run puts the launch profile's variables over the process environment; its -e
            // option wins over them, so the custom variables go there too.
            foreach (var (key, value) in config.CustomEnvironmentVariables)
            {
                args += $" -e \"{key}={value}\"";
            }

            startInfo = CreateProcessStartInfo("dotnet", args, profile.WorkingDirectory);
        }
        else if (profile.DefaultRunCommand is not null)
        {
            // Execute the default run command from the profile
            var (fileName, args) = ParseCustomCommand(profile.DefaultRunCommand);
            startInfo = CreateProcessStartInfo(fileName, args, profile.WorkingDirectory);
        }
        else
        {
            onOutput("[ERR] No run command available for this project.");
            return Task.CompletedTask;
        }

        ApplyEnvironmentVariables(startInfo, profile, config);

        AppLog.Info($"Starting run for '{profile.ProjectName}' ({profile.Language} / {config.Configuration})");

        var process = new Process
        {
            StartInfo = startInfo
        };

        var exitTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var disposed = 0;
        // Registered before Start so StopAsync can find the process as soon as it exists; a second
        // RunAsync for the same workspace stops the earlier process, which then leaves this entry
        // alone.
        if (_processes.TryRemove(workspaceId, out var earlier))
        {
            KillProcess(earlier, workspaceId);
        }
        _processes[workspaceId] = process;
        var ownEntry = KeyValuePair.Create(workspaceId, process);
        var urlDetected = 0;

        // Start a fallback timer to invoke onListeningUrl with the default URL
        // if no URL is detected from process output for 5 seconds.
        CancellationTokenSource? fallbackCts = null;
        if (profile.LaunchUrl is not null)
        {
            fallbackCts = new CancellationTokenSource();
            // Fire-and-forget: the timer reports LaunchUrl after 5 seconds unless a detected URL
            // cancels it first, so onListeningUrl can be called from a thread pool thread.
            _ = FallbackUrlTimerAsync(fallbackCts.Token,
                () => Volatile.Read(ref urlDetected) != 0,
                onListeningUrl, profile.LaunchUrl);
        }

        CancellationTokenRegistration ctRegistration = default;

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            SafeInvoke(onOutput, e.Data);

            // The flag is claimed before matching so stdout and stderr threads cannot both report
            // a URL; on no match it is released again, so only the first matching line ever wins.
            if (Interlocked.CompareExchange(ref urlDetected, 1, 0) == 0)
            {
                var url = TryExtractUrl(e.Data, profile.Language);
                if (url is not null)
                {
                    fallbackCts?.Cancel();
                    SafeInvoke(onListeningUrl, url);
                }
                else
                {
                    Interlocked.Exchange(ref urlDetected, 0);
                }
            }
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            SafeInvoke(onOutput, $"[ERR] {e.Data}");

            if (Interlocked.CompareExchange(ref urlDetected, 1, 0) == 0)
            {
                var url = TryExtractUrl(e.Data, profile.Language);
                if (url is not null)
                {
                    fallbackCts?.Cancel();
                    SafeInvoke(onListeningUrl, url);
                }
                else
                {
                    Interlocked.Exchange(ref urlDetected, 0);
                }
            }
        };

        process.Exited += (_, _) =>
        {
            fallbackCts?.Cancel();
            fallbackCts?.Dispose();
            // Exited is raised only once reading has begun and the registration is assigned (see
            // EnableRaisingEvents below), so this disposes the real registration.
            ctRegistration.Dispose();
            // Only this run's entry is removed, not that of a later run for the same workspace.
            _processes.TryRemove(ownEntry);
            // Disposal is guarded by this flag, but StopAsync disposes without checking it, which
            // is why both places tolerate a second Dispose.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                // The redirected output is read to its end before the process is let go.
                try { process.WaitForExit(); process.Dispose(); } catch { }
            }
            exitTcs.TrySetResult();
            AppLog.Info($"Process exited for workspace '{workspaceId}'");
        };

        try
        {
            process.Start();
        }
        catch
        {
            // Nothing was started: the entry and the fallback timer go, and the caller gets the error.
            _processes.TryRemove(ownEntry);
            fallbackCts?.Cancel();
            process.Dispose();
            throw;
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Registered after Start and after the Exited handler is attached, so a cancellation that
        // comes before Start cannot try to kill a process that has not started; if ct is already
        // cancelled, the callback runs at once, here.
        ctRegistration = ct.Register(() =>
        {
            try
            {
                _processes.TryRemove(ownEntry);
                KillProcess(process, workspaceId);
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, $"Error stopping process for workspace '{workspaceId}' on cancellation.");
            }
            finally
            {
                exitTcs.TrySetCanceled(ct);
            }
        });
        // Exited is raised from here on, at once if the process has already exited; raised any
        // earlier, its handler could dispose the process before reading began.
        process.EnableRaisingEvents = true;

        return exitTcs.Task;
    }

    /// <summary>
    /// Attempts to extract a localhost listening URL from a single line of process output.
    /// Different language runtimes print their listening addresses in different formats,
    /// so we use a broader set of regex patterns tailored to each <see cref="ProjectLanguage"/>.
    /// </summary>
    private static string? TryExtractUrl(string line, ProjectLanguage language)
    {
        Regex[] urlRegexes = language switch
        {
            ProjectLanguage.CSharp => [ListeningUrlRegex],
            ProjectLanguage.Python => [FlaskUrlRegex, DjangoUrlRegex, UvicornUrlRegex],
            ProjectLanguage.NodeJs => [NodeListeningRegex],
            ProjectLanguage.Go => [GoListeningRegex],
            ProjectLanguage.Java => [TomcatPortRegex],
            ProjectLanguage.Rust => [RustListeningRegex],
            _ => Array.Empty<Regex>()
        };

        foreach (var regex in urlRegexes)
        {
            var match = regex.Match(line);
            if (match.Success)
            {
                // Node and Tomcat patterns have a port-captured alternative
                if (regex == NodeListeningRegex)
                {
                    var portGroup = match.Groups[2];
                    if (portGroup.Success)
                    {
                        return $"http://localhost:{portGroup.Value}";
                    }
                }
                if (regex == GoListeningRegex && match.Groups[1].Value.StartsWith(':'))
                {
                    return $"http://localhost{match.Groups[1].Value}";
                }
                if (regex == TomcatPortRegex)
                {
                    return $"http://localhost:{match.Groups[1].Value}";
                }

                return match.Groups[1].Value
                    .TrimEnd('/')
                    .Replace("://0.0.0.0", "://localhost")
                    .Replace("://127.0.0.1", "://localhost");
            }
        }

        // Universal fallback: match any localhost:port URL in the line
        var fallbackMatch = LocalhostUrlRegex.Match(line);
        return fallbackMatch.Success ? fallbackMatch.Groups[1].Value : null;
    }

    // ── Stop ───────────────────────────────────────────────────────────

    public async Task StopAsync(string workspaceId)
    {
        // Removing first means the Exited handler's TryRemove finds nothing, and a second
        // StopAsync for the same workspace does nothing.
        if (_processes.TryRemove(workspaceId, out var process))
        {
            KillProcess(process, workspaceId);
            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                AppLog.Warning($"Process for workspace '{workspaceId}' did not exit within 5 seconds after kill.");
            }
            catch (InvalidOperationException)
            {
                // Process already exited
            }
            try
            {
                process.Dispose();
            }
            catch
            {
                // Process already disposed via Exited handler
            }
        }
    }

    public async Task StopAllAsync()
    {
        var tasks = new List<Task>();
        // Keys are copied first because StopAsync removes entries while the loop runs.
        foreach (var key in _processes.Keys.ToArray())
        {
            tasks.Add(StopAsync(key));
        }

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    public bool IsRunning(string workspaceId)
    {
        // A process that has exited but whose Exited handler has not yet run still counts as not
        // running.
        return _processes.TryGetValue(workspaceId, out var p) && !p.HasExited;
    }

    // ── Helpers ────────────────────────────────────────────────────────

    private static void KillProcess(Process process, string workspaceId)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, $"Error killing process for workspace '{workspaceId}'.");
        }
    }

    private static async Task FallbackUrlTimerAsync(CancellationToken ct,
        Func<bool> isUrlDetected, Action<string> onListeningUrl, string fallbackUrl)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            if (!isUrlDetected())
            {
                SafeInvoke(onListeningUrl, fallbackUrl);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when the server outputs its URL before the timeout.
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Fallback URL timer failed");
        }
    }

    /// <summary>
    /// Invokes a callback, swallowing any exception so that a buggy callback
    /// cannot crash the process output / exit event handler threads.
    /// </summary>
    private static void SafeInvoke<T>(Action<T> callback, T value)
    {
        try
        {
            callback(value);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Error in callback invocation.");
        }
    }

    private static void ApplyEnvironmentVariables(ProcessStartInfo psi, ProjectProfile profile, RunConfiguration config)
    {
        // Profile-level language defaults (applied first, so profile env vars and custom vars override them)
        switch (profile.Language)
        {
            case ProjectLanguage.CSharp:
                // Only the profile's own variables are checked; a custom per-workspace value still
                // overrides later because that loop runs last.
                if (!profile.EnvironmentVariables.ContainsKey("DOTNET_ENVIRONMENT"))
                {
                    psi.Environment["DOTNET_ENVIRONMENT"] = "Development";
                }
                // Only set ASPNETCORE_ENVIRONMENT for web projects – console apps don't need it
                if (profile.Type == ProjectType.WebApp &&
                    !profile.EnvironmentVariables.ContainsKey("ASPNETCORE_ENVIRONMENT"))
                {
                    psi.Environment["ASPNETCORE_ENVIRONMENT"] = "Development";
                }
                break;
            case ProjectLanguage.Python:
                psi.Environment["PYTHONUNBUFFERED"] = "1";
                break;
            case ProjectLanguage.NodeJs:
                psi.Environment["NODE_ENV"] = "development";
                break;
        }

        // Profile-level environment variables (user-controlled, overrides language defaults)
        foreach (var (key, value) in profile.EnvironmentVariables)
        {
            psi.Environment[key] = value;
        }

        // Per-workspace custom environment variables (overrides everything above)
        foreach (var (key, value) in config.CustomEnvironmentVariables)
        {
            psi.Environment[key] = value;
        }
    }

    private static (string FileName, string Arguments) ParseCustomCommand(string command)
    {
        var trimmed = command.Trim();

        // Handle quoted executable: "C:\path with spaces\app.exe" -arg value
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            // An unmatched opening quote falls through to the space split, which keeps the quote
            // character in the file name.
            if (end > 0)
            {
                var quotedFileName = trimmed[1..end];
                var restAfterQuote = trimmed[(end + 1)..].TrimStart();
                return (quotedFileName, restAfterQuote);
            }
        }

        // Splits on the first space only, so quoting inside the arguments is passed through
        // unchanged to ProcessStartInfo.Arguments.
        var spaceIndex = trimmed.IndexOf(' ');
        if (spaceIndex < 0)
        {
            return (trimmed, "");
        }

        var fileName = trimmed[..spaceIndex];
        var args = trimmed[(spaceIndex + 1)..];
        return (fileName, args);
    }

    /// <summary>
    /// Creates a ProcessStartInfo with standard redirect and encoding settings.
    /// </summary>
    /// <param name="fileName">The executable to run.</param>
    /// <param name="arguments">Command-line arguments.</param>
    private static ProcessStartInfo CreateProcessStartInfo(string fileName, string arguments,
        string? workingDirectory = null)
    {
        // On Windows, refresh PATH from the registry so newly installed tools (npm, python, etc.)
        // are immediately available. Environment.GetEnvironmentVariable("PATH") only reads the
        // process-level value, which may be stale after new tools are installed.
        var resolvedFileName = fileName;
        string? refreshedPath = null;
        if (OperatingSystem.IsWindows())
        {
            refreshedPath = GetFreshWindowsPath();
            // dotnet, rooted paths and names ending in .exe are left for the OS to resolve; other
            // names such as "npm" are resolved here because cmd/bat shims are not found without
            // UseShellExecute.
            if (!fileName.Equals("dotnet", StringComparison.OrdinalIgnoreCase)
                && !Path.IsPathRooted(fileName)
                && !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                var resolvedPath = ResolveExecutableOnPath(fileName, refreshedPath);
                if (resolvedPath is not null)
                {
                    resolvedFileName = resolvedPath;
                }
            }
        }

        var psi = new ProcessStartInfo
        {
            FileName = resolvedFileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? ""
        };

        if (refreshedPath is not null)
        {
            // The child gets the refreshed PATH, user entries first, replacing the inherited one
            // even when profile variables are applied later, unless those set PATH themselves.
            psi.Environment["PATH"] = refreshedPath;
        }

        return psi;
    }

    /// <summary>
    /// Reads the current PATH from Windows machine and user environment variables,
    /// bypassing the stale process-level snapshot. This ensures npm, python, node, etc.
    /// installed after the process started are immediately available.
    /// </summary>
    private static string GetFreshWindowsPath()
    {
        var machine = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? "";
        var user = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
        // User entries come first so they win over machine entries; if both are empty the result
        // is ";", which yields no segments.
        return $"{user};{machine}";
    }

    private static string? ResolveExecutableOnPath(string command, string pathValue)
    {
        var executableExtensions = new[] { ".exe", ".cmd", ".bat", ".com" };

        foreach (var segment in pathValue.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var extension in executableExtensions)
            {
                // For each directory all extensions are tried before the next directory, so
                // directory order decides precedence over extension order.
                var candidate = Path.Combine(segment.Trim(), command + extension);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }
}
