using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;
using PelriZa.App.Views;
using PelriZa.Application.Logging;
using PelriZa.Application.Runners;
using PelriZa.Application.VoiceInput;
using PelriZa.Application.Workspaces;
using PelriZa.Domain.Runners;
using PelriZa.Infrastructure.Configuration;
using PelriZa.Infrastructure.Persistence;
using PelriZa.Infrastructure.Runners;
using PelriZa.Infrastructure.Terminals;
using PelriZa.Infrastructure.VoiceInput;
using Xunit;

namespace PelriZa.Tests;

public class SettingsTests
{
    /// <summary>The services as App.axaml.cs joins them, over the app-data folder: one program start.</summary>
    private static (SettingsViewModel Vm, WorkspaceService Workspaces, SessionRepository Sessions) Start()
    {
        var shells = new ShellDetectionService();
        var catalog = new RunnerCatalogCompositeService(new RunnerConfigRepository(), shells);
        var sessions = new SessionRepository();
        // The workspace service shares the catalog, the session store and the shell detection with
        // the settings view model. A default-shell change made in settings is therefore visible on
        // it at once.
        var workspaces = new WorkspaceService(catalog, sessions, shells, new WorkspaceFactory(new LayoutGenerator()));
        var models = new WhisperModelManager();
        // The microphone is a WAV-file stub, so the microphone test depends on the
        // PELRIZA_STUB_MIC_WAV variable rather than on real hardware.
        var voice = new VoiceInputService(
            new VoiceInputOrchestrator(new PelriZa.Stubs.Microphone.WavFileMicrophoneCaptureService(), new WhisperTranscriptionService(models), models),
            new TerminalRuntimeService(new ConPtyTerminalHostFactory()), () => null, _ => Task.CompletedTask);
        // The workspace service and the session repository are returned as well, so tests can
        // create a workspace and load the session themselves.
        return (new SettingsViewModel(catalog, shells, workspaces, sessions, models, voice), workspaces, sessions);
    }

    private static async Task<SettingsViewModel> RestartAsync()
    {
        var (vm, _, sessions) = Start();
        await vm.LoadAsync(await sessions.LoadAsync());
        return vm;
    }

    [Fact]
    public async Task Runners_are_edited_duplicated_and_deleted_and_kept_after_restart()
    {
        TestAppData.Reset();
        var vm = await RestartAsync();
        var claude = vm.Runners.Single(r => r.Definition.Id == "claude");

        vm.ToggleEditing(claude);
        Assert.True(claude.IsEditing);
        claude.Name = "Claude";
        claude.Command = "claude-dev";
        // One argument per line. The trailing newline adds no empty argument, as the check after
        // the restart shows.
        claude.ArgsText = "--one\n--two\n";
        // The color goes to the runner being edited, and the matching palette swatch becomes
        // selected.
        vm.SetEditedRunnerColor("#EF4444");
        Assert.True(SettingsViewModel.ColorPalette.Single(s => s.Hex == "#EF4444").IsSelected);
        // The copy is inserted directly after the original. It is named with " (copy)" and carries
        // the edited command.
        vm.DuplicateRunnerCommand.Execute(claude);
        vm.DeleteRunnerCommand.Execute(vm.Runners.Single(r => r.Definition.Id == "aider"));
        // Shell runners are not editable, so toggling leaves them out of edit mode.
        foreach (var shell in vm.Runners.Where(r => r.Definition.Type == RunnerType.System))
        {
            vm.ToggleEditing(shell);
            Assert.False(shell.IsEditing || shell.IsEditable);
        }
        await vm.PendingSave;

        var after = (await RestartAsync()).Runners.ToList();
        var index = after.FindIndex(r => r.Definition.Id == "claude");
        Assert.Equal(("Claude", "claude-dev", "#EF4444"), (after[index].Name, after[index].Command, after[index].Color));
        Assert.Equal(["--one", "--two"], after[index].ToDefinition().Args);
        // The copy follows the original in the restored list.
        Assert.Equal(("Claude (copy)", "claude-dev"), (after[index + 1].Name, after[index + 1].Command));
        Assert.DoesNotContain(after, r => r.Definition.Id == "aider");
    }

