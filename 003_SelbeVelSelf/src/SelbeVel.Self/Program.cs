/*
 * Picks the start mode from the first argument: --coding and --hwid run headless and return their
 * own exit codes, and anything else starts the Avalonia desktop window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System;

namespace SelbeVel.Self;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The log is opened only for the two headless modes, and only when the switch is the first
        // argument.
        if (args is ["--coding", ..] or ["--hwid", ..]) SelbeVel.Core.Log.Open(App.ProgramId);
        if (args is ["--coding", ..]) return CodingService.Run(args);
        if (args is ["--hwid", ..]) return HwidService.Run();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
