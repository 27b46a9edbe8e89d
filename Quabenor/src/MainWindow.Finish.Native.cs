using System;
using System.Runtime.InteropServices;

namespace FusePlayer;

public partial class MainWindow
{
    private const int GwlExStyle = -20;
    private const long WsExTopmost = 0x00000008;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
}
