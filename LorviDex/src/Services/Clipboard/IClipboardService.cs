namespace LorviDex.Services.Clipboard;

/// <summary>
/// The system clipboard's text.
/// </summary>
public interface IClipboardService
{
    /// <summary>Null when the clipboard holds no text.</summary>
    Task<string?> GetTextAsync();

    Task SetTextAsync(string text);
}