    [Fact]
    public async Task Catalog_never_stores_detected_shells_and_reset_restores_defaults()
    {
        TestAppData.Reset();
        // A System-type runner passed in to be saved.
        var shell = new RunnerDefinition("shell-test", "Test shell", "/bin/sh", [], null, null, RunnerType.System);
        var catalog = new RunnerCatalogCompositeService(new RunnerConfigRepository(), new ShellDetectionService());
        var defaults = await catalog.GetAllAsync();

        // Only the renamed default is stored. The shell is dropped on save.
        await catalog.SaveAllAsync([shell, defaults[0] with { Name = "Renamed" }]);
        var stored = await new RunnerConfigRepository().GetAllAsync();
        Assert.Equal(["Renamed"], stored.Select(r => r.Name));

        var reset = await catalog.ResetToDefaultsAsync();
        Assert.Equal(defaults.Select(r => r.Name), reset.Select(r => r.Name));
        // The rewritten file holds every default except the System-type shells.
        Assert.Equal(defaults.Count(r => r.Type != RunnerType.System), (await new RunnerConfigRepository().GetAllAsync()).Count);
    }

    [AvaloniaFact]
    public async Task Theme_font_size_default_shell_and_debug_logging_apply_at_once_and_survive_restart()
    {
        TestAppData.Reset();
        var (vm, workspaces, sessions) = Start();
        // A workspace exists before settings load. After the restart it must still be the single
        // workspace.
        await workspaces.CreateAsync(new CreateWorkspaceRequest("W", TestAppData.NewFolder(), [new("claude", 1)], new Dictionary<string, string>(), null));
        await vm.LoadAsync(await sessions.LoadAsync());
        var pushed = 0;
        // The handler receives the new font size, so pushed shows whether the change was forwarded
        // at once.
        vm.FontSizeChanged += (_, size) => pushed = size;

        vm.ThemePreference = "Light";
        vm.TerminalFontSize = 18;
        vm.DefaultShellId = "shell-zsh";
        vm.EnableDebugLogging = true;
        vm.AutoDownloadUpdates = false;
        // The theme is applied to the running application immediately, not only after a save.
        Assert.Equal(ThemeVariant.Light, Avalonia.Application.Current!.RequestedThemeVariant);
        Assert.Equal(18, pushed);
        Assert.Equal("shell-zsh", workspaces.DefaultShellId);
        Assert.True(AppLog.IsDebugEnabled);
        await vm.PendingSave;

        // Debug logging and the theme are process-wide, so both are reset first. The values seen
        // after the restart must then come from storage.
        AppLog.SetDebugLogging(false);
        Avalonia.Application.Current.RequestedThemeVariant = ThemeVariant.Default;
        var (again, workspacesAgain, sessionsAgain) = Start();
        await again.LoadAsync(await sessionsAgain.LoadAsync());
        Assert.Equal(("Light", 18, "shell-zsh", true, false),
            (again.ThemePreference, again.TerminalFontSize, again.DefaultShellId, again.EnableDebugLogging, again.AutoDownloadUpdates));
        Assert.Equal(ThemeVariant.Light, Avalonia.Application.Current.RequestedThemeVariant);
        Assert.Equal("shell-zsh", workspacesAgain.DefaultShellId);
        Assert.True(AppLog.IsDebugEnabled);
        Assert.Single(await workspacesAgain.GetAllAsync());
        // Debug logging is turned off again so later tests do not run with it enabled.
        AppLog.SetDebugLogging(false);
    }

