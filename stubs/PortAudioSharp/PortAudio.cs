// Stand-in for the PortAudioSharp binding (not served by any registry here): the members that
// PortAudioRecordingService and MacAudioDeviceEnumerator call, over the system's PortAudio
// library (Debian's libportaudio2) by P/Invoke.
using System.Runtime.InteropServices;

namespace PortAudioSharp;

public enum SampleFormat : ulong
{
    Float32 = 0x1,
    Int32 = 0x2,
    Int16 = 0x8
}

[Flags]
public enum StreamFlags : ulong
{
    NoFlag = 0,
    ClipOff = 0x1
}

[Flags]
public enum StreamCallbackFlags : ulong
{
    InputUnderflow = 0x1,
    InputOverflow = 0x2
}

public enum StreamCallbackResult
{
    Continue = 0,
    Complete = 1,
    Abort = 2
}

[StructLayout(LayoutKind.Sequential)]
public struct StreamCallbackTimeInfo
{
    public double inputBufferAdcTime;
    public double currentTime;
    public double outputBufferDacTime;
}

[StructLayout(LayoutKind.Sequential)]
public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
    public IntPtr hostApiSpecificStreamInfo;
}

/// <summary>PaDeviceInfo as PortAudio lays it out; the name is marshalled from UTF-8.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DeviceInfo
{
    public int structVersion;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string name;
    public int hostApi;
    public int maxInputChannels;
    public int maxOutputChannels;
    public double defaultLowInputLatency;
    public double defaultLowOutputLatency;
    public double defaultHighInputLatency;
    public double defaultHighOutputLatency;
    public double defaultSampleRate;
}

[StructLayout(LayoutKind.Sequential)]
public struct VersionInfo
{
    public int versionMajor;
    public int versionMinor;
    public int versionSubMinor;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string versionControlRevision;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string versionText;
}

public class PortAudioException : Exception
{
    public int ErrorCode { get; }

    public PortAudioException(string message, int errorCode) : base(message) => ErrorCode = errorCode;
}

public static class PortAudio
{
    public static void Initialize() => Native.Check(Native.Pa_Initialize(), "Pa_Initialize");

    public static void Terminate() => Native.Check(Native.Pa_Terminate(), "Pa_Terminate");

    public static int DeviceCount
    {
        get
        {
            var count = Native.Pa_GetDeviceCount();
            Native.Check(count, "Pa_GetDeviceCount");
            return count;
        }
    }

    public static int DefaultInputDevice => Native.Pa_GetDefaultInputDevice();

    public static DeviceInfo GetDeviceInfo(int device)
    {
        var ptr = Native.Pa_GetDeviceInfo(device);
        if (ptr == IntPtr.Zero)
        {
            throw new PortAudioException($"No device {device}", -9996);
        }
        return Marshal.PtrToStructure<DeviceInfo>(ptr);
    }

    public static VersionInfo VersionInfo => Marshal.PtrToStructure<VersionInfo>(Native.Pa_GetVersionInfo());
}

/// <summary>
/// An open PortAudio stream that hands captured buffers to a callback.
/// </summary>
public class Stream : IDisposable
{
    public delegate StreamCallbackResult Callback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData);

    private readonly Callback _callback;
    // Kept in a field so the delegate the native side calls is never collected.
    private readonly Native.PaStreamCallback _thunk;
    private IntPtr _handle;

    public unsafe Stream(
        StreamParameters? inParams,
        StreamParameters? outParams,
        double sampleRate,
        uint framesPerBuffer,
        StreamFlags streamFlags,
        Callback callback,
        IntPtr userData)
    {
        _callback = callback;
        _thunk = OnNativeCallback;
        var input = inParams.GetValueOrDefault();
        var output = outParams.GetValueOrDefault();
        var error = Native.Pa_OpenStream(
            out _handle,
            inParams.HasValue ? &input : null,
            outParams.HasValue ? &output : null,
            sampleRate,
            framesPerBuffer,
            (nuint)(ulong)streamFlags,
            _thunk,
            userData);
        Native.Check(error, "Pa_OpenStream");
    }

    private unsafe int OnNativeCallback(IntPtr input, IntPtr output, nuint frameCount, StreamCallbackTimeInfo* timeInfo, nuint statusFlags, IntPtr userData)
    {
        var info = timeInfo != null ? *timeInfo : default;
        return (int)_callback(input, output, (uint)frameCount, ref info, (StreamCallbackFlags)(ulong)statusFlags, userData);
    }

    public void Start() => Native.Check(Native.Pa_StartStream(_handle), "Pa_StartStream");

    public void Stop() => Native.Check(Native.Pa_StopStream(_handle), "Pa_StopStream");

    public void Abort() => Native.Check(Native.Pa_AbortStream(_handle), "Pa_AbortStream");

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        Native.Pa_CloseStream(_handle);
        _handle = IntPtr.Zero;
        GC.SuppressFinalize(this);
    }
}

internal static unsafe class Native
{
    private const string Lib = "libportaudio.so.2";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int PaStreamCallback(IntPtr input, IntPtr output, nuint frameCount, StreamCallbackTimeInfo* timeInfo, nuint statusFlags, IntPtr userData);

    [DllImport(Lib)] internal static extern int Pa_Initialize();
    [DllImport(Lib)] internal static extern int Pa_Terminate();
    [DllImport(Lib)] internal static extern int Pa_GetDeviceCount();
    [DllImport(Lib)] internal static extern int Pa_GetDefaultInputDevice();
    [DllImport(Lib)] internal static extern IntPtr Pa_GetDeviceInfo(int device);
    [DllImport(Lib)] internal static extern IntPtr Pa_GetVersionInfo();
    [DllImport(Lib)] internal static extern IntPtr Pa_GetErrorText(int error);
    [DllImport(Lib)] internal static extern int Pa_OpenStream(out IntPtr stream, StreamParameters* input, StreamParameters* output, double sampleRate, nuint framesPerBuffer, nuint flags, PaStreamCallback callback, IntPtr userData);
    [DllImport(Lib)] internal static extern int Pa_StartStream(IntPtr stream);
    [DllImport(Lib)] internal static extern int Pa_StopStream(IntPtr stream);
    [DllImport(Lib)] internal static extern int Pa_AbortStream(IntPtr stream);
    [DllImport(Lib)] internal static extern int Pa_CloseStream(IntPtr stream);

    /// <summary>Throws for a negative PortAudio result (an error code).</summary>
    internal static void Check(int result, string call)
    {
        if (result < 0)
        {
            throw new PortAudioException($"{call}: {Marshal.PtrToStringUTF8(Pa_GetErrorText(result))}", result);
        }
    }
}
