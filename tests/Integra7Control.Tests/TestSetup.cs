using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Melanchall.DryWetMidi.Multimedia;

[assembly: AvaloniaTestApplication(typeof(Integra7Control.Tests.TestSetup))]
// One stand-in INTEGRA-7 and one settings file for the whole run: no two tests at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Integra7Control.Tests;

/// <summary>The program's own App, headless, with HOME and XDG_CONFIG_HOME in a temporary folder.</summary>
public static class TestSetup
{
    /// <summary>
    /// One folder per process, standing in for the user's home during the whole run.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "i7tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs before any test or App code, so the settings path is read from these variables and
    /// never from the real home.
    /// </summary>
    [ModuleInitializer]
    internal static void PointHomeAtTemp()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Integra7Control.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A fresh start: no settings file, the stand-in in its start state.</summary>
    public static void Fresh()
    {
        // Removes the settings file and any backups from earlier tests.
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Integra7StandIn.Instance.Reset();
    }
}
