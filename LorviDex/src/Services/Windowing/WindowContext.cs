namespace LorviDex.Services.Windowing;

/// <summary>
/// The window the selected text came from, as remote requests describe it.
/// </summary>
public record WindowContext(string? ProcessName, string? WindowTitle);
