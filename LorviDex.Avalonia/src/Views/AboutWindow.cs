/*
 * An about dialog: the constructor loads the XAML layout, shows the executing assembly's version,
 * and wires the link buttons to open web pages and the close button to close the window. Escape
 * also closes it. Controls are looked up by name, and any that are missing are skipped.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace LorviDex.Avalonia.Views;

public class AboutWindow : AppWindow
{
    internal TextBlock? VersionText;
    internal Button? CompanyButton;
    internal Button? WebsiteButton;
    internal Button? PrivacyButton;
    internal Button? CloseButton;

    public AboutWindow()
    {
        InitializeComponent();
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
        {
            var versionText = this.FindControl<TextBlock>("VersionText");
            if (versionText != null)
                versionText.Text = $"Version {version.Major}.{version.Minor}.{version.Build}";
        }

        var websiteButton = this.FindControl<Button>("WebsiteButton");
        var privacyButton = this.FindControl<Button>("PrivacyButton");
        var closeButton = this.FindControl<Button>("CloseButton");
        if (websiteButton != null)
            websiteButton.Click += (_, _) => OpenUrl("https://product.example/");
        if (privacyButton != null)
            privacyButton.Click += (_, _) => OpenUrl("https://product.example/privacy");
        var companyButton = this.FindControl<Button>("CompanyButton");
        if (companyButton != null)
            companyButton.Click += (_, _) => OpenUrl("https://company.example/");
        if (closeButton != null)
            closeButton.Click += (_, _) => Close();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler. Any failure is
            // swallowed, so a click never throws.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch { }
    }

    protected override void OnKeyDown(global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == global::Avalonia.Input.Key.Escape)
        {
            Close();
            // Marking the event handled keeps the base class from also processing Escape.
            e.Handled = true;
        }
        else
        {
            base.OnKeyDown(e);
        }
    }

    /// <summary>
    /// Passing false skips the XAML load. The fields stay null when no name scope is found.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        VersionText = nameScope?.Find<TextBlock>("VersionText");
        CompanyButton = nameScope?.Find<Button>("CompanyButton");
        WebsiteButton = nameScope?.Find<Button>("WebsiteButton");
        PrivacyButton = nameScope?.Find<Button>("PrivacyButton");
        CloseButton = nameScope?.Find<Button>("CloseButton");
    }
}
