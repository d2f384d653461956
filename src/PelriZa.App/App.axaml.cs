/*
 * Builds the whole object graph by hand once the framework is ready, but only under the classic
 * desktop lifetime. Repositories, terminal runtime, auth, update, git, project and voice-input
 * services are created in dependency order and passed to a single MainWindowViewModel that becomes
 * the main window's DataContext. Several instances are shared: runtimeService feeds both the view
 * model and voice input, and sessionRepo serves workspaces, restore and the view model. Closing
 * the window starts an async shutdown that cancels the first close, then closes the window again
 * when done.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PelriZa.Infrastructure.Auth;
using PelriZa.Infrastructure.Configuration;
using PelriZa.Infrastructure.Persistence;
using PelriZa.Infrastructure.Runners;
using PelriZa.Infrastructure.Terminals;
using PelriZa.Infrastructure.Updates;
using PelriZa.Application.Runners;
using PelriZa.Application.Sessions;
using PelriZa.Application.Workspaces;
using PelriZa.Application.Logging;
using PelriZa.App.Services;
using PelriZa.App.ViewModels;
using PelriZa.App.Views;
using AppGit = PelriZa.Infrastructure.Git;
using PelriZa.Application.Git;
using PelriZa.Application.Projects;
using PelriZa.Infrastructure.Projects;
using PelriZa.Infrastructure.VoiceInput;
using PelriZa.Application.VoiceInput;
using System;
using System.Threading.Tasks;

namespace PelriZa.App;

public partial class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Only defers to the base class; every service is wired in OnFrameworkInitializationCompleted
    /// instead.
    /// </summary>
    public override void RegisterServices()
    {
        base.RegisterServices();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime, no services or window are created and only the base call at
        // the end runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Infrastructure (concrete implementations)
            var configRepo = new RunnerConfigRepository();
            var shellDetection = new ShellDetectionService();

            // Application services (business logic)
            var runnerCatalog = new RunnerCatalogCompositeService(configRepo, shellDetection);
            var sessionRepo = new SessionRepository();
            var recentPathsRepo = new RecentPathsRepository();
            var presetRepo = new WorkspacePresetRepository();
            var layoutGenerator = new LayoutGenerator();
            var workspaceFactory = new WorkspaceFactory(layoutGenerator);
            // The same runnerCatalog, sessionRepo and shellDetection instances are passed here and
            // to the view model, so both see one shared state.
            var workspaceService = new WorkspaceService(runnerCatalog, sessionRepo, shellDetection, workspaceFactory);
            var sessionRestore = new SessionRestoreService(sessionRepo);

            // PTYホストを ConPTY実装へ接続
            var terminalHostFactory = new ConPtyTerminalHostFactory();
            // The voice input service below gets this same runtime, so transcribed text reaches
            // the terminals the view model manages.
            var runtimeService = new TerminalRuntimeService(terminalHostFactory);

            // OAuth + token store
            var tokenStore = TokenStoreFactory.Create();
            var authService = new OAuthService(tokenStore);

            // Auto-update
            var updateService = new VelopackUpdateService();

            // Project detection
            var projectDetection = new ProjectDetectionService();
            var appRunner = new AppRunnerService();

            // Git
            var gitService = new AppGit.GitService();

            // Agent active detection
            var agentMonitor = new AgentMonitorService();

            // Voice input (Whisper → ConPTY)
            MainWindow? mainWindowRef = null;
            // mainWindowRef stays null until the window is built further down; the clipboard
            // lambda reads it only when called, so earlier calls write nothing.
            var whisperManager = new WhisperModelManager();
            // NAudio's capture needs the Windows wave-in API; elsewhere the stand-in plays a WAV file.
            IMicrophoneCaptureService micCapture = OperatingSystem.IsWindows()
                ? new MicrophoneCaptureService()
                : new PelriZa.Stubs.Microphone.WavFileMicrophoneCaptureService();
            var whisperTranscriber = new WhisperTranscriptionService(whisperManager);
            var voiceInputEngine = new VoiceInputOrchestrator(micCapture, whisperTranscriber, whisperManager);
            // The clipboard belongs to the window, so the write is marshalled onto the UI thread;
            // a null window or clipboard drops the text silently.
            Func<string, Task> clipboardWriter = async (text) =>
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var clipboard = mainWindowRef?.Clipboard;
                    if (clipboard != null)
                        await clipboard.SetTextAsync(text);
                });
            };
            // The active panel lookup is passed as a delegate, so the target panel is resolved at
            // each use, not now.
            var voiceInputService = new VoiceInputService(voiceInputEngine, runtimeService, TerminalPanelView.GetActivePanelId, clipboardWriter);

            // Main window
            var mainVm = new MainWindowViewModel(workspaceService, sessionRepo, sessionRestore, runtimeService, runnerCatalog, shellDetection, recentPathsRepo, presetRepo, authService, updateService, projectDetection, appRunner, gitService, agentMonitor, voiceInputService, whisperManager);
            var mainWindow = new MainWindow
            {
                DataContext = mainVm,
            };
            mainWindowRef = mainWindow;

            desktop.MainWindow = mainWindow;

            // Graceful shutdown: stop voice input and running apps, then dispose services. The
            // first close is held until these steps have finished, then the window closes again.
            var shutdownStarted = false;
            // The handler is async void and the window does not wait for it, so e.Cancel must be
            // set before the first await.
            mainWindow.Closing += async (_, e) =>
            {
                // The second Close call below re-enters here; returning without cancelling lets
                // that close go through.
                if (shutdownStarted)
                    return;
                shutdownStarted = true;
                e.Cancel = true;
                try
                {
                    // Voice input is released first, then running apps are stopped, then the view
                    // model shuts down, each step awaited before the next.
                    await voiceInputService.DisposeAsync();
                    await appRunner.StopAllAsync();
                    await mainVm.OnShutdownAsync();
                }
                catch (Exception ex)
                {
                    // A failed step is logged and the remaining steps are skipped, yet the
                    // disposals and the final close still run.
                    AppLog.Error(ex, "Shutdown failed");
                }
                finally
                {
                    agentMonitor.Dispose();
                    authService.Dispose();
                    sessionRepo.Dispose();
                }
                // Raises Closing again, which now passes straight through because shutdownStarted
                // is true.
                mainWindow.Close();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
