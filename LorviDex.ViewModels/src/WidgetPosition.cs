namespace LorviDex.ViewModels;

/// <summary>
/// Snapshot of a widget window's position, persisted in the user's settings
/// so the widget reappears where they left it. <see cref="WorkingAreaW"/>,
/// <see cref="WorkingAreaH"/>, and <see cref="Scaling"/> are recorded at
/// save time so we can sanity-check coordinates on restore — coordinates
/// can fall outside the current display layout if the user disconnects a
/// monitor, and saved positions can also become stale after changing the
/// OS scaling factor (100% → 150% would shrink the working area).
/// </summary>
public sealed record WidgetPosition(
    int X,
    int Y,
    string DisplayName,
    int WorkingAreaW,
    int WorkingAreaH,
    double Scaling);
