using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(PelriZa.Tests.TestAppBuilder))]

namespace PelriZa.Tests;

/// <summary>The program's own App under the headless platform, with Velopack started as Program does.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Velopack.VelopackApp.Build().Run();
        return AppBuilder.Configure<PelriZa.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
