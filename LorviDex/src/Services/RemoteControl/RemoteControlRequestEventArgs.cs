/*
 * Carries a remote control request's method, path and timestamp as event data.
 */
using System;
using System.Text.Json;
using Websocket.Client;

namespace LorviDex.Services.RemoteControl;

/// <summary>
/// Record equality compares all three values.
/// </summary>
public record RemoteControlRequestEventArgs(string Method, string Path, DateTime Timestamp);
