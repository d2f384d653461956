/*
 * Starts the application's real composition in the headless test host and drives start-up:
 * loading, the sign-in check, login, the sidebar buttons, settings and the update check. StartApp
 * installs a desktop lifetime by reflection when none is present. It then runs
 * OnFrameworkInitializationCompleted, which creates the main window. Other test classes reuse
 * StartApp and WaitFor. Because the tests run on the UI thread, WaitFor runs queued dispatcher
 * jobs between checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelriZa.App.ViewModels;
using PelriZa.App.Views;
using Xunit;

namespace PelriZa.Tests;

public class AppStartTests
{
    /// <summary>
    /// Runs the App's own composition root under a desktop lifetime, as a start of the program does,
    /// and shows its window. The headless test application has no lifetime and takes none once set
    /// up, so it is given one through its field.
    /// </summary>
    internal static (MainWindow Window, MainWindowViewModel ViewModel) StartApp()
    {
        var app = Avalonia.Application.Current!;
        // The lifetime is installed only once. A later StartApp keeps it, and
        // OnFrameworkInitializationCompleted puts a new MainWindow in it, which the second start
        // below relies on. OnExplicitShutdown keeps the lifetime alive when windows close.
        if (app.ApplicationLifetime is not ClassicDesktopStyleApplicationLifetime)
            typeof(Avalonia.Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .SetValue(app, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
        app.OnFrameworkInitializationCompleted();
        // The window is read back from the lifetime, where the composition root put it.
        var window = (MainWindow)((ClassicDesktopStyleApplicationLifetime)app.ApplicationLifetime!).MainWindow!;
        window.Show();
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    /// <summary>
    /// Checks first, then fails with "timed out" once past the deadline, otherwise runs UI jobs and
    /// sleeps 20 ms. The default of 20 seconds allows about 1000 rounds.
    /// </summary>
    internal static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            // This loop holds the UI thread, so without RunJobs nothing the app posts to it would
            // ever run.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    [AvaloniaFact]
    public void Start_shows_sign_in_after_loading_and_the_main_layout_after_sign_in()
    {
        TestAppData.Reset();
        // The provider stays up for the whole test, including the second start.
        using var provider = SignInTests.StartProvider("curl -s -L -o /dev/null");
        var (window, vm) = StartApp();

        // Both flags must clear before the sign-in screen state means anything.
        WaitFor(() => !vm.IsAppLoading && !vm.IsCheckingAuth);
        Assert.False(vm.IsAuthenticated);
        Assert.True(window.FindControl<Border>("LoginScreen")!.IsVisible);

        vm.LoginCommand.Execute(null);
        WaitFor(() => vm.IsAuthenticated);
        Assert.Null(vm.LoginError);

        // The buttons are clicked in turn and the mode is checked after each click, so every
        // button is shown to set its own mode.
        foreach (var (button, mode) in new[] { ("SidebarDebugBtn", SidebarMode.Debug), ("SidebarGitBtn", SidebarMode.Git), ("SidebarWorkspacesBtn", SidebarMode.Workspaces) })
        {
            // Raises the routed Click event on the control itself, so the view's wiring is what
            // changes CurrentMode.
            window.FindControl<Button>(button)!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(mode, vm.CurrentMode);
        }
        window.FindControl<Button>("SettingsTabButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(vm.IsSettingsOpen);

        // A second start with the stored tokens goes straight to the main layout.
        var (secondWindow, second) = StartApp();
        WaitFor(() => !second.IsAppLoading && !second.IsCheckingAuth);
        Assert.True(second.IsAuthenticated);

        // Closing runs the App's shutdown steps before the windows go.
        window.Close();
        secondWindow.Close();
        // Both windows have to go before the test ends.
        WaitFor(() => !window.IsVisible && !secondWindow.IsVisible);
    }

    [AvaloniaFact]
    public void Start_up_update_check_offers_nothing_when_not_installed_by_Velopack()
    {
        // No sign-in provider is started here; only loading and the update state matter.
        TestAppData.Reset();
        var (window, vm) = StartApp();
        WaitFor(() => !vm.IsAppLoading && !vm.IsCheckingAuth);
        // One more pass of UI jobs so anything queued as loading ended has run before the update
        // flags are read.
        Dispatcher.UIThread.RunJobs();

        Assert.False(vm.UpdateAvailable || vm.IsDownloadingUpdate || vm.UpdateReady);
        // Only visible buttons count, matched by their content text.
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<Button>(), b => b.IsEffectivelyVisible && b.Content is "Download" or "Restart & Update");
        window.Close();
        WaitFor(() => !window.IsVisible);
    }
}
