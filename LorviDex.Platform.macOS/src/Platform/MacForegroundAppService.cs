using LorviDex.Services.Platform;

namespace LorviDex.Platform.macOS.Services.Platform;

/// <summary>
/// Captures the frontmost app through System Events and brings it back to the front.
/// </summary>
public class MacForegroundAppService : IForegroundAppService
{
    private const string CaptureScript =
        "tell application \"System Events\" to set p to first application process whose frontmost is true\n" +
        "return ((unix id of p) as text) & \"|\" & (bundle identifier of p) & \"|\" & (name of p)";

    public ForegroundAppToken? Capture()
    {
        var output = HostProcess.OsaScriptAsync(CaptureScript).GetAwaiter().GetResult();
        var parts = output?.Split('|');
        if (parts is not { Length: 3 } || !int.TryParse(parts[0], out var pid))
        {
            return null;
        }
        return new ForegroundAppToken(pid, parts[1], parts[2]);
    }

    public async Task<bool> RestoreAsync(ForegroundAppToken token)
    {
        var output = await HostProcess.OsaScriptAsync(
            $"tell application \"System Events\" to set frontmost of (first process whose unix id is {token.ProcessId}) to true");
        return output?.Trim() == "true";
    }
}
