using System.Reflection;
using System.Runtime.InteropServices;

namespace FusePlayer.Playback;

/// <summary>
/// libmpv's client API (client.h, API 2.x). On Windows the library is libmpv-2.dll beside the
/// executable; elsewhere the resolver loads libmpv.so.2 (Debian: libmpv2).
/// </summary>
internal static class MpvNative
{
    private const string Library = "libmpv-2";

    internal const int FormatNone = 0, FormatString = 1, FormatFlag = 3, FormatInt64 = 4, FormatDouble = 5;

    internal const int EventShutdown = 1, EventStartFile = 6, EventEndFile = 7, EventFileLoaded = 8,
        EventPlaybackRestart = 21, EventPropertyChange = 22;

    internal const int EndFileEof = 0, EndFileStop = 2, EndFileQuit = 3, EndFileError = 4, EndFileRedirect = 5;

    internal const int ErrorPropertyUnavailable = -10;

    static MpvNative() => NativeLibrary.SetDllImportResolver(typeof(MpvNative).Assembly, Resolve);

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Only the mpv name is mapped, and only where the Windows file name does not apply.
        if (name != Library || OperatingSystem.IsWindows())
        {
            return IntPtr.Zero;
        }

        return NativeLibrary.TryLoad("libmpv.so.2", assembly, searchPath, out var handle) ? handle : IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Event
    {
        public int EventId;
        public int Error;
        public ulong ReplyUserdata;
        public IntPtr Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct EventProperty
    {
        public IntPtr Name;
        public int Format;
        public IntPtr Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct EndFile
    {
        public int Reason;
        public int Error;
    }

    [DllImport(Library)]
    internal static extern IntPtr mpv_create();

    [DllImport(Library)]
    internal static extern int mpv_initialize(IntPtr ctx);

    [DllImport(Library)]
    internal static extern void mpv_terminate_destroy(IntPtr ctx);

    [DllImport(Library)]
    internal static extern void mpv_wakeup(IntPtr ctx);

    [DllImport(Library)]
    internal static extern IntPtr mpv_error_string(int error);

    [DllImport(Library)]
    internal static extern void mpv_free(IntPtr data);

    [DllImport(Library)]
    internal static extern int mpv_set_option_string(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    /// <summary>args is a null-terminated array of UTF-8 strings.</summary>
    [DllImport(Library)]
    internal static extern int mpv_command(IntPtr ctx, IntPtr[] args);

    /// <summary>With FormatString, data is a UTF-8 string to release with mpv_free.</summary>
    [DllImport(Library, EntryPoint = "mpv_get_property")]
    internal static extern int mpv_get_property_pointer(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out IntPtr data);

    [DllImport(Library, EntryPoint = "mpv_get_property")]
    internal static extern int mpv_get_property_double(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out double data);

    [DllImport(Library, EntryPoint = "mpv_get_property")]
    internal static extern int mpv_get_property_int64(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out long data);

    [DllImport(Library)]
    internal static extern int mpv_set_property_string(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(Library, EntryPoint = "mpv_set_property")]
    internal static extern int mpv_set_property_double(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref double data);

    [DllImport(Library, EntryPoint = "mpv_set_property")]
    internal static extern int mpv_set_property_int64(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref long data);

    [DllImport(Library)]
    internal static extern int mpv_observe_property(IntPtr ctx, ulong userdata,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format);

    [DllImport(Library)]
    internal static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);

    internal static string ErrorText(int error) => Marshal.PtrToStringUTF8(mpv_error_string(error)) ?? error.ToString();
}
