using System.ComponentModel;
using System.Runtime.InteropServices;

namespace FusePlayer.Services;

/// <summary>
/// Reads and changes monitor refresh rates through the Windows display configuration API
/// (QueryDisplayConfig / SetDisplayConfig). Rates are kept as the rationals Windows uses, so
/// 23.976 Hz (24000/1001) and 24 Hz stay distinct. Changes are applied for the session only and
/// are not saved to the display database.
/// </summary>
internal static class WindowsDisplayRefresh
{
    /// <summary>
    /// A refresh rate as Numerator/Denominator (DISPLAYCONFIG_RATIONAL).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rate
    {
        public uint Numerator;
        public uint Denominator;

        public Rate(uint numerator, uint denominator) { Numerator = numerator; Denominator = denominator; }

        public readonly double Hz => Denominator == 0 ? 0 : (double)Numerator / Denominator;

        /// <summary>
        /// Same within 0.01 Hz, so 60/1 and 120000/2000 match while 59.94 and 60 do not.
        /// </summary>
        public readonly bool Same(Rate other) => Math.Abs(Hz - other.Hz) < 0.01;

        public override readonly string ToString() => $"{Hz:0.###} Hz";
    }

    /// <summary>
    /// The source (desktop) mode of a display: resolution, pixel format and desktop position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SourceMode
    {
        public uint Width;
        public uint Height;
        public uint PixelFormat;
        public int X;
        public int Y;
    }

    /// <summary>
    /// The timing sent to the monitor (DISPLAYCONFIG_VIDEO_SIGNAL_INFO); VSync is the refresh
    /// rate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Signal
    {
        public ulong PixelRate;
        public Rate HSync;
        public Rate VSync;
        public uint ActiveWidth;
        public uint ActiveHeight;
        public uint TotalWidth;
        public uint TotalHeight;
        public uint VideoStandard;
        public uint ScanLineOrdering;
    }

    /// <summary>
    /// One active display. Id is the monitor's device path, stable across sessions; GdiName the
    /// \\.\DISPLAYn name its desktop has now.
    /// </summary>
    internal sealed record Display(string Id, string Name, string GdiName, bool Primary, SourceMode Source, Signal Signal)
    {
        public Rate Refresh => Signal.VSync;

        /// <summary>
        /// Same monitor, same resolution and same refresh rate.
        /// </summary>
        public bool SameMode(Display? other) =>
            other is not null && Id.Equals(other.Id, StringComparison.OrdinalIgnoreCase) &&
            Source.Width == other.Source.Width && Source.Height == other.Source.Height && Refresh.Same(other.Refresh);
    }

    /// <summary>
    /// The active configuration as read, kept whole so a change re-applies every other path as
    /// it was.
    /// </summary>
    internal sealed class Snapshot
    {
        internal Snapshot(Display[] displays, PathInfo[] paths, ModeInfo[] modes, int[] pathOfDisplay)
        {
            Displays = displays; Paths = paths; Modes = modes; PathOfDisplay = pathOfDisplay;
        }

        public Display[] Displays { get; }
        internal PathInfo[] Paths { get; }
        internal ModeInfo[] Modes { get; }
        internal int[] PathOfDisplay { get; }
    }

    internal static Snapshot Read()
    {
        var (paths, modes) = QueryActive();
        var displays = new List<Display>();
        var pathOfDisplay = new List<int>();
        for (var index = 0; index < paths.Length; index++)
        {
            var path = paths[index];
            if (path.SourceInfo.ModeInfoIndex >= modes.Length || path.TargetInfo.ModeInfoIndex >= modes.Length)
                continue;
            var source = modes[path.SourceInfo.ModeInfoIndex].Source;
            var signal = modes[path.TargetInfo.ModeInfoIndex].Target;
            var sourceName = new SourceDeviceName
            {
                Header = Header(1, Marshal.SizeOf<SourceDeviceName>(), path.SourceInfo.AdapterId, path.SourceInfo.Id)
            };
            var targetName = new TargetDeviceName
            {
                Header = Header(2, Marshal.SizeOf<TargetDeviceName>(), path.TargetInfo.AdapterId, path.TargetInfo.Id)
            };
            if (DisplayConfigGetDeviceInfo(ref sourceName) != 0)
                continue;
            var gdi = sourceName.ViewGdiDeviceName?.Trim() ?? string.Empty;
            var known = DisplayConfigGetDeviceInfo(ref targetName) == 0;
            var id = known && !string.IsNullOrWhiteSpace(targetName.MonitorDevicePath) ? targetName.MonitorDevicePath : gdi;
            var name = known && !string.IsNullOrWhiteSpace(targetName.MonitorFriendlyDeviceName) ? targetName.MonitorFriendlyDeviceName : gdi;
            // The primary desktop is the one placed at the origin.
            displays.Add(new Display(id, name, gdi, source.X == 0 && source.Y == 0, source, signal));
            pathOfDisplay.Add(index);
        }
        return new Snapshot(displays.ToArray(), paths, modes, pathOfDisplay.ToArray());
    }

    /// <summary>
    /// The GDI name of the monitor showing the player window, compared with Display.GdiName.
    /// </summary>
    internal static string? PlayerDisplayName(nint window) => MonitorDisplayService.GdiNameFor(window);

