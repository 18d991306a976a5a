using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using SelbeVel.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeVel.Tests;

/// <summary>Программа SelbeVel без экрана; папка пользователя — своя для прогона.</summary>
public static class TestApp
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "selbevel-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SelbeVel.Self.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
