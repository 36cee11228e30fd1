using System.Diagnostics;

namespace LorviDex.Platform.macOS.Services.Platform;

/// <summary>
/// Runs a macOS host program (security, pbcopy, osascript, …) and collects what it prints.
/// </summary>
internal static class HostProcess
{
    public static async Task<(int ExitCode, string Output)> RunAsync(string fileName, IEnumerable<string> arguments, string? input = null)
    {
        var start = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input != null
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);

        using var process = Process.Start(start) ?? throw new InvalidOperationException($"Cannot start {fileName}");
        if (input != null)
        {
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
        }
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output);
    }

    /// <summary>Runs an AppleScript through osascript; null when it fails.</summary>
    public static async Task<string?> OsaScriptAsync(string script)
    {
        var (exitCode, output) = await RunAsync("osascript", new[] { "-e", script });
        return exitCode == 0 ? output.TrimEnd('\n') : null;
    }

    /// <summary>Quotes a value as an AppleScript string literal.</summary>
    public static string AppleScriptString(string value)
        => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
