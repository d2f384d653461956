/*
 * Scans a folder and its immediate subfolders for buildable projects and returns one profile per
 * project, with its type, language and default build and run commands. .NET projects are found
 * first, from the first .sln at the root or else from .csproj files at the root and one level
 * down, and each csproj plus its launchSettings.json becomes a profile. Folders holding a detected
 * csproj are then skipped, and each other candidate folder, the root included, is checked against
 * a fixed order of marker files for Rust, Go, Node, Java, Python, PHP and static HTML. One
 * cancellation token with a 30-second limit is passed through every detection step, and the
 * results are sorted by project type.
 */
using System.Text.RegularExpressions;
using System.Text.Json;

using PelriZa.Application.Logging;
using PelriZa.Domain.Projects;

namespace PelriZa.Application.Projects;

public sealed class ProjectDetectionService : IProjectDetectionService
{
    /// <summary>
    /// Bounds the whole scan, file reads included; when it elapses the partial list is discarded
    /// and DetectAllAsync returns an empty list.
    /// </summary>
    private static readonly TimeSpan DetectionTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Captures the second quoted value of a solution Project line when it ends in .csproj. For
    /// example, Project("{...}") = "Api", "src\Api\Api.csproj", "{...}" yields src\Api\Api.csproj,
    /// while entries whose path has another extension do not match.
    /// </summary>
    private static readonly Regex SlnProjectRegex = new(
        @"Project\(""\{[^}]+\}""\)\s*=\s*""[^""]+"",\s*""([^""]+\.csproj)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Cancellation from the timeout can surface from any awaited step inside; catching it here
    /// turns a slow scan into an empty result plus a warning instead of an exception. Other
    /// exception types are not caught at this level.
    /// </summary>
    public async Task<IReadOnlyList<ProjectProfile>> DetectAllAsync(string workingDirectory)
    {
        using var cts = new CancellationTokenSource(DetectionTimeout);
        try
        {
            return await DetectAllInternalAsync(workingDirectory, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            AppLog.Warning($"Project detection timed out after {DetectionTimeout.TotalSeconds}s for '{workingDirectory}'");
            return [];
        }
    }

    private static async Task<IReadOnlyList<ProjectProfile>> DetectAllInternalAsync(
        string workingDirectory, CancellationToken ct)
    {
        // .NET profiles are added first and non-.NET ones after; the final sort then reorders them
        // by type.
        var profiles = new List<ProjectProfile>();

        var dotnetProjects = await DetectDotNetProjectsAsync(workingDirectory, ct).ConfigureAwait(false);
        profiles.AddRange(dotnetProjects);

        // Directories holding a .NET project, compared case-insensitively, so C:\Src\Api and
        // c:\src\api count as one. The non-.NET pass skips them, so a csproj folder is not also
        // reported as, say, a Node or HTML project.
        var claimedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in dotnetProjects)
        {
            var d = Path.GetDirectoryName(p.ProjectPath);
            if (d != null) claimedDirs.Add(d);
        }
        // Marks the root itself as claimed when a project sits directly in it, so the root gets no
        // second, non-.NET profile.
        if (dotnetProjects.Any(p =>
                string.Equals(Path.GetDirectoryName(p.ProjectPath), workingDirectory, StringComparison.OrdinalIgnoreCase)))
        {
            claimedDirs.Add(workingDirectory);
        }

        // Candidate folders are the root plus its immediate children only; deeper folders are
        // never examined. If listing the children is denied only the root is scanned, and a
        // missing root yields no candidates.
        var subDirs = await Task.Run(() =>
        {
            var dirs = new List<string>();
            if (Directory.Exists(workingDirectory))
            {
                dirs.Add(workingDirectory);
                try
                {
                    foreach (var d in Directory.GetDirectories(workingDirectory))
                        dirs.Add(d);
                }
                catch (UnauthorizedAccessException) { }
            }
            return dirs;
        }, ct).ConfigureAwait(false);

        foreach (var dir in subDirs)
        {
            // Checked between folders so the timeout stops the loop before the next folder is
            // read.
            ct.ThrowIfCancellationRequested();
            if (claimedDirs.Contains(dir)) continue;

            var profile = await DetectNonDotNetProjectAsync(dir, workingDirectory, ct).ConfigureAwait(false);
            if (profile != null)
                profiles.Add(profile);
        }

        // OrderBy is stable, so projects of the same type keep their detection order: .NET
        // projects first, then folders in enumeration order. Every non-.NET type other than WebApp
        // and ConsoleApp gets the same key, 4.
        return profiles
            .OrderBy(p => p.Type switch
            {
                ProjectType.WebApp => 0,
                ProjectType.ConsoleApp => 1,
                ProjectType.DesktopApp => 2,
                ProjectType.Library => 3,
                _ => 4,
            })
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Decides a folder's kind from its file listing in a fixed precedence: Cargo.toml, go.mod,
    /// package.json, pom.xml, Gradle files, any .java, any .py, any .php, then index.html. The
    /// first hit wins, so a folder with both package.json and .py files is reported as Node.
    /// Returns null for the skipped folder names, for folders with no marker and on failure.
    /// </summary>
    private static async Task<ProjectProfile?> DetectNonDotNetProjectAsync(
        string dir, string rootDirectory, CancellationToken ct)
    {
        try
        {
            var allFiles = await Task.Run(() =>
            {
                // A denied listing gives an empty array, which matches no marker and ends in null.
                try { return Directory.GetFiles(dir); }
                catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
            }, ct).ConfigureAwait(false);

            // Bare file names compared case-insensitively, so CARGO.TOML or Package.json also
            // count as markers.
            var fileNames = allFiles
                .Select(Path.GetFileName)
                .Where(n => n != null)
                .Select(n => n!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The folder name becomes the project name; the full path is used only when
            // GetFileName returns null. The skip list below compares this name exactly and
            // case-sensitively, so "Bin" is not skipped.
            var dirName = Path.GetFileName(dir) ?? dir;

            // Check for build artifacts / special folders first
            if (dirName is "node_modules" or ".git" or "venv" or "bin" or "obj" or ".vs" or ".idea" or ".venv" or "__pycache__")
                return null;

            // Rust
            if (fileNames.Contains("Cargo.toml"))
            {
                return new ProjectProfile(
                    ProjectPath: Path.Combine(dir, "Cargo.toml"),
                    ProjectName: dirName,
                    Type: ProjectType.ConsoleApp,
                    Language: ProjectLanguage.Rust,
                    TargetFramework: null, SolutionPath: null, LaunchUrl: null, LaunchProfile: null,
                    WorkingDirectory: dir,
                    EnvironmentVariables: new Dictionary<string, string>(),
                    AvailableLaunchProfiles: [],
                    DefaultBuildCommand: "cargo build", DefaultRunCommand: "cargo run");
            }

            // Go
            if (fileNames.Contains("go.mod"))
            {
                return new ProjectProfile(
                    ProjectPath: Path.Combine(dir, "go.mod"),
                    ProjectName: dirName,
                    Type: ProjectType.ConsoleApp,
                    Language: ProjectLanguage.Go,
                    TargetFramework: null, SolutionPath: null, LaunchUrl: null, LaunchProfile: null,
                    WorkingDirectory: dir,
                    EnvironmentVariables: new Dictionary<string, string>(),
                    AvailableLaunchProfiles: [],
                    DefaultBuildCommand: "go build .", DefaultRunCommand: "go run .");
            }

            // Node.js
            if (fileNames.Contains("package.json"))
            {
                return await DetectNodeProjectAsync(dir, dirName, ct).ConfigureAwait(false);
            }

            // Java
            if (fileNames.Contains("pom.xml"))
            {
                return new ProjectProfile(
                    ProjectPath: Path.Combine(dir, "pom.xml"),
                    ProjectName: dirName,
                    Type: ProjectType.ConsoleApp,
                    Language: ProjectLanguage.Java,
                    TargetFramework: null, SolutionPath: null, LaunchUrl: null, LaunchProfile: null,
                    WorkingDirectory: dir,
                    EnvironmentVariables: new Dictionary<string, string>(),
                    AvailableLaunchProfiles: [],
                    DefaultBuildCommand: "mvn compile", DefaultRunCommand: "mvn spring-boot:run");
            }
            if (fileNames.Contains("build.gradle") || fileNames.Contains("build.gradle.kts"))
            {
                // When both Gradle files exist, build.gradle is preferred for ProjectPath.
                return new ProjectProfile(
                    ProjectPath: Path.Combine(dir, fileNames.Contains("build.gradle") ? "build.gradle" : "build.gradle.kts"),
                    ProjectName: dirName,
                    Type: ProjectType.ConsoleApp,
                    Language: ProjectLanguage.Java,
                    TargetFramework: null, SolutionPath: null, LaunchUrl: null, LaunchProfile: null,
                    WorkingDirectory: dir,
                    EnvironmentVariables: new Dictionary<string, string>(),
                    AvailableLaunchProfiles: [],
                    DefaultBuildCommand: "gradle build", DefaultRunCommand: "gradle run");
            }
            // Loose .java files without a build file: Main.java is chosen if present, otherwise
            // the first file in enumeration order. The run command passes the file name with its
            // extension, e.g. java Main.java, and no build command is set.
            var javaFiles = allFiles.Where(f => f.EndsWith(".java", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (javaFiles.Length > 0)
            {
                var mainJava = javaFiles.FirstOrDefault(f => Path.GetFileName(f).Equals("Main.java", StringComparison.OrdinalIgnoreCase))
                              ?? javaFiles[0];
                var mainClass = Path.GetFileName(mainJava);
                return new ProjectProfile(
                    ProjectPath: mainJava,
                    ProjectName: dirName,
                    Type: ProjectType.ConsoleApp,
                    Language: ProjectLanguage.Java,
                    TargetFramework: null, SolutionPath: null, LaunchUrl: null, LaunchProfile: null,
                    WorkingDirectory: dir,
                    EnvironmentVariables: new Dictionary<string, string>(),
                    AvailableLaunchProfiles: [],
                    DefaultBuildCommand: null, DefaultRunCommand: $"java {mainClass}");
            }

            // Python
            var pyFiles = allFiles.Where(f => f.EndsWith(".py", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Python takes precedence over PHP and HTML whenever any .py file exists in the
            // folder.
            if (pyFiles.Length > 0)
            {
                return await DetectPythonProjectAsync(dir, dirName, pyFiles, fileNames, ct).ConfigureAwait(false);
            }

            // PHP
            var phpFiles = allFiles.Where(f => f.EndsWith(".php", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (phpFiles.Length > 0)
            {
                // Port in the range 8000 to 8999 derived from the folder path. Masking with
                // int.MaxValue clears the sign bit so the remainder is never negative; e.g. a
                // masked hash of 123456 gives 8000 + 456 = 8456. The same path gets the same port
                // on every run, and the URL and run command share it.
                var portPhp = 8000 + (DeterministicHash(dir) & int.MaxValue) % 1000;
                return new ProjectProfile(
                    ProjectPath: phpFiles[0],
                    ProjectName: dirName,
                    Type: ProjectType.WebApp,
                    Language: ProjectLanguage.Php,
                    TargetFramework: null, SolutionPath: null,
                    LaunchUrl: $"http://localhost:{portPhp}",
                    LaunchProfile: null,
                    WorkingDirectory: dir,
                    EnvironmentVariables: new Dictionary<string, string>(),
                    AvailableLaunchProfiles: [],
                    DefaultBuildCommand: null, DefaultRunCommand: $"php -S localhost:{portPhp}");
            }

            // Static HTML
            if (fileNames.Contains("index.html"))
            {
                // LaunchUrl here is the file-system path of index.html rather than an http URL,
                // and no run command is set.
                return new ProjectProfile(
                    ProjectPath: Path.Combine(dir, "index.html"),
                    ProjectName: dirName,
                    Type: ProjectType.WebApp,
                    Language: ProjectLanguage.Html,
                    TargetFramework: null, SolutionPath: null,
                    LaunchUrl: Path.Combine(dir, "index.html"),
                    LaunchProfile: null,
                    WorkingDirectory: dir,
                    EnvironmentVariables: new Dictionary<string, string>(),
                    AvailableLaunchProfiles: [],
                    DefaultBuildCommand: null, DefaultRunCommand: null);
            }

            return null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown by the catch above so the timeout reaches DetectAllAsync;
            // any other failure only drops this folder.
            AppLog.Warning($"Failed to detect project in '{dir}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns a profile whenever it is reached, even if package.json cannot be read or parsed;
    /// then the type stays ConsoleApp and the run command falls back to npm start.
    /// </summary>
    private static async Task<ProjectProfile?> DetectNodeProjectAsync(
        string dir, string dirName, CancellationToken ct)
    {
        string? runCommand = null;
        var projectType = ProjectType.ConsoleApp;

        try
        {
            var json = await File.ReadAllTextAsync(Path.Combine(dir, "package.json"), ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A start script wins over every file-based guess and implies WebApp.
            if (root.TryGetProperty("scripts", out var scripts) &&
                scripts.TryGetProperty("start", out _))
            {
                runCommand = "npm start";
                projectType = ProjectType.WebApp;
            }
            else
            {
                // Without a start script the run command comes from the first existing file among
                // main, index.js, app.js and server.js. For example, "main": "lib/cli.js" with
                // that file present gives node lib/cli.js. Only app.js and server.js imply WebApp
                // at this step.
                string? mainFile = null;
                if (root.TryGetProperty("main", out var mainElem))
                    mainFile = mainElem.GetString();

                if (mainFile != null && File.Exists(Path.Combine(dir, mainFile)))
                    runCommand = $"node {mainFile}";
                else if (File.Exists(Path.Combine(dir, "index.js")))
                    runCommand = "node index.js";
                else if (File.Exists(Path.Combine(dir, "app.js")))
                {
                    runCommand = "node app.js";
                    projectType = ProjectType.WebApp;
                }
                else if (File.Exists(Path.Combine(dir, "server.js")))
                {
                    runCommand = "node server.js";
                    projectType = ProjectType.WebApp;
                }
            }

            // Only the dependencies object is read, so packages listed under devDependencies never
            // change the type.
            if (root.TryGetProperty("dependencies", out var deps))
            {
                // A known web framework dependency forces WebApp even when the run command came
                // from index.js or "main".
                if (deps.TryGetProperty("express", out _) ||
                    deps.TryGetProperty("koa", out _) ||
                    deps.TryGetProperty("fastify", out _) ||
                    deps.TryGetProperty("next", out _))
                {
                    projectType = ProjectType.WebApp;
                }
            }
        }
        catch (Exception ex)
        {
            // This catch also takes cancellation and non-string JSON values such as a numeric
            // main, since GetString throws on them; the profile is still built with whatever was
            // set before the failure.
            AppLog.Warning($"Failed to parse package.json in '{dir}': {ex.Message}");
        }

        return new ProjectProfile(
            ProjectPath: Path.Combine(dir, "package.json"),
            ProjectName: dirName,
            Type: projectType,
            Language: ProjectLanguage.NodeJs,
            TargetFramework: null, SolutionPath: null, LaunchUrl: null, LaunchProfile: null,
            WorkingDirectory: dir,
            EnvironmentVariables: new Dictionary<string, string>(),
            AvailableLaunchProfiles: [],
            DefaultBuildCommand: "npm install", DefaultRunCommand: runCommand ?? "npm start");
    }

    /// <summary>
    /// Picks the entry file by precedence manage.py, app.py, main.py, then the first .py in
    /// enumeration order. ProjectPath follows the same order, so it always names the file the run
    /// command uses.
    /// </summary>
    private static async Task<ProjectProfile?> DetectPythonProjectAsync(
        string dir, string dirName, string[] pyFiles,
        HashSet<string> fileNames, CancellationToken ct)
    {
        var projectType = ProjectType.ConsoleApp;
        string? runCommand = null;

        var appPy = pyFiles.FirstOrDefault(f =>
            Path.GetFileName(f).Equals("app.py", StringComparison.OrdinalIgnoreCase));
        var mainPy = pyFiles.FirstOrDefault(f =>
            Path.GetFileName(f).Equals("main.py", StringComparison.OrdinalIgnoreCase));
        var managePy = pyFiles.FirstOrDefault(f =>
            Path.GetFileName(f).Equals("manage.py", StringComparison.OrdinalIgnoreCase));

        if (managePy != null)
        {
            projectType = ProjectType.WebApp;
            runCommand = "python manage.py runserver";
        }
        else if (appPy != null)
        {
            try
            {
                var content = await File.ReadAllTextAsync(appPy, ct).ConfigureAwait(false);
                // Plain substring checks on the source text, so any mention of flask or fastapi,
                // even in a comment, marks the project as WebApp.
                if (content.Contains("flask", StringComparison.OrdinalIgnoreCase) ||
                    content.Contains("FastAPI", StringComparison.Ordinal) ||
                    content.Contains("fastapi", StringComparison.OrdinalIgnoreCase))
                {
                    projectType = ProjectType.WebApp;
                }
            }
            catch { }
            // A failed read, cancellation included, is swallowed by the empty catch above and
            // leaves the type ConsoleApp; the run command is set either way.
            runCommand = "python app.py";
        }
        else if (mainPy != null)
        {
            try
            {
                var content = await File.ReadAllTextAsync(mainPy, ct).ConfigureAwait(false);
                // main.py also counts a uvicorn mention as a web marker, which the app.py check
                // does not.
                if (content.Contains("flask", StringComparison.OrdinalIgnoreCase) ||
                    content.Contains("FastAPI", StringComparison.Ordinal) ||
                    content.Contains("fastapi", StringComparison.OrdinalIgnoreCase) ||
                    content.Contains("uvicorn", StringComparison.OrdinalIgnoreCase))
                {
                    projectType = ProjectType.WebApp;
                }
            }
            catch { }
            runCommand = "python main.py";
        }
        else
        {
            // No well-known entry file, so the first .py in enumeration order is run by its bare
            // name.
            runCommand = $"python {Path.GetFileName(pyFiles[0])}";
        }

        return new ProjectProfile(
            ProjectPath: managePy ?? appPy ?? mainPy ?? pyFiles[0],
            ProjectName: dirName,
            Type: projectType,
            Language: ProjectLanguage.Python,
            TargetFramework: null, SolutionPath: null, LaunchUrl: null, LaunchProfile: null,
            WorkingDirectory: dir,
            EnvironmentVariables: new Dictionary<string, string>(),
            AvailableLaunchProfiles: [],
            DefaultBuildCommand: null, DefaultRunCommand: runCommand);
    }

    /// <summary>
    /// The result depends only on the characters, so it is the same in every process, which
    /// string.GetHashCode does not promise on .NET. Each char is XORed in and then multiplied,
    /// relying on unchecked uint arithmetic so the product wraps modulo 2^32; the final cast may
    /// give a negative int, which the caller masks.
    /// </summary>
    private static int DeterministicHash(string input)
    {
        uint hash = 2166136261;
        foreach (char c in input)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return (int)hash;
    }

    /// <summary>
    /// With a .sln at the root, the first one listed is used and only the projects it names that
    /// exist on disk are kept; the folder scan is then skipped. Without a .sln, .csproj files at
    /// the root and one folder level below are collected. Each path is then parsed, and projects
    /// that are unsupported or fail to parse are dropped.
    /// </summary>
    private static async Task<IReadOnlyList<ProjectProfile>> DetectDotNetProjectsAsync(
        string workingDirectory, CancellationToken ct)
    {
        var (solutionPath, csprojPaths) = await Task.Run(() =>
        {
            if (!Directory.Exists(workingDirectory)) return ((string?)null, Array.Empty<string>());

            string? sln = null;
            var paths = new List<string>();

            try
            {
                var slnFiles = Directory.GetFiles(workingDirectory, "*.sln");
                if (slnFiles.Length > 0) sln = slnFiles[0];
            }
            catch (UnauthorizedAccessException) { }

            if (sln == null)
            {
                try
                {
                    foreach (var f in Directory.GetFiles(workingDirectory, "*.csproj"))
                        paths.Add(f);
                }
                catch (UnauthorizedAccessException) { }

                try
                {
                    foreach (var dir in Directory.GetDirectories(workingDirectory))
                    {
                        try
                        {
                            foreach (var f in Directory.GetFiles(dir, "*.csproj"))
                                paths.Add(f);
                        }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                catch (UnauthorizedAccessException) { }
            }

            return (sln, paths.ToArray());
        }, ct).ConfigureAwait(false);

        if (solutionPath == null && csprojPaths.Length == 0)
            return [];

        if (solutionPath != null)
        {
            string slnText;
            // An unreadable solution gives no .NET projects rather than falling back to the folder
            // scan.
            try { slnText = await File.ReadAllTextAsync(solutionPath, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
            var projects = await Task.Run(() =>
            {
                var paths = new List<string>();
                foreach (Match match in SlnProjectRegex.Matches(slnText))
                {
                    // Backslashes in the captured path become the platform separator so the
                    // combine also works off Windows. Paths resolve against the root where the
                    // .sln was found and are normalized by GetFullPath, e.g.
                    // root/src/Api/Api.csproj.
                    var relative = match.Groups[1].Value.Replace('\\', Path.DirectorySeparatorChar);
                    var full = Path.GetFullPath(Path.Combine(workingDirectory, relative));
                    if (File.Exists(full))
                        paths.Add(full);
                }
                return paths;
            }, ct).ConfigureAwait(false);
            // The folder scan was skipped when a .sln exists, so csprojPaths is empty here and a
            // solution naming no existing csproj leads to the empty return below.
            csprojPaths = projects.Count > 0 ? projects.ToArray() : csprojPaths;
        }

        if (csprojPaths.Length == 0)
            return [];

        var profiles = new List<ProjectProfile>();
        foreach (var csprojPath in csprojPaths)
        {
            // Checked per project so a timeout stops between csproj files.
            ct.ThrowIfCancellationRequested();
            var profile = await ParseCsprojAsync(csprojPath, solutionPath, workingDirectory, ct).ConfigureAwait(false);
            if (profile != null)
                profiles.Add(profile);
        }

        return profiles;
    }

    /// <summary>
    /// Returns null when the XML has no root, no target framework is found, the framework is not
    /// net6.0 or later, or parsing fails. Cancellation is rethrown so it reaches DetectAllAsync.
    /// </summary>
    private static async Task<ProjectProfile?> ParseCsprojAsync(
        string csprojPath, string? solutionPath, string rootDirectory, CancellationToken ct)
    {
        try
        {
            var text = await File.ReadAllTextAsync(csprojPath, ct).ConfigureAwait(false);
            var doc = System.Xml.Linq.XDocument.Parse(text);

            var root = doc.Root;
            if (root == null) return null;

            var sdk = root.Attribute("Sdk")?.Value ?? string.Empty;
            // A Web SDK project counts as WebApp whatever its OutputType. Otherwise Exe means
            // ConsoleApp, WinExe means DesktopApp, and a missing or other value means Library.
            bool isWeb = sdk.Contains("Microsoft.NET.Sdk.Web", StringComparison.OrdinalIgnoreCase);

            // Descendants takes the first OutputType anywhere in the file, including one inside a
            // conditional property group.
            var outputType = doc.Descendants("OutputType").FirstOrDefault()?.Value?.Trim();
            ProjectType type;
            if (isWeb)
                type = ProjectType.WebApp;
            else if (string.Equals(outputType, "Exe", StringComparison.OrdinalIgnoreCase))
                type = ProjectType.ConsoleApp;
            else if (string.Equals(outputType, "WinExe", StringComparison.OrdinalIgnoreCase))
                type = ProjectType.DesktopApp;
            else
                type = ProjectType.Library;

            // A single TargetFramework wins; otherwise the first entry of TargetFrameworks is
            // used, e.g. "net8.0;net6.0" gives net8.0. A list starting with ";" gives an empty
            // first entry, and the project is dropped below.
            var targetFramework = doc.Descendants("TargetFramework").FirstOrDefault()?.Value?.Trim();
            if (string.IsNullOrEmpty(targetFramework))
            {
                var multi = doc.Descendants("TargetFrameworks").FirstOrDefault()?.Value?.Trim();
                if (!string.IsNullOrEmpty(multi))
                    targetFramework = multi.Split(';')[0].Trim();
            }

            if (string.IsNullOrEmpty(targetFramework))
                return null;

            if (!IsSupportedFramework(targetFramework))
                return null;

            var projectName = Path.GetFileNameWithoutExtension(csprojPath);

            var (url, profileName, envVars, allProfileNames) =
                await ParseLaunchSettingsAsync(csprojPath, ct).ConfigureAwait(false);

            // WorkingDirectory is the scanned root, not the project's own folder, unlike the
            // non-.NET profiles.
            return new ProjectProfile(
                ProjectPath: csprojPath,
                ProjectName: projectName,
                Type: type,
                Language: ProjectLanguage.CSharp,
                TargetFramework: targetFramework,
                SolutionPath: solutionPath,
                LaunchUrl: url,
                LaunchProfile: profileName,
                WorkingDirectory: rootDirectory,
                EnvironmentVariables: envVars,
                AvailableLaunchProfiles: allProfileNames);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            AppLog.Warning($"Failed to parse project '{csprojPath}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reads Properties/launchSettings.json next to the csproj. A missing file, a missing profiles
    /// object or any failure, cancellation included, gives the empty info rather than an exception.
    /// </summary>
    private static async Task<LaunchSettingsInfo> ParseLaunchSettingsAsync(string csprojPath, CancellationToken ct)
    {
        var empty = new LaunchSettingsInfo(
            Url: null, ProfileName: null,
            EnvironmentVariables: new Dictionary<string, string>(),
            AllProfileNames: []);

        var projectDir = Path.GetDirectoryName(csprojPath)!;
        var launchSettingsPath = Path.Combine(projectDir, "Properties", "launchSettings.json");
        if (!File.Exists(launchSettingsPath))
            return empty;

        try
        {
            var json = await File.ReadAllTextAsync(launchSettingsPath, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("profiles", out var profiles))
                return empty;

            var allProfileNames = new List<string>();
            string? url = null;
            string? firstProfileName = null;
            Dictionary<string, string>? envVars = null;

            foreach (var profile in profiles.EnumerateObject())
            {
                // Keeps profiles whose commandName is absent or exactly "Project"
                // (case-sensitive); all others are skipped entirely. Only the first kept profile
                // in file order supplies environment variables and the URL, and later ones add
                // just their names.
                if (!profile.Value.TryGetProperty("commandName", out var cmdName) ||
                    cmdName.GetString() == "Project")
                {
                    allProfileNames.Add(profile.Name);

                    if (firstProfileName == null)
                    {
                        firstProfileName = profile.Name;
                        envVars = [];

                        if (profile.Value.TryGetProperty("environmentVariables", out var profileEnvironment))
                        {
                            foreach (var ev in profileEnvironment.EnumerateObject())
                            {
                                // Null values are skipped; a number or boolean makes GetString
                                // throw, which sends the whole file to the catch and returns the
                                // empty info.
                                var val = ev.Value.GetString();
                                if (val != null) envVars[ev.Name] = val;
                            }
                        }

                        if (profile.Value.TryGetProperty("applicationUrl", out var appUrl))
                        {
                            var urlStr = appUrl.GetString();
                            var semiParts = urlStr?.Split(';', StringSplitOptions.RemoveEmptyEntries);
                            if (semiParts != null && semiParts.Length > 0)
                            {
                                url = semiParts.FirstOrDefault(u => u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                                      ?? semiParts[0];
                            }
                        }
                    }
                }
            }

            // envVars stays null when no profile was kept, so an empty dictionary is substituted.
            return new LaunchSettingsInfo(
                Url: url,
                ProfileName: firstProfileName,
                EnvironmentVariables: envVars ?? [],
                AllProfileNames: allProfileNames);
        }
        catch (Exception ex)
        {
            AppLog.Warning($"Failed to parse launchSettings.json for '{csprojPath}': {ex.Message}");
            return empty;
        }
    }

    private static bool IsSupportedFramework(string targetFramework)
    {
        // Takes the digits between "net" and the dot. For example, "net8.0" gives 8. "netstandard2.0",
        // "netcoreapp3.1" and the dotless .NET Framework monikers such as "net48" fail the match and
        // are rejected.
        var match = Regex.Match(targetFramework, @"^net(\d+)\.", RegexOptions.IgnoreCase);
        if (!match.Success) return false;
        if (!int.TryParse(match.Groups[1].Value, out var major)) return false;
        // For example, "net5.0" gives 5 and is rejected, while "net10.0" gives 10 and
        // "net8.0-windows" gives 8, both accepted.
        return major >= 6;
    }

    /// <summary>
    /// Result of ParseLaunchSettingsAsync, which ParseCsprojAsync deconstructs by position, so the
    /// member order matters.
    /// </summary>
    private sealed record LaunchSettingsInfo(
        string? Url,
        string? ProfileName,
        IReadOnlyDictionary<string, string> EnvironmentVariables,
        IReadOnlyList<string> AllProfileNames);
}
