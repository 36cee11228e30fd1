using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace LorviDex.Avalonia.Controls;

/// <summary>
/// Animated loading spinner control.
/// </summary>
public partial class LoadingSpinner : UserControl
{
    /// <summary>
    /// Styled property for spinner size.
    /// </summary>
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<LoadingSpinner, double>(nameof(Size), 24.0);

    /// <summary>
    /// Styled property for spinner color.
    /// </summary>
    public static readonly StyledProperty<IBrush?> SpinnerColorProperty =
        AvaloniaProperty.Register<LoadingSpinner, IBrush?>(nameof(SpinnerColor));

    /// <summary>
    /// Gets or sets the size of the spinner.
    /// </summary>
    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// Gets or sets the color of the spinner.
    /// </summary>
    public IBrush? SpinnerColor
    {
        get => GetValue(SpinnerColorProperty);
        set => SetValue(SpinnerColorProperty, value);
    }

    /// <summary>
    /// Initializes a new instance of the LoadingSpinner class.
    /// </summary>
    public LoadingSpinner()
    {
        InitializeComponent();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == SizeProperty)
        {
            var newSize = (double)change.NewValue!;
            // SpinnerBorder is only set by InitializeComponent, so a change raised before that is
            // dropped and the XAML sizes stay.
            if (SpinnerBorder != null)
            {
                SpinnerBorder.Width = newSize;
                SpinnerBorder.Height = newSize;
                // Half the size makes the border a circle, e.g. Size 32 gives radius 16; the XAML
                // defaults of 24 and 12 follow the same rule.
                SpinnerBorder.CornerRadius = new CornerRadius(newSize / 2);
            }
        }
        else if (change.Property == SpinnerColorProperty)
        {
            // A null colour leaves the last brush in place; it does not restore the AccentPrimary
            // resource.
            if (SpinnerBorder != null && change.NewValue is IBrush brush)
            {
                SpinnerBorder.BorderBrush = brush;
            }
        }
    }
}
