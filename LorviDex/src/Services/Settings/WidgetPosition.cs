/*
 * Holds an immutable X and Y pair of doubles for a widget's position.
 */
namespace LorviDex.Services.Settings;

public record WidgetPosition(double X, double Y);
