using System.Buffers.Binary;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public sealed class MediaDurationProbeTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("quabenor-duration-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static byte[] Box(string type, params byte[][] content)
    {
        var body = content.SelectMany(part => part).ToArray();
        var box = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        System.Text.Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
        body.CopyTo(box, 8);
        return box;
    }

    [Fact]
    public async Task Duration_is_read_from_the_container_header_and_goes_stale_with_the_file()
    {
        // MP4: media data first, then moov/mvhd with 5,400,000 units at 1,000 per second.
        var mvhd = new byte[100];
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(12), 1000);
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(16), 5_400_000);
        var mp4 = Path.Combine(_folder, "film.mp4");
        File.WriteAllBytes(mp4, [.. Box("ftyp", "isom"u8.ToArray()), .. Box("mdat", new byte[4096]), .. Box("moov", Box("mvhd", mvhd))]);
        // Matroska: EBML header, then a segment of unknown size whose Info holds a 1 ms scale and
        // a duration of 2,700,000 ms as a double.
        var duration = new byte[8];
        BinaryPrimitives.WriteDoubleBigEndian(duration, 2_700_000);
        byte[] info = [0x2A, 0xD7, 0xB1, 0x83, 0x0F, 0x42, 0x40, 0x44, 0x89, 0x88, .. duration];
        var mkv = Path.Combine(_folder, "film.mkv");
        File.WriteAllBytes(mkv, [0x1A, 0x45, 0xDF, 0xA3, 0x80, 0x18, 0x53, 0x80, 0x67, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
            0xEC, 0x81, 0x00, 0x15, 0x49, 0xA9, 0x66, (byte)(0x80 | info.Length), .. info]);
        var text = Path.Combine(_folder, "notes.mkv");
        File.WriteAllText(text, "not a video file at all");

        var movie = await MediaDurationProbe.GetActualDurationAsync(mp4);
        Assert.Equal(5400, movie!.Seconds);
        Assert.Equal(2700, (await MediaDurationProbe.GetActualDurationAsync(mkv))!.Seconds);
        Assert.Null(await MediaDurationProbe.GetActualDurationAsync(text));

        Assert.True(MediaDurationProbe.IsCurrent(movie));
        File.AppendAllText(mp4, "x");
        Assert.False(MediaDurationProbe.IsCurrent(movie));
    }
}
