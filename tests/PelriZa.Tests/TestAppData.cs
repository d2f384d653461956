using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelriZa.Tests;

/// <summary>
/// Points the program's app-data folder at a fresh temporary folder for the whole test run, before
/// any repository reads it; each test that persists calls <see cref="Reset"/> first.
/// </summary>
internal static class TestAppData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "pelriza-tests-" + Environment.ProcessId);

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("PELRIZA_APPDATA", Root);

    public static void Reset()
    {
        if (Directory.Exists(Root))
            Directory.Delete(Root, recursive: true);
        Directory.CreateDirectory(Root);
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelriza-work-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
