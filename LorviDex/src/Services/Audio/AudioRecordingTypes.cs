using System;

namespace LorviDex.Services.Audio;

/// <summary>
/// Event args for audio chunk captured during recording
/// </summary>
public class AudioChunkEventArgs : EventArgs
{
    /// <summary>
    /// Audio data bytes
    /// </summary>
    public byte[] Data { get; }

    /// <summary>
    /// Number of valid bytes in the Data array
    /// </summary>
    public int ByteCount { get; }

    /// <summary>
    /// Data is stored without copying and may be longer than ByteCount, so consumers must read only
    /// the first ByteCount bytes.
    /// </summary>
    public AudioChunkEventArgs(byte[] data, int byteCount)
    {
        Data = data;
        ByteCount = byteCount;
    }
}

/// <summary>
/// Kinds of errors that can occur while recording audio
/// </summary>
public enum AudioRecordingErrorType
{
    /// <summary>
    /// Explicit values keep each number fixed if members are reordered.
    /// </summary>
    NoMicrophoneAvailable = 0,
    DeviceNotFound = 1,
    DeviceBusy = 2,
    PermissionDenied = 3,
    Unknown = 4,
    DriverError = 5
}
