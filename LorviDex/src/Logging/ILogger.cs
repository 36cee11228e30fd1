using System;

namespace LorviDex.Logging;

/// <summary>
/// Simple logger for LorviDex application
/// </summary>
public interface ILogger
{
    void Log(string message);

    /// <summary>
    /// Every level goes to Log unchanged, and LogError drops the exception unless overridden.
    /// </summary>
    public void LogDebug(string message) => Log(message);
    public void LogWarning(string message) => Log(message);
    public void LogError(string message, Exception? exception = null) => Log(message);
}
