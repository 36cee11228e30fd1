using System;

namespace LorviDex.Core.Services;

/// <summary>
/// Theme mode preference
/// </summary>
public enum ThemeMode
{
    /// <summary>Follow system theme</summary>
    System,

    /// <summary>Always use light theme</summary>
    Light,

    /// <summary>Always use dark theme</summary>
    Dark
}

/// <summary>
/// Service for consistent theming across the application.
/// Monitors system theme changes and provides theme information to UI components.
/// </summary>
public interface IThemeService
{
    /// <summary>
    /// Gets the current theme mode
    /// </summary>
    ThemeMode CurrentTheme { get; }

    /// <summary>
    /// Gets a value indicating whether the application is using a dark theme (either set explicitly or following system)
    /// </summary>
    bool IsDarkTheme { get; }

    /// <summary>
    /// Sets the application theme mode
    /// </summary>
    void SetTheme(ThemeMode mode);

    /// <summary>
    /// Event raised when the theme changes (or when system theme changes while in "Follow System" mode)
    /// </summary>
    event EventHandler<ThemeMode> ThemeChanged;

    /// <summary>
    /// Gets a value indicating whether reduced motion is enabled
    /// </summary>
    bool ReducedMotion { get; }

    /// <summary>
    /// Sets reduced motion preference
    /// </summary>
    void SetReducedMotion(bool enabled);

    /// <summary>
    /// Event raised when reduced motion preference changes
    /// </summary>
    event EventHandler<bool> ReducedMotionChanged;
}
