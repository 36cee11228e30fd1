/*
 * A user control that shows an error message over a default text and hides itself. Show sets the
 * text and makes the banner visible, Hide or the dismiss button hides it, and only the button
 * raises Dismissed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LorviDex.Avalonia.Controls;

public partial class ErrorBanner : UserControl
{
    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<ErrorBanner, string>(nameof(Message), "An error occurred");

    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public event EventHandler? Dismissed;

    public ErrorBanner()
    {
        InitializeComponent();

        DismissButton.Click += (_, _) =>
        {
            // Dismissed is raised before hiding, so handlers still see the banner visible.
            Dismissed?.Invoke(this, EventArgs.Empty);
            IsVisible = false;
        };
    }

    public void Show(string message)
    {
        Message = message;
        IsVisible = true;
    }

    public void Hide()
    {
        IsVisible = false;
    }
}
