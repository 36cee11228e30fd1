using LorviDex.Core.Services;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// Avalonia implementation of IThemeService.
/// Manages theme state and applies changes via Avalonia's ThemeVariant system.
/// Uses PlatformSettings for system preferences:
/// - Theme: PlatformColorValues.ThemeVariant (Default/Light/Dark)
/// - Accent color: PlatformColorValues.AccentColor1
/// </summary>
public class ThemeService : IThemeService
{
    private readonly global::Avalonia.Application _application;
    /// <summary>
    /// RequestedThemeVariant is not touched until SetTheme runs, so before that IsDarkTheme follows
    /// whatever variant the application already resolves.
    /// </summary>
    private ThemeMode _currentTheme = ThemeMode.System;
    private bool _reducedMotion;

    public ThemeService(global::Avalonia.Application application)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
    }

    public ThemeMode CurrentTheme => _currentTheme;

    public bool ReducedMotion => _reducedMotion;

    /// <summary>
    /// In System mode the answer follows the application's ActualThemeVariant, so it can change
    /// with the OS while _currentTheme stays System.
    /// </summary>
    public bool IsDarkTheme => _currentTheme switch
    {
        ThemeMode.Dark => true,
        ThemeMode.Light => false,
        _ => _application.ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Dark
    };

    public event EventHandler<ThemeMode>? ThemeChanged;
    public event EventHandler<bool>? ReducedMotionChanged;

    /// <summary>
    /// Sets the application theme via Avalonia's ThemeVariant system.
    /// Uses RequestedThemeVariant on the application instance.
    /// </summary>
    public void SetTheme(ThemeMode mode)
    {
        // ThemeChanged fires even when the mode is unchanged, unlike SetReducedMotion.
        _currentTheme = mode;

        // Unknown enum values fall back to Default, which follows the system.
        _application.RequestedThemeVariant = mode switch
        {
            ThemeMode.Light => global::Avalonia.Styling.ThemeVariant.Light,
            ThemeMode.Dark => global::Avalonia.Styling.ThemeVariant.Dark,
            ThemeMode.System => global::Avalonia.Styling.ThemeVariant.Default,
            _ => global::Avalonia.Styling.ThemeVariant.Default
        };

        ThemeChanged?.Invoke(this, mode);
    }

    /// <summary>
    /// Sets reduced motion preference.
    /// </summary>
    public void SetReducedMotion(bool enabled)
    {
        // Setting the same value raises no event.
        if (_reducedMotion == enabled) return;

        _reducedMotion = enabled;
        ReducedMotionChanged?.Invoke(this, enabled);
    }

    /// <summary>
    /// Gets the system accent color using PlatformColorValues.AccentColor1.
    /// Returns fallback color if PlatformSettings unavailable.
    /// </summary>
    public static global::Avalonia.Media.Color GetSystemAccentColor()
    {
        try
        {
            var platformSettings = global::Avalonia.Application.Current?.PlatformSettings;
            if (platformSettings != null)
            {
                var colors = platformSettings.GetColorValues();
                // A default color counts as no accent reported, so the fallback applies.
                if (colors.AccentColor1 != default)
                    return colors.AccentColor1;
            }
        }
        catch { /* PlatformSettings not available (headless mode) */ }

        // Fallback to default LorviDex purple
        return global::Avalonia.Media.Color.Parse("#7C3AED");
    }

    /// <summary>
    /// Subscribes to system theme change notifications.
    /// </summary>
    public void SubscribeToSystemThemeChanges()
    {
        try
        {
            var platformSettings = global::Avalonia.Application.Current?.PlatformSettings;
            if (platformSettings != null)
            {
                // Each call adds another handler, and none is removed, so calling twice raises
                // ThemeChanged twice per change.
                platformSettings.ColorValuesChanged += OnPlatformColorValuesChanged;
            }
        }
        catch { /* PlatformSettings not available */ }
    }

    private void OnPlatformColorValuesChanged(object? sender, global::Avalonia.Platform.PlatformColorValues e)
    {
        // Only react if we're in System theme mode
        if (_currentTheme == ThemeMode.System)
        {
            // The event carries System, not the resolved light or dark; handlers read IsDarkTheme
            // for the actual variant.
            ThemeChanged?.Invoke(this, ThemeMode.System);
        }
    }
}
