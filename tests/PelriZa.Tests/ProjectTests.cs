/*
 * Checks project detection and the build step. Each test writes a small folder tree of marker
 * files, runs ProjectDetectionService over it, and compares the projects found. The first test
 * covers language, type, run command, target framework and launch settings for many kinds of
 * project. The second shows a solution file replacing the folder scan. The third drives
 * AppRunnerService.BuildAsync with a project that has no build step and with a custom command that
 * fails.
 */
using PelriZa.Application.Projects;
using PelriZa.Domain.Projects;
using PelriZa.Infrastructure.Projects;
using Xunit;
using L = PelriZa.Domain.Projects.ProjectLanguage;
using T = PelriZa.Domain.Projects.ProjectType;

namespace PelriZa.Tests;

public class ProjectTests
{
    /// <summary>
    /// Creates every entry of the map under a new test folder and returns that folder's root.
    /// Parent directories are created first because keys such as
    /// "api/Properties/launchSettings.json" nest several levels deep.
    /// </summary>
    private static string Write(Dictionary<string, string> files)
    {
        var root = TestAppData.NewFolder();
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return root;
    }

    /// <summary>
    /// A project on the Web SDK targeting net8.0. The first test uses it as the expected C# web
    /// app, and the solution test uses it as a web project the solution does not list.
    /// </summary>
    private const string WebCsproj = """<Project Sdk="Microsoft.NET.Sdk.Web"><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup></Project>""";

    [Fact]
    public async Task Detection_finds_each_language_by_its_marker_files()
    {
        // Some folders here have no entry in expected: node_modules, docs, old (netstandard2.0)
        // and legacy (net472). The name check below fails if any of them yields a project. The api
        // folder holds both a package.json and Api.csproj, yet only one C# project named "Api" is
        // expected.
        var root = Write(new()
        {
            ["rust/Cargo.toml"] = "", ["go/go.mod"] = "module x",
            ["web/package.json"] = """{ "scripts": { "start": "node s.js" } }""",
            ["cli/package.json"] = """{ "main": "cli.js" }""", ["cli/cli.js"] = "",
            ["maven/pom.xml"] = "", ["gradle/build.gradle.kts"] = "",
            ["plain/Main.java"] = "", ["plain/Util.java"] = "",
            ["flask/app.py"] = "from flask import Flask", ["script/tool.py"] = "", ["django/manage.py"] = "",
            ["php/index.php"] = "", ["site/index.html"] = "",
            ["api/Api.csproj"] = WebCsproj, ["api/package.json"] = "{}",
            ["api/Properties/launchSettings.json"] = """
                { "profiles": { "IIS": { "commandName": "IISExpress" },
                  "Api": { "commandName": "Project", "applicationUrl": "http://localhost:5001;https://localhost:7001" },
                  "Other": {} } }
                """,
            ["lib/Lib.csproj"] = """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFrameworks>net6.0;net48</TargetFrameworks></PropertyGroup></Project>""",
            ["old/Old.csproj"] = """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>netstandard2.0</TargetFramework></PropertyGroup></Project>""",
            ["legacy/Legacy.csproj"] = """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net472</TargetFramework></PropertyGroup></Project>""",
            ["node_modules/package.json"] = "{}", ["docs/readme.txt"] = "",
        });
        // Keyed by project name. Each value holds the language, the type and the default run
        // command. The C# and HTML entries expect no run command. The PHP command contains a
        // chosen port, so it is compared as null here and checked on its own further down.
        var expected = new Dictionary<string, (L, T, string?)>
        {
            ["rust"] = (L.Rust, T.ConsoleApp, "cargo run"), ["go"] = (L.Go, T.ConsoleApp, "go run ."),
            ["web"] = (L.NodeJs, T.WebApp, "npm start"), ["cli"] = (L.NodeJs, T.ConsoleApp, "node cli.js"),
            ["maven"] = (L.Java, T.ConsoleApp, "mvn spring-boot:run"), ["gradle"] = (L.Java, T.ConsoleApp, "gradle run"),
            ["plain"] = (L.Java, T.ConsoleApp, "java Main.java"), ["flask"] = (L.Python, T.WebApp, "python app.py"),
            ["script"] = (L.Python, T.ConsoleApp, "python tool.py"), ["django"] = (L.Python, T.WebApp, "python manage.py runserver"),
            ["php"] = (L.Php, T.WebApp, null), ["site"] = (L.Html, T.WebApp, null),
            ["Api"] = (L.CSharp, T.WebApp, null), ["Lib"] = (L.CSharp, T.Library, null),
        };

        var found = await new ProjectDetectionService().DetectAllAsync(root);

        // Sorting both sides ignores the order of detection, but an extra or missing project still
        // fails.
        Assert.Equal(expected.Keys.Order(), found.Select(p => p.ProjectName).Order());
        foreach (var p in found)
            Assert.Equal((p.ProjectName, expected[p.ProjectName]), (p.ProjectName, (p.Language, p.Type, p.Language == L.Php ? null : p.DefaultRunCommand)));
        // Sorting the types must leave the list unchanged, so the detector returns projects
        // already in ascending ProjectType order.
        Assert.Equal(found.Select(p => p.Type).Order(), found.Select(p => p.Type)); // web projects first

        var php = found.Single(p => p.Language == L.Php);
        Assert.Equal("php -S " + php.LaunchUrl![7..], php.DefaultRunCommand);
        Assert.InRange(new Uri(php.LaunchUrl).Port, 8000, 8999);
        var api = found.Single(p => p.ProjectName == "Api");
        // Api is the profile whose commandName is "Project". Its launch URL is the https entry
        // from the semicolon-separated list. The IISExpress profile is left out of the available
        // profiles, while "Other" is kept even though it is empty.
        Assert.Equal(("net8.0", "https://localhost:7001", "Api", "Api,Other"),
            (api.TargetFramework, api.LaunchUrl, api.LaunchProfile, string.Join(",", api.AvailableLaunchProfiles)));
        // With several frameworks in TargetFrameworks ("net6.0;net48"), the first one listed is
        // reported.
        Assert.Equal("net6.0", found.Single(p => p.ProjectName == "Lib").TargetFramework);
    }

