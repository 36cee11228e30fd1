using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(LorviDex.Tests.Support.HeadlessApp))]

namespace LorviDex.Tests.Support;

/// <summary>
/// Runs the real App headless: its Initialize and OnFrameworkInitializationCompleted build the
/// same service container the program uses (App.Services).
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<LorviDex.Avalonia.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
