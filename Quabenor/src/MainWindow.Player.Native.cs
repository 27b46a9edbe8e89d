using System.Runtime.InteropServices;
using System.Windows.Input;

namespace FusePlayer;

public partial class MainWindow
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool BringWindowToTop(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nint extraInfo);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfoEx(nint monitor, ref MonitorInfoEx info);

    /// <summary>Arrow virtual keys to their WPF key; any other key gives false.</summary>
    private static bool TryGetVirtualKeyDirection(int virtualKey, out Key direction)
    {
        direction = virtualKey switch
        {
            VkLeft => Key.Left,
            VkUp => Key.Up,
            VkRight => Key.Right,
            VkDown => Key.Down,
            _ => Key.None
        };
        return direction != Key.None;
    }
}
