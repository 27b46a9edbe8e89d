/*
 * Packs an IPv4 address and a 12-byte secret into a pairing code that can be typed by hand, using
 * a 32-symbol base32 alphabet. It also derives separate HMAC-SHA256 keys from the secret under
 * fixed labels and proves identity by MACing a nonce and fingerprint.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace FusePlayer.Services;

internal static class QuabenorManualPairingCode
{
    internal const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    internal const int SecretBytes = 12;

    internal static string Encode(IPAddress address, ReadOnlySpan<byte> secret)
    {
        Span<byte> payload = stackalloc byte[16];
        // An IPv6 address needs 16 bytes, so it cannot be written into 4 and is rejected here.
        if (!address.TryWriteBytes(payload[..4], out int byteCount) || byteCount != 4 ||
            secret.Length != SecretBytes)
        {
            throw new ArgumentException("Invalid local pairing address or grant.");
        }

        secret.CopyTo(payload[4..]);
        try
        {
            // The 128 payload bits give 25 full 5-bit symbols, with 3 bits left over for a 26th.
            Span<char> encoded = stackalloc char[26];
            int bits = 0;
            int buffer = 0;
            int index = 0;
            foreach (byte value in payload)
            {
                buffer = (buffer << 8) | value;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    encoded[index++] = Alphabet[(buffer >> bits) & 31];
                }
                // Keeps only the bits not yet emitted, so buffer never exceeds 12 bits.
                buffer &= (1 << bits) - 1;
            }
            // After the loop 3 bits remain (128 mod 5), so they are shifted left by 2 to fill the
            // last symbol.
            encoded[index] = Alphabet[(buffer << (5 - bits)) & 31];
            string raw = new(encoded);
            // This gives six 4-character groups plus a 2-character tail.
            return string.Join("-", Enumerable.Range(0, 6).Select(i => raw.Substring(i * 4, 4))
                .Append(raw.Substring(24)));
        }
        finally
        {
            // The plain address and secret are wiped even when encoding throws.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    internal static byte[] DeriveProofKey(ReadOnlySpan<byte> secret) =>
        HMACSHA256.HashData(secret, "Quabenor pairing proof key v1"u8);

    internal static byte[] DeriveAuthorization(ReadOnlySpan<byte> secret) =>
        HMACSHA256.HashData(secret, "Quabenor pairing authorization v1"u8);

    internal static string Prove(ReadOnlySpan<byte> key, string nonce, string fingerprint) =>
        Convert.ToHexString(HMACSHA256.HashData(key,
            Encoding.ASCII.GetBytes("Quabenor pairing identity v1:" + nonce + fingerprint)));
}
