/*
 * Plain data carried between the remote-control server and ILorviDexController: a result for each
 * action, the app's status, its advertised capabilities, the microphone list, and the outcomes of
 * remote transcription start and stop. Only ControllerActionResult has behavior: three factories
 * that set Success, Status and Message together.
 */
namespace LorviDex.Services.Controller;

/// <summary>
/// Outcome of a controller action: whether it worked, the app's state after it, and a message.
/// </summary>
public class ControllerActionResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Stays "idle" unless a factory or caller sets another status.
    /// </summary>
    public string Status { get; set; } = "idle";
    public string Message { get; set; } = "";

    public static ControllerActionResult Ok(string status, string message)
        => new() { Success = true, Status = status, Message = message };

    public static ControllerActionResult Fail(string status, string message)
        => new() { Success = false, Status = status, Message = message };

    /// <summary>
    /// Status "unsupported" and a message naming the action: "foo" gives "Action 'foo' is not
    /// supported".
    /// </summary>
    public static ControllerActionResult NotSupported(string action)
        => new() { Success = false, Status = "unsupported", Message = $"Action '{action}' is not supported" };
}

public class LorviDexStatus
{
    public bool Success { get; set; }
    public string Status { get; set; } = "idle";
    public bool Recording { get; set; }
    public bool Processing { get; set; }
    public string Version { get; set; } = "";
    public bool Authenticated { get; set; }
}

public class LorviDexCapabilities
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public List<Capability> Capabilities { get; set; } = new();
}

public class Capability
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Actions { get; set; } = new();
}

public class MicrophoneInfo
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public bool Current { get; set; }
}

public class RemoteTranscriptionStartResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public class RemoteTranscriptionStopResult
{
    public bool Success { get; set; }
    public string? SessionId { get; set; }
    public bool Cancelled { get; set; }
    public string? Message { get; set; }
}
