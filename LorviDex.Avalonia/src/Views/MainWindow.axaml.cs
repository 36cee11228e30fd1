/*
 * Builds the main window, then swaps its tagline, hotkey hint and footer text for macOS or Windows
 * wording.
 */
using System;
using Avalonia.Controls;

namespace LorviDex.Avalonia.Views;

public partial class MainWindow : AppWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // Must run after InitializeComponent, which creates the named text controls.
        ApplyPlatformText();
    }

    /// <summary>
    /// On any other OS neither branch runs, so the three controls keep their existing text.
    /// </summary>
    private void ApplyPlatformText()
    {
        if (OperatingSystem.IsMacOS())
        {
            TaglineText.Text = "Voice-to-Text for macOS";
            HotkeyHintText.Text = "Cmd + Shift + Space";
            FooterText.Text = "LorviDex runs in your menu bar. You can close this window.";
        }
        else if (OperatingSystem.IsWindows())
        {
            TaglineText.Text = "Voice-to-Text for Windows";
            HotkeyHintText.Text = "Ctrl + Shift + Space";
            FooterText.Text = "LorviDex runs in your system tray. You can close this window.";
        }
    }
}