    [Fact]
    public async Task Voice_language_microphone_and_text_outputs_survive_restart_and_the_microphone_test_reports_what_it_heard()
    {
        TestAppData.Reset();
        var (vm, workspaces, sessions) = Start();
        await workspaces.CreateAsync(new CreateWorkspaceRequest("W", TestAppData.NewFolder(), [new("claude", 1)], new Dictionary<string, string>(), null));
        await vm.LoadAsync(await sessions.LoadAsync());

        vm.VoiceLanguage = "de";
        // The stub offers exactly one device.
        vm.MicrophoneDeviceName = Assert.Single(vm.MicrophoneDevices);
        vm.SendToActivePanel = false;
        vm.CopyToClipboard = true;
        // Without the variable the stub has no recording, and the test reports that no microphone
        // is present.
        Environment.SetEnvironmentVariable("PELRIZA_STUB_MIC_WAV", null);
        await vm.TestMicrophoneCommand.ExecuteAsync(null);
        Assert.StartsWith("Microphone test failed: No microphone", vm.MicrophoneTestResult);
        VoiceTests.UseSpokenWav();
        await vm.TestMicrophoneCommand.ExecuteAsync(null);
        // The result shows a duration of two to three seconds, with either decimal separator, and
        // a peak level above zero.
        Assert.Matches(@"^Recorded [23][.,][0-9] s, peak level [1-9]", vm.MicrophoneTestResult);
        await vm.PendingSave;

        var again = await RestartAsync();
        Assert.Equal(("de", vm.MicrophoneDeviceName, false, true),
            (again.VoiceLanguage, again.MicrophoneDeviceName, again.SendToActivePanel, again.CopyToClipboard));
    }

    [AvaloniaFact]
    public async Task Browse_for_a_tool_path_fills_its_box()
    {
        TestAppData.Reset();
        var picked = Path.Combine(TestAppData.NewFolder(), "ffmpeg");
        File.WriteAllText(picked, "");
        // The window asks the locator for a storage-provider factory; its registry is public at run
        // time but left out of Avalonia's reference assemblies.
        dynamic locator = typeof(Avalonia.AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        locator.Bind<IStorageProviderFactory>().ToConstant((IStorageProviderFactory)new PickerFactory(picked));
        var vm = await RestartAsync();
        // With the theme the view realises every template (runner cards and editors, model rows).
        Avalonia.Application.Current!.Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        var view = new SettingsView { DataContext = vm };
        // The window holds the main view model, as MainWindow does.
        var window = new Window { DataContext = new object(), Content = view };
        window.Show();

        var box = view.FindControl<TextBox>("FFmpegBox")!;
        // The browse button is the only Button in the DockPanel that holds the box.
        var browse = ((DockPanel)box.Parent!).Children.OfType<Button>().Single();
        browse.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Runs the queued dispatcher work so the asynchronous picker result reaches the box before
        // the checks.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal(picked, box.Text);
        // The box is bound to FFmpegPath, so the picked file lands in the view model too.
        Assert.Equal(picked, vm.FFmpegPath);
        window.Close();
    }

    /// <summary>A file picker that answers with one chosen file, in place of the system dialog headless tests lack.</summary>
    private sealed class PickerFactory(string path) : IStorageProviderFactory
    {
        /// <summary>
        /// Every provider it creates answers with the same file.
        /// </summary>
        public IStorageProvider CreateProvider(TopLevel topLevel) => Picked.Create<IStorageProvider>(path);
    }

    /// <summary>Avalonia's storage interfaces are not implementable in code, so a proxy answers the two calls made.</summary>
    public class Picked : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy builds the instance itself without arguments, so the path is set right
        /// after creation.
        /// </summary>
        private string _path = "";

        public static T Create<T>(string path) where T : class
        {
            // DispatchProxy's factory returns an object that implements T and is also a Picked,
            // which is why the double cast is valid.
            var proxy = Create<T, Picked>();
            ((Picked)(object)proxy)._path = path;
            return proxy;
        }

        /// <summary>
        /// The picker returns a one-item list holding a proxied file. "get_Path" is the getter of
        /// that file's Path property. Any other call throws with the method's name, so an
        /// unexpected call shows up in the failure.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile>(_path)]),
            "get_Path" => new Uri(_path),
            _ => throw new NotSupportedException(method.Name)
        };
    }
}
