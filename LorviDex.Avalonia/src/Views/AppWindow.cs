/*
 * Window base class that gives each instance the app icon, loaded once from an embedded asset into
 * a static field all instances share.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using System;

namespace LorviDex.Avalonia.Views;

public class AppWindow : Window
{
    private static readonly WindowIcon? SharedIcon = LoadAppIcon();

    public AppWindow()
    {
        // A null icon means loading failed, so the default icon stays.
        if (SharedIcon != null)
            Icon = SharedIcon;
    }

    private static WindowIcon? LoadAppIcon()
    {
        try
        {
            var uri = new Uri("avares://LorviDex.Avalonia/Assets/app-icon.ico");
            using var stream = AssetLoader.Open(uri);
            return new WindowIcon(stream);
        }
        catch (Exception)
        {
            // Returning null keeps an error from escaping the static field initializer and failing
            // every window.
            return null;
        }
    }
}
