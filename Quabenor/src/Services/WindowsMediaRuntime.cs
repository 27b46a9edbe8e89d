using System.Diagnostics;
using System.IO;

namespace FusePlayer.Services;

/// <summary>
/// The FFmpeg shipped with Quabenor and the way every FFmpeg child is started: no window, no
/// shell, output and errors piped back to the caller.
/// </summary>
internal static class WindowsMediaRuntime
{
    /// <summary>
    /// Runtime/FFmpeg/ffmpeg.exe beside the application, like the other bundled programs.
    /// </summary>
    internal static string BundledFfmpeg => Path.Combine(AppContext.BaseDirectory, "Runtime", "FFmpeg", "ffmpeg.exe");

    /// <summary>
    /// Arguments are left to the caller (ArgumentList). The working directory defaults to the
    /// executable's folder.
    /// </summary>
    internal static ProcessStartInfo CreateFfmpegStartInfo(string executable, string? workingDirectory = null) => new(executable)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(executable) ?? AppContext.BaseDirectory
    };
}