    /// <summary>
    /// Rates the monitor offers at its current resolution. Windows lists whole numbers, where 23,
    /// 29, 47, 59, 71, 119, 143 and 239 stand for the NTSC rates (n+1)·1000/1001; the current exact
    /// rate is always included.
    /// </summary>
    internal static Rate[] SupportedRates(Display display)
    {
        var rates = new List<Rate> { display.Refresh };
        for (var index = 0; ; index++)
        {
            var mode = new DevMode { Size = (ushort)Marshal.SizeOf<DevMode>() };
            if (!EnumDisplaySettings(display.GdiName, index, ref mode))
                break;
            if (mode.PelsWidth != display.Source.Width || mode.PelsHeight != display.Source.Height || mode.DisplayFrequency <= 1)
                continue;
            var rate = FromWholeHertz(mode.DisplayFrequency);
            if (!rates.Any(existing => existing.Same(rate)))
                rates.Add(rate);
        }
        return rates.OrderBy(rate => rate.Hz).ToArray();
    }

    internal static Rate FromWholeHertz(uint hertz) => hertz is 23 or 29 or 47 or 59 or 71 or 119 or 143 or 239
        ? new Rate((hertz + 1) * 1000, 1001)
        : new Rate(hertz, 1);

    /// <summary>
    /// The lowest offered rate that is a whole multiple of the frame rate (within 0.05 %), so each
    /// frame stays on screen for the same number of refreshes; null when none is.
    /// </summary>
    internal static Rate? SelectRate(double fps, IEnumerable<Rate> supported)
    {
        if (!double.IsFinite(fps) || fps <= 0)
            return null;
        Rate? best = null;
        foreach (var rate in supported)
        {
            var multiple = Math.Round(rate.Hz / fps);
            if (multiple < 1 || Math.Abs(rate.Hz - multiple * fps) > 0.0005 * multiple * fps)
                continue;
            if (best is null || rate.Hz < best.Value.Hz)
                best = rate;
        }
        return best;
    }

    /// <summary>
    /// Sets one display to a rate, or to a whole saved signal when one is given (a restore), and
    /// returns that display as Windows reports it afterwards.
    /// </summary>
    internal static Display Change(Snapshot snapshot, Display display, Rate rate, Signal? signal = null)
    {
        var position = Array.FindIndex(snapshot.Displays, d => d.Id.Equals(display.Id, StringComparison.OrdinalIgnoreCase));
        if (position < 0)
            throw new InvalidOperationException("Écran absent de la configuration lue.");
        var paths = (PathInfo[])snapshot.Paths.Clone();
        var modes = (ModeInfo[])snapshot.Modes.Clone();
        var pathIndex = snapshot.PathOfDisplay[position];
        var modeIndex = paths[pathIndex].TargetInfo.ModeInfoIndex;
        var target = signal ?? modes[modeIndex].Target;
        target.VSync = rate;
        modes[modeIndex].Target = target;
        paths[pathIndex].TargetInfo.RefreshRate = rate;
        var error = SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes,
            SdcApply | SdcUseSuppliedDisplayConfig | SdcAllowChanges);
        if (error != 0)
            throw new Win32Exception(error);
        return Read().Displays.FirstOrDefault(d => d.Id.Equals(display.Id, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Écran absent après le changement.");
    }

    private static (PathInfo[] Paths, ModeInfo[] Modes) QueryActive()
    {
        while (true)
        {
            var error = GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out var pathCount, out var modeCount);
            if (error != 0)
                throw new Win32Exception(error);
            var paths = new PathInfo[pathCount];
            var modes = new ModeInfo[modeCount];
            error = QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, 0);
            // The configuration can change between the two calls; ask again for new sizes.
            if (error == ErrorInsufficientBuffer)
                continue;
            if (error != 0)
                throw new Win32Exception(error);
            return (paths[..(int)pathCount], modes[..(int)modeCount]);
        }
    }

    private static DeviceInfoHeader Header(uint type, int size, Luid adapter, uint id) =>
        new() { Type = type, Size = (uint)size, AdapterId = adapter, Id = id };

    private const uint QdcOnlyActivePaths = 0x2;
    private const uint SdcApply = 0x80, SdcUseSuppliedDisplayConfig = 0x20, SdcAllowChanges = 0x400;
    private const int ErrorInsufficientBuffer = 122;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Luid { public uint LowPart; public int HighPart; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PathSourceInfo { public Luid AdapterId; public uint Id; public uint ModeInfoIndex; public uint StatusFlags; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PathTargetInfo
    {
        public Luid AdapterId; public uint Id; public uint ModeInfoIndex; public uint OutputTechnology; public uint Rotation;
        public uint Scaling; public Rate RefreshRate; public uint ScanLineOrdering; public int TargetAvailable; public uint StatusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PathInfo { public PathSourceInfo SourceInfo; public PathTargetInfo TargetInfo; public uint Flags; }

    /// <summary>
    /// DISPLAYCONFIG_MODE_INFO: a target mode (signal) or a source mode share the union at 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    internal struct ModeInfo
    {
        [FieldOffset(0)] public uint InfoType;
        [FieldOffset(4)] public uint Id;
        [FieldOffset(8)] public Luid AdapterId;
        [FieldOffset(16)] public Signal Target;
        [FieldOffset(16)] public SourceMode Source;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoHeader { public uint Type; public uint Size; public Luid AdapterId; public uint Id; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SourceDeviceName
    {
        public DeviceInfoHeader Header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string ViewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TargetDeviceName
    {
        public DeviceInfoHeader Header;
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string MonitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string MonitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] PathInfo[] paths,
        ref uint modeCount, [Out] ModeInfo[] modes, nint currentTopologyId);

    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(uint pathCount, PathInfo[] paths, uint modeCount, ModeInfo[] modes, uint flags);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref SourceDeviceName request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref TargetDeviceName request);

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNumber, ref DevMode mode);
}
