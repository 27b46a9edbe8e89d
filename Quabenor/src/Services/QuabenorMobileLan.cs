/*
 * Finds this PC's private IPv4 addresses and keeps a persistent self-signed TLS certificate for
 * serving phones on the same LAN. The constructor picks up to eight interface addresses with their
 * masks, then loads the certificate from a user-protected file, creating it on first run, and
 * derives its SHA-256 fingerprint. Contains then accepts a client address only if it shares a
 * subnet with one of those addresses. PairingPayload bundles the addresses and fingerprint into
 * JSON so a phone can locate the PC and pin its certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FusePlayer.Services;

internal sealed class QuabenorMobileLan : IDisposable
{
    private readonly Interface[] _interfaces;
    internal X509Certificate2 Certificate { get; }
    internal string Fingerprint { get; }
    internal IEnumerable<IPAddress> Addresses => _interfaces.Select(item => item.Address);

    internal QuabenorMobileLan()
    {
        // Addresses from interfaces that have an IPv4 gateway are sorted first, so they come first
        // in Addresses and in the pairing hosts list.
        _interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(nic => nic.GetIPProperties())
            .OrderByDescending(properties => properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
            .SelectMany(properties => properties.UnicastAddresses)
            .Where(item => IsPrivate(item.Address) && item.IPv4Mask is not null)
            .Select(item => new Interface(item.Address, item.IPv4Mask))
            .DistinctBy(item => item.Address)
            .Take(8)
            .ToArray();
        if (_interfaces.Length == 0)
        {
            throw new InvalidOperationException("Connectez ce PC à un réseau local IPv4 privé.");
        }
        Certificate = LoadOrCreateCertificate();
        // Uppercase hex of the SHA-256 of the certificate's DER bytes, 64 characters, sent as the
        // pin in the pairing payload.
        Fingerprint = Convert.ToHexString(SHA256.HashData(Certificate.RawData));
    }

    internal bool Contains(IPAddress? address)
    {
        if (address is null || !IsPrivate(address))
        {
            return false;
        }
        var bytes = address.GetAddressBytes();
        return _interfaces.Any(item =>
        {
            var local = item.Address.GetAddressBytes();
            var mask = item.Mask.GetAddressBytes();
            // An all-zero mask is rejected, because it would otherwise match every address.
            return mask.Any(value => value != 0) && Enumerable.Range(0, 4).All(i => (local[i] & mask[i]) == (bytes[i] & mask[i]));
        });
    }

    private static bool IsPrivate(IPAddress address)
    {
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }
        var value = address.GetAddressBytes();
        return value[0] == 10
            || (value[0] == 192 && value[1] == 168)
            || (value[0] == 172 && value[1] is >= 16 and <= 31);
    }

    internal string PairingPayload(string code, string authorization)
    {
        return JsonSerializer.Serialize(new
        {
            type = "quabenor-lan-1",
            hosts = Addresses.Select(address => address.ToString()).ToArray(),
            pin = Fingerprint,
            code,
            username = "quabenor-pc",
            authorization
        });
    }

    private static X509Certificate2 LoadOrCreateCertificate()
    {
        // The file holds the PFX encrypted with DPAPI for the current user, so only that Windows
        // account can read it back.
        var path = Path.Combine(StorageRootService.AppDataRoot, "mobile-lan-tls.dat");
        Directory.CreateDirectory(StorageRootService.AppDataRoot);
        if (!File.Exists(path))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Quabenor Mobile LAN", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, true));
            // Starting validity one day early keeps the certificate valid for a phone whose clock
            // runs slightly behind.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            var bytes = certificate.Export(X509ContentType.Pfx);
            try
            {
                var protectedBytes = ProtectedData.Protect(bytes, CertificateEntropy, DataProtectionScope.CurrentUser);
                // The data is written to a uniquely named temporary file and then moved into
                // place, so a partial write never appears under the real name.
                var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(protectedBytes);
                        stream.Flush(true);
                    }
                    File.Move(temporaryPath, path);
                }
                finally
                {
                    // If the write or move fails, the leftover temporary file is removed.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
            }
            finally
            {
                // The unencrypted PFX bytes are wiped whether or not saving succeeded.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        var secret = ProtectedData.Unprotect(File.ReadAllBytes(path), CertificateEntropy, DataProtectionScope.CurrentUser);
        try
        {
            // Unprotect fails if a different user or machine wrote the file.
            return X509CertificateLoader.LoadPkcs12(secret, null, X509KeyStorageFlags.UserKeySet, null);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>
    /// Disposing the certificate releases its private key, so the object must not be used
    /// afterward.
    /// </summary>
    public void Dispose() => Certificate.Dispose();

    private static readonly byte[] CertificateEntropy = Encoding.UTF8.GetBytes("Quabenor.Mobile.Lan.Tls.v1");

    private sealed record Interface(IPAddress Address, IPAddress Mask);
}
