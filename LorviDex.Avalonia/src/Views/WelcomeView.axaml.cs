/*
 * Runs the sign-in screen: a click on the sign-in button calls the registered IAuthService's
 * LoginAsync, reports progress and errors in a status text block, and on success swaps in a new
 * MainWindow before closing itself. The token source in _loginCts is shared between the click
 * handler, which creates and disposes it, and the Closing handler, which cancels it. The button
 * stays disabled while a login is running and is re-enabled on each failure path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using LorviDex.ViewModels;
using LorviDex.ViewModels.Services;

namespace LorviDex.Avalonia.Views;

/// <summary>
/// Welcome screen shown before user authenticates.
/// Provides Google sign-in action.
/// </summary>
public partial class WelcomeView : AppWindow
{
    private Button? _signInButton;
    private TextBlock? _statusMessage;
    /// <summary>
    /// Non-null only while a login is running, so closing the window can cancel it.
    /// </summary>
    private CancellationTokenSource? _loginCts;

    public WelcomeView()
    {
        InitializeComponent();
        SetupEventHandlers();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so controls and handlers are wired before
    /// DataContext is set.
    /// </summary>
    public WelcomeView(WelcomeViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void SetupEventHandlers()
    {
        // FindControl yields null when no control has that name, which is why every later use
        // checks for null.
        _signInButton = this.FindControl<Button>("SignInButton");
        _statusMessage = this.FindControl<TextBlock>("StatusMessage");

        if (_signInButton != null)
        {
            _signInButton.Click += OnSignInButtonClick;
        }

        // Clean up on close
        Closing += (_, _) =>
        {
            // Signals cancellation to the token passed to LoginAsync.
            _loginCts?.Cancel();
            _loginCts?.Dispose();
        };
    }

    /// <summary>
    /// As an async void handler, its exceptions cannot reach a caller, so every failure is caught
    /// below and shown as status text.
    /// </summary>
    private async void OnSignInButtonClick(object? sender, RoutedEventArgs e)
    {
        var authManager = App.Services?.GetService<IAuthService>();
        if (authManager == null)
        {
            ShowError("Authentication service not available");
            return;
        }

        try
        {
            // Show loading state
            ShowStatus("Opening browser for sign-in...", isLoading: true);

            // Blocks a second concurrent login; on success it stays disabled because the window
            // closes.
            if (_signInButton != null)
                _signInButton.IsEnabled = false;

            _loginCts = new CancellationTokenSource();

            var result = await authManager.LoginAsync(_loginCts.Token);

            // A null result fails this check and goes to the else branch.
            if (result?.Success == true)
            {
                ShowStatus($"Welcome, {result.Name ?? result.Email ?? "User"}!", isSuccess: true);

                // Small delay to show success message
                await Task.Delay(1000);

                // Transition to main window
                if (App.Current is App app && app.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    var mainWindow = new MainWindow();
                    desktop.MainWindow = mainWindow;
                    // Clears the desktop lifetime's main window reference once the new window
                    // closes.
                    mainWindow.Closed += (_, _) => desktop.MainWindow = null;
                    mainWindow.Show();
                    mainWindow.Activate();

                    // Initialize services that were deferred before auth completed
                    await app.InitializePostAuthAsync();

                    // Close the welcome window
                    Close();
                }
            }
            else
            {
                var errorMessage = result?.Error ?? "Sign-in was cancelled or failed";
                ShowError(errorMessage);
                if (_signInButton != null)
                    _signInButton.IsEnabled = true;
            }
        }
        catch (OperationCanceledException)
        {
            ShowStatus("Sign-in was cancelled", isWarning: true);
            if (_signInButton != null)
                _signInButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ShowError($"Error: {ex.Message}");
            if (_signInButton != null)
                _signInButton.IsEnabled = true;
        }
        finally
        {
            // Runs on every path; nulling the field keeps the Closing handler from touching a
            // disposed source.
            _loginCts?.Dispose();
            _loginCts = null;
        }
    }

    private void ShowStatus(string message, bool isLoading = false, bool isSuccess = false, bool isWarning = false)
    {
        // With all flags false, only text and visibility change and the previous foreground brush
        // is kept.
        if (_statusMessage == null) return;

        _statusMessage.Text = message;
        _statusMessage.IsVisible = true;

        if (isSuccess)
        {
            _statusMessage.Foreground = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#10b981"));
        }
        else if (isWarning)
        {
            _statusMessage.Foreground = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#f39c12"));
        }
        else if (isLoading)
        {
            _statusMessage.Foreground = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#888"));
        }
    }

    private void ShowError(string message)
    {
        if (_statusMessage == null) return;

        _statusMessage.Text = message;
        // Always sets its own brush, whatever colour an earlier status left.
        _statusMessage.Foreground = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#e74c3c"));
        _statusMessage.IsVisible = true;
    }
}
