/*
 * Issues small uncached reads to library drives that report a seek penalty, so those disks see
 * regular I/O. Configure cancels any running loop and starts a new one with a fresh
 * CancellationTokenSource. The loop discovers targets once and then reads one block from each
 * target in turn every 20 seconds. While no target is found, it retries discovery every 45
 * seconds. Discovery and each read run as Disk-resource maintenance work through the shared
 * background scheduler. A drive qualifies only when it has a drive letter, is ready, is fixed or
 * removable, and is not reported as seek-free.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System.IO;

namespace FusePlayer.Services;

/// <summary>
/// Holds only the current loop's cancellation source; all other state lives inside each RunAsync
/// call, so separate loops never share targets or counters.
/// </summary>
public sealed class LibraryDriveKeepAwakeService : IDisposable
{
    /// <summary>
    /// Size of each pulse read and the minimum size of a sample file; offsets are multiples of it,
    /// which keeps unbuffered reads block-aligned.
    /// </summary>
    private const int ReadSize = 4096;
    /// <summary>
    /// Win32 values passed unchanged to the imported kernel32 functions below; they must keep their
    /// native values.
    /// </summary>
    private const int StorageDeviceSeekPenaltyProperty = 7;
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const uint GenericRead = 0x80000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint FileShareDelete = 0x00000004;
    private const uint OpenExisting = 3;
    private const uint FileFlagNoBuffering = 0x20000000;
    private const uint FileFlagRandomAccess = 0x10000000;
    private const uint MemCommit = 0x00001000;
    private const uint MemReserve = 0x00002000;
    private const uint PageReadWrite = 0x04;
    /// <summary>
    /// Guards only the swap of _cancellation; the old source is cancelled outside the lock.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cancellation;

    /// <summary>
    /// Each call replaces the running loop. Blank paths are dropped and duplicates are removed
    /// ignoring case, so D:\Films, d:\films and a blank entry become just D:\Films. With enabled
    /// false, nothing new is started.
    /// </summary>
    public void Configure(bool enabled, IEnumerable<string> libraryPaths)
    {
        var replacement = enabled ? new CancellationTokenSource() : null;
        var paths = enabled ? libraryPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() : Array.Empty<string>();
        CancellationTokenSource? previous;
        lock (_gate)
        {
            previous = _cancellation;
            _cancellation = replacement;
        }
        // The previous loop disposes its own source when it ends, so cancelling it can throw
        // ObjectDisposedException, which only means it has already stopped.
        try { previous?.Cancel(); }
        catch (ObjectDisposedException) { }
        // Started without awaiting; the new source now belongs to that loop, which disposes it in
        // its finally block.
        if (replacement is not null) _ = RunAsync(paths, replacement);
    }

    /// <summary>
    /// Disposing is the same as disabling: the current loop is cancelled and no new one starts.
    /// </summary>
    public void Dispose() => Configure(false, Array.Empty<string>());

    /// <summary>
    /// Runs until its token is cancelled; cancellation arrives as OperationCanceledException from
    /// Delay or ThrowIfCancellationRequested and ends the loop quietly. Targets are kept while the
    /// list is non-empty, so a drive that appears later is picked up only by a new Configure call.
    /// </summary>
    private static async Task RunAsync(string[] paths, CancellationTokenSource owner)
    {
        var cancellationToken = owner.Token;
        try
        {
            var targets = await ScheduleDiskReadAsync(
                    "library.drive-discovery",
                    token => FindTargets(paths, token),
                    cancellationToken)
                .ConfigureAwait(false);
            // Shared across all targets and rounds, so with two targets the first gets indexes 0,
            // 2, 4 and the second 1, 3, 5, each stepping through its file block by block.
            long pulseIndex = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                if (targets.Count == 0)
                {
                    // With nothing to pulse, discovery is retried every 45 seconds until a drive
                    // qualifies or the loop is cancelled.
                    await Task.Delay(TimeSpan.FromSeconds(45), cancellationToken).ConfigureAwait(false);
                    targets = await ScheduleDiskReadAsync(
                            "library.drive-discovery",
                            token => FindTargets(paths, token),
                            cancellationToken)
                        .ConfigureAwait(false);
                    continue;
                }

                foreach (var target in targets)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Copied to a fresh local so the scheduled lambda sees this pulse's index even
                    // if it runs after pulseIndex has moved on.
                    var currentIndex = pulseIndex++;
                    await ScheduleDiskReadAsync(
                            "library.drive-pulse",
                            _ =>
                            {
                                Pulse(target, currentIndex);
                                return true;
                            },
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // Each round pulses every target one after another, then rests 20 seconds.
                await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            owner.Dispose();
        }
    }

    /// <summary>
    /// Every disk access from this service goes through the shared scheduler at Maintenance
    /// priority on the Disk resource, with the loop's token passed along.
    /// </summary>
    private static Task<T> ScheduleDiskReadAsync<T>(
        string kind,
        Func<CancellationToken, T> work,
        CancellationToken token)
    {
        return BackgroundTaskScheduler.Shared.Schedule(
            kind,
            BackgroundWorkPriority.Maintenance,
            BackgroundResource.Disk,
            work,
            cancellationToken: token);
    }

    /// <summary>
    /// Yields at most one target per drive letter. Paths are grouped by root ignoring case, so C:\A
    /// and c:\B share one entry. A path that fails to resolve or lacks a drive-letter root is
    /// skipped. Each root then needs a ready fixed or removable drive, a seek-penalty answer that
    /// is not false, and a sample file of at least ReadSize bytes.
    /// </summary>
    private static IReadOnlyList<DriveTarget> FindTargets(
        IEnumerable<string> paths,
        CancellationToken cancellationToken)
    {
        var groupedPaths = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var full = Path.GetFullPath(path);
                var root = Path.GetPathRoot(full);
                if (string.IsNullOrWhiteSpace(root) || !IsDriveLetterRoot(root)) continue;
                if (!groupedPaths.TryGetValue(root, out var rootPaths))
                    groupedPaths[root] = rootPaths = [];
                rootPaths.Add(full);
            }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        var targets = new List<DriveTarget>();
        foreach (var (root, rootMediaPaths) in groupedPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var drive = new DriveInfo(root);
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                // Never let a USB card profile decide HDD: removable drives need a
                // confirmed seek penalty before any background reads are added.
                var hasSeekPenalty = GetVolumeSeekPenalty(root);
                // A known false rules out any drive; an unknown answer (null) is accepted for
                // fixed drives, but a removable drive must report true.
                if (hasSeekPenalty is false || (drive.DriveType == DriveType.Removable && hasSeekPenalty is not true)) continue;
                // A configured path that is itself a large-enough file wins; otherwise each
                // configured folder is searched in turn, and the first folder yielding a sample is
                // used.
                var sampleFile = rootMediaPaths.Where(File.Exists).FirstOrDefault(path => HasReadableBlock(path))
                    ?? rootMediaPaths.Where(Directory.Exists)
                        .Select(path => FindSampleFile(path, cancellationToken))
                        .FirstOrDefault(path => path is not null);
                if (sampleFile is not null) targets.Add(new DriveTarget(sampleFile));
            }
            catch (ArgumentException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }
        return targets;
    }

    /// <summary>
    /// Accepts roots like C:\ and rejects UNC roots such as \\server\share, whose first character
    /// is not a letter.
    /// </summary>
    private static bool IsDriveLetterRoot(string root)
        => root.Length >= 3 && char.IsLetter(root[0]) && root[1] == ':';

    /// <summary>
    /// A file counts only if it holds at least one full ReadSize block, so a read at offset 0 gets
    /// a whole block.
    /// </summary>
    private static bool HasReadableBlock(string path)
    {
        try { return new FileInfo(path).Length >= ReadSize; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Depth-first search with a stack that returns the first full-block file in the first
    /// directory holding one. It inspects at most 240 directories, goes at most 4 levels below the
    /// start and queues at most 64 subdirectories per directory. Reparse points are not followed,
    /// so junction or link cycles are not walked. Returns null when the budget runs out or nothing
    /// qualifies.
    /// </summary>
    private static string? FindSampleFile(string root, CancellationToken cancellationToken)
    {
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((root, 0));
        var inspected = 0;
        while (pending.Count > 0 && inspected < 240)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (current, depth) = pending.Pop();
            inspected++;
            try
            {
                var file = Directory.EnumerateFiles(current, "*", SearchOption.TopDirectoryOnly)
                    .FirstOrDefault(HasReadableBlock);
                if (file is not null) return file;
                // Files at depth 4 are still checked, but their subdirectories are not queued.
                if (depth >= 4) continue;
                foreach (var directory in Directory.EnumerateDirectories(current, "*", SearchOption.TopDirectoryOnly).Take(64))
                {
                    try
                    {
                        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0) pending.Push((directory, depth + 1));
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    private sealed class DriveTarget
    {
        public DriveTarget(string filePath)
        {
            FilePath = filePath;
            // Length is captured once at discovery and used for every later pulse offset.
            FileLength = new FileInfo(filePath).Length;
        }

        public string FilePath { get; }
        public long FileLength { get; }
    }

    /// <summary>
    /// Returns true for a volume that reports a seek penalty and false for one that reports none.
    /// Returns null when the volume cannot be opened or the query fails or returns too few bytes.
    /// Example: root C:\ is opened as \\.\C:.
    /// </summary>
    private static bool? GetVolumeSeekPenalty(string root)
    {
        // Access 0 opens the volume for a device query without asking for read or write rights.
        using var volume = CreateFile(@"\\.\" + root.TrimEnd('\\'), 0, FileShareRead | FileShareWrite | FileShareDelete, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (volume.IsInvalid) return null;
        // QueryType 0 asks for the property's standard descriptor; AdditionalParameters stays
        // zero.
        var query = new StoragePropertyQuery { PropertyId = StorageDeviceSeekPenaltyProperty, QueryType = 0 };
        var input = Marshal.AllocHGlobal(Marshal.SizeOf<StoragePropertyQuery>());
        var output = Marshal.AllocHGlobal(Marshal.SizeOf<DeviceSeekPenaltyDescriptor>());
        try
        {
            Marshal.StructureToPtr(query, input, false);
            // A short reply would leave part of the descriptor unfilled, so it counts as unknown
            // rather than false.
            if (!DeviceIoControl(
                    volume,
                    IoctlStorageQueryProperty,
                    input,
                    (uint)Marshal.SizeOf<StoragePropertyQuery>(),
                    output,
                    (uint)Marshal.SizeOf<DeviceSeekPenaltyDescriptor>(),
                    out var bytes,
                    IntPtr.Zero)
                || bytes < Marshal.SizeOf<DeviceSeekPenaltyDescriptor>())
                return null;
            return Marshal.PtrToStructure<DeviceSeekPenaltyDescriptor>(output).IncursSeekPenalty != 0;
        }
        finally
        {
            // Both unmanaged buffers are released on every path, including the early null return.
            Marshal.FreeHGlobal(input);
            Marshal.FreeHGlobal(output);
        }
    }

    /// <summary>
    /// Mirrors the native seek-penalty descriptor; field order and the three reserved bytes set the
    /// marshalled size that the reply length is checked against.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceSeekPenaltyDescriptor
    {
        public uint Version;
        public uint Size;
        public byte IncursSeekPenalty;
        public byte Reserved1;
        public byte Reserved2;
        public byte Reserved3;
    }

    /// <summary>
    /// Reads one ReadSize block from the target file and returns silently when the file cannot be
    /// opened or positioned or no buffer can be allocated.
    /// </summary>
    private static void Pulse(DriveTarget target, long pulseIndex)
    {
        // A normal buffered playback, thumbnail, scan or hash I/O would warm
        // the Windows cache and make the next poll useless on a healthy HDD.
        using var handle = CreateFile(target.FilePath, GenericRead, FileShareRead | FileShareWrite | FileShareDelete, IntPtr.Zero, OpenExisting, FileFlagNoBuffering | FileFlagRandomAccess, IntPtr.Zero);
        if (handle.IsInvalid) return;
        // Spread pulses across the readable file so packed virtual-disk formats,
        // not only the first filesystem block, trigger many small HDD reads.
        var maxOffset = Math.Max(0, target.FileLength - ReadSize);
        // Example: a 10000-byte file gives maxOffset 5904, so 5904 / 4096 + 1 = 2 slots, and
        // offsets alternate 0, 4096, 0 as pulseIndex counts 0, 1, 2. A file of 4096 bytes or less
        // always reads offset 0.
        var offset = maxOffset == 0 ? 0 : pulseIndex % (maxOffset / ReadSize + 1) * ReadSize;
        if (!SetFilePointerEx(handle, offset, out _, 0)) return;
        // VirtualAlloc returns page-aligned memory, which unbuffered reads need along with the
        // block-aligned offset above.
        var buffer = VirtualAlloc(IntPtr.Zero, ReadSize, MemCommit | MemReserve, PageReadWrite);
        if (buffer == IntPtr.Zero) return;
        try { ReadFile(handle, buffer, ReadSize, out _, IntPtr.Zero); }
        finally { VirtualFree(buffer, UIntPtr.Zero, 0x00008000); }
    }

    /// <summary>
    /// Matches the native property query block sent as the IOCTL input; its marshalled size is
    /// passed as the input length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public uint PropertyId;
        public uint QueryType;
        public uint AdditionalParameters;
    }

    /// <summary>
    /// Returns a SafeFileHandle so the using declarations close the volume and file handles.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint controlCode, nint inputBuffer, uint inputBufferSize, nint outputBuffer, uint outputBufferSize, out uint bytesReturned, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFilePointerEx(SafeFileHandle file, long distanceToMove, out long newFilePointer, uint moveMethod);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle file, nint buffer, uint bytesToRead, out uint bytesRead, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint VirtualAlloc(nint address, nuint size, uint allocationType, uint protection);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualFree(nint address, nuint size, uint freeType);
}
