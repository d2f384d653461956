using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(PelriZa.Tests.TestAppBuilder))]

namespace PelriZa.Tests;

/// <summary>The program's own App, with its theme and brushes, under the headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // As in Program: the update service cannot be created before Velopack has run.
        Velopack.VelopackApp.Build().Run();
        return AppBuilder.Configure<PelriZa.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
