/*
 * Adds each monitor reported by a monitor enumeration callback to the monitors list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class MonitorEnumerationScope
    {
        public List<VideoMonitorInfo> monitors;

        internal bool AddMonitor(nint monitor, nint deviceContext, ref NativeRect monitorRectangle, nint parameter)
        {
            var info = new MonitorInfoEx
            {
                Size = (uint)Marshal.SizeOf<MonitorInfoEx>(),
                Device = string.Empty
            };
            if (!GetMonitorInfoEx(monitor, ref info))
            {
                // Returning true keeps the enumeration going, so a monitor whose info can't be
                // read is skipped rather than ending the loop.
                return true;
            }

            string device = info.Device?.Trim();
            if (string.IsNullOrWhiteSpace(device))
            {
                // A blank device name falls back to the handle in hex, for example monitor:1A2B.
                device = $"monitor:{monitor.ToInt64():X}";
            }

            // Flag value 1 marks the primary monitor.
            monitors.Add(new VideoMonitorInfo(device, info.Monitor, info.WorkArea, (info.Flags & 1u) != 0u));
            return true;
        }
    }
}
