using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using LorviDex.Services.Recording;

namespace LorviDex.Avalonia.Views;

public partial class FloatingWidget : Window
{
    /// <summary>
    /// Rest heights for AudioBar0..4, matching their XAML heights; also the floor in SetAudioLevel.
    /// The length must stay 5 for the loops and bar names.
    /// </summary>
    private static readonly double[] BarBaseHeights = { 5, 7, 10, 7, 5 };

    // Color presets — inner (lighter) → outer (deeper) for 3D radial depth
    private static readonly Color RecordingInner = Color.Parse("#EF4444");   // Red-500
    private static readonly Color RecordingOuter = Color.Parse("#DC2626");   // Red-600
    private static readonly Color ProcessingInner = Color.Parse("#8B5CF6");  // Violet-500
    private static readonly Color ProcessingOuter = Color.Parse("#7C3AED");  // Violet-600
    private static readonly Color SuccessInner = Color.Parse("#22C55E");     // Green-500
    private static readonly Color SuccessOuter = Color.Parse("#16A34A");     // Green-600
    private static readonly Color ErrorInner = Color.Parse("#EF4444");       // Red-500
    private static readonly Color ErrorOuter = Color.Parse("#B91C1C");       // Red-700
    private static readonly Color IdleInner = Color.Parse("#6B7280");        // Gray-500
    private static readonly Color IdleOuter = Color.Parse("#4B5563");        // Gray-600

    // Audio bar colors
    private static readonly IBrush ActiveBarBrush = new SolidColorBrush(Color.Parse("#10B981"));   // Emerald-500
    private static readonly IBrush InactiveBarBrush = new SolidColorBrush(Color.Parse("#4B5563")); // Gray-600

    private readonly Random _random = new();
    private DispatcherTimer? _durationTimer;
    private DateTime _recordingStartTime;
    /// <summary>
    /// Must match the XAML Width/MinWidth of 110. MinWidth keeps the window from shrinking below
    /// this.
    /// </summary>
    private const double CompactWidth = 110;
    private const double CompactHeight = 36;
    private const double ExpandedWidth = 220;
    private const double ExpandedHeight = 36;
    private bool _isExpanded = false;

    // Animation references
    private Border? _mainContainer;
    private Grid? _compactContent;
    private Grid? _expandedContent;
    private Ellipse? _recordingDot;
    private TextBlock? _timerText;
    private Border[]? _audioBars;
    private RadialGradientBrush? _dotBrush;
    private Border? _lockBadge;
    private bool _isLocked = false;

    // Click-when-locked callback — App wires this so the user can pop the
    // permissions panel from a click on the widget instead of hunting for the tray.
    public Action? LockedClickRequested;

    // Accent/normal border brushes
    private static readonly IBrush AccentBorderBrush = new SolidColorBrush(Color.Parse("#7C3AED")); // Violet-600
    private static readonly IBrush NormalBorderBrush = new SolidColorBrush(Color.Parse("#2a2f3a"));
    private static readonly IBrush ErrorBorderBrush = new SolidColorBrush(ErrorOuter);

    public FloatingWidget()
    {
        InitializeComponent();

        // Cache references to key elements
        _mainContainer = this.FindControl<Border>("MainContainer");
        _compactContent = this.FindControl<Grid>("CompactContent");
        _expandedContent = this.FindControl<Grid>("ExpandedContent");
        _recordingDot = this.FindControl<Ellipse>("RecordingDot");
        _timerText = this.FindControl<TextBlock>("TimerText");

        // Cache the dot's radial brush for dynamic color updates
        if (_recordingDot?.Fill is RadialGradientBrush radialBrush)
        {
            _dotBrush = radialBrush;
        }

        // Cache audio bar references
        _audioBars = new Border[5];
        for (int i = 0; i < 5; i++)
        {
            // A missing name leaves a null entry, which every bar loop skips.
            _audioBars[i] = this.FindControl<Border>($"AudioBar{i}");
        }

        _lockBadge = this.FindControl<Border>("LockBadge");

        // Initialize duration timer
        _durationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        // A 100 ms tick keeps the seconds display within a tenth of a second of the real boundary.
        _durationTimer.Tick += OnDurationTimerTick;

        // Start in idle state
        SetState(RecordingState.Idle);
    }

