using System.Runtime.InteropServices;

namespace FusePlayer;

/// <summary>
/// Win32 RECT: edges in physical pixels; Right and Bottom are exclusive.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

/// <summary>
/// Win32 POINT in physical pixels.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativePoint
{
    public int X;
    public int Y;
}

/// <summary>
/// Win32 MONITORINFO. Size must be set before GetMonitorInfo; bit 0 of Flags marks the primary
/// monitor.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MonitorInfo
{
    public uint Size;
    public NativeRect Monitor;
    public NativeRect WorkArea;
    public uint Flags;
}

/// <summary>
/// Win32 MONITORINFOEXW: MONITORINFO followed by the GDI device name, for example \\.\DISPLAY1.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct MonitorInfoEx
{
    public uint Size;
    public NativeRect Monitor;
    public NativeRect WorkArea;
    public uint Flags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string Device;
}

/// <summary>
/// MONITORENUMPROC for EnumDisplayMonitors; returning false stops the enumeration.
/// </summary>
internal delegate bool MonitorEnumCallback(nint monitor, nint deviceContext, ref NativeRect monitorRectangle, nint parameter);

/// <summary>
/// Win32 WINDOWPLACEMENT. Length must be the structure size for both Get and SetWindowPlacement.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WindowPlacement
{
    public uint Length;
    public uint Flags;
    public uint ShowCommand;
    public NativePoint MinPosition;
    public NativePoint MaxPosition;
    public NativeRect NormalPosition;
}

/// <summary>
/// Win32 DISPLAY_DEVICEW, filled by EnumDisplayDevices for an adapter (index over adapters) or a
/// monitor (index over the monitors of an adapter name). Size must be set before the call.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct DisplayDeviceInfo
{
    public uint Size;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string DeviceName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string DeviceString;
    public uint StateFlags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string DeviceId;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string DeviceKey;
}

/// <summary>
/// Win32 KBDLLHOOKSTRUCT, the lParam of a WH_KEYBOARD_LL hook. Flags bit 4 (0x10) marks an
/// injected event; ExtraInfo carries what the sender passed to keybd_event or SendInput.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct LowLevelKeyboardData
{
    public uint VirtualKeyCode;
    public uint ScanCode;
    public uint Flags;
    public uint Time;
    public nint ExtraInfo;
}

/// <summary>
/// One entry of the video display choice: Id is "auto" or the monitor id, Description the full
/// label shown in the list.
/// </summary>
internal sealed record VideoDisplayDescription(string Id, string Description, string Title, string PlugAndPlayName, string Resolution);
