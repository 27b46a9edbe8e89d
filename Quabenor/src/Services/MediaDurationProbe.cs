using System.Buffers.Binary;

namespace FusePlayer.Services;

/// <summary>
/// Reads the real duration of a media file from its container header: MP4/MOV (mvhd), Matroska
/// and WebM (Segment Info), AVI (avih). Only headers are read, never the media data.
/// </summary>
internal static class MediaDurationProbe
{
    /// <summary>
    /// A measured duration, with the size and write time of the file it was measured on.
    /// </summary>
    internal sealed record ActualMediaDuration(string Path, double Seconds, long Length, long WriteTicks);

    /// <summary>
    /// Null when the file is missing, unreadable, of another format or without a duration.
    /// </summary>
    internal static Task<ActualMediaDuration?> GetActualDurationAsync(string path, CancellationToken cancellationToken = default) =>
        Task.Run(() => Probe(path, cancellationToken), cancellationToken);

    internal static async Task<double?> GetSecondsAsync(string path, CancellationToken cancellationToken = default) =>
        (await GetActualDurationAsync(path, cancellationToken).ConfigureAwait(false))?.Seconds;

    /// <summary>
    /// True while the file still has the size and write time it had when measured.
    /// </summary>
    internal static bool IsCurrent(ActualMediaDuration duration)
    {
        try
        {
            var info = new FileInfo(duration.Path);
            return info.Exists && info.Length == duration.Length && info.LastWriteTimeUtc.Ticks == duration.WriteTicks;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static ActualMediaDuration? Probe(string path, CancellationToken cancellationToken)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096);
            var head = new byte[12];
            if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length) return null;
            stream.Position = 0;
            double? seconds =
                head.AsSpan(0, 4).SequenceEqual("RIFF"u8) && head.AsSpan(8, 4).SequenceEqual("AVI "u8) ? ReadAvi(stream)
                : BinaryPrimitives.ReadUInt32BigEndian(head) == 0x1A45DFA3 ? ReadMatroska(stream, cancellationToken)
                : head.AsSpan(4, 4).SequenceEqual("ftyp"u8) || head.AsSpan(4, 4).SequenceEqual("moov"u8) || head.AsSpan(4, 4).SequenceEqual("mdat"u8)
                    || head.AsSpan(4, 4).SequenceEqual("wide"u8) || head.AsSpan(4, 4).SequenceEqual("free"u8) ? ReadMp4(stream, cancellationToken)
                : null;
            return seconds is > 0 and < 1e7 ? new(info.FullName, seconds.Value, info.Length, info.LastWriteTimeUtc.Ticks) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the boxes from the top to moov/mvhd, seeking over the others (mdat may come first).
    /// </summary>
    private static double? ReadMp4(Stream stream, CancellationToken cancellationToken)
    {
        var end = stream.Length;
        var header = new byte[16];
        while (stream.Position + 8 <= end)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var start = stream.Position;
            if (stream.ReadAtLeast(header.AsSpan(0, 8), 8, false) < 8) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var type = header.AsSpan(4, 4);
            var headerLength = 8;
            if (size == 1)
            {
                if (stream.ReadAtLeast(header.AsSpan(8, 8), 8, false) < 8) return null;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8, 8));
                headerLength = 16;
            }
            else if (size == 0) size = end - start;
            if (size < headerLength) return null;
            if (type.SequenceEqual("moov"u8))
            {
                end = Math.Min(end, start + size);
                continue;
            }
            if (type.SequenceEqual("mvhd"u8))
            {
                var body = new byte[32];
                if (stream.ReadAtLeast(body, 32, false) < 32) return null;
                var version = body[0];
                var timescale = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(version == 1 ? 20 : 12, 4));
                var duration = version == 1 ? (double)BinaryPrimitives.ReadUInt64BigEndian(body.AsSpan(24, 8)) : BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(16, 4));
                return timescale > 0 && duration is > 0 and < uint.MaxValue ? duration / timescale : null;
            }
            stream.Position = start + size;
        }
        return null;
    }

    private const uint MatroskaSegment = 0x18538067;
    private const uint MatroskaInfo = 0x1549A966;
    private const uint MatroskaCluster = 0x1F43B675;
    private const uint MatroskaTimecodeScale = 0x2AD7B1;
    private const uint MatroskaDuration = 0x4489;

    /// <summary>
    /// Duration is in TimecodeScale units (1 ms by default), stored as a float.
    /// </summary>
    private static double? ReadMatroska(Stream stream, CancellationToken cancellationToken)
    {
        var (id, size) = ReadElement(stream);
        if (id != 0x1A45DFA3 || size is null) return null;
        stream.Position += size.Value;
        (id, size) = ReadElement(stream);
        if (id != MatroskaSegment) return null;
        var segmentEnd = size is null ? stream.Length : Math.Min(stream.Length, stream.Position + size.Value);
        while (stream.Position < segmentEnd)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (id, size) = ReadElement(stream);
            if (id is null || size is null || id == MatroskaCluster) return null;
            if (id != MatroskaInfo) { stream.Position += size.Value; continue; }
            var infoEnd = stream.Position + size.Value;
            double scale = 1_000_000;
            double? duration = null;
            while (stream.Position < infoEnd)
            {
                (id, size) = ReadElement(stream);
                if (id is null || size is null or > 8) { if (size is null) return null; stream.Position += size.Value; continue; }
                var value = new byte[(int)size.Value];
                if (stream.ReadAtLeast(value, value.Length, false) < value.Length) return null;
                if (id == MatroskaTimecodeScale) scale = value.Aggregate(0UL, (total, part) => (total << 8) | part);
                else if (id == MatroskaDuration)
                    duration = value.Length == 4 ? BinaryPrimitives.ReadSingleBigEndian(value) : value.Length == 8 ? BinaryPrimitives.ReadDoubleBigEndian(value) : null;
            }
            return duration * scale / 1e9;
        }
        return null;
    }

    /// <summary>
    /// An EBML id (marker bit kept) and size (marker bit removed); a size of all ones is unknown
    /// and reads as null.
    /// </summary>
    private static (uint? Id, long? Size) ReadElement(Stream stream)
    {
        var id = ReadVariable(stream, keepMarker: true, out _);
        if (id is null or > uint.MaxValue) return (null, null);
        var size = ReadVariable(stream, keepMarker: false, out var unknown);
        return ((uint)id.Value, unknown ? null : (long?)size);
    }

    private static ulong? ReadVariable(Stream stream, bool keepMarker, out bool allOnes)
    {
        allOnes = false;
        var first = stream.ReadByte();
        if (first <= 0) return null;
        var length = 1;
        while (length <= 8 && (first & (0x80 >> (length - 1))) == 0) length++;
        if (length > 8) return null;
        ulong value = keepMarker ? (ulong)first : (ulong)(first & (0xFF >> length));
        var ones = value == (ulong)(0xFF >> length);
        for (var index = 1; index < length; index++)
        {
            var next = stream.ReadByte();
            if (next < 0) return null;
            value = (value << 8) | (uint)next;
            ones &= next == 0xFF;
        }
        allOnes = !keepMarker && ones;
        return value;
    }

    /// <summary>
    /// Microseconds per frame times the frame count of the main header.
    /// </summary>
    private static double? ReadAvi(Stream stream)
    {
        var buffer = new byte[256];
        var read = stream.ReadAtLeast(buffer, buffer.Length, false);
        var index = buffer.AsSpan(0, read).IndexOf("avih"u8);
        if (index < 0 || index + 8 + 20 > read) return null;
        var microseconds = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(index + 8, 4));
        var frames = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(index + 8 + 16, 4));
        return microseconds > 0 && frames > 0 ? microseconds * (double)frames / 1e6 : null;
    }
}
