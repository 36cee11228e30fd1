/*
 * Exposes the tray menu as four commands, each of which only raises its matching event for the app
 * to handle, plus a tooltip text the icon binds to. With no handler attached, a command does
 * nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorviDex.ViewModels;

/// <summary>
/// The tray icon's menu: each command raises the event the app handles.
/// </summary>
public partial class TrayIconViewModel : ObservableObject
{
    /// <summary>
    /// Bound tooltip; its default stands until the app sets another.
    /// </summary>
    [ObservableProperty]
    private string _toolTipText = "LorviDex - Voice to Text";

    public event EventHandler? ShowWindowRequested;
    public event EventHandler? ToggleRecordingRequested;
    public event EventHandler? OpenSettingsRequested;
    public event EventHandler? QuitRequested;

    [RelayCommand]
    private void ShowWindow() => ShowWindowRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ToggleRecording() => ToggleRecordingRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenSettings() => OpenSettingsRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Quit() => QuitRequested?.Invoke(this, EventArgs.Empty);
}
