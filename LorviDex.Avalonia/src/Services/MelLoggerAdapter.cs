using System;
using Microsoft.Extensions.Logging;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// Adapter that wraps a Microsoft.Extensions.Logging.ILogger&lt;T&gt; to implement our custom ILogger interface.
/// This allows views to use simple string-based logging while benefiting from Serilog file output.
/// </summary>
/// <typeparam name="T">The type to use for log context</typeparam>
/// <param name="inner">The MEL logger to wrap</param>
internal sealed class MelLoggerAdapter<T>(Microsoft.Extensions.Logging.ILogger<T> inner)
    : LorviDex.Logging.ILogger
{
    /// <summary>
    /// Each message is passed as the "{Message}" argument, not as the template, so braces inside it
    /// are not parsed as placeholders. Log maps to Information level, and a null exception logs
    /// just the message.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<T> _inner = inner;

    /// <inheritdoc />
    public void Log(string message)
        => _inner.LogInformation("{Message}", message);

    /// <inheritdoc />
    public void LogDebug(string message)
        => _inner.LogDebug("{Message}", message);

    /// <inheritdoc />
    public void LogWarning(string message)
        => _inner.LogWarning("{Message}", message);

    /// <inheritdoc />
    public void LogError(string message, Exception? exception = null)
        => _inner.LogError(exception, "{Message}", message);
}
