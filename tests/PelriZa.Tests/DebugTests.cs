/*
 * Exercises the Debug sidebar: project detection per workspace, building and running through
 * AppRunnerService, console output, URL detection, opening the browser and saved choices.
 * OpenAsync resets app data and saves a one-workspace session unless told not to. It then builds a
 * DebugViewModel over a live workspace collection kept in _lastWorkspaces and waits for detection
 * to end. The writer helpers create real project folders on disk: a Node server on a free port, or
 * a Python app next to a .NET project that does not compile. The view model and the direct calls
 * share _runner, so tests can check IsRunning and start runs themselves.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PelriZa.App.ViewModels;
using PelriZa.App.Views;
using PelriZa.Application.Projects;
using PelriZa.Domain.Projects;
using PelriZa.Domain.Workspaces;
using PelriZa.Infrastructure.Persistence;
using PelriZa.Infrastructure.Projects;
using Xunit;

namespace PelriZa.Tests;

public class DebugTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test has its own runner.
    /// </summary>
    private readonly AppRunnerService _runner = new();

    [AvaloniaFact]
    public async Task WebApp_RunStreamsOutput_FindsUrl_OpensIt_StopEndsIt()
    {
        var (vm, item) = await OpenAsync(WriteNodeWebApp(out var port));
        // The fake opener must be on PATH before OpenInBrowserCommand runs.
        var opened = FakeOpener();
        Assert.Equal(ProjectType.WebApp, item.SelectedProject!.Type);
        // No URL has been seen before the run, so the browser cannot be opened yet.
        Assert.False(item.CanOpenBrowser);

        // The run keeps going while the server lives, so its task is not awaited; the test waits
        // for the URL instead.
        _ = item.RunCommand.ExecuteAsync(null);
        await Until(() => item.CanOpenBrowser);
        Assert.True(vm.HasAnyRunningApp);
        Assert.Contains(item.ConsoleLines, l => l.Text == "hello from node");
        Assert.Equal($"http://localhost:{port}", item.ListeningUrl);
        // A real request shows the started server answers.
        Assert.Equal("ok", await new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/"));

        item.OpenInBrowserCommand.Execute(null);
        // The fake xdg-open writes its argument to the file, which must match the listening URL.
        await Until(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == item.ListeningUrl);

        await item.StopCommand.ExecuteAsync(null);
        await Until(() => item.Status == ProjectStatus.Stopped);
        Assert.False(vm.HasAnyRunningApp);
        Assert.False(_runner.IsRunning(item.WorkspaceId));
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task TwoProjects_OfferPicker_DotNetOptions_FailingBuildShowsErrors()
    {
        // Both projects are detected. The Python one comes first and is selected, and it has no
        // build step.
        var (vm, item) = await OpenAsync(WriteTwoProjects());
        Assert.True(item.HasMultipleProjects);
        Assert.Equal(ProjectLanguage.Python, item.SelectedProject!.Language);
        Assert.False(item.ShowBuildScope);
        Assert.False(item.HasBuildStep);

        // Selecting the C# project brings up the build scope, the build step and launch profiles.
        item.SelectedProject = item.DetectedProjects.Single(p => p.Language == ProjectLanguage.CSharp);
        Assert.True(item.ShowBuildScope && item.HasBuildStep && item.ShowLaunchProfiles);
        // The folder holds no solution file.
        Assert.False(item.CanBuildSolution);
        // Only the two profiles with commandName Project are offered, in file order, and the
        // IISExpress one is left out. The first of them is selected.
        Assert.Equal(["Cli", "Cli-Alt"], item.AvailableLaunchProfiles);
        Assert.Equal("Cli", item.SelectedLaunchProfile);

        // Program.cs assigns a string to an int, so the build fails with CS0029 and the console
        // ends with an error line.
        await item.BuildCommand.ExecuteAsync(null);
        Assert.Equal(ProjectStatus.Failed, item.Status);
        Assert.Equal("Failed", item.StatusText);
        Assert.Contains(item.ConsoleLines, l => l.Text.Contains("error CS0029"));
        Assert.Contains(item.ConsoleLines, l => l.Type == ConsoleLineType.Error && l.Text.Contains("Build failed"));
        // A failed build still leaves Run available.
        Assert.True(item.CanRun);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task CustomEnvAndRunCommand_TakeEffect_ChoicesSurviveRestart()
    {
        var dir = WriteTwoProjects();
        // The console project compiles here, and its profile sets the variable too.
        File.WriteAllText(Path.Combine(dir, "Cli", "Program.cs"), "System.Console.WriteLine(\"cli \" + System.Environment.GetEnvironmentVariable(\"GREETING\"));\n");
        File.WriteAllText(Path.Combine(dir, "Cli", "Properties", "launchSettings.json"), """
            { "profiles": { "Cli": { "commandName": "Project" },
                            "Cli-Alt": { "commandName": "Project", "environmentVariables": { "GREETING": "profile" } } } }
            """);
        var (vm, item) = await OpenAsync(dir);
        // Spaces around the equals sign are trimmed, as the "GREETING=hello debug" check below
        // shows. The line without an equals sign sets nothing.
        item.CustomEnvVarsText = "GREETING = hello debug\nnot a variable";
        item.UseCustomRunCommand = true;
        // env prints the whole environment, which is how the custom variable is seen.
        item.CustomRunCommand = "env";
        // Started from a high-priority UI job, as a click in the window starts it: its awaits resume
        // ahead of queued output. The job stays busy while env runs, so the lines and the exit both wait.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var run = item.RunCommand.ExecuteAsync(null);
            Thread.Sleep(1000);
            return run;
        }, DispatcherPriority.Send);
        // A quick exit's output is all in, and shown, before the exit is reported.
        await Until(() => item.ConsoleLines.Any(l => l.Text == "Process exited."));
        Assert.Contains(item.ConsoleLines, l => l.Text == "GREETING=hello debug");
        // The exit message must be the very last console line.
        Assert.Equal("Process exited.", item.ConsoleLines[^1].Text);

        item.SelectedProject = item.DetectedProjects.Single(p => p.ProjectName == "Cli");
        item.BuildConfiguration = BuildConfiguration.Release;
        item.SelectedLaunchProfile = "Cli-Alt";
        item.UseCustomRunCommand = false;
        // Awaited this time, so the console app has finished before its line is checked.
        await item.RunCommand.ExecuteAsync(null);
        // Cli-Alt sets GREETING to "profile", yet the output reads "hello debug", so the custom
        // variables win over the profile's.
        Assert.Contains(item.ConsoleLines, l => l.Text == "cli hello debug");
        var repo = new SessionRepository();
        // Choices are saved in the background; the saved session is polled until this folder's
        // entry has the new profile.
        await Until(() => repo.LoadAsync().Result?.DebugConfigs?.GetValueOrDefault(dir)?.SelectedLaunchProfile == "Cli-Alt");
        vm.Dispose();

        // resetSession false keeps the saved session, so the new view model restores the project,
        // configuration and profile from it.
        var (_, restored) = await OpenAsync(dir, resetSession: false);
        Assert.Equal("Cli", restored.SelectedProject!.ProjectName);
        Assert.Equal(BuildConfiguration.Release, restored.BuildConfiguration);
        Assert.Equal("Cli-Alt", restored.SelectedLaunchProfile);
    }

    [AvaloniaFact]
    public async Task Java_UnstartableCommandFails_PortLineGivesUrl_SecondRunReplacesFirst()
    {
        // A bare pom.xml is enough for detection to give the project used below.
        var dir = TestAppData.NewFolder();
        File.WriteAllText(Path.Combine(dir, "pom.xml"), "<project/>");
        var (vm, item) = await OpenAsync(dir);
        item.UseCustomRunCommand = true;
        item.CustomRunCommand = "no-such-program-here";
        // A command that cannot start fails the run and leaves nothing running for the workspace.
        await item.RunCommand.ExecuteAsync(null);
        Assert.Equal(ProjectStatus.Failed, item.Status);
        Assert.False(_runner.IsRunning(item.WorkspaceId));

        // The Tomcat-style port line alone gives a localhost URL on port 8080.
        item.CustomRunCommand = "echo Tomcat started on port(s): 8080 (http)";
        await item.RunCommand.ExecuteAsync(null);
        await Until(() => item.ListeningUrl == "http://localhost:8080");

        // A second run for the same workspace stops the first and stays stoppable itself.
        var sleep = RunConfiguration.Default with { CustomRunCommand = "sleep 30" };
        // Both runs start without being awaited. The first task must finish within 10 seconds,
        // since the second replaces it, while the second keeps running.
        var first = _runner.RunAsync(item.WorkspaceId, item.SelectedProject!, sleep, _ => { }, _ => { });
        var second = _runner.RunAsync(item.WorkspaceId, item.SelectedProject!, sleep, _ => { }, _ => { });
        await first.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(_runner.IsRunning(item.WorkspaceId));
        await _runner.StopAsync(item.WorkspaceId);
        // Only StopAsync ends the second run, and its task then completes.
        await second.WaitAsync(TimeSpan.FromSeconds(10));
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Items_FollowWorkspaces_RemovedWorkspaceStopsItsApp()
    {
        var (vm, first) = await OpenAsync(WriteNodeWebApp(out _));
        // The same collection feeds the view model, so inserts, moves and removals here flow to
        // WorkspaceItems.
        var workspaces = _lastWorkspaces!;
        var second = Host(TestAppData.NewFolder());
        workspaces.Insert(0, second);
        // Items follow the collection order: the inserted workspace comes first.
        Assert.Equal([second, first.Workspace], vm.WorkspaceItems.Select(i => i.Workspace));
        workspaces.Move(0, 1);
        Assert.Equal([first.Workspace, second], vm.WorkspaceItems.Select(i => i.Workspace));

        vm.SelectedItem = first;
        vm.SelectedItem = vm.WorkspaceItems[1];
        // Selecting another item clears the first one's IsSelected.
        Assert.False(first.IsSelected);
        vm.SelectedItem = first;
        _ = first.RunCommand.ExecuteAsync(null);
        await Until(() => vm.HasAnyRunningApp);

        // Removing a workspace whose app runs clears the selection, stops its app and drops its
        // item.
        workspaces.Remove(first.Workspace);
        Assert.Null(vm.SelectedItem);
        Assert.False(_runner.IsRunning(first.WorkspaceId));
        Assert.False(vm.HasAnyRunningApp);
        Assert.Single(vm.WorkspaceItems);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task View_SwitchingWorkspaces_KeepsEachOnesChoices()
    {
        var (vm, a) = await OpenAsync(WriteTwoProjects());
        // A second folder with the same layout; its selection stays on the first detected project,
        // "web".
        _lastWorkspaces!.Add(Host(WriteTwoProjects()));
        var b = vm.WorkspaceItems[1];
        await Until(() => !b.IsDetecting);
        // With the view bound, each change of the selected item rebinds the view's controls. The
        // assertions check that this leaves every item's choices as they were.
        var window = new Window { Content = new DebugView { DataContext = vm } };
        window.Show();
        a.SelectedProject = a.DetectedProjects.Single(p => p.ProjectName == "Cli");
        a.SelectedLaunchProfile = "Cli-Alt";

        foreach (var item in new[] { a, b, a, b })
        {
            vm.SelectedItem = item;
            // Lets bindings settle between switches, as separate clicks in the window would.
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(("Cli", "Cli-Alt"), (a.SelectedProject!.ProjectName, a.SelectedLaunchProfile));
        Assert.Equal("web", b.SelectedProject!.ProjectName);
        window.Close();
        vm.Dispose();
    }

    /// <summary>
    /// The collection from the latest OpenAsync, kept so tests can change the workspace list
    /// afterwards.
    /// </summary>
    private ObservableCollection<WorkspaceHostViewModel>? _lastWorkspaces;

    /// <summary>
    /// Leaves the session untouched when resetSession is false, which is how a restart reads
    /// earlier choices.
    /// </summary>
    private async Task<(DebugViewModel, WorkspaceDebugItemViewModel)> OpenAsync(string dir, bool resetSession = true)
    {
        var host = Host(dir);
        if (resetSession)
        {
            TestAppData.Reset();
            // Starts from a session holding only this workspace's id and definition.
            await new SessionRepository().SaveAsync(new WorkspaceSession(1, host.Id, [host.Id], [host.Definition], null));
        }
        _lastWorkspaces = [host];
        var vm = new DebugViewModel(new ProjectDetectionService(), _runner, _lastWorkspaces, new SessionRepository());
        var item = vm.WorkspaceItems.Single();
        await Until(() => !item.IsDetecting);
        return (vm, item);
    }

    /// <summary>
    /// The id is "ws-" plus the folder name, so a folder named "abc" gives "ws-abc" and each
    /// temporary folder gives a distinct id. The panel dictionary is empty.
    /// </summary>
    private static WorkspaceHostViewModel Host(string dir) => new(
        new WorkspaceDefinition("ws-" + Path.GetFileName(dir), "WS", dir, new Dictionary<string, string>(), [],
            new LeafLayoutNode("p1"), null, 1),
        new Dictionary<string, TerminalPanelViewModel>());

    /// <summary>
    /// Polls every 50 ms and fails with "timed out" once checked past the deadline. The default of
    /// 60 seconds leaves time for real builds and runs.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 60)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    private static string WriteNodeWebApp(out int port)
    {
        // Port 0 lets the system pick a free port, and the listener is stopped again so node can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dir = TestAppData.NewFolder();
        File.WriteAllText(Path.Combine(dir, "package.json"), "{}");
        // The $$ raw string makes {{port}} the interpolation, so the JavaScript's own braces stay
        // literal.
        File.WriteAllText(Path.Combine(dir, "server.js"), $$"""
            console.log('hello from node');
            require('http').createServer((q, r) => r.end('ok'))
              .listen({{port}}, '127.0.0.1', () => console.log('listening on http://127.0.0.1:{{port}}'));
            """);
        return dir;
    }

    /// <summary>A flask-named Python app (listed first) and a .NET console project that does not compile.</summary>
    private static string WriteTwoProjects()
    {
        var dir = TestAppData.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "web"));
        File.WriteAllText(Path.Combine(dir, "web", "app.py"), "# flask\nprint('web')\n");
        // Creates Cli/Properties in one call and keeps the path of its parent, the project folder.
        var cli = Directory.CreateDirectory(Path.Combine(dir, "Cli", "Properties")).Parent!.FullName;
        File.WriteAllText(Path.Combine(cli, "Cli.csproj"), """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup>
            </Project>
            """);
        File.WriteAllText(Path.Combine(cli, "Program.cs"), "int x = \"not a number\";\n");
        // The IISExpress profile sits between the two Project profiles so the filtering is
        // visible.
        File.WriteAllText(Path.Combine(cli, "Properties", "launchSettings.json"), """
            { "profiles": { "Cli": { "commandName": "Project" }, "IIS": { "commandName": "IISExpress" },
                            "Cli-Alt": { "commandName": "Project" } } }
            """);
        return dir;
    }

    /// <summary>Puts an xdg-open first on PATH that writes the address it was given to a file.</summary>
    private static string FakeOpener()
    {
        var bin = TestAppData.NewFolder();
        var opened = Path.Combine(bin, "opened.txt");
        var script = Path.Combine(bin, "xdg-open");
        // The script writes its first argument, the address, into opened.txt.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // PATH is changed for the rest of the process, with the fake folder placed ahead of the
        // rest.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        return opened;
    }
}
