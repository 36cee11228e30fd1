using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using LorviDex.Avalonia.Services;

namespace LorviDex.Avalonia;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A second launch signals the first one, which shows its window, and exits.
        using var guard = new SingleInstanceGuard();
        if (!guard.TryAcquire())
        {
            return 0;
        }
        guard.AnotherInstanceStarted += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                if (desktop.MainWindow == null)
                {
                    desktop.MainWindow = new Views.MainWindow();
                    desktop.MainWindow.Closed += (_, _) => desktop.MainWindow = null;
                }
                desktop.MainWindow.Show();
                desktop.MainWindow.Activate();
            }
        });

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
