using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Keeps the TMDB read access token in tmdb-token.dat under the data root (the backup copies that
/// file). On Windows the bytes are protected with DPAPI for the current user; elsewhere the file
/// holds the token itself and only its owner may read it.
/// </summary>
public sealed class TmdbCredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quabenor.TmdbToken.v1");
    private readonly string _path;

    public TmdbCredentialStore(string? path = null)
    {
        _path = path ?? Path.Combine(StorageRootService.Root, "tmdb-token.dat");
    }

    public string FilePath => _path;

    public bool HasToken => !string.IsNullOrWhiteSpace(LoadToken());

    /// <summary>Null when no token is stored or the file cannot be read back.</summary>
    public string? LoadToken()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            byte[] stored = File.ReadAllBytes(_path);
            byte[] plain = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser)
                : stored;
            string token = Encoding.UTF8.GetString(plain).Trim();
            return token.Length == 0 ? null : token;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    public void SaveToken(string token)
    {
        string value = token?.Trim() ?? string.Empty;
        if (value.Length == 0) throw new ArgumentException("Jeton TMDB vide.", nameof(token));
        byte[] plain = Encoding.UTF8.GetBytes(value);
        byte[] stored = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser)
            : plain;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Written beside the target and moved over it, so a reader never sees half a token.
        string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, stored);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temporary, _path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}

/// <summary>Thrown when no TMDB token is stored, or TMDB refuses the stored one.</summary>
public sealed class TmdbNotConfiguredException : InvalidOperationException
{
    public TmdbNotConfiguredException()
        : base("TMDB n’est pas configuré : aucun jeton valide.")
    {
    }

    public TmdbNotConfiguredException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>Classifies a failed TMDB exchange into the evidence recorded for a field.</summary>
internal static class TmdbHttpTransport
{
    /// <summary>
    /// The availability already known is kept (a failure says nothing about the source), the
    /// time is now and the record is marked as a failed synchronization.
    /// </summary>
    public static SourceDataEvidence Failure(Exception exception, SourceDataEvidence? previous = null)
    {
        HttpStatusCode? status = (exception as HttpRequestException)?.StatusCode;
        SourceFailureKind kind = exception switch
        {
            TmdbNotConfiguredException => SourceFailureKind.NotConfigured,
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } => SourceFailureKind.Authentication,
            HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } => SourceFailureKind.RateLimited,
            HttpRequestException { StatusCode: >= HttpStatusCode.InternalServerError } => SourceFailureKind.SourceTemporary,
            HttpRequestException => SourceFailureKind.Network,
            TimeoutException or TaskCanceledException => SourceFailureKind.Timeout,
            System.Text.Json.JsonException => SourceFailureKind.InvalidResponse,
            IOException or UnauthorizedAccessException => SourceFailureKind.LocalFile,
            _ => SourceFailureKind.InternalConsistency
        };
        return new SourceDataEvidence(
            previous?.Availability ?? SourceDataAvailability.Pending,
            DateTime.UtcNow,
            SynchronizationFailed: true,
            FailureKind: kind,
            FailureMessage: exception.Message,
            HttpStatus: status is null ? null : (int)status.Value,
            Language: previous?.Language);
    }
}

/// <summary>What the start-up setup asks of TMDB: whether a token is stored.</summary>
public sealed class TmdbApiClient
{
    private readonly TmdbCredentialStore _credentials;

    public TmdbApiClient(TmdbCredentialStore? credentials = null)
    {
        _credentials = credentials ?? new TmdbCredentialStore();
    }

    public bool IsConfigured => _credentials.HasToken;
}
