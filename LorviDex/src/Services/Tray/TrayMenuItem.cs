using System.Collections.Generic;

namespace LorviDex.Services.Tray
{
    /// <summary>
    /// Represents a tray menu item
    /// </summary>
    public record TrayMenuItem
    {
        public required string Id { get; init; }
        public required string Label { get; init; }
        public bool IsEnabled { get; init; } = true;
        public bool IsChecked { get; init; } = false;
        public bool IsSeparator { get; init; } = false;
        public IReadOnlyList<TrayMenuItem>? SubItems { get; init; }

        public static TrayMenuItem Separator()
        {
            // Every separator gets the same Id "separator" and an empty label, so separators can't
            // be told apart by Id; check IsSeparator instead.
            return new TrayMenuItem { Id = "separator", Label = "", IsSeparator = true };
        }
    }

    /// <summary>
    /// Event args for tray menu item click
    /// </summary>
    public record TrayMenuItemClickedEventArgs(string MenuItemId);
}
