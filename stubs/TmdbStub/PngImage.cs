// Part of the TMDB stand-in (see Program.cs): the small PNG it answers on the image routes, built at run time.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Quabenor.Stubs.Tmdb;

internal static class PngImage
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>An RGB image whose colour comes from the seed (the file path), shaded from top to bottom.</summary>
    public static byte[] Create(int width, int height, string seed)
    {
        byte[] colour = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            var row = new byte[1 + width * 3]; // filter byte 0, then RGB
            for (int y = 0; y < height; y++)
            {
                double shade = 0.55 + 0.45 * y / Math.Max(1, height - 1);
                for (int x = 0; x < width; x++)
                    for (int i = 0; i < 3; i++) row[1 + x * 3 + i] = (byte)(colour[i] * shade);
                zlib.Write(row);
            }
        }
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        WriteBigEndian(header, 0, (uint)width);
        WriteBigEndian(header, 4, (uint)height);
        header[8] = 8; // bit depth; colour type 2 (RGB), no interlace
        header[9] = 2;
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var buffer = new byte[12 + data.Length];
        WriteBigEndian(buffer, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, buffer, 4);
        data.CopyTo(buffer, 8);
        uint crc = 0xFFFFFFFF;
        for (int i = 4; i < 8 + data.Length; i++) crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
        WriteBigEndian(buffer, 8 + data.Length, crc ^ 0xFFFFFFFF);
        stream.Write(buffer);
    }

    private static void WriteBigEndian(byte[] buffer, int offset, uint value)
    {
        for (int i = 0; i < 4; i++) buffer[offset + i] = (byte)(value >> (24 - 8 * i));
    }
}
