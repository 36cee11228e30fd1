/*
 * Shows the result of an update check in a window, built through one of three factory methods that
 * fill the headline, subhead and body texts and set the button labels. The constructor wires both
 * buttons. The primary button opens a web page through the OS shell and then closes the window,
 * while the secondary button and Escape only close it. The page opened is the URL given to
 * ForUpdateAvailable, or else the fixed fallback page.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Diagnostics;

namespace LorviDex.Avalonia.Views;

public partial class UpdateAvailableDialog : AppWindow
{
    private const string DownloadPageUrl = "https://updates.example/";
    /// <summary>
    /// Set only by ForUpdateAvailable; in the other two dialogs it stays null, so OnPrimaryClicked
    /// falls back to DownloadPageUrl.
    /// </summary>
    private string? _downloadUrl;

    public UpdateAvailableDialog()
    {
        InitializeComponent();

        PrimaryButton.Click += OnPrimaryClicked;
        LaterButton.Click   += OnLaterClicked;
    }

    public static UpdateAvailableDialog ForUpdateAvailable(string currentVersion, string newVersion, string downloadUrl)
    {
        // The constructor runs before the object initializer, so these nested initializers set
        // Text on controls that InitializeComponent has already created.
        var dlg = new UpdateAvailableDialog
        {
            _downloadUrl = downloadUrl,
            HeadlineText = { Text = "Update available" },
            SubheadText  = { Text = $"You're on v{currentVersion}. A newer version is ready." },
            BodyText     = { Text = $"LorviDex v{newVersion} is available. Open the download page to grab the latest installer." },
        };
        dlg.PrimaryButton.Content = "Open download page";
        dlg.LaterButton.IsVisible = true;
        return dlg;
    }

    public static UpdateAvailableDialog ForUpToDate(string currentVersion)
    {
        var dlg = new UpdateAvailableDialog
        {
            HeadlineText = { Text = "You're up to date" },
            SubheadText  = { Text = $"You're running the latest version of LorviDex (v{currentVersion})." },
            BodyText     = { Text = "We'll let you know when a new version is available." },
        };
        dlg.PrimaryButton.Content = "OK";
        dlg.LaterButton.IsVisible = false;
        return dlg;
    }

    public static UpdateAvailableDialog ForError(string currentVersion, string reason)
    {
        var dlg = new UpdateAvailableDialog
        {
            HeadlineText = { Text = "Couldn't check for updates" },
            SubheadText  = { Text = $"You're on v{currentVersion}." },
            BodyText     = { Text = $"{reason}\n\nYou can also check for updates manually on the website." },
        };
        dlg.PrimaryButton.Content = "Open website";
        // Only the label changes here; the button's visibility is left as the window starts out.
        dlg.LaterButton.Content   = "Close";
        return dlg;
    }

    private void OnPrimaryClicked(object? sender, RoutedEventArgs e)
    {
        OpenUrl(_downloadUrl ?? DownloadPageUrl);
        Close();
    }

    private void OnLaterClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marking the event handled keeps Escape from also being processed by base.OnKeyDown
            // after Close.
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute makes the OS open the URL with its default handler, since a URL is
            // not an executable that Process.Start can run directly. Any failure is swallowed, so
            // the caller still closes the window.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // Ignore
        }
    }
}
