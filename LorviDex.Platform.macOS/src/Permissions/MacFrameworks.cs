using System.Runtime.InteropServices;

namespace LorviDex.Platform.macOS.Services.Permissions;

/// <summary>
/// The few Objective-C runtime and CoreFoundation calls the permission handlers make.
/// </summary>
internal static class MacFrameworks
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string ApplicationServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    public const string AVFoundation = "/System/Library/Frameworks/AVFoundation.framework/AVFoundation";

    [DllImport(ObjC)] public static extern IntPtr objc_getClass(string name);
    [DllImport(ObjC)] public static extern IntPtr sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] public static extern long SendLong(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ApplicationServices)] public static extern bool AXIsProcessTrusted();
    [DllImport(ApplicationServices)] public static extern bool AXIsProcessTrustedWithOptions(IntPtr options);

    [DllImport(CoreFoundation)]
    public static extern IntPtr CFDictionaryCreate(IntPtr allocator, IntPtr[] keys, IntPtr[] values, long count, IntPtr keyCallBacks, IntPtr valueCallBacks);
    [DllImport(CoreFoundation)] public static extern void CFRelease(IntPtr value);

    /// <summary>Reads a global object pointer (an NSString or CFBoolean constant) a framework exports.</summary>
    public static IntPtr ReadExport(string framework, string symbol)
        => Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(framework), symbol));

    /// <summary>The address of a global a framework exports (for callback structures).</summary>
    public static IntPtr Export(string framework, string symbol)
        => NativeLibrary.GetExport(NativeLibrary.Load(framework), symbol);

    public static IntPtr TrustedCheckOptions()
    {
        var keys = new[] { ReadExport(ApplicationServices, "kAXTrustedCheckOptionPrompt") };
        var values = new[] { ReadExport(CoreFoundation, "kCFBooleanTrue") };
        return CFDictionaryCreate(IntPtr.Zero, keys, values, 1,
            Export(CoreFoundation, "kCFTypeDictionaryKeyCallBacks"),
            Export(CoreFoundation, "kCFTypeDictionaryValueCallBacks"));
    }
}
