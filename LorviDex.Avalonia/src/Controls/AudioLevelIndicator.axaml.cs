/*
 * An eight-bar level meter: assigning Level raises OnPropertyChanged, which hands the new value to
 * UpdateBars, and UpdateBars lights a run of bars from index 0 in proportion to the clamped level.
 * The bar Borders are looked up once in the constructor and reused on every redraw.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LorviDex.Avalonia.Controls;

public partial class AudioLevelIndicator : UserControl
{
    public static readonly StyledProperty<float> LevelProperty =
        AvaloniaProperty.Register<AudioLevelIndicator, float>(nameof(Level));

    public float Level
    {
        get => GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    private readonly Border[] _bars = new Border[8];
    private readonly IBrush _activeBrush = new SolidColorBrush(Color.Parse("#6c5ce7"));
    private readonly IBrush _highBrush = new SolidColorBrush(Color.Parse("#e74c3c"));
    private readonly IBrush _inactiveBrush = new SolidColorBrush(Color.Parse("#333"));

    public AudioLevelIndicator()
    {
        // This must run before the lookups below, or the named bars would not exist yet.
        InitializeComponent();

        for (int i = 0; i < _bars.Length; i++)
        {
            // Names must match Bar0 through Bar7 in the XAML.
            _bars[i] = this.FindControl<Border>($"Bar{i}")!;
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == LevelProperty)
        {
            // A null new value is treated as 0, which dims every bar.
            UpdateBars((float)(change.NewValue ?? 0f));
        }
    }

    private void UpdateBars(float level)
    {
        // Clamping keeps activeCount within 0 to 8.
        level = Math.Clamp(level, 0f, 1f);
        // Truncates, so 0.5 lights 4 bars and 0.99 lights 7; only a full 1.0 lights all eight.
        int activeCount = (int)(level * _bars.Length);

        for (int i = 0; i < _bars.Length; i++)
        {
            // A bar that FindControl did not find is skipped instead of throwing.
            if (_bars[i] != null)
            {
                if (i < activeCount)
                {
                    // Bars 6 and 7 turn red, which needs a level of at least 0.875.
                    _bars[i].Background = i >= 6 ? _highBrush : _activeBrush;
                }
                else
                {
                    // Every update resets bars at or past activeCount, so a falling level dims
                    // them again.
                    _bars[i].Background = _inactiveBrush;
                }
            }
        }
    }
}
