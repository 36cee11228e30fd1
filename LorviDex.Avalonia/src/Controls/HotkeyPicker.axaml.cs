/*
 * A user control that exposes a nullable hotkey value and a command as Avalonia styled properties,
 * so bindings and styles can set them. Its visual layout comes from the paired XAML markup, loaded
 * once in the constructor.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using LorviDex.Services.Hotkey;

namespace LorviDex.Avalonia.Controls;

public class HotkeyPicker : UserControl
{
    /// <summary>
    /// No default is given, so the value is null until something sets it.
    /// </summary>
    public static readonly StyledProperty<HotkeyDescriptor?> HotkeyProperty =
        AvaloniaProperty.Register<HotkeyPicker, HotkeyDescriptor?>(nameof(Hotkey));

    public static readonly StyledProperty<ICommand?> CaptureCommandProperty =
        AvaloniaProperty.Register<HotkeyPicker, ICommand?>(nameof(CaptureCommand));

    public HotkeyDescriptor? Hotkey
    {
        get => GetValue(HotkeyProperty);
        set => SetValue(HotkeyProperty, value);
    }

    public ICommand? CaptureCommand
    {
        get => GetValue(CaptureCommandProperty);
        set => SetValue(CaptureCommandProperty, value);
    }

    public HotkeyPicker()
    {
        // The markup must load here, before anything reads the control's child elements.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