    [Fact]
    public async Task A_solution_lists_the_dotnet_projects_instead_of_the_folder_scan()
    {
        // The solution lists App, which exists on disk; Gone, whose project file does not exist;
        // and Items, whose path is no project file. Side.csproj lies in the folder but is not
        // listed. Only App is expected, so the unlisted, the missing and the non-project entries
        // are all dropped.
        var root = Write(new()
        {
            ["App.sln"] = """
                Project("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}") = "App", "src\App\App.csproj", "{1}"
                Project("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}") = "Gone", "gone\Gone.csproj", "{2}"
                Project("{2150E333-8FDC-42A3-9474-1A3956D46DE8}") = "Items", "Items", "{3}"
                """,
            ["src/App/App.csproj"] = """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>""",
            ["side/Side.csproj"] = WebCsproj,
        });

        var app = Assert.Single(await new ProjectDetectionService().DetectAllAsync(root));

        // OutputType Exe makes a console app. The working directory is the folder holding the
        // .sln, not src/App.
        Assert.Equal(("App", T.ConsoleApp, Path.Combine(root, "App.sln"), root), (app.ProjectName, app.Type, app.SolutionPath, app.WorkingDirectory));
    }

    [Fact]
    public async Task Build_skips_a_project_without_a_build_step_and_fails_on_a_nonzero_exit()
    {
        var dir = Write(new() { ["tool.py"] = "" });
        // A lone empty .py file is detected as one Python project, which has no build step of its
        // own.
        var profile = Assert.Single(await new ProjectDetectionService().DetectAllAsync(dir));
        var runner = new AppRunnerService();
        var output = new List<string>();

        await runner.BuildAsync("ws", profile, RunConfiguration.Default, output.Add);
        // When no build is needed, the only output is this one marker line.
        Assert.Equal(["[No build step]"], output);

        // The custom command overrides the detected build. It writes "bad" to stderr and exits
        // with code 3, and it needs node on PATH.
        var failing = RunConfiguration.Default with { CustomBuildCommand = "node -e \"console.error('bad'); process.exit(3)\"" };
        // The callback locks the list so that lines delivered from other threads cannot corrupt
        // it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.BuildAsync("ws", profile, failing, l => { lock (output) output.Add(l); }));
        Assert.Contains("[ERR] bad", output);
        // Stderr lines carry an "[ERR] " prefix. The exit-code message is the last line written
        // before the exception is thrown.
        Assert.Equal("[ERR] Build failed with exit code 3.", output[^1]);
    }
}
