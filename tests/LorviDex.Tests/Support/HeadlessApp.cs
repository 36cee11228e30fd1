using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(LorviDex.Tests.Support.HeadlessApp))]

namespace LorviDex.Tests.Support;

/// <summary>
/// Runs the real App headless: its Initialize and OnFrameworkInitializationCompleted build the
/// service container the program uses (App.Services). Windows and sign-in are tried in the real
/// program instead (<see cref="Desktop.StartApp"/>).
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<LorviDex.Avalonia.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
