/*
 * Creates a random 30-digit code, derives purpose-specific keys from it, seals host, pin and relay
 * data into an AES-GCM capsule, and checks that a directory service returns exactly that capsule.
 * Caller-supplied lookup bytes serve both as the GCM associated data and as the directory request
 * body, so the same lookup must be passed to Seal and DirectoryHasAsync.
 */
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>A 30-decimal-digit remote pairing code and its sealed capsule.</summary>
internal static class QuabenorRemotePairingCode
{
    /// <summary>Points the directory elsewhere, e.g. a relay's http://127.0.0.1:47732/v1/invite/fetch.</summary>
    internal const string DirectoryVariable = "QUABENOR_PAIRING_DIRECTORY";

    /// <summary>
    /// Used when the environment variable parses as an absolute URI; otherwise falls back to the
    /// built-in default.
    /// </summary>
    private static Uri Directory =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(DirectoryVariable), UriKind.Absolute, out var custom)
            ? custom : new("https://pairing.example/quabenor/remote-pairing");
    private static readonly HttpClient DirectoryClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(3)
    })
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Each digit comes uniformly from GetInt32(10), giving about 99.7 bits of entropy across 30
    /// digits.
    /// </summary>
    internal static string NewDigits() => string.Create(30, 0, static (Span<char> chars, int _) =>
    {
        for (var i = 0; i < chars.Length; i++) chars[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
    });

    /// <summary>
    /// The digits are the HMAC key and the purpose is appended to a fixed label as the message, so
    /// each purpose yields a separate 32-byte key, the size AES-256 uses.
    /// </summary>
    internal static byte[] Derive(string digits, string purpose)
    {
        var key = Encoding.ASCII.GetBytes(digits);
        try
        {
            return HMACSHA256.HashData(key, Encoding.ASCII.GetBytes("Quabenor remote invite v1:" + purpose));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    internal static byte[] Seal(
        string digits,
        byte[] lookup,
        string host,
        string pin,
        object relay)
    {
        var key = Derive(digits, "capsule");
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new { host, pin, relay });
        try
        {
            // Layout is a 12-byte random nonce, then ciphertext as long as the plaintext, then a
            // 16-byte tag; a 100-byte plaintext gives a 128-byte envelope.
            var envelope = new byte[12 + plaintext.Length + 16];
            RandomNumberGenerator.Fill(envelope.AsSpan(0, 12));
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(
                envelope.AsSpan(0, 12),
                plaintext,
                envelope.AsSpan(12, plaintext.Length),
                envelope.AsSpan(12 + plaintext.Length),
                lookup);
            return envelope;
        }
        finally
        {
            // Both the key and the serialized plaintext are wiped; the returned envelope holds
            // only the nonce, ciphertext and tag.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    internal static async Task<bool> DirectoryHasAsync(byte[] lookup, byte[] capsule,
        CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Directory)
        {
            Content = new ByteArrayContent(lookup)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Network errors and timeouts are not caught here; they propagate to the caller.
        using var response = await DirectoryClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellation).ConfigureAwait(false);
        // A missing Content-Length, a different length or another media type rejects the response
        // before the body is read.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength != capsule.Length ||
            response.Content.Headers.ContentType?.MediaType != "application/octet-stream") return false;
        var stored = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
        // The comparison runs in constant time and is false on any byte difference.
        return CryptographicOperations.FixedTimeEquals(capsule, stored);
    }
}
