using LorviDex.Platform.macOS.Services.Platform;
using LorviDex.Services.Clipboard;

namespace LorviDex.Platform.macOS.Services.Clipboard;

/// <summary>
/// The pasteboard's text through pbpaste and pbcopy.
/// </summary>
public class MacClipboardService : IClipboardService
{
    public async Task<string?> GetTextAsync()
    {
        var (exitCode, output) = await HostProcess.RunAsync("pbpaste", Array.Empty<string>());
        return exitCode == 0 ? output : null;
    }

    public Task SetTextAsync(string text) => HostProcess.RunAsync("pbcopy", Array.Empty<string>(), text);
}