    /// <summary>
    /// Set the widget state to match the recording state
    /// </summary>
    public void SetState(RecordingState state)
    {
        // Posted rather than run inline, so callers on any thread can use it. The state applies
        // after SetState returns, not during.
        Dispatcher.UIThread.Post(() =>
        {
            switch (state)
            {
                case RecordingState.Idle:
                    SetIdleState();
                    break;
                case RecordingState.Recording:
                    SetRecordingState();
                    break;
                case RecordingState.Processing:
                    SetProcessingState();
                    break;
                case RecordingState.Error:
                    SetErrorState();
                    break;
            }
        });
    }

    /// <summary>
    /// Update audio level visualization (called from audio capture in real-time)
    /// </summary>
    public void SetAudioLevel(float level)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Posted updates that arrive after the widget went idle are dropped, so compact mode
            // keeps the reset bars.
            if (_audioBars == null || !_isExpanded) return;

            // Clamp the audio level (0.0 - 1.0)
            level = Math.Clamp(level, 0, 1);

            // Update each bar with a slightly randomized height based on center-weighted distance
            for (int i = 0; i < 5; i++)
            {
                if (_audioBars[i] != null)
                {
                    // Center bars (2) are taller, edge bars are shorter
                    double baseHeight = BarBaseHeights[i];
                    double maxHeight = baseHeight + 12; // Max additional height based on audio

                    // Calculate target height with randomization for visual interest
                    double targetHeight = baseHeight + (level * maxHeight * (0.3 + _random.NextDouble() * 0.7));

                    // Add slight variation per bar
                    targetHeight += (_random.NextDouble() - 0.5) * 3;

                    // Clamp between min and max
                    targetHeight = Math.Max(baseHeight, Math.Min(24, targetHeight));

                    // Update bar height
                    _audioBars[i].Height = targetHeight;

                    // Highlight bars when there is audible input
                    _audioBars[i].Background = level > 0.1 ? ActiveBarBrush : InactiveBarBrush;
                }
            }
        });
    }

    private void SetIdleState()
    {
        _durationTimer?.Stop();
        // Clearing this makes SetAudioLevel ignore further level posts.
        _isExpanded = false;

        // Reset to compact mode
        Width = CompactWidth;
        Height = CompactHeight;
        if (_compactContent != null) _compactContent.IsVisible = true;
        if (_expandedContent != null) _expandedContent.IsVisible = false;

        // Reset border appearance
        if (_mainContainer != null)
        {
            _mainContainer.BorderBrush = NormalBorderBrush;
            _mainContainer.BorderThickness = new Thickness(1);
        }

        // Reset audio bars to idle
        ResetAudioBars();
    }

    private void SetRecordingState()
    {
        // UTC, so a local clock shift during recording can't skew the elapsed time. Each entry to
        // Recording restarts from zero.
        _recordingStartTime = DateTime.UtcNow;
        _durationTimer?.Start();
        _isExpanded = true;

        // Expand to show duration and visualizer
        Width = ExpandedWidth;
        Height = ExpandedHeight;
        if (_compactContent != null) _compactContent.IsVisible = false;
        if (_expandedContent != null) _expandedContent.IsVisible = true;

        // Update dot to recording color
        SetDotColor(RecordingInner, RecordingOuter);

        // Add pulse animation to dot
        _recordingDot?.Classes.Add("pulse");

        // Accent border when recording
        if (_mainContainer != null)
        {
            _mainContainer.BorderBrush = AccentBorderBrush;
            _mainContainer.BorderThickness = new Thickness(1.5);
        }

        // Reset timer display
        if (_timerText != null)
        {
            _timerText.Text = "0:00";
        }
    }

    private void SetProcessingState()
    {
        _durationTimer?.Stop();

        // Swap the dot to deep purple (Violet)
        SetDotColor(ProcessingInner, ProcessingOuter);
        _recordingDot?.Classes.Remove("pulse");

        ResetAudioBars();
    }

    /// <summary>
    /// Leaves size and bars as they are; the dot and the border take the error colour, so the
    /// error also shows in the compact view that the state machine's reset to Idle may have left.
    /// </summary>
    private void SetErrorState()
    {
        _durationTimer?.Stop();

        // Swap the dot to intense Red
        SetDotColor(ErrorInner, ErrorOuter);
        _recordingDot?.Classes.Remove("pulse");

        if (_mainContainer != null)
        {
            _mainContainer.BorderBrush = ErrorBorderBrush;
            _mainContainer.BorderThickness = new Thickness(1.5);
        }
    }

    public void ShowSuccess()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Only recolours the dot; timer, size and bars are left alone.
            SetDotColor(SuccessInner, SuccessOuter);
            _recordingDot?.Classes.Remove("pulse");
        });
    }

    /// <summary>
    /// Toggle the locked/permissions-missing visual treatment on the widget.
    /// When locked: the compact surface dims, a small lock badge appears at the
    /// bottom-right of the mic circle, and the click handler becomes "open the
    /// permissions panel" rather than "drag".
    /// </summary>
    public void SetLocked(bool locked)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _isLocked = locked;

            if (_lockBadge != null)
            {
                _lockBadge.IsVisible = locked;
            }

            // Dim the compact content so the lock reads as "not usable yet"
            // without losing the identity of the widget itself.
            if (_compactContent != null)
            {
                // Only the compact surface dims; the expanded recording view keeps full opacity.
                _compactContent.Opacity = locked ? 0.55 : 1.0;
            }
        });
    }

    private void SetDotColor(Color inner, Color outer)
    {
        // The dot's XAML fill must be a RadialGradientBrush with at least two stops. Otherwise
        // _dotBrush is null and every colour change here does nothing.
        if (_dotBrush?.GradientStops != null && _dotBrush.GradientStops.Count >= 2)
        {
            // Mutates the cached brush in place, so the dot repaints without a new Fill.
            _dotBrush.GradientStops[0].Color = inner;
            _dotBrush.GradientStops[1].Color = outer;
        }
    }

    private void ResetAudioBars()
    {
        if (_audioBars == null) return;

        for (int i = 0; i < 5; i++)
        {
            if (_audioBars[i] != null)
            {
                _audioBars[i].Height = BarBaseHeights[i];
                _audioBars[i].Background = InactiveBarBrush;
            }
        }
    }

    private void OnDurationTimerTick(object? sender, EventArgs e)
    {
        if (_timerText == null) return;

        var duration = DateTime.UtcNow - _recordingStartTime;
        // Minutes come from TotalMinutes, so they keep counting past 59. 75 s shows "1:15" and
        // 3700 s shows "61:40".
        _timerText.Text = $"{(int)duration.TotalMinutes}:{duration.Seconds:D2}";
    }

    /// <summary>Drag on press. If the widget is locked because permissions are
    /// missing, open the permissions panel instead — the central prompt
    /// otherwise hidden behind the tray icon.</summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press starts a drag or the locked action.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        // Checked before BeginMoveDrag, so a locked widget can't be dragged; with no handler
        // wired, a click does nothing.
        if (_isLocked)
        {
            LockedClickRequested?.Invoke();
            return;
        }
        BeginMoveDrag(e);
    }

    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // Hide keeps the window alive for re-showing, so OnClosed doesn't run here.
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops ticks from updating a closed window.
        _durationTimer?.Stop();
        base.OnClosed(e);
    }
}
