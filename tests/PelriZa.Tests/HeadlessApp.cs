using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(PelriZa.Tests.HeadlessApp))]

namespace PelriZa.Tests;

/// <summary>
/// The application [AvaloniaFact] tests run under: no display, the Fluent theme for templates.
/// </summary>
public sealed class HeadlessApp : Avalonia.Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
