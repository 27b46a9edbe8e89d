/*
 * Reads and writes navigation retention days as an arbitrary-size integer, so large values keep
 * every digit, and clamps negative values to zero in both directions.
 */
using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FusePlayer.Models;

internal sealed class NavigationRetentionDaysJsonConverter : JsonConverter<BigInteger>
{
    public override BigInteger Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.Number)
        {
            throw new JsonException("Expected integer retention days.");
        }

        // Handles tokens split across buffer segments as well as contiguous ones.
        var raw = reader.HasValueSequence
            ? Encoding.UTF8.GetString(reader.ValueSequence.ToArray())
            : Encoding.UTF8.GetString(reader.ValueSpan);
        // Only an optional sign and digits parse, so "1.5" or "1e3" throw, while "-4" reads as 0.
        if (!BigInteger.TryParse(raw, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var days))
        {
            throw new JsonException("Expected integer retention days.");
        }

        return BigInteger.Max(BigInteger.Zero, days);
    }

    public override void Write(
        Utf8JsonWriter writer,
        BigInteger value,
        JsonSerializerOptions options)
    {
        // Written raw so that a large value is never narrowed to a smaller numeric type.
        writer.WriteRawValue(BigInteger.Max(BigInteger.Zero, value)
            .ToString(CultureInfo.InvariantCulture));
    }
}
